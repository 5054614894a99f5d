using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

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
    /// MQTT 3.1.1 client over TLS with a client certificate (QoS 0, clean session).
    /// Packets go out in order on one connection, so the broker has taken a subscription before any later publish.
    /// </summary>
    public class MqttManager
    {
        private const int KEEP_ALIVE_SECONDS = 60;
        private const int TIMEOUT_MS = 10000;

        private readonly string _clientId;
        private readonly string _host;
        private readonly int _port;
        private readonly object _writeLock = new object();
        private TcpClient _tcpClient;
        private SslStream _stream;
        private Timer _keepAliveTimer;
        private volatile bool _connected;
        private int _packetId;

        /// <summary>
        /// Raised on the reader thread for every message on a subscribed topic.
        /// </summary>
        public event EventHandler<MqttMessagePublishReceivedArgs> MessagePublishReceived;

        /// <summary>
        /// Creates a client that connects as <paramref name="clientId"/> to the broker at <paramref name="host"/>:<paramref name="port"/>.
        /// </summary>
        public MqttManager(string clientId, string host, int port)
        {
            _clientId = clientId;
            _host = host;
            _port = port;
        }

        /// <summary>
        /// Connects over TLS with <paramref name="certificate"/> as client certificate (the broker is checked against the
        /// machine's trust) and sends CONNECT.
        /// </summary>
        /// <returns>false when the broker cannot be reached, the TLS handshake fails or the broker refuses the connection.</returns>
        public bool InitConnection(X509Certificate2 certificate)
        {
            try
            {
                _tcpClient = new TcpClient();
                if (!_tcpClient.ConnectAsync(_host, _port).Wait(TIMEOUT_MS))
                {
                    throw new TimeoutException();
                }
                _stream = new SslStream(new InlineStream(_tcpClient.Client), false);
                _stream.AuthenticateAsClientAsync(_host, new X509CertificateCollection { certificate }, SslProtocols.Tls12, false).GetAwaiter().GetResult();

                byte[] clientId = Encoding.UTF8.GetBytes(_clientId);
                MemoryStream body = new MemoryStream();
                body.Write(new byte[] { 0, 4, (byte)'M', (byte)'Q', (byte)'T', (byte)'T', 4, 0x02, 0, KEEP_ALIVE_SECONDS }, 0, 10);
                WriteString(body, clientId);
                Send(0x10, body.ToArray());

                _stream.ReadTimeout = TIMEOUT_MS;
                int type = ReadByte();
                byte[] connack = ReadExactly(ReadRemainingLength());
                _stream.ReadTimeout = Timeout.Infinite;
                if (type != 0x20 || connack.Length != 2 || connack[1] != 0)
                {
                    throw new IOException("CONNACK refused");
                }

                _connected = true;
                new Thread(ReadLoop) { IsBackground = true, Name = "MqttReader " + _clientId }.Start();
                _keepAliveTimer = new Timer(_ => Send(0xC0, new byte[0]), null, KEEP_ALIVE_SECONDS * 500, KEEP_ALIVE_SECONDS * 500);
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        /// <summary>
        /// Subscribes to <paramref name="topic"/>. Returns false when not connected.
        /// </summary>
        public bool SubscribeToTopic(string topic)
        {
            MemoryStream body = new MemoryStream();
            WritePacketId(body);
            WriteString(body, Encoding.UTF8.GetBytes(topic));
            body.WriteByte(0);
            return Send(0x82, body.ToArray());
        }

        /// <summary>
        /// Unsubscribes from <paramref name="topic"/>. Returns false when not connected.
        /// </summary>
        public bool UnsubscribeFromTopic(string topic)
        {
            MemoryStream body = new MemoryStream();
            WritePacketId(body);
            WriteString(body, Encoding.UTF8.GetBytes(topic));
            return Send(0xA2, body.ToArray());
        }

        /// <summary>
        /// Publishes <paramref name="payload"/> (UTF-8) to <paramref name="topic"/>. Returns false when not connected.
        /// </summary>
        public bool PublishToTopic(string topic, string payload)
        {
            MemoryStream body = new MemoryStream();
            WriteString(body, Encoding.UTF8.GetBytes(topic));
            byte[] message = Encoding.UTF8.GetBytes(payload ?? string.Empty);
            body.Write(message, 0, message.Length);
            return Send(0x30, body.ToArray());
        }

        private void ReadLoop()
        {
            try
            {
                while (_connected)
                {
                    int header = ReadByte();
                    byte[] body = ReadExactly(ReadRemainingLength());
                    if ((header & 0xF0) == 0x30)
                    {
                        int topicLength = (body[0] << 8) | body[1];
                        string topic = Encoding.UTF8.GetString(body, 2, topicLength);
                        int start = 2 + topicLength + (((header & 0x06) != 0) ? 2 : 0);
                        byte[] message = new byte[body.Length - start];
                        Array.Copy(body, start, message, 0, message.Length);
                        MessagePublishReceived?.Invoke(this, new MqttMessagePublishReceivedArgs(topic, message));
                    }
                }
            }
            catch (Exception)
            {
            }
            Close();
        }

        private bool Send(byte header, byte[] body)
        {
            lock (_writeLock)
            {
                if (_stream == null)
                {
                    return false;
                }
                try
                {
                    MemoryStream packet = new MemoryStream();
                    packet.WriteByte(header);
                    int length = body.Length;
                    do
                    {
                        byte digit = (byte)(length % 128);
                        length /= 128;
                        packet.WriteByte((byte)(length > 0 ? digit | 0x80 : digit));
                    }
                    while (length > 0);
                    packet.Write(body, 0, body.Length);
                    _stream.WriteAsync(packet.ToArray(), 0, (int)packet.Length).GetAwaiter().GetResult();
                    return true;
                }
                catch (Exception)
                {
                    _connected = false;
                    return false;
                }
            }
        }

        private void Close()
        {
            _connected = false;
            _keepAliveTimer?.Dispose();
            lock (_writeLock)
            {
                _stream?.Dispose();
                _stream = null;
            }
            _tcpClient?.Close();
        }

        private void WritePacketId(MemoryStream body)
        {
            int id = Interlocked.Increment(ref _packetId) % 65535 + 1;
            body.WriteByte((byte)(id >> 8));
            body.WriteByte((byte)id);
        }

        private static void WriteString(MemoryStream body, byte[] value)
        {
            body.WriteByte((byte)(value.Length >> 8));
            body.WriteByte((byte)value.Length);
            body.Write(value, 0, value.Length);
        }

        private int ReadByte()
        {
            return ReadExactly(1)[0];
        }

        private int ReadRemainingLength()
        {
            int length = 0;
            int shift = 0;
            int digit;
            do
            {
                digit = ReadByte();
                length |= (digit & 0x7F) << shift;
                shift += 7;
            }
            while ((digit & 0x80) != 0);
            return length;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = _stream.ReadAsync(buffer, offset, count - offset).GetAwaiter().GetResult();
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// The socket under the TLS stream. Mono's SslStream runs each blocking read and write as a thread-pool task
        /// and waits for it, so a publish could wait for seconds while the tray's tasks hold the pool threads. Its
        /// asynchronous calls, which this class is given, do the I/O on the calling thread and return a finished task.
        /// </summary>
        private class InlineStream : NetworkStream
        {
            public InlineStream(Socket socket) : base(socket, false)
            {
            }

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                try
                {
                    return Task.FromResult(Read(buffer, offset, count));
                }
                catch (Exception e)
                {
                    return Task.FromException<int>(e);
                }
            }

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                try
                {
                    Write(buffer, offset, count);
                    return Task.CompletedTask;
                }
                catch (Exception e)
                {
                    return Task.FromException(e);
                }
            }
        }
    }
}
