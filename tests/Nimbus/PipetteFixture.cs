using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests.Nimbus
{
    /// <summary>
    /// Starts stubs/pipette in the test folder (the test host's current folder, where Mono opens
    /// "COM&lt;n&gt;") and unplugs it at the end. The test host must have ptyshim.so preloaded
    /// (tests/test.runsettings does that).
    /// </summary>
    public sealed class PipetteFixture : IDisposable
    {
        private readonly Process _process;

        public PipetteFixture()
        {
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/pipette/pipette.py"));
            var info = new ProcessStartInfo("/usr/bin/python3", "\"" + script + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Environment.CurrentDirectory,
            };
            info.EnvironmentVariables.Remove("LD_PRELOAD");
            _process = Process.Start(info);
            Port = _process.StandardOutput.ReadLine().Split(' ')[1];
        }

        /// <summary>"COM&lt;n&gt;", the port the stand-in pipette is linked as.</summary>
        public string Port { get; }

        /// <summary>Sends a control line to the stand-in ("mute &lt;text&gt;", "unmute").</summary>
        public void Control(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
            System.Threading.Thread.Sleep(200);
        }

        public void Dispose()
        {
            Control("quit");
            if (!_process.WaitForExit(5000))
            {
                _process.Kill();
            }
        }
    }

    [CollectionDefinition("pipette")]
    public class PipetteCollection : ICollectionFixture<PipetteFixture>
    {
    }
}
