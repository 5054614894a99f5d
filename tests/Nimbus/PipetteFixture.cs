using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests.Nimbus
{
    /// <summary>
    /// Starts two stubs/pipette stand-ins in the test folder (the test host's current folder, where
    /// Mono opens "COM&lt;n&gt;" and the InTheHand stand-in finds "&lt;ADDRESS&gt;.rfcomm"): one on
    /// USB, one in Bluetooth mode. They are unplugged at the end. The test host must have
    /// ptyshim.so preloaded (tests/obj/test.runsettings does that).
    /// </summary>
    public sealed class PipetteFixture : IDisposable
    {
        private readonly Process _usb;
        private readonly Process _bluetooth;

        public PipetteFixture()
        {
            _usb = Start(out string port);
            Port = port;
            Address = "00AB" + Process.GetCurrentProcess().Id.ToString("X8");
            _bluetooth = Start(out _, "--bluetooth " + Address);
        }

        /// <summary>"COM&lt;n&gt;", the port the USB stand-in is linked as.</summary>
        public string Port { get; }

        /// <summary>The Bluetooth address the Bluetooth stand-in serves.</summary>
        public string Address { get; }

        private static Process Start(out string port, string arguments = "")
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pipette.py");
            var info = new ProcessStartInfo("/usr/bin/python3", "\"" + script + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Environment.CurrentDirectory,
            };
            info.EnvironmentVariables.Remove("LD_PRELOAD");
            Process process = Process.Start(info);
            port = process.StandardOutput.ReadLine().Split(' ')[1];
            return process;
        }

        /// <summary>Sends a control line to the USB stand-in ("mute &lt;text&gt;", "unmute").</summary>
        public void Control(string line)
        {
            Control(_usb, line);
        }

        /// <summary>Sends a control line to the Bluetooth stand-in ("off", "on").</summary>
        public void ControlBluetooth(string line)
        {
            Control(_bluetooth, line);
        }

        private static void Control(Process process, string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
            System.Threading.Thread.Sleep(200);
        }

        public void Dispose()
        {
            foreach (Process process in new[] { _usb, _bluetooth })
            {
                Control(process, "quit");
                if (!process.WaitForExit(5000))
                {
                    process.Kill();
                }
            }
        }
    }

    [CollectionDefinition("pipette")]
    public class PipetteCollection : ICollectionFixture<PipetteFixture>
    {
    }
}
