using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tests.CloudWrapper;
using Xunit;

namespace Tests.Tray
{
    /// <summary>
    /// The tray program run as stubs/run-tray.sh runs it: its build copied to a run folder with an exe.config set to
    /// CUST and stubs/cloud's URLs, started with TRACE under Mono (MONO_IOMAP=all, ptyshim.so preloaded) on its own
    /// Xvfb display and temp folder. Tests plug stand-in pipettes into the run folder.
    /// </summary>
    public sealed class TrayRunFixture : IDisposable
    {
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly XvfbFixture _xvfb = new XvfbFixture();
        private readonly Process _tray;
        private readonly List<string> _trace = new List<string>();
        private readonly List<Pipette> _plugged = new List<Pipette>();

        public TrayRunFixture()
        {
            Cloud = new CloudFixture();
            Root = Cloud.Root;
            string configuration = Path.GetFileName(BinDir.TrimEnd('/'));
            string build = Path.Combine(Root, "BrimerelE1TrayApplication", "src", "bin", configuration);
            RunDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tray-run-" + Guid.NewGuid().ToString("N"))).FullName;
            foreach (string file in Directory.GetFiles(build))
            {
                File.Copy(file, Path.Combine(RunDir, Path.GetFileName(file)));
            }
            string config = Path.Combine(RunDir, "BrimerelE1TrayApplication.exe.config");
            XDocument doc = XDocument.Load(config);
            foreach (XElement setting in doc.Descendants("setting"))
            {
                string name = (string)setting.Attribute("name");
                string value = name == "TfcAwsAccount" ? "CUST" : name == "DeviceConnectCustomUrl" ? Cloud.Url("device-connect")
                    : name == "MqttBrokerCustomUrl" ? Cloud.Url("broker-endpoint") : null;
                if (value != null)
                {
                    setting.Element("value").Value = value;
                }
            }
            doc.Descendants("userSettings").Remove();
            doc.Save(config);

            var info = new ProcessStartInfo("mono", "BrimerelE1TrayApplication.exe TRACE")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = RunDir,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(RunDir, "ptyshim.so");
            info.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(RunDir, "tmp")).FullName;
            info.EnvironmentVariables["DISPLAY"] = _xvfb.Display;
            _tray = Process.Start(info);
            _tray.OutputDataReceived += (sender, e) => { lock (_trace) { _trace.Add(e.Data); } };
            _tray.BeginOutputReadLine();
        }

        public CloudFixture Cloud { get; }

        public string Root { get; }

        public string RunDir { get; }

        /// <summary>A linked pipette shared by the command tests (created on first use).</summary>
        public LinkedPipette Shared { get; set; }

        /// <summary>The tray program's trace so far.</summary>
        public string Trace
        {
            get { lock (_trace) { return string.Join("\n", _trace); } }
        }

        /// <summary>How many trace lines there are so far.</summary>
        public int TraceCount
        {
            get { lock (_trace) { return _trace.Count; } }
        }

        public bool TraceHas(string text, int from = 0)
        {
            return TraceLines(text, from) > 0;
        }

        /// <summary>How many trace lines from line <paramref name="from"/> on hold <paramref name="text"/>.</summary>
        public int TraceLines(string text, int from)
        {
            lock (_trace) { return _trace.Skip(from).Count(line => line != null && line.Contains(text)); }
        }

        /// <summary>Plugs a stand-in pipette into the run folder (stubs/pipette arguments).</summary>
        public Pipette Plug(string arguments = "")
        {
            var pipette = new Pipette(Path.Combine(Root, "stubs", "pipette", "pipette.py"), RunDir, arguments);
            _plugged.Add(pipette);
            return pipette;
        }

        /// <summary>Unplugs a pipette and waits until the tray program has let its port go, so a pipette plugged in
        /// next on the same port is seen as new (as after a real replug, which takes a user longer).</summary>
        public void Unplug(Pipette pipette)
        {
            int from = TraceCount;
            pipette.Dispose();
            Wait(() => TraceHas(pipette.Port.PadRight(8) + "Canceling connection...", from), 30, pipette.Port + " not let go");
        }

        /// <summary>What devices published, as (device id, topic, payload), in order.</summary>
        public List<Tuple<string, string, string>> Published(string deviceId = "")
        {
            using (var client = new WebClient())
            {
                return JArray.Parse(client.DownloadString(Cloud.Url("admin/published?device=" + deviceId)))
                    .Select(p => Tuple.Create((string)p[1], (string)p[2], (string)p[3])).ToList();
            }
        }

        /// <summary>Sends a remote command through the stand-in cloud; returns its execution id.</summary>
        public string Command(string deviceId, string key, object parameters = null, string executionId = null)
        {
            JObject cmd = Admin("admin/command", new { deviceId, key, parameters = parameters ?? new { }, executionId });
            return (string)cmd["executionId"];
        }

        /// <summary>Links a user with the code shown on the pipette; returns the principal id.</summary>
        public string Link(string deviceId, string code, string principalId = null)
        {
            return (string)Admin("admin/link", new { deviceId, code, principalId })["principalId"];
        }

        /// <summary>The payload a device publishes to a topic ending in <paramref name="topicEnd"/> from the
        /// <paramref name="skip"/>th message of the device on, within <paramref name="seconds"/>.</summary>
        public string WaitPublished(string deviceId, string topicEnd, int skip = 0, int seconds = 30, Func<string, bool> match = null)
        {
            string payload = null;
            Wait(() => (payload = Published(deviceId).Skip(skip)
                .Where(p => p.Item2.EndsWith(topicEnd) && (match == null || match(p.Item3))).Select(p => p.Item3).FirstOrDefault()) != null,
                seconds, "no " + topicEnd + " from " + deviceId);
            return payload;
        }

        /// <summary>The result (not the IN PROGRESS ack) of a remote command.</summary>
        public JObject WaitResult(string deviceId, string executionId, int skip = 0, int seconds = 60)
        {
            return JObject.Parse(WaitPublished(deviceId, "/command/" + executionId + "/ack", skip, seconds, p => !p.Contains("IN PROGRESS")));
        }

        public void Wait(Func<bool> condition, int seconds, string what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    string[] trace = Trace.Split('\n');
                    Assert.True(false, what + "\n" + string.Join("\n", trace.Skip(trace.Length - 80)));
                }
                Thread.Sleep(250);
            }
        }

        private JObject Admin(string path, object body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JObject.Parse(client.UploadString(Cloud.Url(path), JsonConvert.SerializeObject(body)));
            }
        }

        public void Dispose()
        {
            _plugged.ForEach(p => p.Dispose());
            if (!_tray.HasExited)
            {
                _tray.Kill();
            }
            _tray.WaitForExit();
            _xvfb.Dispose();
            Cloud.Dispose();
            Directory.Delete(RunDir, true);
        }
    }

    /// <summary>A stubs/pipette stand-in plugged into the run folder; its stdout (ready, logout, dialog lines) is kept.</summary>
    public sealed class Pipette : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public Pipette(string script, string folder, string arguments)
        {
            var info = new ProcessStartInfo("/usr/bin/python3", "\"" + script + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = folder,
            };
            info.EnvironmentVariables.Remove("LD_PRELOAD");
            Log = Path.Combine(folder, "pipette-" + Guid.NewGuid().ToString("N") + ".log");
            info.EnvironmentVariables["PIPETTE_LOG"] = Log;
            _process = Process.Start(info);
            _process.OutputDataReceived += (sender, e) => { lock (_lines) { _lines.Add(e.Data); } };
            _process.BeginOutputReadLine();
            for (int i = 0; i < 100 && Port == null; i++)
            {
                Thread.Sleep(100);
                lock (_lines) { Port = _lines.FirstOrDefault(l => l != null && l.StartsWith("ready "))?.Substring(6); }
            }
        }

        public string Port { get; }

        /// <summary>The pipette's log of the lines it read and wrote.</summary>
        public string Log { get; }

        /// <summary>The dialogs shown so far, as "&lt;id&gt; &lt;title&gt;: &lt;note&gt;".</summary>
        public List<string> Dialogs
        {
            get { lock (_lines) { return _lines.Where(l => l != null && l.StartsWith("dialog ")).Select(l => l.Substring(7)).ToList(); } }
        }

        public void Control(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Unplugs the pipette.</summary>
        public void Dispose()
        {
            if (!_process.HasExited)
            {
                Control("quit");
                if (!_process.WaitForExit(5000))
                {
                    _process.Kill();
                }
            }
        }
    }

    /// <summary>A pipette registered and linked through the tray program, with a kept file store.</summary>
    public sealed class LinkedPipette
    {
        public string Serial;
        public string Name;
        public string Store;
        public string DeviceId;
        public string PrincipalId;
        public Pipette Pipette;
    }
}
