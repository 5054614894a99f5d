/*
 * Splits a byte block at a start address into checksummed records modelled on S-record types, and
 * maps each record type between a tag byte, an "S" string and the enum. ToSrecByteArrays cuts Data
 * into rows, each holding a type byte, a length, a four-byte big-endian address, a payload slice
 * and a checksum; ToString prints those rows as text lines. Static helpers build an end-of-block
 * record, which carries JumpAddress when it is set, and a baud-rate command, and both use the same
 * checksum. RowLength and JumpAddress are static, so every instance shares them, and they must be
 * set before records are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Nimbus
{
    public class MemoryArea
    {
        public static uint? JumpAddress { get; set; }
        /// <summary>
        /// Counts hex characters of a printed row, so ToSrecByteArrays halves it to get bytes;
        /// RowLength/2 must exceed 5, or no row gets payload bytes.
        /// </summary>
        public static int RowLength { get; set; }

        /// <summary>
        /// Address of Data[0]; each row's address is this plus the row's offset into Data.
        /// </summary>
        public uint StartAddress { get; set; }
        public List<byte> Data { get; set; }

        public enum RecordType
        {
            BlockHeader = 0,
            DataSeq2AddrBytes = 1,
            DataSeq3AddrBytes = 2,
            DataSeq4AddrBytes = 3,
            RecordCount = 4,
            EndOfBlock4AddrBytes = 5,
            EndOfBlock3AddrBytes = 6,
            EndOfBlock2AddrBytes = 7,
            Unknown,
        }

        /// <summary>
        /// Address bytes in each data record; the length byte counts these plus the checksum byte
        /// on top of the payload.
        /// </summary>
        private const byte addresslength = 4;

        public MemoryArea(uint address, List<byte> dataStart)
        {
            StartAddress = address;
            Data = dataStart;
        }

        /// <summary>
        /// With no JumpAddress the record is B7 01 FE: the checksum sums 0x01, and 0x01 ^ 0xFF
        /// gives 0xFE.
        /// </summary>
        public static List<byte> GetEndOfBlockRecord()
        {
            List<byte> retVal = new List<byte>();

            retVal.Add(MemoryArea.RecTypeToByte(MemoryArea.RecordType.EndOfBlock4AddrBytes));

            if (JumpAddress != null)
            {
                retVal.Add(5); // dataLength + address + crc
                retVal.Add((byte)((JumpAddress >> 24) & 0xFF));
                retVal.Add((byte)((JumpAddress >> 16) & 0xFF));
                retVal.Add((byte)((JumpAddress >> 8) & 0xFF));
                retVal.Add((byte)((JumpAddress >> 0) & 0xFF));
            }
            else
            {
                retVal.Add(1); // crc only
            }

            AddCrc(ref retVal);

            return retVal;
        }

        /// <summary>
        /// RecTypeToByte and ByteToRecType invert each other for the eight named types; Unknown
        /// maps to 0x00, which maps back to Unknown.
        /// </summary>
        public static byte RecTypeToByte(MemoryArea.RecordType recId)
        {
            switch (recId)
            {
                case RecordType.BlockHeader:
                    return 0xB0; // 1011 0000
                case RecordType.DataSeq2AddrBytes:
                    return 0xB1; // 1011 0001
                case RecordType.DataSeq3AddrBytes:
                    return 0xB2; // 1011 0010
                case RecordType.DataSeq4AddrBytes:
                    return 0xB3; // 1011 0011
                case RecordType.RecordCount:
                    return 0xB5; // 1011 0101
                case RecordType.EndOfBlock4AddrBytes:
                    return 0xB7;
                case RecordType.EndOfBlock3AddrBytes:
                    return 0xB8;
                case RecordType.EndOfBlock2AddrBytes:
                    return 0xB9;
                default:
                    return 0x00;
            }
        }

        public static MemoryArea.RecordType ByteToRecType(byte value)
        {
            switch (value)
            {
                case 0xB0:
                    return RecordType.BlockHeader;                   
                case 0xB1:
                    return RecordType.DataSeq2AddrBytes; 
                case 0xB2:
                    return RecordType.DataSeq3AddrBytes; 
                case 0xB3:
                    return RecordType.DataSeq4AddrBytes; 
                case 0xB5:
                    return RecordType.RecordCount;           
                case 0xB7:
                    return RecordType.EndOfBlock4AddrBytes;               
                case 0xB8:
                    return RecordType.EndOfBlock3AddrBytes; 
                case 0xB9:
                    return RecordType.EndOfBlock2AddrBytes;     
                default:
                    return RecordType.Unknown;
            }
        }

        public static string RecTypeToString(RecordType recId)
        {
            switch (recId)
            {
                case RecordType.BlockHeader:
                    return "S0";
                case RecordType.DataSeq2AddrBytes:
                    return "S1";
                case RecordType.DataSeq3AddrBytes:
                    return "S2";
                case RecordType.DataSeq4AddrBytes:
                    return "S3";
                case RecordType.RecordCount:
                    return "S5";
                case RecordType.EndOfBlock4AddrBytes:
                    return "S7";
                case RecordType.EndOfBlock3AddrBytes:
                    return "S8";
                case RecordType.EndOfBlock2AddrBytes:
                    return "S9";
                default:
                    return "??";
            }
        }

        /// <summary>
        /// Reads only the first two characters, so "S3..." with any tail is DataSeq4AddrBytes;
        /// input shorter than two characters gives Unknown.
        /// </summary>
        public static MemoryArea.RecordType StringToRecType(string record)
        {
            if (record.Length < 2)
            {
                return RecordType.Unknown;
            }
            switch(record.Substring(0,2))
            {
                case "S0":
                    return RecordType.BlockHeader;
                case "S1":
                    return RecordType.DataSeq2AddrBytes;
                case "S2":
                    return RecordType.DataSeq3AddrBytes;
                case "S3":
                    return RecordType.DataSeq4AddrBytes;
                case "S5":
                    return RecordType.RecordCount;
                case "S7":
                    return RecordType.EndOfBlock4AddrBytes;
                case "S8":
                    return RecordType.EndOfBlock3AddrBytes;
                case "S9":
                    return RecordType.EndOfBlock2AddrBytes;
                default:
                    return RecordType.Unknown;
            }
        }

        /// <summary>
        /// The tag byte becomes a two-character type such as "S7", or "??" if unknown, and each
        /// later byte becomes two uppercase hex digits; B7 01 FE prints as "S701FE".
        /// </summary>
        public static string ByteArrayToString(List<byte> row)
        {
            StringBuilder retVal = new StringBuilder();

            retVal.Append(RecTypeToString(ByteToRecType(row[0])));

            for (int i = 1; i < row.Count; ++i)
            {
                retVal.Append(string.Format("{0:X2}", row[i]));
            }

            return retVal.ToString();

        }

        /// <summary>
        /// Sends the low three bytes of baudrate, most significant first, so bits above 24 are
        /// lost. For 115200 (0x01C200) the bytes are BA 04 01 C2 00, and the checksum is
        /// (0x04+0x01+0xC2) ^ 0xFF = 0x38.
        /// </summary>
        public static List<byte> GetBaudrateCommand(int baudrate)
        {
            List<byte> retVal = new List<byte>();

            retVal.Add(0xBA);
            retVal.Add(0x04);
            retVal.Add((byte)(baudrate>>16));
            retVal.Add((byte)(baudrate>>8));
            retVal.Add((byte)(baudrate>>0));

            AddCrc(ref retVal);

            return retVal;
        }

        public override string ToString()
        {
            StringBuilder retVal = new StringBuilder();

            List<List<byte>> rows = ToSrecByteArrays();

            foreach (List<byte> record in rows)
            {
                retVal.AppendLine(ByteArrayToString(record));
            }

            return retVal.ToString();
        }

        /// <summary>
        /// The do-while makes at least one record even when Data is empty: a row with length 5 and
        /// no payload. With RowLength 42 a row holds 21 - 5 = 16 payload bytes, so 40 bytes of Data
        /// give rows of 16, 16 and 8 at StartAddress, +16 and +32.
        /// </summary>
        public List<List<byte>> ToSrecByteArrays()
        {
            int dataPos = 0;
            int recCount = 0;

            List<List<byte>> retVal = new List<List<byte>>();

            do
            {
                List<byte> newRow = new List<byte>();
                // Takes a full row, or whatever remains of Data for the last row.
                int currentRowDataLength = Math.Min(RowLength / 2 - (addresslength + 1), Data.Count - dataPos); //Divided by 2 because or hex to byte length conversion)
                AddRecTypeAddressAndLength(dataPos, currentRowDataLength + addresslength + 1, ref newRow);
                newRow.AddRange(Data.GetRange(dataPos, currentRowDataLength));
                dataPos += currentRowDataLength;
                AddCrc(ref newRow);
                retVal.Add(newRow);

                recCount++;
            } while (dataPos < Data.Count);

            return retVal;
        }

        /// <summary>
        /// Sums every byte after the type byte, wrapping modulo 256, then inverts the bits, so a
        /// record's bytes after the type byte sum to 0xFF.
        /// </summary>
        private static void AddCrc(ref List<byte> record)
        {
            byte crc = 0;
            // Skip first byte since it is record id
            for (int i = 1; i < record.Count; ++i)
            {
                crc += record[i];
            }
            crc ^= 0xFF;
            record.Add(crc);
        }

        /// <summary>
        /// datalen goes into a single byte, so values above 255 wrap. The address is written most
        /// significant byte first.
        /// </summary>
        private void AddRecTypeAddressAndLength(int offset, int datalen, ref List<byte> record)
        {
            record.Add(RecTypeToByte(RecordType.DataSeq4AddrBytes));
            record.Add((byte)datalen);
            record.Add((byte)((StartAddress + offset) >> 24));
            record.Add((byte)((StartAddress + offset) >> 16));
            record.Add((byte)((StartAddress + offset) >> 8));
            record.Add((byte)((StartAddress + offset) >> 0));
        }
    }
}
