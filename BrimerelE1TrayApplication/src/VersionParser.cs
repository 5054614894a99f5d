/*
 * Records the serial number and firmware version from the device's "version:" lines into the
 * dictionary it is given, which E1Manager shares as its _data. Only the first value of each key is
 * kept.
 */
using System.Collections.Generic;

namespace Brimerel.E1.TrayApplication
{
    public class VersionParser : Nimbus.Parser
    {
        public VersionParser(Dictionary<string, string> data) : base("^version:")
        {
            Data = data;
        }
        private string _idString = "version: serial:";
        private string _fwString = "version: fw:";
        private object infoLock = new object();

        public Dictionary<string, string> Data { get; private set; }

        public override bool ParseCommand(string contents)
        {
            var value = string.Empty;

            if (contents.StartsWith(_idString))
            {
                // Skips the prefix and the space after it. "version: serial: 12345" has a
                // 16-character prefix, so the value starts at index 17 and is "12345".
                value = contents.Substring(_idString.Length + 1, contents.Length - _idString.Length - 1);

                lock (infoLock)
                {
                    // A repeated serial line returns false and keeps the first value.
                    if (Data.ContainsKey("serial"))
                    {
                        return false;
                    }
                    Data.Add("serial", value);
                }
                return true;
            }

            if (contents.StartsWith(_fwString))
            {
                value = contents.Substring(_fwString.Length + 1, contents.Length - _fwString.Length - 1);

                lock (infoLock)
                {
                    // The same first-value-wins rule applies to the firmware version.
                    if (Data.ContainsKey("fw"))
                    {
                        return false;
                    }
                    Data.Add("fw", value);
                }
                return true;
            }

            return false;
        }
    }
}
