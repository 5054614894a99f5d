using Nimbus;
using NimbusExample;
using Xunit;
using static Tests.Nimbus.NimbusKit;

namespace Tests.Nimbus
{
    /// <summary>PegAppConnection with stubs/PegApp, started by the connection as .\PegApp.exe.</summary>
    [Collection("pipette")]
    public class PegAppConnectionTests
    {
        [Fact]
        public void WriteLineAndFileToDeviceThroughPegApp()
        {
            var saved = new SavedParser();
            var parsers = new ParserContainer();
            parsers.AddParser(saved);
            using (var connection = new PegAppConnection(t => { }, null, parsers))
            {
                Assert.Equal(DeviceConnection.operationModeId.applicationMode, connection.OperationMode);
                Assert.NotNull(Firmware(connection));
                Assert.True(connection.FileToDevice(Temp("peg.txt", new byte[] { 65, 66, 67 }), "ramfile/dialog"));
                Assert.True(saved.Done.Wait(3000));
                Assert.Equal("fsys: save: file ramfile/dialog/peg.txt 3 saved", saved.Line);
                // A reply longer than 255 bytes comes in one frame; the connection reads on.
                connection.WriteLine(new string('x', 300));
                Assert.NotNull(Firmware(connection));
                // A second connection cannot have the pipes; the one it left half made is finalized without harm.
                Assert.ThrowsAny<System.IO.IOException>(() => new PegAppConnection(t => { }, null, new ParserContainer()));
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }
    }
}
