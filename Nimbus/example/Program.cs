/*
 * Main strips "-v", requires a port, and then runs SerialJobs, SrecJobs, BootloaderJobs, the
 * optional BluetoothJobs and PegAppJobs in that order. Each job prints one line per call through
 * Show. Every connection gets Text as its text callback, so "-v" echoes the connection's text
 * indented with "  | ". FileJobs, FirmwareJobs and ServiceBootJobs take the DeviceConnection base
 * type, so the same call sequences run over the serial, boot loader and Bluetooth connections.
 * Generated data comes from seeded Random, so each run sends the same bytes, and the helper files
 * are deleted after use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Nimbus;
using static NimbusExample.SrecText;

namespace NimbusExample
{
    /// <summary>
    /// Runs the Nimbus jobs against a pipette and prints each result: the serial jobs, firmware and
    /// boot loader flashing, the service boot and Srec on the serial port given as first argument
    /// (e.g. COM5), the same jobs through BootloaderConnection, the Bluetooth jobs when a Bluetooth
    /// address is given as second argument, and the PegApp jobs through .\PegApp.exe. The files it
    /// sends (binaries and S-record images) are made here in the current folder. "-v" also prints
    /// the text the connections report.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Set once in Main before any job starts; Text reads it from inside connection callbacks.
        /// </summary>
        private static bool _verbose;

        private static void Show(string job, object result)
        {
            // The job text is left-aligned in a 52-character column so the results line up; a
            // longer job text pushes its result to the right.
            Console.WriteLine("{0,-52} {1}", job, result);
        }

        private static void Text(string text)
        {
            if (_verbose)
            {
                // A newline is added only when the text lacks a trailing "\n" (this also covers
                // "\r\n"), so lines that bring their own break are not doubled.
                Console.Write("  | " + text + (text.EndsWith("\n") ? "" : Environment.NewLine));
            }
        }

        /// <summary>Asks the pipette for its firmware version through the caller's own parser.</summary>
        private static string Firmware(DeviceConnection connection)
        {
            var parser = new FirmwareParser();
            // The parser is registered before the command is written so the reply cannot arrive
            // before it is listening.
            connection.Parsers.AddParser(parser);
            connection.WriteLine("version");
            // Waits at most 3000 ms for the parser to see the reply; on timeout "(no reply)" is
            // returned instead.
            string firmware = parser.Done.Wait(3000) ? parser.Firmware : "(no reply)";
            // The parser is removed whether or not a reply came, so repeated calls do not pile up
            // parsers in the container.
            connection.Parsers.RemoveParser(parser);
            return firmware;
        }

        private static byte[] Random(int length, int seed)
        {
            var data = new byte[length];
            // A fixed seed gives the same bytes on every run, e.g. Random(3000, 2) is always the
            // same irom image.
            new Random(seed).NextBytes(data);
            return data;
        }

        private static void FileJobs(DeviceConnection connection)
        {
            Directory.CreateDirectory("dl");
            // Two contents are used, 70000 random bytes and an empty array, giving
            // example70000.bin and example0.bin, so a zero-length transfer is tried as well.
            foreach (byte[] content in new[] { Random(70000, 1), new byte[0] })
            {
                string name = "example" + content.Length + ".bin";
                File.WriteAllBytes(name, content);
                Show("FileToDevice(" + name + ", \"ex\")", connection.FileToDevice(name, "ex"));
                bool back = connection.FileFromDevice("ex/" + name, "dl", 20000);
                // The downloaded file is read only when FileFromDevice returned true, since
                // otherwise dl/ may not hold it.
                Show("FileFromDevice(ex/" + name + ", \"dl\")", back + (back ? ", same bytes: " + File.ReadAllBytes("dl/" + name).SequenceEqual(content) : ""));
                File.Delete(name);
                File.Delete("dl/" + name);
            }
            Directory.Delete("dl");
            // The same file is deleted twice, so the second line shows the result for a file that
            // is already gone.
            Show("Delete(ex/example0.bin) stored", connection.Delete("ex/example0.bin"));
            Show("Delete(ex/example0.bin) again", connection.Delete("ex/example0.bin"));
        }

        private static void SerialJobs(string port)
        {
            Console.WriteLine("== SerialConnection on " + port);
            var parsers = new ParserContainer();
            var firmware = new FirmwareParser();
            // The parser is added to the container before GetConnection, so the version reply to
            // the WriteLine below can reach it.
            parsers.AddParser(firmware);
            SerialConnection connection = SerialConnection.GetConnection(port, Text, null, parsers, "secret");
            Show("Open", connection.Open());
            Show("OperationMode", connection.OperationMode);
            Show("WriteLine(\"version\")", connection.WriteLine("version"));
            Show("  own parser: firmware", firmware.Done.Wait(3000) ? firmware.Firmware : "(no reply)");
            parsers.RemoveParser(firmware);
            FileJobs(connection);
            Show("DeleteCalibrations", connection.DeleteCalibrations());
            Show("DeletePrograms", connection.DeletePrograms());
            Show("GetBootloaderVersion", connection.GetBootloaderVersion());
            Show("SetCurrentCalibration(120)", connection.SetCurrentCalibration(120));
            // A much larger number than 120, so both results can be compared side by side.
            Show("SetCurrentCalibration(99999)", connection.SetCurrentCalibration(99999));
            File.WriteAllBytes("s1.wav", new byte[] { 1, 2, 3 });
            Show("FileToDevice(s1.wav, SOUNDS)", connection.FileToDevice("s1.wav", "SOUNDS"));
            File.Delete("s1.wav");
            Show("LoadSound(1)", connection.LoadSound(1));
            Show("Reboot", connection.Reboot());
            // Printed again after Reboot so it can be compared with the mode shown right after
            // Open.
            Show("OperationMode", connection.OperationMode);

            // Firmware and service boot jobs run on the same open connection, before Dispose.
            FirmwareJobs(connection);
            ServiceBootJobs(connection);
            connection.Dispose();
            // Checked after Dispose to show the port state that Dispose leaves behind.
            Show("Dispose, IsPortOpen", connection.IsPortOpen());
        }

        private static void FirmwareJobs(DeviceConnection connection)
        {
            // irom is 3000 bytes and erom 2000; the last argument is false here and true in the
            // factory call below.
            Show("FlashFirmware(irom, erom, false)", connection.FlashFirmware(Random(3000, 2), Random(2000, 3), false));
            Show("  firmware now", Firmware(connection));
            Show("FlashFirmware(irom, erom, true) (factory)", connection.FlashFirmware(Random(3000, 4), Random(2000, 5), true));
            File.WriteAllBytes("iram.bin", Random(1000, 6));
            File.WriteAllBytes("eram.bin", Random(1000, 7));
            Show("FlashFirmware([iram.bin, eram.bin], 2.1.0.7, false)",
                connection.FlashFirmware(new List<string> { "iram.bin", "eram.bin" }, new NimbusVersion("2.1.0.7", "HwSimu"), false));
            Show("  firmware now", Firmware(connection));

            // GetBootloaderVersion is reached through whichever of the two concrete types the
            // connection is; it is called once before flashing and once after.
            Func<int> bootloaderVersion = () => connection is SerialConnection serial ? serial.GetBootloaderVersion() : ((BootloaderConnection)connection).GetBootloaderVersion();
            int bootver = bootloaderVersion();
            // The first Mot argument selects the record type, as in SrecJobs; the image text is
            // sent as its ASCII bytes.
            byte[] stage1 = Encoding.ASCII.GetBytes(Mot(3, 0x08000000, Random(300, 8), 0x08000000));
            byte[] stage2 = Encoding.ASCII.GetBytes(Mot(2, 0x010000, Random(200, 9), 0x010000));
            Show("FlashBootloaders(stage1, stage2)", connection.FlashBootloaders(stage1, stage2));
            File.WriteAllBytes("boot1.mot", stage1);
            // The same stage1 image, now passed as a one-file list instead of as bytes.
            Show("FlashBootloaders([boot1.mot])", connection.FlashBootloaders(new List<string> { "boot1.mot" }));
            File.Delete("boot1.mot");
            Show("  boot loader version before / after", bootver + " / " + bootloaderVersion());
        }

        private static void ServiceBootJobs(DeviceConnection connection)
        {
            File.WriteAllText("iramloader.mot", Mot(1, 0x1000, Random(777, 10), 0x1000));
            File.WriteAllText("eramloader.mot", Mot(3, 0x20000000, Random(500, 11), 0x20000000));
            File.WriteAllText("irom.mot", Mot(3, 0x08000000, Random(4000, 12), 0x08000000));
            File.WriteAllText("erom.mot", Mot(2, 0x600000, Random(1500, 13), 0x08000000));
            Show("SendBootloaderToTarget(iramloader.mot)", connection.SendBootloaderToTarget("iramloader.mot"));
            Show("  OperationMode", connection.OperationMode);
            // The single eramloader image; the call below sends irom and erom together, with the
            // same 460800.
            Show("SendFirmwareImageToTarget([eramloader.mot])", connection.SendFirmwareImageToTarget(new List<string> { "eramloader.mot" }, 460800));
            Show("  OperationMode", connection.OperationMode);
            Show("SendFirmwareImageToTarget([irom.mot, erom.mot])", connection.SendFirmwareImageToTarget(new List<string> { "irom.mot", "erom.mot" }, 460800));
            Show("  OperationMode", connection.OperationMode);
            // Set only by the callback handed to LoadFirmwareToRAM, so the printed value shows
            // whether that notification fired.
            bool booted = false;
            Show("LoadFirmwareToRAM(iram, eram, irom, erom)", connection.LoadFirmwareToRAM(File.ReadAllBytes("iramloader.mot"),
                File.ReadAllBytes("eramloader.mot"), File.ReadAllBytes("irom.mot"), File.ReadAllBytes("erom.mot"), () => booted = true));
            Show("  boot notification, OperationMode", booted + ", " + connection.OperationMode);
            foreach (string file in new[] { "iramloader.mot", "eramloader.mot", "irom.mot", "erom.mot" })
            {
                File.Delete(file);
            }
        }

        private static void SrecJobs()
        {
            Console.WriteLine("== Srec and MemoryArea");
            byte[] data = Random(100, 14);
            // Types 1, 2 and 3 are paired with end records 10 - type, i.e. S1/S9, S2/S8 and S3/S7.
            foreach (int type in new[] { 1, 2, 3 })
            {
                File.WriteAllText("image.mot", Mot(type, 0, data, 0x40));
                var srec = new Srec("image.mot");
                srec.SaveRawDataToFile("image.bin");
                Show("S" + type + "/S" + (10 - type) + ": StartAddress, ImageSize, IsContinuous, JumpAddress",
                    srec.StartAddress + ", " + srec.ImageSize + ", " + srec.IsContinuous + ", 0x" + srec.JumpAddress.Value.ToString("X"));
                Show("  BinaryData and SaveRawDataToFile give the data", srec.BinaryData.SequenceEqual(data) && File.ReadAllBytes("image.bin").SequenceEqual(data));
            }
            // Two S3 halves of 50 bytes, at 0x100 and at 0x200: the first ends at 0x131, so 0x132
            // to 0x1FF hold no data, which is the gap reported below.
            File.WriteAllText("image.mot", Mot(3, 0x100, data.Take(50).ToArray(), 0) + Mot(3, 0x200, data.Skip(50).ToArray(), 0x100));
            var gap = new Srec("image.mot");
            Show("with a gap: StartAddress, ImageSize, IsContinuous", "0x" + gap.StartAddress.ToString("X") + ", " + gap.ImageSize + ", " + gap.IsContinuous);
            gap.SaveBinarySrecToFile("image.bmot");
            byte[] binary = File.ReadAllBytes("image.bmot");
            // The first 6 bytes and the last 7 bytes of the binary S-record file, printed as hex
            // pairs.
            Show("SaveBinarySrecToFile: bytes, first record, end record", binary.Length + ", " + BitConverter.ToString(binary, 0, 6) + ", "
                + BitConverter.ToString(binary, binary.Length - 7));
            foreach (string file in new[] { "image.mot", "image.bin", "image.bmot" })
            {
                File.Delete(file);
            }
        }

        private static void BootloaderJobs(string port)
        {
            Console.WriteLine("== BootloaderConnection on " + port);
            BootloaderConnection connection = BootloaderConnection.GetConnection(port, Text, null, new ParserContainer(), "secret");
            Show("GetConnection: OperationMode", connection.OperationMode);
            Show("WriteLine(\"version\"), own parser: firmware", Firmware(connection));
            FileJobs(connection);
            Show("DeleteCalibrations", connection.DeleteCalibrations());
            Show("DeletePrograms", connection.DeletePrograms());
            Show("SetCurrentCalibration(120)", connection.SetCurrentCalibration(120));
            Show("Reboot", connection.Reboot());
            FirmwareJobs(connection);
            ServiceBootJobs(connection);
            // Times Dispose in milliseconds; IsPortOpen is read after it.
            var watch = Stopwatch.StartNew();
            connection.Dispose();
            Show("Dispose (ms), IsPortOpen", watch.ElapsedMilliseconds + ", " + connection.IsPortOpen());
        }

        private static void BluetoothJobs(string address)
        {
            Console.WriteLine("== BluetoothConnection to " + address);
            // Port "COM6" is only stored; Open connects by the address, with slowDetect true for
            // the mode detection.
            BluetoothConnection connection = BluetoothConnection.GetBluetoothConnection("COM6", Text, null, new ParserContainer(), "secret", "", true, address);
            Show("Open", connection.Open());
            Show("WriteLine(\"version\"), own parser: firmware", Firmware(connection));
            FileJobs(connection);
            connection.Dispose();
            BluetoothConnection nobody = BluetoothConnection.GetBluetoothConnection("COM9", Text, null, new ParserContainer(), "secret", "", true, "00AA00BB00CC");
            // Open gives up after 30 seconds at most, so an address nobody serves ends with an
            // error code instead of hanging.
            Show("Open to 00AA00BB00CC (nobody serves it)", nobody.Open());
            nobody.Dispose();
        }

        private static void PegAppJobs()
        {
            Console.WriteLine("== PegAppConnection");
            var connection = new PegAppConnection(Text, null, new ParserContainer());
            Show("new PegAppConnection: OperationMode", connection.OperationMode);
            Show("WriteLine(\"version\"), own parser: firmware", Firmware(connection));
            File.WriteAllText("PegTest.txt", "sent through PegApp");
            var saved = new SavedParser();
            // Registered before FileToDevice so the "fsys: save: " line the pipette sends for the
            // saved file is caught.
            connection.Parsers.AddParser(saved);
            Show("FileToDevice(PegTest.txt, ramfile/dialog)", connection.FileToDevice("PegTest.txt", "ramfile/dialog"));
            // Waits at most 3000 ms for that line.
            Show("  PegApp's pipette says", saved.Done.Wait(3000) ? saved.Line : "(nothing)");
            connection.Dispose();
            File.Delete("PegTest.txt");
        }

        private static int Main(string[] args)
        {
            _verbose = args.Contains("-v");
            // "-v" may stand anywhere; removing it leaves the port first and the optional
            // Bluetooth address second.
            args = args.Where(a => a != "-v").ToArray();
            if (args.Length < 1)
            {
                Console.WriteLine("usage: NimbusExample.exe COM<n> [<Bluetooth address>] [-v]");
                // 2 marks the usage error; a finished run returns 0.
                return 2;
            }
            SerialJobs(args[0]);
            SrecJobs();
            BootloaderJobs(args[0]);
            // The Bluetooth jobs run only when a second argument is given.
            if (args.Length > 1)
            {
                BluetoothJobs(args[1]);
            }
            PegAppJobs();
            return 0;
        }
    }
}
