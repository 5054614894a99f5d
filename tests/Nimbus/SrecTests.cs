/*
 * Checks Srec against S-record text built by SrecText.Mot, for each record type 1 to 3 and for an
 * image split across two address ranges. Each test writes a .mot file to the temp folder, builds
 * an Srec from it, compares its addresses, size, continuity and BinaryData with the random input,
 * and then checks the raw or binary file it saves.
 */
using System.IO;
using System.Linq;
using Nimbus;
using Xunit;
using static NimbusExample.SrecText;
using static Tests.Nimbus.NimbusKit;

namespace Tests.Nimbus
{
    /// <summary>Srec and MemoryArea; in the pipette collection because both keep static state.</summary>
    [Collection("pipette")]
    public class SrecTests
    {
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void ReadsMotFileAndSavesRawData(int type)
        {
            byte[] data = Bytes(100, type);
            string mot = Path.Combine(Path.GetTempPath(), "image.mot"), raw = Path.Combine(Path.GetTempPath(), "image.bin");
            // Start address 0 and jump address 0x40; the 100 bytes form one run, so IsContinuous
            // holds and ImageSize is 100.
            File.WriteAllText(mot, Mot(type, 0, data, 0x40));
            var srec = new Srec(mot);
            Assert.Equal(0u, srec.StartAddress);
            Assert.Equal(100, srec.ImageSize);
            Assert.True(srec.IsContinuous);
            Assert.Equal(0x40u, srec.JumpAddress);
            Assert.Equal(data, srec.BinaryData);
            Assert.True(srec.SaveRawDataToFile(raw));
            Assert.Equal(data, File.ReadAllBytes(raw));
        }

        [Fact]
        public void FileWithGapIsNotContinuousAndSavesBinarySrecords()
        {
            byte[] data = Bytes(30, 4);
            string mot = Path.Combine(Path.GetTempPath(), "gap.mot"), bmot = Path.Combine(Path.GetTempPath(), "gap.bmot");
            // Two texts joined: 10 bytes at 0x100 and 20 at 0x200; only the jump address of the
            // second one, 0x100, is expected.
            File.WriteAllText(mot, Mot(3, 0x100, data.Take(10).ToArray(), 0) + Mot(3, 0x200, data.Skip(10).ToArray(), 0x100));
            var srec = new Srec(mot);
            // Another Srec leaves this one's jump address as it was (the end record below has it).
            new Srec();
            Assert.Equal(0x100u, srec.JumpAddress);
            Assert.False(srec.IsContinuous);
            Assert.Equal(0x100u, srec.StartAddress);
            // BinaryData is the 30 bytes joined with nothing between them for the gap.
            Assert.Equal(data, srec.BinaryData);
            srec.SaveBinarySrecToFile(bmot);
            // 10 bytes at 0x100, 15 + 5 at 0x200, then the end record with jump address 0x100.
            byte[] binary = File.ReadAllBytes(bmot);
            // Each record takes 7 bytes more than its data: 10 + 7, 15 + 7, 5 + 7, and 7 for the
            // end record, 58 in all.
            Assert.Equal(17 + 22 + 12 + 7, binary.Length);
            Assert.Equal(new byte[] { 0xB3, 0x0F, 0, 0, 1, 0 }.Concat(data.Take(10)), binary.Take(16));
            Assert.Equal(new byte[] { 0xB3, 0x14, 0, 0, 2, 0 }, binary.Skip(17).Take(6));
            Assert.Equal(new byte[] { 0xB7, 0x05, 0, 0, 1, 0, 0xF9 }, binary.Skip(51));
        }
    }
}
