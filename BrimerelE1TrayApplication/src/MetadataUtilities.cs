/*
 * Maps instrument metadata JSON onto classes with Newtonsoft.Json: the root holds one instrument
 * under "metadata", and that instrument carries identifiers, a hardware version and a list of
 * slots. Each JSON key comes from a constant in InstrumentMetadataStrings, so changing a constant
 * changes the key read and written.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Brimerel.E1.TrayApplication
{
    public class TFCMetadata
    {
        [JsonProperty(InstrumentMetadataStrings.METADATA)]
        public InstrumentMetadata InstrumentMetadata { get; set; }
    }

    public class InstrumentMetadata
    {
        /// <summary>
        /// CpuId is bound to the "serialNumber" key, while SerialNumber below is bound to
        /// "secSerialNumber", so keep the two keys distinct when mapping.
        /// </summary>
        [JsonProperty(InstrumentMetadataStrings.CPU_ID)]
        public string CpuId { get; set; }

        [JsonProperty(InstrumentMetadataStrings.SERIAL)]
        public string SerialNumber { get; set; }

        [JsonProperty(InstrumentMetadataStrings.HW_VERSION)]
        public string HardwareVersion { get; set; }

        /// <summary>
        /// Stays null when the key is absent, since Newtonsoft leaves unmatched properties at their
        /// default.
        /// </summary>
        [JsonProperty(InstrumentMetadataStrings.SLOTS)]
        public List<Slot> Slots { get; set; }
    }

    public class Slot
    {
        /// <summary>
        /// The slot number is kept as a string, so it is neither parsed nor range-checked here.
        /// </summary>
        [JsonProperty(InstrumentMetadataStrings.SLOT_NUMBER)]
        public string Number { get; set; }

        [JsonProperty(InstrumentMetadataStrings.USER_NAME)]
        public string Username { get; set; }

        [JsonProperty(InstrumentMetadataStrings.E1_NAME)]
        public string E1Name { get; set; }

        [JsonProperty(InstrumentMetadataStrings.PRINCIPAL_ID)]
        public string PrincipalId { get; set; }
    }

    /// <summary>
    /// These are const so they can serve as JsonProperty attribute arguments, which must be
    /// compile-time values.
    /// </summary>
    public class InstrumentMetadataStrings
    {
        //INSTRUMENT
        public const string CURRENT_MODEL = "currmodel";
        public const string CURRENT_USER = "curruser";
        public const string CURRENT_USER_PATH = "curruserpath";
        public const string PRODUCT_CODE = "productCode";
        public const string CPU_ID = "serialNumber";
        public const string SERIAL = "secSerialNumber";
        public const string FW_VERSION = "fwVersion";
        public const string HW_VERSION = "hwVersion";
        public const string DEVICE_ID = "deviceId";

        //SLOTS
        public const string SLOT = "slot";
        public const string USER_NAME = "user";
        public const string E1_NAME = "pname";
        public const string PRINCIPAL_ID = "principalId";
        public const string SLOTS = "slots";
        public const string SLOT_NUMBER = "number";

        //ROOT	
        public const string METADATA = "metadata";
    }
}
