/*
 * Finds E1-ClipTip pipettes attached as serial ports, over USB or Bluetooth, and reports their
 * arrival and loss through events. Start begins a WMI device-change watcher, which calls Poll when
 * devices arrive or are removed. Poll lists the serial ports through WMI, keeps those that
 * ParseData accepts, and compares their port names with _foundInstruments. That map links each
 * port to its InstrumentConnection and is shared, under a lock, with the handlers the connections
 * raise. Entries leave the map only when a connection raises DeviceLostForGood, so a lost device
 * stays known until then. Dispose stops and releases the watcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Brimerel.E1.Common;

#pragma warning disable 1591

namespace Brimerel.E1.TrayApplication
{
    public class InstrumentPoller : IDisposable
    {

        /// <summary>
        /// Formatted as four lowercase hex digits ("0abe") and searched for in the PnP device ID of
        /// USB ports.
        /// </summary>
        private const short BRIMEREL_VID = 0x0ABE;
        private const short NIMBUS_PID = 0x009A;
        private const string NIMBUS_IDENTIFIER = "E1-ClipTip";

        // WMI query used to 'find' serial ports in Windows' CFGMGR.  The name used serial ports is 'communication ports'.
        // see http://msdn.microsoft.com/en-us/library/windows/desktop/aa394959(v=vs.85).aspx
        private const string WMI_QUERY = "SELECT Name, DeviceID, PNPDeviceID FROM Win32_PnPEntity WHERE ClassGuid='{4d36e978-e325-11ce-bfc1-08002be10318}' ";

        /// <summary>
        /// Raised when Poll sees a port that is not in _foundInstruments. It is raised again if the
        /// port reappears after DeviceLostForGood removed it.
        /// </summary>
        public event EventHandler<InstrumentConnection> NewInstrument;

        /// <summary>
        /// Raised with the Id of a Bluetooth connection whose serial number matches another known
        /// connection's, as found by OnCheckDuplicateBtConnections.
        /// </summary>
        public event EventHandler<string> DisconnectedInstrument;

        /// <summary>
        /// Raised by Poll for every known port still present in the WMI list. It fires on each
        /// poll, not only after a loss.
        /// </summary>
        public event EventHandler<string> ReconnectedInstrument;

        /// <summary>
        /// Raised by Poll for each known port missing from the WMI list. It fires again on every
        /// poll until the connection raises DeviceLostForGood.
        /// </summary>
        public event EventHandler<string> LostInstrument;

        public event EventHandler<string> LostInstrumentForGood;

        public event EventHandler<string> BluetoothCommOpenFailed;

        private bool _disposed;

        private ManagementEventWatcher _portConnectionWatcher;

        private List<string> _ignoreList = new List<string>();

        // map of PIDs to device types
        private Dictionary<short, string> _availableInstrumentsTypes = new Dictionary<short, string>();

        // map of port IDs to instrument connections
        private Dictionary<string, InstrumentConnection> _foundInstruments = new Dictionary<string, InstrumentConnection>();

        /// <summary>
        /// Set while a poll runs. A poll triggered meanwhile sees it and returns at once instead of
        /// queueing on the lock.
        /// </summary>
        private bool _isPolling;

        // temporary place holder until the instruments enumerate themselves
        private string _port = string.Empty;

        public InstrumentPoller()
        {
            // Under unit tests no watcher is created and the PID map stays empty. Stop and Monitor
            // then do nothing, and Poll queries no ports.
            if (UnitTestDetector.IsInUnitTest) { return; }
            _availableInstrumentsTypes = new Dictionary<short, string>();
            _availableInstrumentsTypes.Add(NIMBUS_PID, NIMBUS_IDENTIFIER);

            _portConnectionWatcher = new ManagementEventWatcher();
            _portConnectionWatcher.EventArrived += ManagementEventWatcherEventArrived;
            // EventType 2 and 3 are device arrival and removal. GROUP WITHIN 1 merges the events
            // of one second into a single notification, so one plug-in that causes several changes
            // triggers one poll.
            _portConnectionWatcher.Query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3 GROUP WITHIN 1");
        }

        /// <summary>
        /// Dispose does not suppress this finalizer, but the _disposed check in Dispose(bool) makes
        /// it return at once after an explicit Dispose.
        /// </summary>
        ~InstrumentPoller()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Returns immediately; the poll runs on a thread-pool task.
        /// </summary>
        public void PollNow()
        {
            Task.Factory.StartNew(Poll);
        }

        /// <summary>
        /// Watching starts before the first poll. That poll reports instruments already attached
        /// without waiting for a device change.
        /// </summary>
        public void Start()
        {
            Monitor();
            PollNow();
        }

        public void Stop()
        {
            if (!_disposed)
            {
                if (_portConnectionWatcher != null)
                {
                    _portConnectionWatcher.Stop();
                }
            }
        }

        /// <summary>
        /// Repeated calls return at once. Once _disposed is set, Stop does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) { return; }

            Stop();
            if (disposing)
            {
                if (_portConnectionWatcher != null)
                {
                    _portConnectionWatcher.Dispose();
                }
            }
            _disposed = true;
        }

        private void Monitor()
        {
            // start watching for device connects
            if (_portConnectionWatcher != null)
            {
                _portConnectionWatcher.Start();
            }
        }

        /// <summary>
        /// Runs on the watcher's thread, and Poll runs synchronously there.
        /// </summary>
        private void ManagementEventWatcherEventArrived(object sender, EventArrivedEventArgs e)
        {
            Poll();
        }

        private void Poll()
        {
            // This is checked before the lock is taken, so a second caller during a poll returns
            // without polling rather than waiting.
            if (_isPolling) { return; }

            lock (_foundInstruments)
            {
                _isPolling = true;

                try
                {
                    var foundDevices = new ConcurrentDictionary<string, InstrumentConnection>();

                    // find PID idents available
                    Parallel.ForEach(_availableInstrumentsTypes.Keys, (pid) =>
                    {
                        // try enumerating via wmi
                        var discoveredInstruments = GetInstrumentInfo(pid);
                        // TryAdd keeps the first connection found for a port if more than one PID
                        // lookup returns it.
                        discoveredInstruments.ForEach(s => foundDevices.TryAdd(s.Id, s));
                    });

                    // find new devices
                    var knownDevices = _foundInstruments.Select(i => i.Value.Id);
                    var wmiIds = foundDevices.Keys;
                    // Ids are port names, the same strings used as keys in _foundInstruments.
                    // Example: known {COM3, COM5} and found {COM5, COM7} give added {COM7},
                    // removed {COM3} and reconnected {COM5}.
                    var added = wmiIds.Except(knownDevices).ToList();
                    var removed = knownDevices.Except(wmiIds).ToList();

                    // Materialized before the added ports are stored, so a new port is reported as
                    // new and not also as reconnected.
                    var reconnected = knownDevices.Except(removed).ToList();
                    // A removed port is only reported here and stays in _foundInstruments. It is
                    // reported again on each poll while it is missing, and if it returns it counts
                    // as reconnected rather than new.
                    removed.ForEach(id =>
                    {
                        var instrument = _foundInstruments[id];
                        LostInstrument?.Invoke(this, instrument.Id);
                    });
                    added.ForEach(id =>
                    {
                        var instrument = foundDevices[id];
                        // Stored before NewInstrument is raised, so a handler that looks the port
                        // up will find it.
                        _foundInstruments.Add(id, instrument);
                        NewInstrument?.Invoke(this, instrument);
                    });
                    reconnected.ForEach(id =>
                    {
                        var instrument = _foundInstruments[id];
                        ReconnectedInstrument?.Invoke(this, instrument.Id);
                    });
                }
                finally
                {
                    // Also after an exception, or no later poll would run.
                    _isPolling = false;
                }
            }
        }

        /// <summary>
        /// Raised by a connection. Every other known connection with the same serial number and a
        /// Bluetooth connection type is reported through DisconnectedInstrument. For example, when
        /// a pipette reports over USB while its Bluetooth port is also known, the Bluetooth Id is
        /// reported. The sender itself is never reported.
        /// </summary>
        private void OnCheckDuplicateBtConnections(object sender, EventArgs e)
        {
            InstrumentConnection sendingIC = sender as InstrumentConnection;
            if (sendingIC != null)
            {
                lock (_foundInstruments)
                {
                    foreach (KeyValuePair<string, InstrumentConnection> thisIC in _foundInstruments)
                    {
                        if (sendingIC != thisIC.Value &&
                            sendingIC.InstrumentInfo.SerialNumber == thisIC.Value.InstrumentInfo.SerialNumber)
                        {
                            if(thisIC.Value.InstrumentInfo.ConnectionType == ConnectionType.Bluetooth)
                                DisconnectedInstrument?.Invoke(this, thisIC.Value.Id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises the event before removing the entry, both under the lock. A later poll that finds
        /// the port again treats it as new and creates a fresh connection.
        /// </summary>
        private void DeviceLostForGood(object sender, string e)
        {
            lock (_foundInstruments)
            {
                LostInstrumentForGood?.Invoke(this, e);
                _foundInstruments.Remove(e);
            }
        }

        /// <summary>
        /// Passes the port on unchanged. The lock keeps it from running during a poll.
        /// </summary>
        private void OnBluetoothCommOpenFailed(object sender, string e)
        {
            lock (_foundInstruments)
            {
                BluetoothCommOpenFailed?.Invoke(this, e);
            }
        }


        /// <summary>
        /// Lists every serial-port device through WMI and keeps those that ParseData accepts. A
        /// port already in _foundInstruments returns its existing connection, so state built on
        /// that connection is kept across polls.
        /// </summary>
        private List<InstrumentConnection> GetInstrumentInfo(short pid)
        {
            var result = new List<InstrumentConnection>();

            ManagementScope ms = new ManagementScope();
            ObjectQuery query = new ObjectQuery(WMI_QUERY);
            ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, query);
            foreach (ManagementBaseObject mObject in mos.Get())
            {
                var mPort = ParseData(mObject);
                if (mPort != null)
                {
                    // if this is a known port, return the existing class.
                    if (_foundInstruments.ContainsKey(mPort.Item1))
                    {
                        result.Add(_foundInstruments[mPort.Item1]);
                    }
                    else
                    {
                        // else, create a new class.
                        var cts = new System.Threading.CancellationTokenSource();
                        var instrument = new InstrumentConnection(cts.Token, cts, mPort.Item1);
                        // Handlers are attached before the connection is returned, so its
                        // lifecycle events reach this poller from the start.
                        instrument.DeviceLostForGood += DeviceLostForGood;
                        instrument.BluetoothCommOpenFailed += OnBluetoothCommOpenFailed;
                        instrument.CheckDuplicateBtConnections += OnCheckDuplicateBtConnections;

                        instrument.Id = mPort.Item1;
                        instrument.BluetoothAddr = mPort.Item4;
                        // Item3 is true only in the USB branch of ParseData.
                        instrument.InstrumentInfo
                            .ConnectionType = (mPort.Item3 ? ConnectionType.USB : ConnectionType.Bluetooth);
                        result.Add(instrument);                      
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns (port, name or serial number, isUsb, Bluetooth address), or null when the device
        /// is not accepted as a pipette port.
        /// </summary>
        private Tuple<string, string, bool, string> ParseData(ManagementBaseObject mObject)
        {
            var port = string.Empty;
            var serialNumber = string.Empty;
            var name = mObject["Name"].ToString();
            var devId = mObject["PNPDeviceID"].ToString();
            var mVID = BRIMEREL_VID.ToString("x4").ToLowerInvariant();

            if (devId.ToLowerInvariant().Contains("bthenum"))
            {
                // is this an actual bluetooth device
                var pattern = "(COM\\d+)";
                var regex = new System.Text.RegularExpressions.Regex(pattern);
                // The fifth '&'-separated part of the device ID, cut at its first '_', is taken as
                // the remote address. An ID with four or fewer parts leaves port and serial number
                // empty, and the check below rejects it.
                var hwVariants = devId.Split('&');
                string bluetoothAddr = string.Empty;
                if (hwVariants.Length > 4)
                {
                    bluetoothAddr = hwVariants[4].Split('_')[0];
                    var match = regex.Match(name);
                    if (match.Success)
                    {
                        port = match.Groups[1].ToString();
                    }
                    // An address of zero skips the registry read, and the empty serial number then
                    // rejects the port below.
                    if (Convert.ToUInt64(bluetoothAddr, 16) > 0)
                    {
                        serialNumber = GetBluetoothRegistryName(bluetoothAddr);
                        // The registry name is used as the serial number and must contain
                        // "e1-cliptip", ignoring case.
                        if (!serialNumber.ToLowerInvariant().Contains("e1-cliptip"))
                        {
                            return null;
                        }
                    }
                }

                if (port == string.Empty || serialNumber == string.Empty)
                {
                    return null;
                }
                return Tuple.Create(port, serialNumber, false, bluetoothAddr);
            }
            else if (devId.ToLowerInvariant().Contains(mVID))
            {
                // only VID is matched in USB mode; not PID.
                serialNumber = mObject["Name"].ToString();
                // For USB the port's Name, such as "... (COM4)", is passed to GetPort. A name
                // without "(COM" gives an empty port, but the tuple is still returned.
                port = GetPort(serialNumber);
                return Tuple.Create(port, serialNumber, true, string.Empty);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Example: "Device (COM12)" gives IndexOf + 1 at 'C', and 5 characters give "COM12".
        /// "Device (COM3)" gives "COM3)", whose trailing ')' is cut to give "COM3".
        /// </summary>
        private string GetPort(string text)
        {
            var result = string.Empty;
            if (!text.Contains("(COM"))
            {
                return string.Empty;
            }
            var start = text.IndexOf("(COM") + 1;
            result = text.Substring(start, 5);

            if (result.Last() == ')')
            {
                return result.Substring(0, result.Length - 1);
            }
            return result;
        }

        /// <summary>
        /// Reads the binary Name value stored under the address in HKLM and decodes it as UTF-8. A
        /// missing key or value gives an empty string.
        /// </summary>
        private string GetBluetoothRegistryName(string address)
        {
            string result = string.Empty;
            var subKeyPath = @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices";

            // Open the device sub-key
            var subkeyFullName = $"{subKeyPath}\\{address}";
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkeyFullName))
            {
                if (key != null)
                {
                    var temp = key.GetValue("Name") as Byte[];
                    if (temp != null)
                    {
                        result = System.Text.Encoding.UTF8.GetString(temp);
                        // Only a single trailing NUL is removed.
                        if (result.EndsWith("\0"))
                        {
                            result = result.Substring(0, result.Length - 1);
                        }
                    }
                }
            }
            return result;
        }
    }
}
