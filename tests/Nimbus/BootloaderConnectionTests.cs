/*
 * Drives BootloaderConnection against the pipette on a pty. Open gets a connection and checks that
 * it starts in application mode. The tests cover file transfer and delete, flashing boot loaders
 * from S-record text made by Mot, a service boot that gets no answer, and loading firmware to RAM
 * followed by a Dispose that must return.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text;
using Nimbus;
using Xunit;
using static NimbusExample.SrecText;
using static Tests.Nimbus.NimbusKit;

namespace Tests.Nimbus
{
    /// <summary>BootloaderConnection against stubs/pipette on a pty.</summary>
    [Collection("pipette")]
    public class BootloaderConnectionTests
    {
        private readonly PipetteFixture _pipette;

        public BootloaderConnectionTests(PipetteFixture pipette)
        {
            _pipette = pipette;
        }

        private BootloaderConnection Open()
        {
            BootloaderConnection connection = BootloaderConnection.GetConnection(_pipette.Port, t => { }, null, new ParserContainer(), "secret");
            Assert.Equal(DeviceConnection.operationModeId.applicationMode, connection.OperationMode);
            return connection;
        }

        [Fact]
        public void GetConnectionThenFilesDeleteAndFlashBootloaders()
        {
            byte[] data = Bytes(70000, 20);
            using (BootloaderConnection connection = Open())
            {
                Assert.NotNull(Firmware(connection));
                Assert.Equal(data, RoundTrip(connection, "boot70000.bin", data));
                Assert.True(connection.Delete("up/boot70000.bin"));
                // The second delete of the same file must report false once the file is gone.
                Assert.False(connection.Delete("up/boot70000.bin"));
                Assert.True(connection.FileToDevice(Temp("quiet.txt", new byte[] { 1 }), "up"));
                // With quiet.txt muted, the delete must report false; unmute runs in finally so
                // later steps and tests get answers again.
                _pipette.Control("mute quiet.txt");
                try
                {
                    Assert.False(connection.Delete("up/quiet.txt"));
                }
                finally
                {
                    _pipette.Control("unmute");
                }
                // Boot loaders from a name without the lower-case ".mot": the source file stays as it was.
                byte[] mot = Encoding.ASCII.GetBytes(Mot(2, 0x010000, Bytes(200, 25), 0x010000));
                Assert.True(connection.FlashBootloaders(new List<string> { Temp("LOADER2.MOT", mot) }));
                Assert.Equal(mot, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "LOADER2.MOT")));
            }
        }

        [Fact]
        public void ServiceBootFailsWhenTheBootRomDoesNotAnswer()
        {
            string loader = Temp("bootloader.mot", Encoding.ASCII.GetBytes(Mot(1, 0x1000, Bytes(100, 26), 0x1000)));
            // The mute is set before Open and lifted in finally, so SendBootloaderToTarget must
            // report false and later tests are not affected.
            _pipette.Control("mute U3");
            try
            {
                using (BootloaderConnection connection = Open())
                {
                    Assert.False(connection.SendBootloaderToTarget(loader));
                }
            }
            finally
            {
                _pipette.Control("unmute");
            }
            // The pause gives the pipette time after the failed boot, because the next Open
            // asserts application mode and a firmware reply.
            Thread.Sleep(1500);
            using (BootloaderConnection connection = Open())
            {
                Assert.NotNull(Firmware(connection));
            }
        }

        [Fact]
        public void LoadFirmwareToRamThenDisposeReturns()
        {
            BootloaderConnection connection = Open();
            // 300 bytes of type 1 at 0x1000 give 19 S1 records, eighteen of 16 bytes and one of
            // 12, followed by S9; the 1000 bytes of type 3 give 63 S3 records and S7.
            Assert.True(connection.LoadFirmwareToRAM(Encoding.ASCII.GetBytes(Mot(1, 0x1000, Bytes(300, 21), 0x1000)),
                Encoding.ASCII.GetBytes(Mot(3, 0x20000000, Bytes(200, 22), 0x20000000)),
                Encoding.ASCII.GetBytes(Mot(3, 0x08000000, Bytes(1000, 23), 0x08000000)),
                Encoding.ASCII.GetBytes(Mot(2, 0x600000, Bytes(400, 24), 0x08000000)), null));
            Assert.Equal(DeviceConnection.operationModeId.applicationMode, connection.OperationMode);
            // Its reader blocks in ReadByte; the port's close must end it.
            var dispose = new Thread(connection.Dispose) { IsBackground = true };
            // Dispose runs on a background thread, so a hang fails the 3-second Join instead of
            // blocking the test run.
            dispose.Start();
            Assert.True(dispose.Join(3000));
            // After Dispose the port must be reported closed.
            Assert.False(connection.IsPortOpen());
        }
    }
}
