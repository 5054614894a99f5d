/*
 * Builds Motorola S-record text. Mot cuts the data into 16-byte chunks and has Record write each
 * one as a data record at address plus offset. It then adds the end record, whose type pairs with
 * the data type and whose address field holds the jump address. Empty data gives the end record
 * alone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NimbusExample
{
    /// <summary>Makes .mot files for the jobs that read them.</summary>
    public static class SrecText
    {
        /// <summary>S-record text (S1, S2 or S3 data records, 16 bytes each, and the matching end record).</summary>
        public static string Mot(int type, uint address, byte[] data, uint jump)
        {
            var text = new StringBuilder();
            int addressBytes = type + 1;
            for (int offset = 0; offset < data.Length; offset += 16)
            {
                byte[] chunk = data.Skip(offset).Take(16).ToArray();
                text.AppendLine(Record("S" + type, addressBytes, address + (uint)offset, chunk));
            }
            // S1, S2 and S3 pair with S9, S8 and S7; the address width is type plus one byte.
            text.AppendLine(Record("S" + (10 - type), addressBytes, jump, new byte[0]));
            return text.ToString();
        }

        private static string Record(string type, int addressBytes, uint address, byte[] data)
        {
            var bytes = new List<byte> { (byte)(addressBytes + data.Length + 1) };
            for (int i = addressBytes - 1; i >= 0; i--)
            {
                bytes.Add((byte)(address >> (8 * i)));
            }
            bytes.AddRange(data);
            // The checksum is the low byte of the ones' complement of the sum of the count,
            // address and data bytes; a sum of 0x1FE gives 0x01.
            bytes.Add((byte)~bytes.Sum(b => b));
            return type + string.Concat(bytes.Select(b => b.ToString("X2")));
        }
    }
}
