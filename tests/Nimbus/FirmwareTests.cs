/*
 * Runs the firmware, boot loader and service-boot operations of a SerialConnection against the
 * device that the shared PipetteFixture starts, opening a fresh connection in each test through
 * NimbusKit.OpenSerial. Images are random bytes from Bytes with fixed seeds, so every run writes
 * the same data, and S-record text comes from SrecText.Mot. Results are checked by reading files
 * back off the device with Fetch, by the connection's OperationMode, and by asking the shell for
 * its version. All tests share the "pipette" collection, so xUnit runs them one at a time with the
 * other tests on that port.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Nimbus;
using Xunit;
using static NimbusExample.SrecText;
using static Tests.Nimbus.NimbusKit;

namespace Tests.Nimbus
{
    /// <summary>Firmware and boot loader flashing and the service boot through SerialConnection.</summary>
    [Collection("pipette")]
    public class FirmwareTests
    {
        /// <summary>
        /// The shared fixture: gives the port name and sends control lines that change how the
        /// device answers.
        /// </summary>
        private readonly PipetteFixture _pipette;

        public FirmwareTests(PipetteFixture pipette)
        {
            _pipette = pipette;
        }

        /// <summary>
        /// Copies the device file into Folder, the temp folder in Windows form, with a limit of
        /// 20000, then reads it from the local temp folder under the file's last path part. A
        /// failed transfer fails the test before the read, and two fetched files with the same name
        /// overwrite each other locally.
        /// </summary>
        private static byte[] Fetch(DeviceConnection connection, string path)
        {
            Assert.True(connection.FileFromDevice(path, Folder, 20000));
            return File.ReadAllBytes(Path.Combine(Path.GetTempPath(), Path.GetFileName(path)));
        }

        [Fact]
        public void FlashFirmwareFromBytesGoesToFw0OrFw1()
        {
            // Different sizes and seeds, so an image written to the wrong place, or the two
            // swapped, shows up in the byte comparison.
            byte[] irom = Bytes(3000, 1), erom = Bytes(2000, 2);
            using (SerialConnection connection = OpenSerial(_pipette.Port))
            {
                // With false the first image lands in FW0, as the read back of FW0/iram.bin shows;
                // with true it lands in FW1.
                Assert.True(connection.FlashFirmware(irom, erom, false));
                Assert.Equal(DeviceConnection.operationModeId.applicationMode, connection.OperationMode);
                // After the reboot the pipette runs the firmware named by version.xml: this assembly's version.
                Assert.Equal(typeof(DeviceConnection).Assembly.GetName().Version.ToString(), Firmware(connection));
                Assert.Equal(irom, Fetch(connection, "FW0/iram.bin"));
                // Arguments swapped, so erom is now the image read back as FW1/iram.bin.
                Assert.True(connection.FlashFirmware(erom, irom, true));
                Assert.Equal(erom, Fetch(connection, "FW1/iram.bin"));
            }
        }

        [Fact]
        public void FlashFirmwareFromFilesWritesTheVersion()
        {
            // Temp returns the Windows-form path; the list order puts the iram image first.
            var files = new List<string> { Temp("iram.bin", Bytes(1000, 3)), Temp("eram.bin", Bytes(900, 4)) };
            using (SerialConnection connection = OpenSerial(_pipette.Port))
            {
                Assert.True(connection.FlashFirmware(files, new NimbusVersion("2.1.0.7", "HwSimu"), false));
                Assert.Equal("2.1.0.7", Firmware(connection));
                Assert.Contains("<firmware>2.1.0.7</firmware>", Encoding.UTF8.GetString(Fetch(connection, "FW0/version.xml")));
            }
        }

        [Fact]
        public void FlashBootloadersSendsBinarySrecordsAndFlashes()
        {
            // Two different record types and load addresses; in each image the fourth argument,
            // the jump address, equals the start.
            byte[] stage1 = Encoding.ASCII.GetBytes(Mot(3, 0x08000000, Bytes(300, 5), 0x08000000));
            byte[] stage2 = Encoding.ASCII.GetBytes(Mot(2, 0x010000, Bytes(200, 6), 0x010000));
            using (SerialConnection connection = OpenSerial(_pipette.Port))
            {
                // Read before flashing, because each successful FlashBootloaders call raises the
                // version by one and the checks below are relative to this value.
                int version = connection.GetBootloaderVersion();
                Assert.True(connection.FlashBootloaders(stage1, stage2));
                Assert.Equal(version + 1, connection.GetBootloaderVersion());
                // 300 bytes at 0x08000000: 20 records of 15 bytes, then the jump record.
                byte[] bmot = Fetch(connection, "BOOT/stage1.bmot");
                Assert.Equal(new byte[] { 0xB3, 0x14, 0x08, 0x00, 0x00, 0x00 }, bmot.Take(6));
                // 300 / 15 = 20 records of 22 bytes each in the file, plus a 7-byte jump record:
                // 440 + 7 = 447 bytes.
                Assert.Equal(20 * 22 + 7, bmot.Length);
                // A name without the lower-case ".mot": the source file stays as it was.
                string upper = Temp("LOADER1.MOT", stage2);
                // The list overload takes the file path instead of the image bytes.
                Assert.True(connection.FlashBootloaders(new List<string> { upper }));
                Assert.Equal(version + 2, connection.GetBootloaderVersion());
                // Compared with the bytes Temp wrote, so any rewrite of the local file would fail
                // here.
                Assert.Equal(stage2, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "LOADER1.MOT")));
            }
        }

        [Fact]
        public void ServiceBootLoadsLoaderThenImages()
        {
            string loader = Temp("iramloader.mot", Encoding.ASCII.GetBytes(Mot(1, 0x1000, Bytes(777, 7), 0x1000)));
            string eram = Temp("eramloader.mot", Encoding.ASCII.GetBytes(Mot(3, 0x20000000, Bytes(500, 8), 0x20000000)));
            string irom = Temp("irom.mot", Encoding.ASCII.GetBytes(Mot(3, 0x08000000, Bytes(4000, 9), 0x08000000)));
            using (SerialConnection connection = OpenSerial(_pipette.Port))
            {
                // Once the loader is sent, the connection reports bootloaderMode.
                Assert.True(connection.SendBootloaderToTarget(loader));
                Assert.Equal(DeviceConnection.operationModeId.bootloaderMode, connection.OperationMode);
                Assert.True(connection.SendFirmwareImageToTarget(new List<string> { eram }, 460800));
                // After the eram image the device is still in bootloaderMode; only the irom image
                // that follows brings it to applicationMode.
                Assert.Equal(DeviceConnection.operationModeId.bootloaderMode, connection.OperationMode);
                Assert.True(connection.SendFirmwareImageToTarget(new List<string> { irom }, 460800));
                Assert.Equal(DeviceConnection.operationModeId.applicationMode, connection.OperationMode);
            }
        }

        [Fact]
        public void ServiceBootFailsWhenTheBootRomDoesNotAnswer()
        {
            string loader = Temp("iramloader.mot", Encoding.ASCII.GetBytes(Mot(1, 0x1000, Bytes(100, 14), 0x1000)));
            // Control sends this line to the USB process; the finally block sends unmute even when
            // an assertion throws, so later tests get answers again.
            _pipette.Control("mute U3");
            try
            {
                using (SerialConnection connection = OpenSerial(_pipette.Port))
                {
                    Assert.False(connection.SendBootloaderToTarget(loader));
                }
            }
            finally
            {
                _pipette.Control("unmute");
            }
            // The waiter for the boot ROM's reply takes further bytes after its match.
            var waiter = new ByteStreamWaiter(new List<byte> { 0x52 }, new System.Threading.ManualResetEvent(false));
            Assert.False(waiter.ParseCharacter(0x52));
            Assert.True(waiter.ParseCharacter(0x41));
            // Waits 1.5 s, then reopens the port and asks for the version, which shows the failed
            // service boot left the device answering.
            System.Threading.Thread.Sleep(1500);
            using (SerialConnection connection = OpenSerial(_pipette.Port))
            {
                Assert.NotNull(Firmware(connection));
            }
        }

        [Fact]
        public void LoadFirmwareToRamNotifiesTheBoot()
        {
            // Set by the callback given as the last argument; asserting it right after the call
            // shows the callback ran before LoadFirmwareToRAM returned.
            bool booted = false;
            using (SerialConnection connection = OpenSerial(_pipette.Port))
            {
                // Four images: a type 1 loader, type 3 eram and irom images, and a type 2 image at
                // 0x600000 whose jump address is the irom start.
                Assert.True(connection.LoadFirmwareToRAM(Encoding.ASCII.GetBytes(Mot(1, 0x1000, Bytes(300, 10), 0x1000)),
                    Encoding.ASCII.GetBytes(Mot(3, 0x20000000, Bytes(200, 11), 0x20000000)),
                    Encoding.ASCII.GetBytes(Mot(3, 0x08000000, Bytes(1000, 12), 0x08000000)),
                    Encoding.ASCII.GetBytes(Mot(2, 0x600000, Bytes(400, 13), 0x08000000)), () => booted = true));
                Assert.True(booted);
                Assert.Equal(DeviceConnection.operationModeId.applicationMode, connection.OperationMode);
            }
        }
    }
}
