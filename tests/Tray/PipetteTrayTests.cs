/*
 * Runs the tray program end to end under mono against pipette.py processes on a private Xvfb
 * display, and checks its behaviour by waiting for lines in the program's trace and in each
 * pipette's output. TrayDisplayFixture gives the test class one display with a trayer panel. Each
 * test creates a TrayRun, starts pipettes and the tray program in a fresh folder, and drives them
 * through pipette stdin and xdotool input. Output is gathered asynchronously into per-process
 * lists that WaitFor polls, so an index returned by one wait can start the next and enforce order.
 * Disposing the run ends the processes it left and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Tests.Tray
{
    /// <summary>
    /// An X display of its own (Xvfb with trayer, so the tray icon docks at the top left) for the tray
    /// programs these tests start; the test host's own DISPLAY is left alone.
    /// </summary>
    public sealed class TrayDisplayFixture : IDisposable
    {
        /// <summary>
        /// Created in the field initializer, so it already exists when the constructor reads its
        /// Display.
        /// </summary>
        private readonly XvfbFixture _xvfb = new XvfbFixture();
        private readonly Process _trayer;

        public TrayDisplayFixture()
        {
            Display = _xvfb.Display;
            // A null folder makes Start use the host's current directory; the display is passed so
            // trayer docks on the Xvfb screen.
            _trayer = TrayRun.Start("trayer", "--edge top --align left", null, Display);
        }

        public string Display { get; }

        public void Dispose()
        {
            // Trayer is ended and reaped before the display it draws on is disposed.
            _trayer.Kill();
            _trayer.WaitForExit();
            _xvfb.Dispose();
        }
    }

    /// <summary>
    /// One run as on a user's machine: stand-in pipettes and the tray program (TRACE) in a folder of their
    /// own, the tray program with its own temp folder. Lines of the trace and of each pipette are kept.
    /// </summary>
    public sealed class TrayRun : IDisposable
    {
        /// <summary>
        /// Folder the test assembly runs from; pipette.py, the tray executable and ptyshim.so are
        /// looked up there.
        /// </summary>
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _display;
        private readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// Captured stdout lines per kept process; each list is also its own lock, since the output
        /// handler adds to it on another thread while tests read it.
        /// </summary>
        private readonly Dictionary<Process, List<string>> _lines = new Dictionary<Process, List<string>>();

        public TrayRun(string display)
        {
            _display = display;
            // A random name under the system temp folder gives each run a folder of its own, used
            // as working directory by the pipettes and the tray program.
            Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // This tmp folder becomes the tray program's TMPDIR, and Dispose finds leftover
            // processes by that value.
            Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
        }

        public string Dir { get; }

        public Process Tray { get; private set; }

        /// <summary>
        /// Starts a process with all three standard streams redirected; stderr is drained and
        /// dropped, while stdout is left for Keep or left unread.
        /// </summary>
        internal static Process Start(string file, string args, string dir, string display)
        {
            var info = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = dir ?? Environment.CurrentDirectory,
            };
            // Any LD_PRELOAD in the host environment is dropped for processes started here.
            info.EnvironmentVariables.Remove("LD_PRELOAD");
            // A null display leaves DISPLAY as inherited; pipettes are started this way.
            if (display != null)
            {
                info.EnvironmentVariables["DISPLAY"] = display;
            }
            Process process = Process.Start(info);
            // An empty handler suffices: BeginErrorReadLine keeps reading stderr and the lines are
            // discarded.
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Registers a process for line capture and for cleanup in Dispose. The list is stored
        /// before BeginOutputReadLine, so Lines and WaitFor work at once; a null Data at end of
        /// stream is stored as an empty line.
        /// </summary>
        private Process Keep(Process process)
        {
            var lines = new List<string>();
            _lines[process] = lines;
            _processes.Add(process);
            process.OutputDataReceived += (sender, e) =>
            {
                lock (lines)
                {
                    lines.Add(e.Data ?? "");
                }
            };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>Plugs in a stand-in pipette (arguments as stubs/pipette takes them); returns it once ready.</summary>
        public Process Pipette(string args = "")
        {
            // The script path is quoted so a BinDir with spaces still works; the pipette runs in
            // the same folder as the tray program.
            Process pipette = Keep(Start("/usr/bin/python3", "\"" + Path.Combine(BinDir, "pipette.py") + "\" " + args, Dir, null));
            // Blocks up to the default 40 seconds until a line starting "ready COM" appears, so
            // Port can read it afterwards.
            WaitFor(pipette, "^ready COM");
            return pipette;
        }

        /// <summary>"COM&lt;n&gt;" the stand-in took.</summary>
        public string Port(Process pipette)
        {
            // Takes the first line starting "ready " and drops those six characters, so "ready
            // COM7" gives "COM7". Throws if there is no such line.
            return Lines(pipette).First(l => l.StartsWith("ready ")).Substring(6);
        }

        /// <summary>Starts the tray program with TRACE (ptyshim.so preloaded, MONO_IOMAP=all).</summary>
        public void StartTray()
        {
            // Unlike Start, only stdout is redirected, and Keep makes it the trace that Trace
            // waits on.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "BrimerelE1TrayApplication.exe") + "\" TRACE")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir,
            };
            info.EnvironmentVariables["DISPLAY"] = _display;
            // Dispose looks for this exact TMPDIR entry to find the processes to end.
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(Dir, "tmp");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(BinDir, "ptyshim.so");
            Tray = Keep(Process.Start(info));
        }

        /// <summary>
        /// Writes one command line to the pipette's stdin and flushes it right away.
        /// </summary>
        public void Control(Process pipette, string line)
        {
            pipette.StandardInput.WriteLine(line);
            pipette.StandardInput.Flush();
        }

        /// <summary>Unplugs a stand-in pipette.</summary>
        public void Unplug(Process pipette)
        {
            Control(pipette, "quit");
            // Fails the test if the pipette has not exited within five seconds of "quit".
            Assert.True(pipette.WaitForExit(5000));
        }

        /// <summary>
        /// Returns a copy taken under the list's lock, so callers can index it while lines keep
        /// arriving; a process never passed through Keep gives KeyNotFoundException.
        /// </summary>
        public List<string> Lines(Process process)
        {
            lock (_lines[process])
            {
                return _lines[process].ToList();
            }
        }

        /// <summary>Waits for a line of the process matching the pattern, after line <paramref name="from"/>; returns its index.</summary>
        public int WaitFor(Process process, string pattern, int from = 0, int seconds = 40)
        {
            var regex = new Regex(pattern);
            // Polls every 100 ms until the deadline, rescanning from "from" each pass. The index
            // is into the full list: a match at position 12 with from = 10 returns 12, ready to be
            // the next call's "from".
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                List<string> lines = Lines(process);
                for (int i = from; i < lines.Count; i++)
                {
                    if (regex.IsMatch(lines[i]))
                    {
                        return i;
                    }
                }
            }
            // The timeout message carries the pattern and every line captured so far.
            throw new TimeoutException("no line matching " + pattern + " in:\n" + string.Join("\n", Lines(process)));
        }

        /// <summary>Waits for a line of the tray program's trace.</summary>
        public int Trace(string pattern, int from = 0, int seconds = 40)
        {
            // Tray is null until StartTray has run.
            return WaitFor(Tray, pattern, from, seconds);
        }

        /// <summary>Chooses Exit in the tray icon's menu (the last item), as a user does.</summary>
        public void ClickExit()
        {
            // Right-clicks 12,12, where the fixture's trayer docks the icon, waits a second for
            // the menu, then Up and Return pick the entry. Each xdotool run is awaited before the
            // next starts.
            foreach (string args in new[] { "mousemove 12 12 click 3", "sleep 1 key Up", "key Return" })
            {
                Process xdotool = Start("xdotool", args, Dir, _display);
                xdotool.WaitForExit();
            }
        }

        /// <summary>
        /// Unplugs the pipettes and ends the tray program, and any restart helper and tray program it started
        /// (all of them carry its temp folder in their environment).
        /// </summary>
        public void Dispose()
        {
            // Tray is excluded because its stdin is not redirected; each other running process
            // gets "quit" and five seconds before it is killed.
            foreach (Process process in _processes.Where(p => p != Tray && !p.HasExited))
            {
                Control(process, "quit");
                if (!process.WaitForExit(5000))
                {
                    process.Kill();
                }
            }
            // /proc/<pid>/environ separates entries with NUL, so NULs on both sides match only a
            // whole entry; the NUL prepended to the file content lets the first entry match as
            // well.
            string tmp = "\0TMPDIR=" + Path.Combine(Dir, "tmp") + "\0";
            // Numeric folder names under /proc are process ids.
            foreach (string proc in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                // Reading environ or killing fails when the process has exited or cannot be read;
                // such entries are skipped.
                try
                {
                    if (("\0" + File.ReadAllText(proc + "/environ")).Contains(tmp))
                    {
                        Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill();
                    }
                }
                catch (Exception)
                {
                    // gone meanwhile
                }
            }
            // The recursive delete comes after the processes have been ended.
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// In the Nimbus tests' collection, so the tray programs started here do not load the machine while those
    /// time the stand-in's boot.
    /// </summary>
    [Collection("pipette")]
    public class PipetteTrayTests : IClassFixture<TrayDisplayFixture>
    {
        private readonly string _display;

        /// <summary>
        /// xUnit gives every test in the class the same fixture instance, so they share one
        /// display.
        /// </summary>
        public PipetteTrayTests(TrayDisplayFixture fixture)
        {
            _display = fixture.Display;
        }

        [Fact]
        public void UsbPipettesPresentAtStartAndPluggedInLaterAreConnectedAndReadTheirMetadata()
        {
            using (var run = new TrayRun(_display))
            {
                // The first pipette exists before the tray starts and the second only after it.
                run.Pipette("--serial PS000101");
                run.StartTray();
                run.Trace("PS000101 entry IsmProxyUninitialized");
                Process later = run.Pipette("--serial PS000102");
                run.Trace("open " + run.Port(later));
                run.Trace("PS000102 entry IsmProxyUninitialized");
            }
        }

        [Fact]
        public void APortThatFailsAPollDoesNotStopTheLaterPolls()
        {
            using (var run = new TrayRun(_display))
            {
                // A Bluetooth port whose address field is not hexadecimal makes the first poll throw.
                string bad = Path.Combine(run.Dir, "COM30.pnp");
                File.WriteAllText(bad, "Name=Standard Serial over Bluetooth link (COM30)\n"
                    + @"PNPDeviceID=BTHENUM\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\7&1D80ECD3&0&NOTHEX_C00000000" + "\n");
                run.StartTray();
                // The bad file stays until this trace line shows the first poll failed.
                run.Trace("InTheHand.Net.Personal: ");
                Thread.Sleep(3000);
                File.Delete(bad);
                // A pipette plugged in after the failure must still be opened.
                Process pipette = run.Pipette("--serial PS000103");
                run.Trace("open " + run.Port(pipette));
            }
        }

        [Fact]
        public void AnUnpluggedPipetteIsLostAndExitLogsOutTheUsbPipettesStillConnected()
        {
            using (var run = new TrayRun(_display))
            {
                Process stays = run.Pipette("--serial PS000201");
                Process unplugged = run.Pipette("--serial PS000202");
                run.StartTray();
                run.Trace("PS000201 entry IsmProxyUninitialized");
                run.Trace("PS000202 entry IsmProxyUninitialized");
                run.Unplug(unplugged);
                // The inner wait finds when PS000202 enters IsmLoose; its index starts the outer
                // wait, so the cancel line must come after it.
                run.Trace(run.Port(unplugged) + " +Canceling connection", run.Trace("PS000202 entry IsmLoose"));

                run.ClickExit();
                // Exit must end the tray within ten seconds; only then is "logout" awaited on the
                // pipette left plugged in.
                Assert.True(run.Tray.WaitForExit(10000));
                run.WaitFor(stays, "^logout$");
            }
        }

        [Fact]
        public void APipetteThatStopsAnsweringPingsIsReopenedAndAnswersAgain()
        {
            using (var run = new TrayRun(_display))
            {
                Process pipette = run.Pipette("--serial PS000301");
                string port = run.Port(pipette);
                run.StartTray();
                run.Trace("PS000301 entry IsmProxyUninitialized");
                run.Control(pipette, "mute tfc ping");
                // Chained waits: a Closing line for the port first, then a reopen of PS000301
                // after it.
                int reopened = run.Trace("PS000301 open " + port, run.Trace(port + " +Closing"));
                run.Control(pipette, "unmute");
                // After unmute, a pong must follow the reopen and a new IsmProxyUninitialized
                // entry must follow that pong.
                run.Trace("PS000301 entry IsmProxyUninitialized", run.Trace(port + " +tfc: pong", reopened));
            }
        }

        [Fact]
        public void ABluetoothPipetteIsConnectedAndAPairedDeviceOfAnotherNameIsIgnored()
        {
            // The process id as eight hex digits varies the address: "00AC" with id 0x1F40 gives
            // 00AC00001F40.
            string address = "00AC" + Process.GetCurrentProcess().Id.ToString("X8");
            // The paired key shares the last eight digits but starts with 00ad, so it names a
            // different device from the pipette.
            string paired = @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices\00ad" + address.Substring(4);
            using (var run = new TrayRun(_display))
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(paired))
                {
                    key.SetValue("Name", Encoding.ASCII.GetBytes("Headset\0"));
                }
                // COM20's device id carries the paired device's 00AD address, not the pipette's
                // 00AC one.
                File.WriteAllText(Path.Combine(run.Dir, "COM20.pnp"), "Name=Standard Serial over Bluetooth link (COM20)\n"
                    + @"PNPDeviceID=BTHENUM\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\7&1D80ECD3&0&00AD" + address.Substring(4) + "_C00000000\n");
                try
                {
                    run.Pipette("--serial PS000401 --bluetooth " + address);
                    run.StartTray();
                    run.Trace("PS000401 entry IsmProxyUninitialized");
                    Thread.Sleep(2000);
                    // After two more seconds exactly one IsmDetected entry must be in the trace.
                    Assert.Single(run.Lines(run.Tray), l => l.EndsWith(" entry IsmDetected"));
                }
                finally
                {
                    // Runs in finally so the key is removed even when an assertion fails.
                    Registry.LocalMachine.DeleteSubKeyTree(paired);
                }
            }
        }

        [Fact]
        public void ABluetoothOpenThatFailsIsRetriedUntilThePipetteAnswers()
        {
            using (var run = new TrayRun(_display))
            {
                // The 00AE prefix separates this address from the other tests'; the restart test
                // adds 1 to the id so its address differs from this one.
                Process pipette = run.Pipette("--serial PS000501 --bluetooth 00AE" + Process.GetCurrentProcess().Id.ToString("X8"));
                string port = run.Port(pipette);
                run.Control(pipette, "off");
                run.StartTray();
                // Two ordered Closing lines show the open failed at least twice before the pipette
                // is turned on.
                run.Trace(port + " +Closing", run.Trace(port + " +Closing"));
                run.Control(pipette, "on");
                run.Trace("PS000501 entry IsmProxyUninitialized");
            }
        }

        [Fact]
        public void RepeatedBluetoothRadioFailuresRestartTheProgram()
        {
            using (var run = new TrayRun(_display))
            {
                File.WriteAllText(Path.Combine(run.Dir, "radio.failed"), "");
                run.Pipette("--serial PS000502 --bluetooth 00AE" + (Process.GetCurrentProcess().Id + 1).ToString("X8"));
                run.StartTray();
                // Waits up to 90 seconds instead of the default 40.
                run.Trace("Note! Application was restarted by tskrstrt.exe", 0, 90);
            }
        }

        [Fact]
        public void TheBluetoothLinkIsDisconnectedWhenTheSamePipetteReadsItsMetadataOverUsb()
        {
            using (var run = new TrayRun(_display))
            {
                Process bluetooth = run.Pipette("--serial PS000601 --bluetooth 00AF" + Process.GetCurrentProcess().Id.ToString("X8"));
                run.StartTray();
                run.Trace("PS000601 entry IsmProxyUninitialized");
                Process usb = run.Pipette("--serial PS000601");
                // Chained waits: the USB port opens, then IsmProxyGetMetadata exits after that,
                // then the Bluetooth port closes after the metadata line.
                int metadata = run.Trace("PS000601 exit  IsmProxyGetMetadata", run.Trace("open " + run.Port(usb)));
                run.Trace(run.Port(bluetooth) + " +Closing", metadata);
            }
        }

        [Fact]
        public void SignOutOnThePipetteShowsTheNotSupportedDialogOnIt()
        {
            using (var run = new TrayRun(_display))
            {
                Process pipette = run.Pipette("--serial PS000701");
                run.StartTray();
                run.Trace("PS000701 entry IsmProxyUninitialized");
                run.Control(pipette, "event signout");
                // The pattern is anchored at both ends, so the whole dialog line must match.
                run.WaitFor(pipette, "^dialog 999 Error Not Supported: Delete linking from Brimerel Fisher Cloud or disconnect and retry.$");
            }
        }
    }
}
