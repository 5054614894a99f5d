using System.Threading;
using Nimbus;

namespace NimbusExample
{
    /// <summary>The caller's own parser: keeps the firmware version the pipette reports.</summary>
    public class FirmwareParser : Parser
    {
        public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        public string Firmware;

        public FirmwareParser() : base("^version: fw:")
        {
        }

        public override bool ParseCommand(string contents)
        {
            Firmware = contents.Substring("version: fw:".Length).Trim();
            Done.Set();
            return true;
        }
    }

    /// <summary>Keeps the pipette's line that confirms a saved file.</summary>
    public class SavedParser : Parser
    {
        public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        public string Line;

        public SavedParser() : base("^fsys: save: ")
        {
        }

        public override bool ParseCommand(string contents)
        {
            Line = contents;
            Done.Set();
            return true;
        }
    }
}
