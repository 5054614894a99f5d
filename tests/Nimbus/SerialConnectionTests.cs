/*
 * Runs file transfer, delete, calibration, sound, reboot and dispose through SerialConnection
 * against the device from the shared PipetteFixture. Most tests open a connection with
 * NimbusKit.OpenSerial, upload small files made with Temp, and check each operation's true or
 * false result; the first test builds its own ParserContainer instead, to show that shell replies
 * reach a parser the caller registered. The one control line that mutes the device is undone in a
 * finally block, so later tests in the collection get answers again.
 */
using System.IO;
using Nimbus;
using NimbusExample;
using Xunit;
using static Tests.Nimbus.NimbusKit;

namespace Tests.Nimbus
{
    /// <summary>The serial jobs through SerialConnection against stubs/pipette on a pty.</summary>
    [Collection("pipette")]
    public class SerialConnectionTests
    {
        private readonly PipetteFixture _pipette;

        public SerialConnectionTests(PipetteFixture pipette)
        {
            _pipette = pipette;
        }

        [Fact]
        public void OpenDetectsApplicationModeLogsInAndWriteLineReplyGoesToTheCallersParser()
        {
            var parsers = new ParserContainer();
            var parser = new FirmwareParser();
            parsers.AddParser(parser);
            // The caller's container goes into GetConnection, so the FirmwareParser added above
            // sees the shell's replies.
            SerialConnection connection = SerialConnection.GetConnection(_pipette.Port, t => { }, null, parsers, "secret");
            using (connection)
            {
                Assert.Equal(SerialConnection.ConnectionError.NO_ERROR, connection.Open());
                Assert.Equal(DeviceConnection.operationModeId.applicationMode, connection.OperationMode);
                // The shell answers only after the login.
                Assert.True(connection.WriteLine("version"));
                // Waits up to 3000 ms for the parser to see the version reply; a false result
                // fails the test instead of hanging it.
                Assert.True(parser.Done.Wait(3000));
                // Four dot-separated groups of digits, such as 1.30.0.100.
                Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", parser.Firmware);
            }
        }

        [Fact]
        public void FileToDeviceThenFileFromDeviceGivesTheSameBytes()
        {
            // A large random file and an empty one, so both the many-chunk case and the
            // zero-length case go through RoundTrip.
            byte[] big = Bytes(70000, 5);
            using (SerialConnection connection = OpenSerial(_pipette.Port))
            {
                Assert.Equal(big, RoundTrip(connection, "round70000.bin", big));
                // An empty upload comes back as an empty local file, not as a failure.
                Assert.Empty(RoundTrip(connection, "round0.bin", new byte[0]));
            }
        }

        [Fact]
        public void DeleteReportsDeletedErrorAndNoReply()
        {
            using (SerialConnection connection = OpenSerial(_pipette.Port))
            {
                Assert.True(connection.FileToDevice(Temp("gone.txt", new byte[] { 1 }), "del"));
                // The backslash form of the path is accepted; a second delete of the same file
                // returns false because the file is gone.
                Assert.True(connection.Delete(@"del\gone.txt"));
                Assert.False(connection.Delete(@"del\gone.txt"));
                Assert.True(connection.FileToDevice(Temp("busy.txt", new byte[] { 1 }), "del"));
                // With replies for busy.txt muted, Delete returns false instead of waiting
                // forever; the forward-slash path is accepted too.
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
            using (SerialConnection connection = OpenSerial(_pipette.Port))
            {
                Assert.True(connection.FileToDevice(Temp("c1.cal", new byte[] { 1 }), "CAL"));
                // After DeleteCalibrations the uploaded calibration file can no longer be fetched.
                Assert.True(connection.DeleteCalibrations());
                Assert.False(connection.FileFromDevice("CAL/c1.cal", Folder, 5000));
                Assert.True(connection.DeletePrograms());
            }
        }

        [Fact]
        public void BootloaderVersionCurrentCalibrationAndSound()
        {
            using (SerialConnection connection = OpenSerial(_pipette.Port))
            {
                Assert.True(connection.GetBootloaderVersion() > 0);
                // 120 is accepted and 99999 refused, so the device checks the range.
                Assert.True(connection.SetCurrentCalibration(120));
                Assert.False(connection.SetCurrentCalibration(99999));
                Assert.True(connection.FileToDevice(Temp("s1.wav", new byte[] { 1, 2 }), "SOUNDS"));
                // The sound file is uploaded to SOUNDS before LoadSound is asked for it.
                Assert.True(connection.LoadSound(1));
            }
        }

        [Fact]
        public void RebootDetectsTheDeviceAgain()
        {
            using (SerialConnection connection = OpenSerial(_pipette.Port))
            {
                Assert.True(connection.FileToDevice(Temp("ram.txt", new byte[] { 1 }), "ramfile"));
                // Reboot returns once the device is found again, already in applicationMode.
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
            // Opened without using, so Dispose can be called explicitly and its effect checked.
            SerialConnection connection = OpenSerial(_pipette.Port);
            Assert.True(connection.IsPortOpen());
            connection.Dispose();
            Assert.False(connection.IsPortOpen());
            // Reopening the same port succeeds, which shows Dispose released it.
            using (SerialConnection again = OpenSerial(_pipette.Port))
            {
                Assert.True(again.IsPortOpen());
            }
        }
    }
}
