using System.IO;
using Nimbus;
using NimbusExample;
using Xunit;

namespace Tests.Nimbus
{
    /// <summary>What the Nimbus tests share: the caller's own parser, local files and S-record text.</summary>
    internal static class NimbusKit
    {
        /// <summary>The local folder as Windows writes it (MONO_IOMAP maps it).</summary>
        public static readonly string Folder = Path.GetTempPath().Replace('/', '\\');

        public static SerialConnection OpenSerial(string port)
        {
            SerialConnection connection = SerialConnection.GetConnection(port, t => { }, null, new ParserContainer(), "secret");
            Assert.Equal(SerialConnection.ConnectionError.NO_ERROR, connection.Open());
            return connection;
        }

        /// <summary>Asks the pipette for its firmware version; null when it does not answer.</summary>
        public static string Firmware(DeviceConnection connection)
        {
            var parser = new FirmwareParser();
            connection.Parsers.AddParser(parser);
            connection.WriteLine("version");
            parser.Done.Wait(3000);
            connection.Parsers.RemoveParser(parser);
            return parser.Firmware;
        }

        /// <summary>Writes a local file and gives its path in Windows form.</summary>
        public static string Temp(string name, byte[] data)
        {
            File.WriteAllBytes(Path.Combine(Path.GetTempPath(), name), data);
            return Folder + name;
        }

        /// <summary>Uploads data and fetches it back.</summary>
        public static byte[] RoundTrip(DeviceConnection connection, string name, byte[] data)
        {
            string file = Temp(name, data);
            Assert.True(connection.FileToDevice(file, "up"));
            File.Delete(file);
            Assert.True(connection.FileFromDevice("up/" + name, Folder, 20000));
            return File.ReadAllBytes(file);
        }

        public static byte[] Bytes(int length, int seed)
        {
            var data = new byte[length];
            new System.Random(seed).NextBytes(data);
            return data;
        }
    }
}
