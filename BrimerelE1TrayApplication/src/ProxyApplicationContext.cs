/*
 * Runs the application's tray icon and ends or restarts the process. The constructor builds the
 * icon, creates the ProxyManager that is shared through a static field, and links the manager's
 * failure event to the restart path. The context menu is rebuilt from the manager's instruments
 * each time it opens, with Settings and About disabled while their forms are open. Both Exit from
 * the menu and the restart path take exitLock, shut the manager down, wait for its instrument
 * count to reach zero and end the process. The restart path also starts an external restart
 * program before ending.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;

namespace Brimerel.E1.TrayApplication
{
    public class ProxyApplicationContext : ApplicationContext
    {
        public event EventHandler<RestartScheduledEventArgs> RestartScheduled;

        /// <summary>
        /// Static, so GetProxyManager returns the manager of the most recently constructed context,
        /// or null before any is made.
        /// </summary>
        private static ProxyManager _proxyManager;

        private IContainer _components;

        private NotifyIcon _notifyIcon;

        /// <summary>
        /// Read when the menu is rebuilt; the form open and close handlers set and clear them.
        /// </summary>
        private volatile bool aboutOpen = false;
        private volatile bool settingsOpen = false;

        private bool _trace;

        /// <summary>
        /// The UI thread's context; the restart path runs on a worker thread and hides the icon
        /// through it.
        /// </summary>
        private SynchronizationContext _uiContext;

        public ProxyApplicationContext(bool trace)
        {
            // The icon must exist before the manager is created, because the manager takes it.
            InitializeContext();
            _uiContext = SynchronizationContext.Current;
            _trace = trace;
            _proxyManager = new ProxyManager(_notifyIcon);
            _proxyManager.SystemFailureWithConnection += SystemFailureWithConnection;
            // Through this event the manager learns of a restart before the restart path waits and
            // shuts it down.
            RestartScheduled += _proxyManager.Connection_RestartScheduled;
        }

        public static ProxyManager GetProxyManager()
        {
            return _proxyManager;
        }
        protected override void Dispose(bool disposing)
        { 
            if (disposing && (_components != null))
            {
                _components.Dispose();
            }
        }

        private void InitializeContext()
        {
            _components = new Container();
            this._notifyIcon = new NotifyIcon(_components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = Properties.Resources.MPCU,
                Text = string.Empty,
                Visible = true
            };
            this._notifyIcon.ContextMenuStrip.Opening += _contextMenuStrip_Opening;
            this._notifyIcon.DoubleClick += _notifyIcon_DoubleClick;
        }

        private void _notifyIcon_DoubleClick(object sender, EventArgs e)
        {
        }

        private void ShowAboutItem_Click(object sender, EventArgs e)
        {
            // The manager's dump runs before the About form opens.
            _proxyManager.DumpAll();
            AboutForm aboutForm = new AboutForm();
            aboutForm.FormClosed += AboutForm_FormClosed;
            // Disables the About item on later openings of the menu until FormClosed clears the
            // flag.
            aboutOpen = true;
            aboutForm.Show();
        }

        private void AboutForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            aboutOpen = false;
        }

        private void ShowSettingsItem_Click(object sender, EventArgs e)
        {

            SettingsForm settings = new SettingsForm();
            settings.FormClosed += SettingsForm_FormClosed;
            settings.RestartScheduled += SettingsForm_FormClosingRestartScheduled;
            settings.Show();
            settingsOpen = true;
        }
        /// <summary>
        /// Runs the restart path on a pool thread. It sleeps for seconds, possibly minutes, which
        /// would freeze the UI if run on this thread.
        /// </summary>
        private void SettingsForm_FormClosingRestartScheduled(object sender, EventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                SystemFailureWithConnection(this, new RestartScheduledEventArgs(false));
            });
        }

        private void SettingsForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            settingsOpen = false;
        }

        private readonly object exitLock = new object();

        /// <summary>
        /// Waits at most 50 × 100 ms = 5 s for the manager to report no instruments. The process
        /// then ends from finally, even if Exit throws.
        /// </summary>
        private void ExitItem_Click(object sender, EventArgs e)
        {
            lock (exitLock)
            {
                try
                {
                    this._notifyIcon.Visible = false;
                    _proxyManager.Exit();

                    for (int i = 0; i < 50; i++)
                    {
                        if (_proxyManager.NumberOfDetectedInstruments <= 0)
                            break;
                        Thread.Sleep(100);
                    }
                }
                finally
                {
                    Environment.Exit(0);
                }
            }
        }

        private void SystemFailureWithConnection(object sender, RestartScheduledEventArgs e)
        {
            // The lock is never released: whoever takes it ends the process. A further request (the
            // Bluetooth back-off raises one per failed open) returns at once instead of waiting for
            // it; under Mono, Environment.Exit hangs while other threads wait for the lock.
            if (Monitor.TryEnter(exitLock))
            {
                try
                {
                    // Handlers receive the event before the 4 s pause, while the icon is still
                    // shown.
                    RestartScheduled?.Invoke(this,
                            new RestartScheduledEventArgs(e.BluetoothFailure));
                    Thread.Sleep(4000);

                    // Send blocks until the UI thread has hidden the icon.
                    _uiContext.Send(state => this._notifyIcon.Visible = false, null);
                    _proxyManager.Exit();

                    // 12000 × 100 ms allows up to 1200 s, twenty minutes, for the instruments to
                    // close before the restart program starts.
                    for (int i = 0; i < 12000; i++)
                    {
                        if (_proxyManager.NumberOfDetectedInstruments <= 0)
                            break;
                        Thread.Sleep(100);
                    }

                    // run external restart program
                    var restartPath = Path.GetDirectoryName(Application.ExecutablePath) + @"\tskrstrt.exe";
                    // The restart program is looked up next to the executable, and TRACE is passed
                    // on when tracing was requested. If it fails to start, the error is shown to
                    // the user and the process still ends in finally.
                    try
                    {
                        if (_trace)
                        {
                            Process.Start(restartPath, "TRACE");
                        }
                        else
                        {
                            Process.Start(restartPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("My Pipette Connect Utility restart failed:\r\n" + ex.Message,
                            "My Pipette Connect Utility", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                finally
                {
                    Environment.Exit(0);
                }
            }
        }


        /// <summary>
        /// All items are cleared and rebuilt on every opening, so the instrument list and the
        /// Enabled states match the current state.
        /// </summary>
        private void _contextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            e.Cancel = false;

            this._notifyIcon.ContextMenuStrip.Items.Clear();
            this._notifyIcon.ContextMenuStrip.Renderer = new MenuItemRenderer();
            var pipettes = _proxyManager.ToolStripMenuItemInstruments("&Pipettes");
            // The instrument cards are drawn by the renderer of the drop-down they sit in; Mono's
            // drop-down does not take its owner's renderer, so it is given it.
            pipettes.DropDown.Renderer = this._notifyIcon.ContextMenuStrip.Renderer;
            this._notifyIcon.ContextMenuStrip.Items.Add(pipettes);
            this._notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            this._notifyIcon.ContextMenuStrip.Items.Add(_proxyManager.ToolStripMenuItemWithHandler("&Settings", ShowSettingsItem_Click));
            // The item just added is the last one, so it is the one disabled while its form is
            // open.
            this._notifyIcon.ContextMenuStrip.Items[_notifyIcon.ContextMenuStrip.Items.Count - 1].Enabled = !settingsOpen;
            this._notifyIcon.ContextMenuStrip.Items.Add(_proxyManager.ToolStripMenuItemWithHandler("&About", ShowAboutItem_Click));
            this._notifyIcon.ContextMenuStrip.Items[_notifyIcon.ContextMenuStrip.Items.Count - 1].Enabled = !aboutOpen;
            this._notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            this._notifyIcon.ContextMenuStrip.Items.Add(_proxyManager.ToolStripMenuItemWithHandler("&Exit", ExitItem_Click));
        }

        /// <summary>
        /// Draws items tagged with an InstrumentConnection as a card of several lines; every other
        /// item uses the professional renderer's default drawing.
        /// </summary>
        private class MenuItemRenderer : ToolStripProfessionalRenderer
        {
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                var instrument = e.Item.Tag as InstrumentConnection;
                if (instrument != null)
                {
                    var info = instrument.InstrumentInfo;
                    // A null or empty serial number, like a null or empty firmware version below,
                    // shows the NotAvailable resource text.
                    var sn = (info.SerialNumber == string.Empty || info.SerialNumber == null)
                        ? Properties.Resources.NotAvailable
                        : info.SerialNumber;
                    var connection = (info.ConnectionType == ConnectionType.Bluetooth)
                        ? "Bluetooth"
                        : "USB";
                    var fw = ((info.FirmwareVersion == null) || (info.FirmwareVersion == string.Empty))
                        ? Properties.Resources.NotAvailable
                        : info.FirmwareVersion;
                     var cloudFlag = (info.ConnectedToCloud)
                        ? "Connected to Brimerel Fisher Cloud"
                        : "Not connected to Brimerel Fisher Cloud";

                    var message = "E1-ClipTip" + Environment.NewLine +
                                  $"Serial number: {sn}" + Environment.NewLine +
                                  $"Connection: {connection}" + Environment.NewLine +
                                  $"SW version: {fw}";
                    // The brushes and the font made for one drawing are released after it.
                    using (var itemBrush = new SolidBrush(e.Item.ForeColor))
                    using (var textBrush = new SolidBrush(e.TextColor))
                    using (var boldFont = new Font(e.TextFont, FontStyle.Bold))
                    {
                        // The four lines start 7 px below the top of the text rectangle. The cloud
                        // line sits at Bottom − 2 × font height + 13; for example, a bottom of 100
                        // and a height of 15 give y = 83.
                        e.Graphics.DrawString(message, e.TextFont,
                            itemBrush,
                            new PointF(e.TextRectangle.X, e.TextRectangle.Y + 7));
                        e.Graphics.DrawString(cloudFlag,
                            info.ConnectedToCloud ? boldFont : e.TextFont,
                            info.ConnectedToCloud ? connectedBrush : textBrush,
                            new PointF(e.TextRectangle.X, e.TextRectangle.Bottom - (2 * e.TextFont.Height) + 13));
                    }
                }
                else
                {
                    base.OnRenderItemText(e);
                }
            }

            /// <summary>
            /// Shared by all renderers and all drawings, so it is outside the using block.
            /// </summary>
            private static SolidBrush connectedBrush = new SolidBrush(Color.FromArgb(40, 200, 70));
        }
    }


    /// <summary>
    /// Carries whether the restart comes from a Bluetooth failure. The settings path passes false.
    /// </summary>
    public class RestartScheduledEventArgs : EventArgs
    {
        public RestartScheduledEventArgs(bool bluetoothFailure = false)
        {
            this.BluetoothFailure = bluetoothFailure;
        }
        public bool BluetoothFailure { get; set; }
    }
}
