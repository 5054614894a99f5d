using System;
using System.Security.Cryptography.X509Certificates;

namespace Brimerel.E1.CloudWrapper
{
    /// <summary>
    /// A message received on a subscribed topic.
    /// </summary>
    public class MqttMessagePublishReceivedArgs : EventArgs
    {
        public MqttMessagePublishReceivedArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }

        public string Topic { get; private set; }

        public byte[] Message { get; private set; }
    }

    /// <summary>
    /// MQTT 3.1.1 client over TLS with a client certificate.
    /// </summary>
    public class MqttManager
    {
        private readonly string _clientId;
        private readonly string _host;
        private readonly int _port;

        /// <summary>
        /// Raised on the reader thread for every message on a subscribed topic.
        /// </summary>
        public event EventHandler<MqttMessagePublishReceivedArgs> MessagePublishReceived;

        public MqttManager(string clientId, string host, int port)
        {
            _clientId = clientId;
            _host = host;
            _port = port;
        }

        public bool InitConnection(X509Certificate2 certificate)
        {
            throw new NotImplementedException();
        }

        public bool SubscribeToTopic(string topic)
        {
            throw new NotImplementedException();
        }

        public bool UnsubscribeFromTopic(string topic)
        {
            throw new NotImplementedException();
        }

        public bool PublishToTopic(string topic, string payload)
        {
            throw new NotImplementedException();
        }
    }
}
