/*
 * Runs BluetoothConnection against the pipette of PipetteFixture, which the "pipette" collection
 * shares. It covers a successful open with a firmware query and a 70000-byte file round trip, a
 * link that the pipette drops, and an address that nobody serves.
 */
using Nimbus;
using Xunit;
using static Tests.Nimbus.NimbusKit;

namespace Tests.Nimbus
{
    /// <summary>BluetoothConnection over stubs/InTheHand to stubs/pipette in Bluetooth mode.</summary>
    [Collection("pipette")]
    public class BluetoothConnectionTests
    {
        private readonly PipetteFixture _pipette;

        public BluetoothConnectionTests(PipetteFixture pipette)
        {
            _pipette = pipette;
        }

        [Fact]
        public void OpenThenWriteLineAndFiles()
        {
            byte[] data = Bytes(70000, 30);
            using (BluetoothConnection connection = BluetoothConnection.GetBluetoothConnection("COM6", t => { }, null, new ParserContainer(), "secret", "", true, _pipette.Address))
            {
                Assert.Equal(SerialConnection.ConnectionError.NO_ERROR, connection.Open());
                Assert.NotNull(Firmware(connection));
                Assert.Equal(data, RoundTrip(connection, "bt70000.bin", data));
            }
        }

        [Fact]
        public void ALinkClosedByThePipetteIsReportedAndWritesOnItFail()
        {
            var disconnected = new System.Threading.ManualResetEventSlim();
            using (BluetoothConnection connection = BluetoothConnection.GetBluetoothConnection("COM7", t => { }, c => disconnected.Set(), new ParserContainer(), "secret", "", true, _pipette.Address))
            {
                Assert.Equal(SerialConnection.ConnectionError.NO_ERROR, connection.Open());
                // Switching the pipette's Bluetooth off drops the link, and the disconnect
                // callback must run within 5 seconds.
                _pipette.ControlBluetooth("off");
                try
                {
                    Assert.True(disconnected.Wait(5000));
                    // The result of the first write is not checked, since it can still be accepted
                    // locally; after 500 ms the next write must report false.
                    connection.WriteLine("version");
                    System.Threading.Thread.Sleep(500);
                    Assert.False(connection.WriteLine("version"));
                }
                finally
                {
                    // Bluetooth is turned back on in finally, so later tests in the collection can
                    // still reach the pipette.
                    _pipette.ControlBluetooth("on");
                }
            }
        }

        [Fact]
        public void OpenToAnUnservedAddressFails()
        {
            // No port is published for this address, so the connect fails and Open reports
            // COULD_NOT_OPEN_PORT.
            using (BluetoothConnection connection = BluetoothConnection.GetBluetoothConnection("COM9", t => { }, null, new ParserContainer(), "secret", "", true, "00AA00BB00CC"))
            {
                Assert.Equal(SerialConnection.ConnectionError.COULD_NOT_OPEN_PORT, connection.Open());
            }
        }
    }
}
