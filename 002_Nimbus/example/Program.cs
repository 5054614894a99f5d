using System;
using System.IO;
using System.Linq;
using System.Threading;
using Nimbus;

namespace NimbusExample
{
    /// <summary>
    /// Opens a pipette on the serial port given as argument (e.g. COM5) and runs the Nimbus jobs,
    /// printing each result. Files are made and fetched in the current folder.
    /// </summary>
    internal static class Program
    {
        /// <summary>The caller's own parser: keeps the firmware version the pipette reports.</summary>
        private class FirmwareParser : Parser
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

        private static void Show(string job, object result)
        {
            Console.WriteLine("{0,-45} {1}", job, result);
        }

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: NimbusExample.exe COM<n>");
                return 2;
            }
            bool verbose = args.Contains("-v");
            var parsers = new ParserContainer();
            var firmware = new FirmwareParser();
            parsers.AddParser(firmware);
            SerialConnection connection = SerialConnection.GetConnection(args[0],
                text => { if (verbose) Console.Write("  | " + text); }, null, parsers, "secret");

            Show("Open", connection.Open());
            Show("OperationMode", connection.OperationMode);
            Show("WriteLine(\"version\")", connection.WriteLine("version"));
            Show("  own parser: firmware", firmware.Done.Wait(3000) ? firmware.Firmware : "(no reply)");

            var data = new byte[70000];
            new Random(1).NextBytes(data);
            Directory.CreateDirectory("dl");
            foreach (byte[] content in new[] { data, new byte[0] })
            {
                string name = "example" + content.Length + ".bin";
                File.WriteAllBytes(name, content);
                Show("FileToDevice(" + name + ", \"ex\")", connection.FileToDevice(name, "ex"));
                bool back = connection.FileFromDevice("ex/" + name, "dl", 20000);
                Show("FileFromDevice(ex/" + name + ", \"dl\")", back + (back ? ", same bytes: " + File.ReadAllBytes("dl/" + name).SequenceEqual(content) : ""));
                File.Delete(name);
                File.Delete("dl/" + name);
            }
            Directory.Delete("dl");

            Show("Delete(ex/example0.bin) stored", connection.Delete("ex/example0.bin"));
            Show("Delete(ex/example0.bin) again", connection.Delete("ex/example0.bin"));
            Show("DeleteCalibrations", connection.DeleteCalibrations());
            Show("DeletePrograms", connection.DeletePrograms());
            Show("GetBootloaderVersion", connection.GetBootloaderVersion());
            Show("SetCurrentCalibration(120)", connection.SetCurrentCalibration(120));
            Show("SetCurrentCalibration(99999)", connection.SetCurrentCalibration(99999));
            File.WriteAllBytes("s1.wav", new byte[] { 1, 2, 3 });
            Show("FileToDevice(s1.wav, SOUNDS)", connection.FileToDevice("s1.wav", "SOUNDS"));
            File.Delete("s1.wav");
            Show("LoadSound(1)", connection.LoadSound(1));
            Show("Reboot", connection.Reboot());
            Show("OperationMode", connection.OperationMode);
            connection.Dispose();
            Show("Dispose, IsPortOpen", connection.IsPortOpen());
            return 0;
        }
    }
}
