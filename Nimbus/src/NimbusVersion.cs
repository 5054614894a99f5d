/*
 * Describes a device image's version as an XML "version" element: the manufacturer, product,
 * part-number, firmware and parameter strings, plus the machine name, user name, MAC address and
 * time. The last four are read again from the running system on every get. Their empty setters let
 * XmlSerializer include them, and it discards any incoming values.
 */
using System.Xml.Serialization;
using System.Net.NetworkInformation;

namespace Nimbus
{
    [XmlRoot("version")]
    public class NimbusVersion
    {
        [XmlElement(ElementName = "manufacturer")]
        public string ManufacturerName { get; set; }

        [XmlElement(ElementName = "product")]
        public string ProductName { get; set; }

        [XmlElement(ElementName = "partnumber")]
        public string ManufacturerPartNumber { get; set; }

        [XmlElement(ElementName = "firmware")]
        public string FirmwareVersion { get; set; }

        [XmlElement(ElementName = "parameter")]
        public string ParameterVersion { get; set; }

        [XmlElement(ElementName = "machine")]
        public string MachineName
        {
            get { return System.Environment.MachineName; }
            set { }     // Unused, but needed for XML serialization
        }

        [XmlElement(ElementName = "user")]
        public string UserName
        {
            get { return System.Environment.UserName; }
            set { }     // Unused, but needed for XML serialization
        }

        [XmlElement(ElementName = "mac")]
        public string MacAddress
        {
            get
            {
                // Uses the first interface in the returned order, whatever its kind; an empty list
                // yields "Unknown".
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                if (interfaces.Length != 0)
                    return interfaces[0].GetPhysicalAddress().ToString();
                else
                    return "Unknown";
            }
            set { } // Unused, but needed for XML serialization
        }

        [XmlElement(ElementName = "time")]
        public string ProgramTime
        {
            get
            {
                // The short date and short time follow the current culture and are joined by one
                // space.
                return System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString();
            }
            set { } // Unused, but needed for XML serialization
        }

        public NimbusVersion(string firmwareVersion, string parameterVersion)
        {
            FirmwareVersion = firmwareVersion;
            ParameterVersion = parameterVersion;
            ManufacturerName = "BrimerelFisher Scientific";
            ProductName = "E1-ClipTip";
            ManufacturerPartNumber = "xxxxxxxxxx";
        }

        /// <summary>
        /// XmlSerializer needs this constructor; the other three fixed strings stay null and are
        /// left out of the XML.
        /// </summary>
        public NimbusVersion()
        {
            FirmwareVersion = "????";
        }
    }
}
