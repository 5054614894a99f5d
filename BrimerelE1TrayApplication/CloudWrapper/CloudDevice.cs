using Newtonsoft.Json;

namespace Brimerel.E1.CloudWrapper
{
    /// <summary>
    /// The device registered by the device-connect call; serialized as the request body.
    /// </summary>
    public class CloudDevice
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// The parts of a device-connect response.
    /// </summary>
    public enum DeviceInitializationResponseParts
    {
        Certificate,
        Key,
        DeviceId
    }
}
