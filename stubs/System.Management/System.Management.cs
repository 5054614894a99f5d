// Stand-in for Windows' WMI (System.Management), with only the members InstrumentPoller calls.
// The serial ports Windows' device manager would list are the "*.pnp" files of the current folder
// (a pipette stand-in writes one per port it plays), each holding "Key=Value" lines such as
// "Name=USB Serial Device (COM5)" and "PNPDeviceID=USB\VID_0ABE&PID_009A\...". The event watcher
// raises EventArrived when that set of files changes, checked once a second while started.
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        internal ManagementBaseObject(string file)
        {
            foreach (var line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    _properties[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public object this[string propertyName] =>
            _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementScope
    {
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
        }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
        }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
        }

        /// <summary>One object per "*.pnp" file of the current folder (Win32_PnPEntity of the Ports class).</summary>
        public IEnumerable<ManagementBaseObject> Get()
        {
            var result = new List<ManagementBaseObject>();
            foreach (var file in PnpFiles())
            {
                try
                {
                    result.Add(new ManagementBaseObject(file));
                }
                catch (IOException)
                {
                    // removed (unplugged) while listing
                }
            }
            return result;
        }

        internal static string[] PnpFiles()
        {
            var files = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.pnp");
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private Timer _timer;
        private string _last;

        public event EventArrivedEventHandler EventArrived;

        public WqlEventQuery Query { get; set; }

        public void Start()
        {
            _last = Snapshot();
            _timer = new Timer(Check, null, 1000, 1000);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Check(object state)
        {
            var now = Snapshot();
            if (now != _last)
            {
                _last = now;
                EventArrived?.Invoke(this, new EventArrivedEventArgs());
            }
        }

        /// <summary>The names and contents of the "*.pnp" files, so a port that comes back changed counts too.</summary>
        private static string Snapshot()
        {
            var parts = new List<string>();
            foreach (var file in ManagementObjectSearcher.PnpFiles())
            {
                try
                {
                    parts.Add(file + "\n" + File.ReadAllText(file));
                }
                catch (IOException)
                {
                }
            }
            return string.Join("\n\n", parts);
        }
    }
}
