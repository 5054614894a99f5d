using System;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Brimerel.E1.CloudWrapper
{
    /// <summary>
    /// Client of the cloud's device-connect (registration) and broker-endpoint services.
    /// </summary>
    public class CloudManager
    {
        private readonly string _endpoint;
        private readonly string _region;

        /// <summary>
        /// Creates a client of the device-connect service at <paramref name="endpoint"/> for <paramref name="region"/>.
        /// </summary>
        public CloudManager(string endpoint, string region)
        {
            _endpoint = endpoint;
            _region = region;
        }

        /// <summary>
        /// The device being registered.
        /// </summary>
        public CloudDevice CloudDevice { get; set; }

        /// <summary>
        /// The body of the device-connect request (the serialized CloudDevice).
        /// </summary>
        public string PostJson { get; set; }

        /// <summary>
        /// POSTs PostJson to the device-connect endpoint with the authorization token and the region.
        /// </summary>
        /// <returns>The response body, or an empty string when the call failed.</returns>
        public string GetDeviceInitializeResponse(string authorizationToken)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.Headers[HttpRequestHeader.Authorization] = authorizationToken;
                    client.Headers["X-Region"] = _region;
                    return client.UploadString(_endpoint, "POST", PostJson);
                }
            }
            catch (WebException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Pulls a part out of a device-connect response: the certificate (PEM), the private key (PEM) or the device id.
        /// </summary>
        public static string ParseDeviceInitializationResponse(string response, DeviceInitializationResponseParts part)
        {
            JObject json = JObject.Parse(response);
            switch (part)
            {
                case DeviceInitializationResponseParts.Certificate:
                    return (string)json["certificatePem"];
                case DeviceInitializationResponseParts.Key:
                    return (string)json["privateKey"];
                default:
                    return (string)json["deviceId"];
            }
        }

        /// <summary>
        /// Asks the broker-endpoint service at <paramref name="url"/> for the MQTT broker's host and port.
        /// </summary>
        public Tuple<string, int> GetMqttEndpointDetails(string url)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers["X-Region"] = _region;
                JObject json = JObject.Parse(client.DownloadString(url));
                return new Tuple<string, int>((string)json["host"], (int)json["port"]);
            }
        }
    }
}
