using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.E1.TrayApplication.Properties;
using System.Windows.Forms;
using System.Threading;

namespace Brimerel.E1.TrayApplication
{
    /// <summary>
    /// Class that manages connecting and disconnecting to E1-ClipTips, and updating the UI 
    /// based on the connection state. This is the main class that the UI (NotifyIcon and context menu) 
    /// uses to connect to the proxy and to E1-ClipTips
    /// </summary>
    public class ProxyManager
    {
        #region Private Fields

        private NotifyIcon _notifyIcon;
        private InstrumentPoller _poller;
        /// <summary>
        /// Guards DetectedInstruments and FailedBluetoothInstruments, which poller events and the
        /// UI thread touch from different threads. C# locks are re-entrant, so members that call
        /// each other while holding it do not deadlock.
        /// </summary>
        private object _instrumentListLock = new object();

        /// <summary>
        /// The UI thread's context, the one the manager is made on; balloons are shown through it.
        /// </summary>
        private SynchronizationContext _uiContext = SynchronizationContext.Current;

        #endregion

        #region Constructor

        /// <summary>
        /// Create a proxy manager. 
        /// </summary>
        /// <param name="icon">the NotifyIcon the user interacts to with, so that it can be updated with the number of connected devices</param>
        public ProxyManager(NotifyIcon icon)
        {
            _notifyIcon = icon;
            // Keyed by connection Id. Each entry pairs the connection with the token source that
            // RemoveConnection cancels to stop its RunLoop task.
            DetectedInstruments = new Dictionary<string, Tuple<InstrumentConnection, CancellationTokenSource>>();
            FailedBluetoothInstruments = new List<string>();

            // Sets the tooltip before polling starts, so it reads "no device connected" and not
            // the designer default.
            UpdateNotifyIconText();

            // Start polling for E1-ClipTips
            if (_poller == null)
            {
                _poller = new InstrumentPoller();
            }
            // Handlers are wired before StartPolling so that no poller event is raised with nobody
            // listening.
            _poller.NewInstrument += _poller_NewInstrument;
            _poller.DisconnectedInstrument += _poller_DisconnectedInstrument;
            _poller.ReconnectedInstrument += _poller_ReconnectedInstrument;
            _poller.LostInstrument += _poller_LostInstrument;
            _poller.LostInstrumentForGood += _poller_LostInstrumentForGood;
            _poller.BluetoothCommOpenFailed += _poller_BluetoothCommOpenFailed;
            StartPolling();
        }

        #endregion

        #region Public Events
        public event EventHandler<RestartScheduledEventArgs> SystemFailureWithConnection;
        public event EventHandler<string> DeviceDisconnected;
        public event EventHandler<string> DeviceReconnected;
        public event EventHandler<string> DeviceLost;
        #endregion

        #region Public Properties
        /// <summary>
        /// Number of instruments detected (attached via USB or Bluetooth) which have been added to the list, whether they are connected or not
        /// </summary>
        public int NumberOfDetectedInstruments
        {
            get
            {
                lock (_instrumentListLock)
                {
                    if (DetectedInstruments == null)
                    {
                        // -1 means the list is missing. UpdateNotifyIconText treats a negative
                        // count as an error.
                        return -1;
                    }
                    return DetectedInstruments.Count;
                }
            }
        }

        /// <summary>
        /// Number of connected instruments (USB or BLE)
        /// </summary>
        public int NumberOfConnectedInstruments
        {
            get
            {
                lock (_instrumentListLock)
                {
                    return ConnectedInstruments?.Count ?? -1;
                }
            }
        }

        /// <summary>
        /// Dictionary for connections between clouds and E1-ClipTips
        /// </summary>
        Dictionary<string, Tuple<InstrumentConnection, CancellationTokenSource>> DetectedInstruments { get; set; }

        /// <summary>
        /// Dictionary for connections between clouds and E1-ClipTips
        /// </summary>
        Dictionary<string, Tuple<InstrumentConnection, CancellationTokenSource>> ConnectedInstruments
        {
            get
            {
                lock (_instrumentListLock)
                {
                    // Builds a new snapshot on every read, so callers can iterate it while
                    // connections change state. Each read repeats the filter, so read it once
                    // inside loops when possible.
                    return DetectedInstruments.Where(instr => instr.Value.Item1.IsConnected).ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value);
                }
            }
        }

        List<string> FailedBluetoothInstruments { get; set; }
        #endregion

        #region Public Methods
        public bool GetIsFirstConnected(InstrumentConnection connection)
        {
            lock (_instrumentListLock)
            {
                // "First" means the first entry of the filtered snapshot. Its order follows
                // insertion into DetectedInstruments only while no entry has been removed.
                return NumberOfConnectedInstruments > 0 && ConnectedInstruments.ElementAt(0).Value.Item1 == connection;
            }
        }

        /// <summary>
        /// Clean up our resources
        /// </summary>
        public void Dispose()
        {
            // Shutdown the poller
            if (_poller != null)
            {
                _poller.Dispose();
                _poller = null;
            }
        }

        /// <summary>
        /// Helper for creating a new ToolStripMenuItem, which sets the specified event handler.
        /// </summary>
        /// <param name="displayText">the menu text</param>
        /// <param name="eventHandler">the click handler</param>
        /// <returns>new ToolStripMenuItem</returns>
        public ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, EventHandler eventHandler)
        {
            return ToolStripMenuItemWithHandler(displayText, 0, 0, eventHandler);
        }

        /// <summary>
        /// Builds a menu item listing the connected instruments
        /// </summary>
        public ToolStripMenuItem ToolStripMenuItemInstruments(string displayText)
        {
            lock (_instrumentListLock)
            {
                ToolStripMenuItem menuItemInst = new ToolStripMenuItem(displayText);
                // With no connected instruments the submenu is disabled and has no children.
                menuItemInst.Enabled = NumberOfConnectedInstruments > 0;

                foreach (KeyValuePair<string, Tuple<InstrumentConnection, CancellationTokenSource>> instrumentPair in ConnectedInstruments)
                {
                    InstrumentConnection connection = instrumentPair.Value.Item1;
                    InstrumentInfo info = connection.InstrumentInfo;

                    // A separator goes before every entry except the first, so entries are divided
                    // but the list does not start with a line.
                    if (!GetIsFirstConnected(connection))
                    {
                        menuItemInst.DropDownItems.Add(new ToolStripSeparator());
                    }

                    ToolStripMenuItem toolstripConnection = new ToolStripMenuItem(
                        $"E1-ClipTip{Environment.NewLine}Serial number: {Resources.NotAvailable}{Environment.NewLine}"
                        + $"Connection: {Resources.NotAvailable}{Environment.NewLine}"
                        + $"SW version: {Resources.NotAvailable}{Environment.NewLine}"
                        + $"Not connected to Brimerel Fisher Cloud{Environment.NewLine}", null,
                        new EventHandler(InstrumentMenuItem_Click)
                    );
                    // The click handler reads the connection back from Tag to dump its machine
                    // state.
                    toolstripConnection.Tag = connection;
                    menuItemInst.DropDownItems.Add(toolstripConnection);
                }
                return menuItemInst;
            }
        }
        #endregion

        #region E1-ClipTip Connection Event Handlers
        /// <summary>
        /// Called when the connection determines that a restart is needed before attempting a proxy connection to a new
        /// E1-ClipTip
        /// </summary>
        /// <param name="sender">InstrumentConnection where WhiteListControl is responding</param>
        /// <param name="e">RestartScheduledEventArgs: reason</param>
        public void Connection_RestartScheduled(object sender, RestartScheduledEventArgs e)
        {
            if (e.BluetoothFailure)
            {
                ShowNotification(Resources.RestartScheduledTitle, Resources.RestartScheduledBodyBluetoothFailure, 4000);
            }
            else
            {
                ShowNotification(Resources.RestartScheduledTitle, Resources.RestartScheduledBody, 4000);
            }
            UpdateNotifyIconText();
        }
        #endregion

        #region Poller Event Handlers

        /// <summary>
        /// Exit application
        /// </summary>
        public void Exit()
        {
            // Stops the poller before reporting loss, so no new or reconnect events come in while
            // DeviceLost is raised for every known instrument.
            _poller.Stop();

            lock (_instrumentListLock)
            {
                foreach (var detectedPte in DetectedInstruments.Keys)
                {
                    DeviceLost?.Invoke(this, detectedPte);
                }
            }
        }

        /// <summary>
        /// Call this to dump all USB PTE machine state logs to the console
        /// </summary>
        public void DumpAll()
        {
            bool firstLog = true;
            lock (_instrumentListLock)
            {
                foreach (KeyValuePair<string, Tuple<InstrumentConnection, CancellationTokenSource>> instrumentPair in DetectedInstruments)
                {
                    // Only the first dump is passed true, so that flag is set for a single call
                    // per DumpAll.
                    instrumentPair.Value.Item1.DumpMachineState(firstLog);
                    firstLog = false;
                }
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Helper for adding a new E1-ClipTip to the proxy list and managing it's connection to the proxy
        /// </summary>
        /// <param name="connection">new instrument detected, didn't previously exist in the list</param>
        private bool AddInstrumentConnection(InstrumentConnection connection)
        {
            lock (_instrumentListLock)
            {
                if (DetectedInstruments == null)
                {
                    return false;
                }

                // Have we previously seen this instrument?
                if (DetectedInstruments.ContainsKey(connection.Id))
                {
                    // A duplicate Id is ignored. The caller gets false and no second RunLoop task
                    // is started.
                    return false; // Existing entry, not new
                }

                // wire events  
                connection.DeviceConnectedToProxy += Connection_DeviceConnectedToProxy;
                connection.DeviceDisconnectedFromProxy += Connection_DeviceDisconnectedFromProxy;
                connection.DeviceReconnectingFailure += Connection_DeviceReconnectingFailure;
                connection.MqttManagerInitializationFailed += Connection_MqttManagerInitializationFailed;

                // The token source is stored next to the connection so RemoveConnection can cancel
                // RunLoop without going back to the connection.
                Tuple<InstrumentConnection, CancellationTokenSource> instancePair = Tuple.Create(connection, connection.TokenSource);
                DetectedInstruments.Add(connection.Id, instancePair);

                // The token is passed to both the factory and StartNew, so a cancel that arrives
                // before the task is scheduled stops RunLoop from starting at all. After it
                // starts, RunLoop has to watch the token itself.
                TaskFactory taskFactory = new TaskFactory(connection.Token);
                taskFactory.StartNew(() =>
                {
                    connection.RunLoop();

                }, connection.Token);
            }

            // Update UI
            UpdateNotifyIconText();
            return true;
        }

        /// <summary>
        /// Helper for removing an E1-ClipTip connection and also disconnect it from the proxy
        /// </summary>
        /// <param name="id">the identifier used to reference the connection</param>
        private void RemoveConnection(string id)
        {
            lock (_instrumentListLock)
            {
                if (DetectedInstruments == null)
                {
                    return;
                }

                if (DetectedInstruments.ContainsKey(id))
                {
                    // Both items are read before Remove, because the dictionary entry no longer
                    // exists afterwards.
                    InstrumentConnection connectionToRemove = DetectedInstruments[id].Item1;
                    CancellationTokenSource token = DetectedInstruments[id].Item2;

                    // Unhook events
                    connectionToRemove.DeviceConnectedToProxy -= Connection_DeviceConnectedToProxy;
                    connectionToRemove.DeviceDisconnectedFromProxy -= Connection_DeviceDisconnectedFromProxy;
                    connectionToRemove.DeviceReconnectingFailure -= Connection_DeviceReconnectingFailure;
                    connectionToRemove.MqttManagerInitializationFailed -= Connection_MqttManagerInitializationFailed;

                    try
                    {
                        // Remove
                        DetectedInstruments.Remove(id);
                        ConsoleWriter.WriteLine(id.PadRight(8) + "Canceling connection...");
                        // Cancel triggers the RunLoop task's own shutdown. Any exception from
                        // removing or cancelling is swallowed, so the UI update below still runs.
                        token.Cancel();

                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Update UI text
            UpdateNotifyIconText();
        }

        private void StartPolling()
        {
            _poller.Start();
        }

        /// <summary>
        /// Polling event handler
        /// </summary>
        void _poller_NewInstrument(object sender, InstrumentConnection e)
        {
            AddInstrumentConnection(e);
        }

        void _poller_DisconnectedInstrument(object sender, string e)
        {
            lock (_instrumentListLock)
            {
                // Notices are raised only for Ids already in the list, so events for unknown
                // devices are dropped.
                if (DetectedInstruments.ContainsKey(e))
                {
                    DeviceDisconnected?.Invoke(this, e);
                }
            }
        }

        void _poller_ReconnectedInstrument(object sender, string e)
        {
            lock (_instrumentListLock)
            {
                if (DetectedInstruments.ContainsKey(e))
                {
                    DeviceReconnected?.Invoke(this, e);
                }
            }
        }

        void _poller_LostInstrument(object sender, string e)
        {
            lock (_instrumentListLock)
            {
                if (DetectedInstruments.ContainsKey(e))
                {
                    DeviceLost?.Invoke(this, e);
                }
            }
        }

        void _poller_LostInstrumentForGood(object sender, string e)
        {
            lock (_instrumentListLock)
            {
                if (DetectedInstruments.ContainsKey(e))
                {
                    // RemoveConnection takes the same lock again. Because the lock is re-entrant,
                    // this nested call is allowed.
                    RemoveConnection(e);
                }
            }
        }

        void _poller_BluetoothCommOpenFailed(object sender, string e)
        {
            lock (_instrumentListLock)
            {
                bool found = false;
                bool hasAllOpenPorts = true;

                // Works as a FIFO queue of failed Bluetooth Ids without duplicates. Only the head
                // is handled on each call.
                for (int indx = 0; indx < FailedBluetoothInstruments.Count; indx++)
                {
                    if (FailedBluetoothInstruments[indx] == e)
                    {
                        found = true;
                        break;
                    }
                }
                if(!found)
                {
                    FailedBluetoothInstruments.Add(e);
                }
                // Retry handling starts only when no detected Bluetooth instrument that is enabled
                // for access is still waiting to connect.
                foreach (var instr in DetectedInstruments)
                {
                    if (!instr.Value.Item1.IsConnected && instr.Value.Item1.InstrumentInfo.ConnectionType == ConnectionType.Bluetooth &&
                        instr.Value.Item1.BluetoothAccessEnabled)
                    {
                        hasAllOpenPorts = false;
                    }
                }
                if (hasAllOpenPorts && FailedBluetoothInstruments.Count > 0)
                {
                    if (DetectedInstruments.ContainsKey(FailedBluetoothInstruments[0]))
                    {
                        var instr = DetectedInstruments[FailedBluetoothInstruments[0]];
                        {
                            if (instr.Item1.BluetoothSystemFailure)
                            {
                                // Raised on a worker task so subscribers do not run while this
                                // handler holds the instrument lock. The head stays in the queue.
                                Task.Factory.StartNew(() =>
                                {
                                    SystemFailureWithConnection?.Invoke(this, new RestartScheduledEventArgs(true));
                                });
                                return;
                            }
                            else if (instr.Item1.BluetoothFailureCount >= 3 && instr.Item1.BluetoothConnectionEstablished && instr.Item1.BluetoothRetryDelayCounter == 0)
                            {
                                instr.Item1.BluetoothRetryDelayCounter = 10;
                            }
                            if (instr.Item1.BluetoothRetryDelayCounter > 0)
                            {
                                instr.Item1.BluetoothRetryDelayCounter--;
                                // When the back-off reaches 0, the failure count and the connected
                                // flag are reset, and this call goes on to retry.
                                if (instr.Item1.BluetoothRetryDelayCounter == 0)
                                {
                                    instr.Item1.BluetoothFailureCount = 0;
                                    instr.Item1.BluetoothConnectionEstablished = false;
                                }
                                else
                                {
                                    return;
                                }
                            }
                            // Counts up to 10 attempts. The 11th failure resets the count and
                            // starts a 10-step pause without re-enabling access.
                            if (instr.Item1.BluetoothFailureCount < 10)
                            {
                                instr.Item1.BluetoothFailureCount++;
                            }
                            else // Too many attempts, take a break
                            {
                                instr.Item1.BluetoothRetryDelayCounter = 10;
                                instr.Item1.BluetoothFailureCount = 0;
                                return;
                            }
                            // Re-enables access so the device can try again. The head is then
                            // removed from the queue.
                            instr.Item1.BluetoothAccessEnabled = true;
                        }


                    }
                    // The head is also removed when its Id is no longer detected, so the queue
                    // cannot stall on a device that has gone.
                    FailedBluetoothInstruments.RemoveAt(0);
                }
            }
        }
        #endregion

        /// <summary>
        /// Event handler for device connected to proxy
        /// </summary>
        /// <param name="sender">InstrumentConnection which connected</param>
        /// <param name="isNewDevice">whether this is a new device attached</param>
        void Connection_DeviceConnectedToProxy(object sender, bool isNewDevice)
        {
            // Update UI
            string body = isNewDevice ? ((InstrumentConnection)sender).InstrumentInfo.Name + "\nGo to apps.thermofisher.example for instructions how to add this pipette to your cloud account." : ((InstrumentConnection)sender).InstrumentInfo.Name;
            ShowNotification(string.Format(Resources.NewInstrumentArrived, ((InstrumentConnection)sender).InstrumentInfo.Name), body, 7000);
            UpdateNotifyIconText();
        }

        /// <summary>
        /// Event handler for device disconnected from proxy
        /// </summary>
        /// <param name="sender">InstrumentConnection which disconnected</param>
        void Connection_DeviceDisconnectedFromProxy(object sender, EventArgs e)
        {
            string name = ((InstrumentConnection)sender).InstrumentInfo.Name;

            // Update UI
            ShowNotification(string.Format(Resources.LostInstrument, name), name, 4000);
            UpdateNotifyIconText();
        }
        void Connection_DeviceReconnectingFailure(object sender, EventArgs e)
        {
            string text = ((InstrumentConnection)sender).InstrumentInfo.Name + " is taking too much time time to reconnect after rebooting the device, please check the USB connection.";
            ShowNotification("Waiting for connection", text, 10000);

        }

        /// <summary>
        /// Event handler for a failed cloud connection initialization
        /// </summary>
        /// <param name="sender">InstrumentConnection where proxy connection couldn't be made</param>
        void Connection_MqttManagerInitializationFailed(object sender, EventArgs e)
        {
            string text = ((InstrumentConnection)sender).InstrumentInfo.Name + " could not connect to Thermofisher Cloud.";
            ShowNotification("E1-ClipTip cloud connection initialization error", text, 7000);
        }


        /// <summary>
        /// Helper for showing a notification with optional changes to the title and body content.
        /// </summary>
        /// <param name="title">the new title</param>
        /// <param name="body">the body</param>
        /// <param name="time">Duration (in milliseconds) that the ToolTip is displayed.</param>
        void ShowNotification(string title, string body, int time)
        {
            if (title != null)
            {
                _notifyIcon.BalloonTipTitle = title;
            }

            if (body != null)
            {
                _notifyIcon.BalloonTipText = body;
            }

            // Show the tip, on the UI thread: callers run on worker threads
            _uiContext.Post(state => _notifyIcon.ShowBalloonTip(time), null);
        }

        /// <summary>
        /// Helper to update the NotifyIcon's text
        /// </summary>
        void UpdateNotifyIconText()
        {
            lock (_instrumentListLock)
            {
                if (_notifyIcon == null)
                {
                    // Thrown inside the lock. Callers such as the constructor and the event
                    // handlers do not catch this.
                    throw new Exception("NotifyIcon is null");
                }

                if (DetectedInstruments == null)
                {
                    throw new Exception("Instrument list is null");
                }

                // The app name and a newline come first. Each branch below adds the device-count
                // line after it.
                string tooltipText = string.Format("{0}\n", Util.GetAppName(true));

                if (NumberOfConnectedInstruments == 0)
                {
                    tooltipText += Brimerel.E1.TrayApplication.Properties.Resources.NoDeviceConnected;
                }
                else if (NumberOfConnectedInstruments == 1)
                {
                    tooltipText += Brimerel.E1.TrayApplication.Properties.Resources.OneDeviceConnected;
                }
                else if (NumberOfConnectedInstruments > 1)
                {
                    tooltipText += string.Format(Brimerel.E1.TrayApplication.Properties.Resources.ManyDevicesConnected, NumberOfConnectedInstruments);
                }
                else
                {
                    // Reached only when the count is -1, which means the instrument list is
                    // missing.
                    throw new Exception("Negative number of connected instruments");
                }

                _notifyIcon.Text = tooltipText;
            }
        }

        /// <summary>
        /// Helper for creating a new ToolStripMenuItem, which sets the specified event handler
        /// </summary>
        /// <param name="displayText">the menu text</param>
        /// <param name="eventHandler">the click handler</param>
        /// <param name="enabledCount">Legacy, not used</param>
        /// <param name="disabledCount">Legacy, not used</param>
        /// <returns>new ToolStripMenuItem</returns>
        ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, int enabledCount, int disabledCount, EventHandler eventHandler)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(displayText);
            if (eventHandler != null)
                item.Click += eventHandler;
            return item;
        }

        private void InstrumentMenuItem_Click(object sender, EventArgs e)
        {
            InstrumentConnection connection = null;
            // Only menu items made in ToolStripMenuItemInstruments carry a connection in Tag.
            if (!(sender is ToolStripMenuItem))
            {
                ConsoleWriter.WriteLine("ERROR: can't dump null.");
                return;
            }

            connection = (InstrumentConnection)((ToolStripMenuItem)sender).Tag;
            if (connection == null)
            {
                ConsoleWriter.WriteLine("ERROR: can't dump null connection.");
                return;
            }

            connection.DumpMachineState(true);
        }
    }
}
