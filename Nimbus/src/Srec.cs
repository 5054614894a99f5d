using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Nimbus
{
    /// <summary>
    /// The Srec class reads SREC files, processes the data inside the file
    /// and provides methods for converting file contents to binary data. 
    /// It also holds information about jump addresses and is able to write binary files.
    /// The Srec class supports only contiguous memory areas.
    /// </summary>
    public class Srec
    {
        /// <summary>
        /// Default constructor.
        /// Initializes the internal list of contents and the number of raw data bytes
        /// to use on each line.
        /// </summary>
        public Srec()
        {
            contents = new List<MemoryArea>();
            // RowLength and JumpAddress belong to this object; MemoryArea's static members get
            // them only while records are built.
            RowLength = 40;
            JumpAddress = null;
        }

        /// <summary>
        /// The constructor Srec(filename) calls the default constructor and invokes
        /// the file reader with the given file name. 
        /// The result is a fully initialized Srec object containing the information
        /// from the input file.
        /// </summary>
        /// <param name="filename"></param>
        public Srec(string filename) : this()
        {
            ReadSrecFile(filename);
        }

        /// <summary>
        /// Checks if all binary data inside an Srec object has continuous addressing.
        /// Returns True if addresses are continuous,
        /// returns False if there are address gaps in the file.
        /// Returns True if the list is empty.
        /// </summary>
        public bool IsContinuous
        {
            get
            {
                // Any second area means an address gap, because AppendData merges every record
                // that continues an existing area; a single area counts as continuous only when it
                // starts at address zero.
                switch (contents.Count)
                {
                    case 0:
                        return true;
                    case 1:
                        if (contents[0].StartAddress == 0)
                            return true;
                        else
                            return false;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Returns the data from the Srec as a list of raw data bytes.
        /// </summary>
        public List<byte> BinaryData
        {
            get
            {
                List<byte> ls = new List<byte>();
                foreach (MemoryArea ma in contents)
                    ls.AddRange(ma.Data);
                return ls;
            }
        }

        /// <summary>
        /// Returns the total size, in bytes, of all data inside the Srec object.
        /// </summary>
        public int ImageSize
        {
            get
            {
                int size = 0;
                foreach (MemoryArea ma in contents)
                    size += ma.Data.Count;
                return size;
            }
        }

        /// <summary>
        /// Returns or sets the jump address of the Srec.
        /// </summary>
        public uint? JumpAddress
        {
            get
            {
                return jumpAddress;
            }
            set
            {
                jumpAddress = value;
            }
        }

        /// <summary>
        /// Returns or sets the number of SREC data records to use in each sub-row.
        /// This value indirectly controls the size of the ToString() result.
        /// The min is 12 to accommodate the four header bytes, the eight data
        /// bytes to use format 0 to generate a serial number, and the checksum.
        /// The max is 514 limited by parameters from the Nimbus.
        /// </summary>
        public int RowLength
        {
            get
            {
                return rowLength;
            }
            set
            {
                // Values outside 12..514 are ignored silently and the previous row length stays in
                // effect.
                if (value >= 12 && value <= 514)
                    rowLength = value;
            }
        }

        /// <summary>
        /// Returns a binary representation of the SREC, as byte arrays.
        /// </summary>
        public List<byte> SrecBinary
        {
            get
            {
                List<byte> ls = new List<byte>();
                MemoryArea.RowLength = rowLength;
                foreach (MemoryArea ma in contents)
                    foreach (List<byte> row in ma.ToSrecByteArrays())
                        ls.AddRange(row);
                return ls;
            }
        }

        /// <summary>
        /// Returns EndOfRecord data for the Srec.
        /// </summary>
        public List<byte> EndOfBlock
        {
            get
            {
                MemoryArea.JumpAddress = jumpAddress;
                if (contents.Count > 0)
                    return MemoryArea.GetEndOfBlockRecord();
                else
                    return new List<byte>();
            }
        }

        /// <summary>
        /// Returns the earliest or only start address found in the Srec data.
        /// All addresses are read from the SREC data.
        /// </summary>
        public uint StartAddress
        {
            get
            {
                // Throws ArgumentOutOfRangeException when nothing has been read, since the list of
                // areas is empty.
                return contents[0].StartAddress;
            }
        }

        /// <summary>
        /// Converts a SREC record from a string to a list of bytes and adds
        /// it to the structures in the Srec object.
        /// </summary>
        /// <param name="row">
        /// One line of SREC data from a source file.
        /// </param>
        public void AppendSrecord(string row)
        {
            try
            {
                List<byte> bytes = new List<byte>();
                // The record type sits in the first two characters; the hex pairs from position 2
                // on hold count, address, data and checksum, and the type byte replaces the
                // leading "S" character.
                row = row.Trim();
                MemoryArea.RecordType rt = MemoryArea.StringToRecType(row);
                bytes.Add(MemoryArea.RecTypeToByte(rt));
                for (int pos = 2; pos < row.Length; pos += 2)
                {
                    // Throws on any non-hex pair or on an odd trailing character; the catch below
                    // then drops the whole line.
                    byte b = Convert.ToByte(row.Substring(pos, 2), 16);
                    bytes.Add(b);
                }
                // The list passed on holds the type byte at index 0 and the count byte at index 1,
                // so address bytes start at index 2.
                AppendSrecord(bytes);
            }
            catch (Exception)
            {
                // Unrecognized record and content is expected
            }
        }

        /// <summary>
        /// Adds a list of bytes that represents one SREC data line
        /// without EOF and CRLF. The data is converted to a MemoryArea and
        /// added to the internal list of MemoryAreas.
        /// </summary>
        /// <param name="row">
        /// A list of bytes with SREC data formatted, except CRLF and EOF.
        /// </param>
        public void AppendSrecord(List<byte> row)
        {
            uint addr;
            // Data ranges skip the type, count and address bytes and drop the trailing checksum
            // byte; for a 2-byte address, count 8 gives row.Count 10 and data bytes 4..8, which is
            // five bytes.
            switch (MemoryArea.ByteToRecType(row[0]))
            {
                case MemoryArea.RecordType.DataSeq2AddrBytes:
                    addr = (uint)row[2] << 8;
                    addr += row[3];
                    // The checksum is not verified, so a corrupted data line is stored as read.
                    AppendData(addr, row.GetRange(4, row.Count - 5));
                    break;


                case MemoryArea.RecordType.DataSeq3AddrBytes:
                    addr = (uint)row[2] << 16;
                    addr += ((uint)row[3] << 8);
                    addr += row[4];
                    AppendData(addr, row.GetRange(5, row.Count - 6));
                    break;


                case MemoryArea.RecordType.DataSeq4AddrBytes:
                    addr = (uint)row[2] << 24;
                    addr += ((uint)row[3] << 16);
                    addr += ((uint)row[4] << 8);
                    addr += row[5];
                    AppendData(addr, row.GetRange(6, row.Count - 7));
                    break;


                case MemoryArea.RecordType.EndOfBlock4AddrBytes:
                    // The count byte must cover exactly four address bytes plus the checksum;
                    // other lengths leave JumpAddress unchanged.
                    if (row[1] == 5)        // Expected length
                    {
                        addr = (uint)row[2] << 24;
                        addr += ((uint)row[3] << 16);
                        addr += ((uint)row[4] << 8);
                        addr += row[5];
                        JumpAddress = addr;
                    }
                    break;


                case MemoryArea.RecordType.EndOfBlock3AddrBytes:
                    if (row[1] == 4)        // Expected length
                    {
                        addr = (uint)row[2] << 16;
                        addr += ((uint)row[3] << 8);
                        addr += row[4];
                        JumpAddress = addr;
                    }
                    break;


                case MemoryArea.RecordType.EndOfBlock2AddrBytes:
                    if (row[1] == 3)        // Expected length
                    {
                        addr = (uint)row[2] << 8;
                        addr += row[3];
                        JumpAddress = addr;
                    }
                    break;
                // Header, count and unknown record types are ignored.
                default:
                    break;
            }
        }

        /// <summary>
        /// Saves the raw data to a file. Addresses are not included, only data.
        /// </summary>
        /// <param name="filename">Name of file to save.</param>
        /// <returns> True if file could be saved, false if not.</returns>
        public bool SaveRawDataToFile(string filename)
        {
            List<byte> ls = new List<byte>();
            // Returns false without creating or truncating the file when no data has been read.
            if (contents.Count == 0)
                return false;
            foreach (MemoryArea ma in contents)
                ls.AddRange(ma.Data); 
            // FileMode.Create truncates an existing file; areas are written back to back, so gaps
            // between areas are lost.
            BinaryWriter bw = new BinaryWriter(File.Open(filename, FileMode.Create));
            bw.Write(ls.ToArray());
            bw.Close();
            return true;
        }

        /// <summary>
        /// Saves the contents of the Srec as a binary SREC file.
        /// </summary>
        /// <param name="filename">File name to save the data into.</param>
        public void SaveBinarySrecToFile(string filename)
        {
            // Unlike SaveRawDataToFile, an empty Srec still creates an empty file, because
            // SrecBinary and EndOfBlock both return empty lists.
            BinaryWriter bw = new BinaryWriter(File.Open(filename, FileMode.Create));
            bw.Write(SrecBinary.ToArray());
            bw.Write(EndOfBlock.ToArray());
            bw.Close();
        }

        /// <summary>
        /// Reads the entire file and stores its contents in a bare Srec file format.
        /// Use JumpAddress = 0 for the Nimbus.
        /// </summary>
        /// <param name="filename"> Name of file to read. </param>
        public void ReadBareFile(string filename)
        {
            // Reading the whole file into one array limits the image to int range.
            BinaryReader br = new BinaryReader(File.Open(filename, FileMode.Open, FileAccess.Read));
            byte[] data = br.ReadBytes((int)br.BaseStream.Length);
            br.Close();
            // Address 0 makes a single area starting at zero, so IsContinuous is true for a bare
            // image read into an empty Srec.
            AppendData(0, new List<byte>(data));
            JumpAddress = 0x00000000;
        }

        /// <summary>
        /// Reads SREC data from a file and builds an internal representation
        /// of the data contents. All data and jump addresses are handled.
        /// </summary>
        /// <param name="filename">
        /// Name of the SREC file that should be read.
        /// </param>
        public void ReadSrecFile(string filename)
        {
            StreamReader reader = new StreamReader(filename);
            try
            {
                // Every line goes through AppendSrecord, which swallows malformed lines, so only
                // I/O errors leave this loop early.
                while (!reader.EndOfStream)
                {
                    string row = reader.ReadLine();
                    AppendSrecord(row);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                reader.Dispose();
            }
        }

        /// <summary>
        /// Returns a text representation of the data stored in the internal structure.
        /// Each block of data is formatted as a SREC file would be and
        /// an EOF record is added to the resulting text.
        /// </summary>
        /// <returns>
        /// A string representing the content of the Srec object.
        /// </returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            MemoryArea.RowLength = rowLength;
            MemoryArea.JumpAddress = jumpAddress;
            foreach (MemoryArea ma in contents)
                sb.Append(ma.ToString());
            // A single end record closes the text, and only when there is data, which matches
            // EndOfBlock.
            if (contents.Count > 0)
                sb.Append(MemoryArea.ByteArrayToString(MemoryArea.GetEndOfBlockRecord()));
            return sb.ToString();
        }

        #region Members

        /// <summary>
        /// Holds all binary data that was added to the Srec object.
        /// Each contiguous memory area is referenced by address and holds its contents in a list.
        /// </summary>
        private List<MemoryArea> contents;

        /// <summary>
        /// The jump address and row length of this object.
        /// </summary>
        private uint? jumpAddress;
        private int rowLength;

        #endregion

        #region Methods 

        /// <summary>
        /// Works as a building method when a list of bytes is read from a file.
        /// Each entry of data is analyzed if it fits to an existing entry in
        /// the Srec, otherwise it is added as a new entry using the address.
        /// </summary>
        /// <param name="address"> 
        /// 2, 3 or 4 bytes long address for start of the data.
        /// </param>
        /// <param name="data">
        /// List of byte from one source file line.
        /// Convert to list of bytes with e.g. "...ToList()"
        /// </param>
        private void AppendData(uint address, List<byte> data)
        {
            // try to find contiguous areas in list of existing memory ranges
            foreach (Nimbus.MemoryArea ma in contents)
            {
                // Only appending directly after an area's end is merged; data that lands before an
                // area's start or overlaps it becomes a separate area. Example: area 0x1000 with
                // 0x20 bytes accepts a record at 0x1020.
                if (ma.StartAddress + ma.Data.Count == address)
                {
                    ma.Data.AddRange(data);
                    return;
                }
            }
            // not contiguous. 
            // Add as a new entry if not found
            MemoryArea newArea = new MemoryArea(address, data);
            // Areas keep their order of arrival rather than address order, so StartAddress returns
            // the first area read and not necessarily the lowest address.
            contents.Add(newArea);
        }

        #endregion

    }
}
