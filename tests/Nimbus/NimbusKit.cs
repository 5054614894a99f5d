using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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

        /// <summary>S-record text: S1, S2 or S3 data records of 16 bytes and the matching S9, S8 or S7 end record.</summary>
        public static string Mot(int type, uint address, byte[] data, uint jump)
        {
            var text = new StringBuilder();
            for (int offset = 0; offset < data.Length; offset += 16)
            {
                text.AppendLine(Record("S" + type, type + 1, address + (uint)offset, data.Skip(offset).Take(16).ToArray()));
            }
            return text.AppendLine(Record("S" + (10 - type), type + 1, jump, new byte[0])).ToString();
        }

        private static string Record(string type, int addressBytes, uint address, byte[] data)
        {
            var bytes = new List<byte> { (byte)(addressBytes + data.Length + 1) };
            for (int i = addressBytes - 1; i >= 0; i--)
            {
                bytes.Add((byte)(address >> (8 * i)));
            }
            bytes.AddRange(data);
            bytes.Add((byte)~bytes.Sum(b => b));
            return type + string.Concat(bytes.Select(b => b.ToString("X2")));
        }
    }
}
