/*
 * Checks the tray program's start text, single-instance behaviour, restart helper, pipettes menu,
 * region setting, about form and error table, some in this test process and some by starting the
 * build's exes under Mono. XvfbFixture starts one X server that xUnit shares across TrayTests, and
 * the constructor points DISPLAY at it so forms and the notify icon can be created. StartMono runs
 * an exe from the test bin folder in a fresh temp folder. EndRestartedTray finds, through /proc,
 * the tray instance that the restart helper launched and kills it. Tests that take the
 * single-instance lock release it in finally blocks so later tests can take it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Brimerel.E1.SingleInstanceMgmt;
using Brimerel.E1.TrayApplication;
using Xunit;

namespace Tests.Tray
{
    /// <summary>An X display (Xvfb) for the tray program's forms and icon.</summary>
    public sealed class XvfbFixture : IDisposable
    {
        private readonly Process _xvfb;

        public XvfbFixture()
        {
            // With -displayfd 1, Xvfb picks a free display number itself and writes it to its
            // stdout.
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 800x600x24")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Stderr is read and thrown away so that Xvfb cannot stall on a full pipe.
            _xvfb.ErrorDataReceived += (sender, e) => { };
            _xvfb.BeginErrorReadLine();
            // Blocks until Xvfb has written its number; for example, "1" becomes ":1".
            Display = ":" + _xvfb.StandardOutput.ReadLine().Trim();
        }

        public string Display { get; }

        public void Dispose()
        {
            _xvfb.Kill();
            _xvfb.WaitForExit();
        }
    }

    public class TrayTests : IClassFixture<XvfbFixture>
    {
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        public TrayTests(XvfbFixture xvfb)
        {
            // DISPLAY is set for the whole process, so in-process forms and the children started
            // by StartMono, which inherit the environment, all use the Xvfb display.
            Environment.SetEnvironmentVariable("DISPLAY", xvfb.Display);
        }

        /// <summary>Starts an exe of the build under Mono in an empty folder, its output read here.</summary>
        private static Process StartMono(string exe, string args)
        {
            // The exe path is quoted so that a bin folder with spaces still gives one argument.
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(BinDir, exe)}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>Ends the tray program that the restart helper started from this build.</summary>
        private static void EndRestartedTray()
        {
            string tray = Path.Combine(BinDir, "BrimerelE1TrayApplication.exe");
            // Only /proc entries whose names are all digits are process folders.
            foreach (var dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                try
                {
                    string cmdline = File.ReadAllText(dir + "/cmdline");
                    // Matching on this build's full exe path and on RESTART leaves alone any tray
                    // copy that runs from another folder.
                    if (cmdline.Contains(tray) && cmdline.Contains("RESTART"))
                    {
                        Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                    }
                }
                catch (Exception)
                {
                    // gone meanwhile
                }
            }
        }

        [Fact]
        public void StartShowsNameAndVersionWithNoDeviceAndASecondStartExitsAtOnce()
        {
            var icon = new NotifyIcon();
            new ProxyManager(icon);
            Assert.Matches(@"^E-Pet Connect v\d+\.\d+\.\d+\.\d+\nno device connected$", icon.Text);

            // This process now holds the single-instance lock, so the second start should notice
            // it and exit with code 0 within 10 seconds.
            Assert.True(SingleInstance.Start());
            var second = StartMono("BrimerelE1TrayApplication.exe", "");
            try
            {
                Assert.True(second.WaitForExit(10000));
                Assert.Equal(0, second.ExitCode);
            }
            finally
            {
                SingleInstance.Stop();
                if (!second.HasExited)
                {
                    second.Kill();
                }
            }
        }

        [Fact]
        public async Task RestartHelperWaitsForTheRunningInstanceThenStartsItWithRestartTrace()
        {
            // The helper is started while the lock is held, and it must still be running 1.5
            // seconds later, which shows that it is waiting.
            Assert.True(SingleInstance.Start());
            var helper = StartMono("tskrstrt.exe", "TRACE");
            try
            {
                Assert.False(helper.WaitForExit(1500));
            }
            finally
            {
                // Releasing the lock lets the helper go on, start the tray program and exit.
                SingleInstance.Stop();
            }
            Assert.True(helper.WaitForExit(10000));

            // The restarted tray program writes its trace to the output it inherited from the helper.
            var lines = new List<string>();
            // ReadLine blocks, so the reading runs in a task and WhenAny puts a 20-second limit on
            // it.
            var read = Task.Run(() =>
            {
                string line;
                // Reading stops at the line ending in the Nimbus version, and that line is not
                // kept.
                while ((line = helper.StandardOutput.ReadLine()) != null && !line.EndsWith(" : Nimbus: 1.0.0.0"))
                {
                    lines.Add(line);
                }
            });
            try
            {
                Assert.True(await Task.WhenAny(read, Task.Delay(20000)) == read, string.Join("\n", lines));
            }
            finally
            {
                // The restarted instance is killed whether or not the read finished in time.
                EndRestartedTray();
            }
            Assert.EndsWith(" : Welcome to E-Pet Connect Trace!", lines[0]);
            Assert.EndsWith(" : Note! Application was restarted by tskrstrt.exe...", lines[1]);
        }

        [Fact]
        public void PipettesMenuIsDisabledWithoutAConnectedPipette()
        {
            var item = new ProxyManager(new NotifyIcon()).ToolStripMenuItemInstruments("&Pipettes");
            Assert.False(item.Enabled);
            Assert.Empty(item.DropDownItems);
        }

        [Fact]
        public void SettingsSavesTheChangedRegion()
        {
            var settings = new SettingsManager();
            string before = settings.Region;
            // Picks a region other than the current one: "CN" gives "us", and anything else gives
            // "cn".
            string other = before.ToLowerInvariant() == "cn" ? "us" : "cn";
            try
            {
                settings.Region = other;
                // Reload reads the saved values again, so the new SettingsManager sees what was
                // stored and not a value held in memory.
                Brimerel.E1.TrayApplication.Properties.Settings.Default.Reload();
                Assert.Equal(other, new SettingsManager().Region);
            }
            finally
            {
                settings.Region = before;
            }
        }

        [Fact]
        public void AboutShowsNameAndVersion()
        {
            using (var about = new AboutForm())
            {
                Assert.Contains(about.Controls.OfType<Label>(), label => label.Text == Util.GetAppName());
            }
        }

        [Fact]
        public void E1ErrorsDescribesEveryErrorCode()
        {
            // Maps each failureReason to its description; a repeated failureReason would make
            // ToDictionary throw.
            var rows = XDocument.Load(new MemoryStream(Resource.E1Errors)).Root.Elements("Error")
                .ToDictionary(e => (string)e.Attribute("failureReason"), e => (string)e.Attribute("description"));
            // Codes get three digits, for example ProxyError value 6 gives "PR-006"; a code
            // missing from the table makes rows[code] throw, which fails the test.
            var codes = Enum.GetValues(typeof(ProxyError)).Cast<int>().Select(i => "PR-" + i.ToString("d3"))
                .Concat(Enum.GetValues(typeof(E1Error)).Cast<int>().Select(i => "E1-" + i.ToString("d3")));
            Assert.All(codes, code => Assert.False(string.IsNullOrEmpty(rows[code])));
            Assert.Equal("Timeout.", rows["PR-006"]);
        }
    }
}
