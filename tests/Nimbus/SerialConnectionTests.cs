using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Nimbus;
using Xunit;

namespace Tests.Nimbus
{
    /// <summary>The serial jobs through SerialConnection against stubs/pipette on a pty.</summary>
    [Collection("pipette")]
    public class SerialConnectionTests
    {
        private readonly PipetteFixture _pipette;
        private readonly List<string> _output = new List<string>();

        public SerialConnectionTests(PipetteFixture pipette)
        {
            _pipette = pipette;
        }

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

        private SerialConnection Open(ParserContainer parsers = null)
        {
            SerialConnection connection = SerialConnection.GetConnection(_pipette.Port, t => { lock (_output) _output.Add(t); }, null,
                parsers ?? new ParserContainer(), "secret");
            Assert.Equal(SerialConnection.ConnectionError.NO_ERROR, connection.Open());
            return connection;
        }

        private static string Firmware(DeviceConnection connection)
        {
            var parser = new FirmwareParser();
            connection.Parsers.AddParser(parser);
            connection.WriteLine("version");
            parser.Done.Wait(3000);
            connection.Parsers.RemoveParser(parser);
            return parser.Firmware;
        }

        /// <summary>Writes a local file and gives its path as Windows writes it (MONO_IOMAP maps it).</summary>
        private static string Temp(string name, byte[] data)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, data);
            return Folder + name;
        }

        private static readonly string Folder = Path.GetTempPath().Replace('/', '\\');

        [Fact]
        public void OpenDetectsApplicationModeAndLogsIn()
        {
            using (SerialConnection connection = Open())
            {
                Assert.Equal(DeviceConnection.operationModeId.applicationMode, connection.OperationMode);
                // The shell answers only after the login.
                Assert.NotNull(Firmware(connection));
            }
        }

        [Fact]
        public void WriteLineReplyGoesToTheCallersParser()
        {
            var parsers = new ParserContainer();
            var parser = new FirmwareParser();
            parsers.AddParser(parser);
            using (SerialConnection connection = Open(parsers))
            {
                Assert.True(connection.WriteLine("version"));
                Assert.True(parser.Done.Wait(3000));
                Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", parser.Firmware);
            }
        }

        [Fact]
        public void FileToDeviceThenFileFromDeviceGivesTheSameBytes()
        {
            var random = new Random(5);
            var big = new byte[70000];
            random.NextBytes(big);
            using (SerialConnection connection = Open())
            {
                foreach (byte[] data in new[] { big, new byte[0] })
                {
                    string file = Temp("round" + data.Length + ".bin", data);
                    Assert.True(connection.FileToDevice(file, "up"));
                    File.Delete(file);
                    Assert.True(connection.FileFromDevice("up/round" + data.Length + ".bin", Folder, 20000));
                    Assert.Equal(data, File.ReadAllBytes(file));
                }
            }
        }

        [Fact]
        public void DeleteReportsDeletedErrorAndNoReply()
        {
            using (SerialConnection connection = Open())
            {
                Assert.True(connection.FileToDevice(Temp("gone.txt", new byte[] { 1 }), "del"));
                Assert.True(connection.Delete(@"del\gone.txt"));
                Assert.False(connection.Delete(@"del\gone.txt"));
                Assert.True(connection.FileToDevice(Temp("busy.txt", new byte[] { 1 }), "del"));
                _pipette.Control("mute busy.txt");
                try
                {
                    Assert.False(connection.Delete("del/busy.txt"));
                }
                finally
                {
                    _pipette.Control("unmute");
                }
            }
        }

        [Fact]
        public void DeleteCalibrationsAndPrograms()
        {
            using (SerialConnection connection = Open())
            {
                Assert.True(connection.FileToDevice(Temp("c1.cal", new byte[] { 1 }), "CAL"));
                Assert.True(connection.DeleteCalibrations());
                Assert.False(connection.FileFromDevice("CAL/c1.cal", Folder, 5000));
                Assert.True(connection.DeletePrograms());
            }
        }

        [Fact]
        public void BootloaderVersionCurrentCalibrationAndSound()
        {
            using (SerialConnection connection = Open())
            {
                Assert.True(connection.GetBootloaderVersion() > 0);
                Assert.True(connection.SetCurrentCalibration(120));
                Assert.False(connection.SetCurrentCalibration(99999));
                Assert.True(connection.FileToDevice(Temp("s1.wav", new byte[] { 1, 2 }), "SOUNDS"));
                Assert.True(connection.LoadSound(1));
            }
        }

        [Fact]
        public void RebootDetectsTheDeviceAgain()
        {
            using (SerialConnection connection = Open())
            {
                Assert.True(connection.FileToDevice(Temp("ram.txt", new byte[] { 1 }), "ramfile"));
                Assert.True(connection.Reboot());
                Assert.Equal(DeviceConnection.operationModeId.applicationMode, connection.OperationMode);
                // RAM files are gone after the restart, and the shell answers again.
                Assert.False(connection.FileFromDevice("ramfile/ram.txt", Folder, 5000));
                Assert.NotNull(Firmware(connection));
            }
        }

        [Fact]
        public void DisposeClosesThePort()
        {
            SerialConnection connection = Open();
            Assert.True(connection.IsPortOpen());
            connection.Dispose();
            Assert.False(connection.IsPortOpen());
            using (SerialConnection again = Open())
            {
                Assert.True(again.IsPortOpen());
            }
        }
    }
}
