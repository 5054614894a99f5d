/*
 * Runs one instrument's connection by linking an instrument state machine, the E1 device link
 * (E1Manager), the cloud HTTP service (CloudManager) and an MQTT client (MqttManager). RunLoop
 * subscribes to device and proxy events, creates the state machine and then idles until the token
 * is cancelled. Requests from the state machine arrive at OnStateMachineEvents, which starts most
 * of them as thread-pool tasks; each handler reports its outcome by raising StateMachineEvents.
 * Device replies and MQTT messages come in on other threads: they update InstrumentInfo and set
 * volatile reply flags that polling handlers wait on. Handlers take e1ActionLock for a whole
 * action and e1CommLock around device I/O, in that order when both are held. Static locks and a
 * shared set coordinate firmware upgrades, Bluetooth port opening and rebooting devices across all
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using InTheHand.Net.Bluetooth;
using static Nimbus.SerialConnection;
using Brimerel.E1.Common;
using Brimerel.E1.CloudWrapper;


namespace Brimerel.E1.TrayApplication
{
  /// <summary>
  /// One instance serves one instrument. Instance fields and locks belong to that instrument, while
  /// the static fields below are shared by every instance in the process.
  /// </summary>
  public class InstrumentConnection
  {
    /// <summary>
    /// Fallback password for importing the device certificate in CloudInitialize, tried only after
    /// the CpuId-based password has failed.
    /// </summary>
    private const string VANHAAVAUSKETJU = "<PFX_FALLBACK_PASSWORD>";
    /// <summary>
    /// Acknowledgement bodies published on remote-command ack topics and link-user ack topics.
    /// </summary>
    private const string SUCCESS_JSON = "{\"status\":\"SUCCESS\"}";
    private const string IN_PROGRESS_JSON = "{\"status\":\"IN PROGRESS\"}";
    /// <summary>
    /// string.Format template; the doubled braces are literal, so only {0} is filled in. For
    /// example, Format(ERROR_JSON, "PR-012") gives {"status":"ERROR","failureReason":"PR-012"}.
    /// </summary>
    private const string ERROR_JSON = "{{\"status\":\"ERROR\",\"failureReason\":\"{0}\"}}";
    /// <summary>
    /// Sets desired.command to null on the shadow topic. It is published before subscribing to
    /// remote commands and after each remote command result.
    /// </summary>
    private const string CLEAR_SHADOW = "{\"state\":{\"desired\":{\"command\":null}}}";
    /// <summary>
    /// Appended directly to E1Manager.TempPath without a separator, so TempPath must already end
    /// with one for the path to land inside it.
    /// </summary>
    private static readonly string LOCAL_E1_TEMP_FILE = "tmp_prgrm.e1";
    /// <summary>
    /// Starts with a backslash because it is concatenated onto Application.UserAppDataPath. The
    /// path is the same for every instance.
    /// </summary>
    private static readonly string FW_PACKAGE_FILE = "\\mf.bin";
    /// <summary>
    /// Serial numbers of instruments told to reboot, shared by all connections and guarded by
    /// locking the set itself. Reboot adds an entry and RemoteCommandCompleted removes it; while a
    /// serial is present, the GetMetadata handler raises no MetadataEventArgs for it.
    /// </summary>
    private static HashSet<string> rebootingDevices = new HashSet<string>();
    /// <summary>
    /// Static because every instance downloads to and programs from the same package file.
    /// GetFwPackage and ProgramInstrument therefore run for one instrument at a time.
    /// </summary>
    private static Object e1UpgradeLock = new Object();//MF-47
    /// <summary>
    /// Static: only one instance at a time can be inside the Bluetooth open sequence in
    /// OnStateMachineEvents_Open, including its fixed wait.
    /// </summary>
    private static Object e1OpenBltCommPortLock = new Object();
    /// <summary>
    /// Held for a whole handler action. Lock is reentrant, so helpers such as PublishUpdateMetadata
    /// can take it again on the same thread.
    /// </summary>
    private object e1ActionLock = new Object();
    /// <summary>
    /// Held around device I/O. Taken after e1ActionLock when both are needed, and taken alone by
    /// GetMetaData and by the waiting branch of ProgramInstrument.
    /// </summary>
    private object e1CommLock = new Object();
    /// <summary>
    /// Reply flags written by event threads and polled by waiting handlers. They are volatile so
    /// that each poll reads the latest write rather than a cached value.
    /// </summary>
    private volatile bool _replyReceived_GetMetadata;
    private volatile bool _replyReceived_Ping;
    private volatile bool _replyReceived_LinkCode;
    private volatile bool _replyReceived_SecureUploadUrl;
    /// <summary>
    /// Keeps the MQTT initialization failure notification to once per detection; DeviceDetected
    /// clears it.
    /// </summary>
    private volatile bool _mqttPortErrorNotificationShown;
    /// <summary>
    /// Set by GetMetaData. When it is true, the metadata reply handler publishes the parsed
    /// metadata to the cloud.
    /// </summary>
    private volatile bool _publishUpdateMetadata;
    /// <summary>
    /// Name of the method that last entered each lock, or empty after it left. Used only for
    /// DumpMachineState and guarded by stubNameLock.
    /// </summary>
    private string _currentStub = string.Empty;
    private string _currentCommStub = string.Empty;
    private string _currentBltStub = string.Empty;
    private object stubNameLock = new Object();
    private CancellationTokenSource _tokenSource;
    private CancellationToken _token;
    private string _port;
    private E1Manager _e1Manager;
    private CloudManager _cloudManager;
    private MqttManager _mqttManager;
    private SettingsManager _settingsManager;
    /// <summary>
    /// Created in RunLoop and null before that, so DumpMachineState needs RunLoop to have started.
    /// </summary>
    private InstrumentStateMachine _stateMachine;

    /// <summary>
    /// Outbound channel for every handler result, error and device or cloud notification raised by
    /// this class.
    /// </summary>
    public event EventHandler<EventArgs> StateMachineEvents;

    public event EventHandler<string> DeviceLostForGood;

    public event EventHandler<bool> DeviceConnectedToProxy;

    public event EventHandler DeviceDisconnectedFromProxy;

    public event EventHandler DeviceReconnectingFailure;

    public event EventHandler MqttManagerInitializationFailed;

    public event EventHandler<string> BluetoothCommOpenFailed;

    // Need to check duplicate bt connections
    public event EventHandler CheckDuplicateBtConnections;

    /// <summary>
    /// Compared with the device id strings sent in proxy manager events; it is also part of
    /// ExtractFolder.
    /// </summary>
    public string Id { get; set; }

    public string BluetoothAddr { get; set; }

    public CancellationToken Token
    {
      get { return _token; }
    }

    public CancellationTokenSource TokenSource
    {
      get { return _tokenSource; }
    }

    public InstrumentInfo InstrumentInfo { get; set; }

    public bool IsRunning { get; private set; }

    public bool IsConnected { get; private set; }

    public bool BluetoothAccessEnabled { get; set; }

    /// <summary>
    /// Set to 10 in Open when the port could not be opened; nothing in this class reads it.
    /// </summary>
    public uint BluetoothFailureCount { get; set; }

    public uint BluetoothRetryDelayCounter { get; set; }

    /// <summary>
    /// Set to true by ParseMetadata when a readable secondary serial number arrives over a non-USB
    /// link; not cleared here.
    /// </summary>
    public bool BluetoothConnectionEstablished { get; set; }

    public bool BluetoothSystemFailure { get; set; }

    /// <summary>
    /// For example, if UserAppDataPath is C:\Data\App, this gives C:\Data\App\mf.bin for every
    /// instrument.
    /// </summary>
    private string UpdatePackageFilePath
    {
      get { return Application.UserAppDataPath + FW_PACKAGE_FILE; }
    }

    /// <summary>
    /// Relative folder name per instrument. For example, Id "COM5" gives "Extracted_COM5";
    /// ProgramInstrument places it under UserAppDataPath, while GetVersionInPackage passes it on
    /// unchanged.
    /// </summary>
    private string ExtractFolder
    {
      get { return "Extracted_" + Id; }
    }

    /// <summary>
    /// Starts with Bluetooth access enabled and all counters cleared. The cloud endpoint is
    /// resolved from settings here, so an unknown account setting makes the constructor throw.
    /// </summary>
    public InstrumentConnection(CancellationToken token, CancellationTokenSource tokenSource, string port)
    {
      BluetoothAccessEnabled = true;
      BluetoothFailureCount = 0;
      BluetoothRetryDelayCounter = 0;
      BluetoothSystemFailure = false;
      BluetoothConnectionEstablished = false;
      _tokenSource = tokenSource;
      _token = token;
      _port = port;
      InstrumentInfo = new InstrumentInfo();
      _e1Manager = new E1Manager(port);
      _settingsManager = new SettingsManager();
      string endpoint = ResolveDeviceConnectEndpoint();
      _cloudManager = new CloudManager(endpoint, _settingsManager.Region);            
    }

    /// <summary>
    /// Pass first as false to skip the leading separator when printing several connections in a
    /// row. The three stub lines show which method holds, or last held, each lock.
    /// </summary>
    public void DumpMachineState(bool first = true)
    {
      if (first)
      {
        ConsoleWriter.WriteLine("-----------------------------------------------------------");
      }
      ConsoleWriter.WriteLine(Id + " " + _stateMachine.Name);
      ConsoleWriter.WriteLine("state:  " + _stateMachine.GetCurrentStateName());
      ConsoleWriter.WriteLine("action: " + GetCurrentStub(e1ActionLock));
      ConsoleWriter.WriteLine("comm:   " + GetCurrentStub(e1CommLock));
      ConsoleWriter.WriteLine("blt:    " + GetCurrentStub(e1OpenBltCommPortLock));
      ConsoleWriter.WriteLine("-----------------------------------------------------------");
    }

    /// <summary>
    /// Blocks the calling thread and ends only by throwing OperationCanceledException. IsRunning is
    /// never cleared, so any later call returns at once.
    /// </summary>
    public void RunLoop()
    {
      if (IsRunning) return;
      // A token cancelled before start throws here, before any handler is attached.
      if (_token.IsCancellationRequested)
      {
        _token.ThrowIfCancellationRequested();
      }
      IsRunning = true;
      // Device replies are wired up before the state machine exists, so events that come in early
      // still go through this class.
      _e1Manager.TfcCommandReplyOrEventReceived += _e1Manager_TfcCommandReplyOrEventReceived;
      // If there is no proxy manager, this connection never receives disconnect, reconnect or lost
      // notifications.
      ProxyManager pm = ProxyApplicationContext.GetProxyManager();
      if (pm != null)
      {
        pm.DeviceDisconnected += _proxyManager_DeviceDisconnected;
        pm.DeviceReconnected += _proxyManager_DeviceReconnected;
        pm.DeviceLost += _proxyManager_DeviceLost;
      }
      _stateMachine = new InstrumentStateMachine(this);

      // The token is checked every 500 ms, so unsubscribing happens up to about half a second
      // after cancellation.
      while (true)
      {
        if (_token.IsCancellationRequested)
        {
          // A cancelled connection takes no more events.
          _e1Manager.TfcCommandReplyOrEventReceived -= _e1Manager_TfcCommandReplyOrEventReceived;
          if (pm != null)
          {
            pm.DeviceDisconnected -= _proxyManager_DeviceDisconnected;
            pm.DeviceReconnected -= _proxyManager_DeviceReconnected;
            pm.DeviceLost -= _proxyManager_DeviceLost;
          }
          // Rethrown to the caller after every subscription made above has been removed.
          _token.ThrowIfCancellationRequested();
        }
        Thread.Sleep(500);
      }
    }

    /// <summary>
    /// The account setting is matched case-insensitively, so "Prod" selects the production URL.
    /// "cust" takes its URL from settings, and any other value throws.
    /// </summary>
    private string ResolveDeviceConnectEndpoint()
    {
      switch (_settingsManager.TfsAwsAccount.ToLowerInvariant())
      {
        case "test":
          return Statics.DEVICE_CONNECT_TEST_URL;
        case "prod":
          return Statics.DEVICE_CONNECT_PROD_URL;
        case "stage":
          return Statics.DEVICE_CONNECT_STAGE_URL;
        case "cust":
          return _settingsManager.DeviceConnectCustomUrl;
        default:
          throw new Exception("Incorrect setting in App.config: element TfsAwsAccount");
      }
    }

    /// <summary>
    /// Dispatches state machine requests by event type, checking the types in order; the first
    /// match wins and unknown types are ignored. Timeouts are forwarded synchronously. Every other
    /// request runs on a new task, so the raising thread is not held up by device I/O or sleeps.
    /// Tasks for one instance then queue on e1ActionLock and e1CommLock, so their order of
    /// execution is not guaranteed.
    /// </summary>
    public void OnStateMachineEvents(object sender, EventArgs e)
    {
      if (e is InstrumentStateMachineEvents.TimeoutEventArgs)
      {
        if (StateMachineEvents != null)
        {
          // Re-raised as a new TimeoutEventArgs with the same Id, so the sender becomes this
          // connection.
          StateMachineEvents(this, new InstrumentStateMachineEvents.TimeoutEventArgs((e as InstrumentStateMachineEvents.TimeoutEventArgs).Id));
        }
      }
      else if (e is InstrumentStateMachineEvents.OpenEventArgs)
      {
        // Each lambda captures e and reads its fields when the task runs, not when it is queued.
        Task.Factory.StartNew(() => { OnStateMachineEvents_Open(); });
      }
      else if (e is InstrumentStateMachineEvents.DeviceDetectedEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_DeviceDetected(); });
      }
      else if (e is InstrumentStateMachineEvents.ShowConnectedNotificationEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowConnectedNotification((e as InstrumentStateMachineEvents.ShowConnectedNotificationEventArgs).IsNewDevice); });
      }
      else if (e is InstrumentStateMachineEvents.ShowDisconnectedNotificationEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowDisconnectedNotification(); });
      }
      else if (e is InstrumentStateMachineEvents.PingEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_Ping((e as InstrumentStateMachineEvents.PingEventArgs).Type); });
      }
      else if (e is InstrumentStateMachineEvents.GetMetadataEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_GetMetadata(); });
      }
      else if (e is InstrumentStateMachineEvents.InitializeEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_Initialize(); });
      }
      else if (e is InstrumentStateMachineEvents.CloudInitializeEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_CloudInitialize(); });
      }
      else if (e is InstrumentStateMachineEvents.GetLinkCodeEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_GetLinkCode(); });
      }
      else if (e is InstrumentStateMachineEvents.UnsubscribeLinkCodeEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_UnsubscribeLinkCode(); });
      }
      else if (e is InstrumentStateMachineEvents.InitLinkUserEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_InitLinkUser((e as InstrumentStateMachineEvents.InitLinkUserEventArgs).Linkcode); });
      }
      else if (e is InstrumentStateMachineEvents.UnsubscribeLinkUserEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_UnsubscribeLinkUser((e as InstrumentStateMachineEvents.UnsubscribeLinkUserEventArgs).Linkcode); });
      }
      else if (e is InstrumentStateMachineEvents.SaveUserEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_SaveUser((e as InstrumentStateMachineEvents.SaveUserEventArgs).LinkCode, 
          (e as InstrumentStateMachineEvents.SaveUserEventArgs).PrincipalId, 
          (e as InstrumentStateMachineEvents.SaveUserEventArgs).PrivateKey, 
          (e as InstrumentStateMachineEvents.SaveUserEventArgs).Certificate); });
      }
      else if (e is InstrumentStateMachineEvents.LinkUserAckEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_LinkUserAck((e as InstrumentStateMachineEvents.LinkUserAckEventArgs).LinkCode, 
          (e as InstrumentStateMachineEvents.LinkUserAckEventArgs).Result); });
      }
      else if (e is InstrumentStateMachineEvents.ShowConnectionErrorEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowConnectionErrorDialog(); });
      }
      else if (e is InstrumentStateMachineEvents.ShowAnotherUserAlreadyPairedErrorEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowAlreadyLinkedErrorDialog((e as InstrumentStateMachineEvents.ShowAnotherUserAlreadyPairedErrorEventArgs).LinkedUser); });
      }
      else if (e is InstrumentStateMachineEvents.SetGetDeviceStatusEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_SetGetDeviceStatus((e as InstrumentStateMachineEvents.SetGetDeviceStatusEventArgs).Online); });
      }
      else if (e is InstrumentStateMachineEvents.GetCloudStatusEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_GetCloudStatus(); });
      }
      else if (e is InstrumentStateMachineEvents.SubscribeOfflineRemoteCommandsEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_SubscribeOfflineRemoteCommands(); });
      }
      else if (e is InstrumentStateMachineEvents.UnsubscribeOfflineRemoteCommandsEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_UnsubscribeOfflineRemoteCommands(); });
      }
      else if (e is InstrumentStateMachineEvents.SubscribeRemoteCommandsEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_SubscribeRemoteCommands(); });
      }
      else if (e is InstrumentStateMachineEvents.UnsubscribeRemoteCommandsEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_UnsubscribeRemoteCommands(); });
      }
      else if (e is InstrumentStateMachineEvents.SubscribeAssetsEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_SubscribeAssets(); });
      }
      else if (e is InstrumentStateMachineEvents.UnsubscribeAssetsEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_UnsubscribeAssets(); });
      }
      else if (e is InstrumentStateMachineEvents.LooseEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_Loose(); });
      }
      else if (e is InstrumentStateMachineEvents.RemoteCommandInProgressEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_RemoteCommandInProgress((e as InstrumentStateMachineEvents.RemoteCommandInProgressEventArgs).Command); });
      }
      else if (e is InstrumentStateMachineEvents.RemoteCommandResultEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_RemoteCommandCompleted((e as InstrumentStateMachineEvents.RemoteCommandResultEventArgs).Command, 
          (e as InstrumentStateMachineEvents.RemoteCommandResultEventArgs).Error); });
      }
      else if (e is InstrumentStateMachineEvents.ClearDialogEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ClearDialog((e as InstrumentStateMachineEvents.ClearDialogEventArgs).Delay); });
      }
      else if (e is InstrumentStateMachineEvents.DownloadFileFromCloudEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_DownloadFileFromCloud((e as InstrumentStateMachineEvents.DownloadFileFromCloudEventArgs).Command); });
      }
      else if (e is InstrumentStateMachineEvents.ShowDownloadingDialogEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowDownloadingDialog((e as InstrumentStateMachineEvents.ShowDownloadingDialogEventArgs).ProgramName); });
      }
      else if (e is InstrumentStateMachineEvents.UploadFileToE1EventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_UploadFileToE1(); });
      }
      else if (e is InstrumentStateMachineEvents.ShowDownloadCompletedDialogEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowDownloadCompletedDialog((e as InstrumentStateMachineEvents.ShowDownloadCompletedDialogEventArgs).ProgramName); });
      }
      else if (e is InstrumentStateMachineEvents.ShowUploadingDialogEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowUploadingDialog((e as InstrumentStateMachineEvents.ShowUploadingDialogEventArgs).ProgramName); });
      }
      else if (e is InstrumentStateMachineEvents.DownloadFileFromE1EventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_DownloadFileFromE1((e as InstrumentStateMachineEvents.DownloadFileFromE1EventArgs).Type, 
          (e as InstrumentStateMachineEvents.DownloadFileFromE1EventArgs).Name, 
          (e as InstrumentStateMachineEvents.DownloadFileFromE1EventArgs).QuickUse); });
      }
      else if (e is InstrumentStateMachineEvents.GetUploadInfoEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_GetUploadInfo((e as InstrumentStateMachineEvents.GetUploadInfoEventArgs).FilePath, 
          (e as InstrumentStateMachineEvents.GetUploadInfoEventArgs).ProgramName); });
      }
      else if (e is InstrumentStateMachineEvents.UploadEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_UploadToCloud((e as InstrumentStateMachineEvents.UploadEventArgs).UploadInfo); });
      }
      else if (e is InstrumentStateMachineEvents.ShowUploadCompletedDialogEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowUploadCompletedDialog((e as InstrumentStateMachineEvents.ShowUploadCompletedDialogEventArgs).ProgramName); });
      }
      else if (e is InstrumentStateMachineEvents.ShowDeleteDialogEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowDeleteDialog((e as InstrumentStateMachineEvents.ShowDeleteDialogEventArgs).ProgramName); });
      }
      else if (e is InstrumentStateMachineEvents.DeleteFileInE1EventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_DeleteProgram((e as InstrumentStateMachineEvents.DeleteFileInE1EventArgs).ProgramName); });
      }
      else if (e is InstrumentStateMachineEvents.ShowDeleteCompletedDialogEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowDeleteCompletedDialog((e as InstrumentStateMachineEvents.ShowDeleteCompletedDialogEventArgs).ProgramName); });
      }
      else if (e is InstrumentStateMachineEvents.GetE1ProgramsListEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_GetProgramsList(); });
      }
      else if (e is InstrumentStateMachineEvents.ShowUnlinkDialogEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowUnlinkDialog((e as InstrumentStateMachineEvents.ShowUnlinkDialogEventArgs).PrincipalId); });
      }
      else if (e is InstrumentStateMachineEvents.UnlinkUserEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_UnlinkUser((e as InstrumentStateMachineEvents.UnlinkUserEventArgs).PrincipalId); });
      }
      else if (e is InstrumentStateMachineEvents.ShowFwUpgradeDialogEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowFwUpgradeDialog((e as InstrumentStateMachineEvents.ShowFwUpgradeDialogEventArgs).Command); });
      }
      else if (e is InstrumentStateMachineEvents.GetFwPackageEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_GetFwPackage((e as InstrumentStateMachineEvents.GetFwPackageEventArgs).Command); });
      }
      else if (e is InstrumentStateMachineEvents.StartProgrammingEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ProgramInstrument((e as InstrumentStateMachineEvents.StartProgrammingEventArgs).Command); });
      }
      else if (e is InstrumentStateMachineEvents.ShowRebootDialogEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowRebootDialog(); });
      }
      else if (e is InstrumentStateMachineEvents.RebootEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_Reboot(); });
      }
      else if (e is InstrumentStateMachineEvents.ShowReconnectErrorNotification)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowReconnectErrorNotification(); });
      }
      else if (e is InstrumentStateMachineEvents.RebootCompletedEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_RebootCompleted(); });
      }
      else if (e is InstrumentStateMachineEvents.VerifyUpgradeEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_VerifyUpgrade((e as InstrumentStateMachineEvents.VerifyUpgradeEventArgs).Command); });
      }
      else if (e is InstrumentStateMachineEvents.ShowFwUpgradeFailureDialogEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_ShowFwUpgradeFailureDialog((e as InstrumentStateMachineEvents.ShowFwUpgradeFailureDialogEventArgs).Command); });
      }
      else if (e is InstrumentStateMachineEvents.UpdateSerialNumberEventArgs)
      {
        Task.Factory.StartNew(() => { OnStateMachineEvents_UpdateSerialNumber((e as InstrumentStateMachineEvents.UpdateSerialNumberEventArgs).SerialNumber); });
      }
    }

    /// <summary>
    /// Chooses the broker lookup URL by account, gets host and port from the cloud manager, and
    /// creates a new MqttManager. Each call replaces _mqttManager, and CloudInitialize calls it on
    /// every cloud initialization.
    /// </summary>
    private void InitializeMqtt()
    {
      string tfcEnv = _settingsManager.TfsAwsAccount.ToLowerInvariant();
      Tuple<string, int> mqttEndpointDetails = null;

      switch (tfcEnv)
      {
        case "test":
          mqttEndpointDetails = _cloudManager.GetMqttEndpointDetails(Statics.MRGR_TEST_URL);
          break;
        case "prod":
          mqttEndpointDetails = _cloudManager.GetMqttEndpointDetails(Statics.MRGR_PROD_URL);
          break;
        case "stage":
          mqttEndpointDetails = _cloudManager.GetMqttEndpointDetails(Statics.MRGR_STAGE_URL);
          break;
        case "cust":
          mqttEndpointDetails = _cloudManager.GetMqttEndpointDetails(_settingsManager.MqttBrokerCustomUrl);
          break;
        default:
          throw new Exception("Incorrect setting in App.config: element TfsAwsAccount");
      }

      // The client id joins the machine name and a new GUID, for example "LABPC_3f2a…". Two
      // connections on the same PC therefore never share an id.
      _mqttManager = new MqttManager(System.Environment.MachineName + "_" + Guid.NewGuid().ToString(),
          mqttEndpointDetails.Item1, 
          mqttEndpointDetails.Item2);

      // Link code, link user, shadow and upload-URL replies all reach this class through this
      // handler.
      _mqttManager.MessagePublishReceived += _mqttManager_MessagePublishReceived;
    }

    /// <summary>
    /// Returns true whenever a primary radio object exists; the radio's mode is not checked.
    /// </summary>
    private bool IsBluetoothRadioOn()
    {
      bool isOn = false;
      if (BluetoothRadio.PrimaryRadio == null)
      {
        ConsoleWriter.WriteLine("BluetoothRadio not in the hand.");
      }
      else
      {
        isOn = true;
      }
      return isOn;
    }

    /// <summary>
    /// NoInlining keeps this method as its own stack frame, so frame 1 below is the method that
    /// called it. Locks are matched by reference, and any other object is ignored. With set false,
    /// the stored name is cleared.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetCurrentStub(Object aLock, bool set)
    {
      lock (stubNameLock)
      {
        if (!set)
        {
          if (aLock == e1ActionLock)
          {
            _currentStub = string.Empty;
          }
          else if (aLock == e1CommLock)
          {
            _currentCommStub = string.Empty;
          }
          else if (aLock == e1OpenBltCommPortLock)
          {
            _currentBltStub = string.Empty;
          }
        }
        else
        {
          // A stack trace is built on every entry, which adds cost to each locked section.
          var st = new StackTrace();
          var sf = st.GetFrame(1);
          if (aLock == e1ActionLock)
          {
            _currentStub = sf.GetMethod().Name;
          }
          else if (aLock == e1CommLock)
          {
            _currentCommStub = sf.GetMethod().Name;
          }
          else if (aLock == e1OpenBltCommPortLock)
          {
            _currentBltStub = sf.GetMethod().Name;
          }
        }
      }
    }

    /// <summary>
    /// Reads under stubNameLock so a name is never read while SetCurrentStub is writing it.
    /// </summary>
    private string GetCurrentStub(Object aLock)
    {
      lock (stubNameLock)
      {
        if (aLock == e1ActionLock)
        {
          return _currentStub;
        }
        else if (aLock == e1CommLock)
        {
          return _currentCommStub;
        }
        else if (aLock == e1OpenBltCommPortLock)
        {
          return _currentBltStub;
        }
      }
      // Reached only when aLock is none of the three known locks.
      return string.Empty;
    }

    /// <summary>
    /// Closes any open link and then reopens it. On Bluetooth, access must be enabled and a radio
    /// present; otherwise success stays false and the error path runs without changing the
    /// Bluetooth flags. A failed Bluetooth open disables further Bluetooth access; a system failure
    /// also sets BluetoothSystemFailure, and a port that could not be opened sets the retry counter
    /// to 10.
    /// </summary>
    private void OnStateMachineEvents_Open()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);

        bool success = false;

        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);

          // Closing first means a reopen always starts with no open port.
          _e1Manager.CloseConnection();

          if (InstrumentInfo.ConnectionType == ConnectionType.Bluetooth)
          {
            // The static lock covers the 1 s wait and the open, so Bluetooth opens of different
            // instruments are serialized and each takes at least a second.
            lock (e1OpenBltCommPortLock) // MF-47 BLT driver in use
            {
              if (BluetoothAccessEnabled)
              {
                if (IsBluetoothRadioOn())
                {
                  Thread.Sleep(1000); //MF-47 Can't be sure whether or not radio is ready to be accessed at this point. 

                  ConnectionError error = _e1Manager.OpenConnection(false, BluetoothAddr);
                  if (error == ConnectionError.NO_ERROR)
                  {
                    success = true;
                  }
                  else
                  {
                    BluetoothAccessEnabled = false;
                    if (error == ConnectionError.SYSTEM_FAILURE_WHILE_OPENING_PORT)
                    {
                      BluetoothSystemFailure = true; //MF-399
                    }
                    else if (error == ConnectionError.COULD_NOT_OPEN_PORT)
                    {
                      BluetoothRetryDelayCounter = 10;
                    }
                  }
                }
              }
            }
          }
          else
          {
            // Prints a placeholder while the serial number is not yet known, for example before
            // the first metadata.
            ConsoleWriter.WriteLine((InstrumentInfo.SerialNumber == null ? "???????" : InstrumentInfo.SerialNumber) + " open " + Id);
            if (_e1Manager.OpenConnection(true, string.Empty) == ConnectionError.NO_ERROR)
            {
              success = true;
            }
          }
          SetCurrentStub(e1CommLock, false);
        }
        // Results are raised after e1CommLock has been released but while e1ActionLock is still
        // held.
        if (success)
        {
          if (StateMachineEvents != null)
          {
            StateMachineEvents(this, new InstrumentStateMachineEvents.OpenedEventArgs());
          }
        }
        else
        {
          // On failure the connection is marked disconnected. BluetoothCommOpenFailed, carrying
          // Id, is raised only for Bluetooth links.
          IsConnected = false;
          if (StateMachineEvents != null)
          {
            StateMachineEvents(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.E1CommPortOpenError));
          }
          if (InstrumentInfo.ConnectionType == ConnectionType.Bluetooth && BluetoothCommOpenFailed != null)
          {
            BluetoothCommOpenFailed(this, Id);
          }
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Lets the next MQTT initialization failure raise its notification again.
    /// </summary>
    private void OnStateMachineEvents_DeviceDetected()
    {
      _mqttPortErrorNotificationShown = false;
    }

    private void OnStateMachineEvents_ShowConnectedNotification(bool isNewDevice)
    {
      IsConnected = true;
      DeviceConnectedToProxy?.Invoke(this, isNewDevice);
    }

    private void OnStateMachineEvents_ShowDisconnectedNotification()
    {
      IsConnected = false;
      DeviceDisconnectedFromProxy?.Invoke(this, null);
    }

    /// <summary>
    /// Sends a ping to the proxy or the cloud, then polls the pong flag every 100 ms for up to 20
    /// rounds, about 2 s. A late or missing pong raises nothing. The "pong" device event sets the
    /// flag without taking a lock, so it is not blocked by the e1CommLock held here.
    /// </summary>
    private void OnStateMachineEvents_Ping(InstrumentStateMachineEvents.PingEventArgs.PingType type)
    {
      lock (e1CommLock)
      {
        SetCurrentStub(e1CommLock, true);

        // Cleared before sending so that a pong from an earlier ping is not counted.
        _replyReceived_Ping = false;
        if (type == InstrumentStateMachineEvents.PingEventArgs.PingType.PROXY)
        {
          _e1Manager.PingProxy();
        }
        else
        {
          _e1Manager.PingCloud();
        }
        for (int ii = 0; ii < 20; ii++)
        {
          Thread.Sleep(100);
          if (_replyReceived_Ping)
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.PongEventArgs());
            break;
          }
        }
        SetCurrentStub(e1CommLock, false);
      }
    }

    /// <summary>
    /// Only sends the request. The list arrives later as a "tfc: programs:" device event, which
    /// parses it and raises E1ProgramsListEventArgs.
    /// </summary>
    private void OnStateMachineEvents_GetProgramsList()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          _e1Manager.GetProgramsList();
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Refreshes metadata and reports it unless this serial is in the rebooting set. For USB links
    /// it also asks the owner to check for duplicate Bluetooth connections; a failed refresh raises
    /// nothing.
    /// </summary>
    private void OnStateMachineEvents_GetMetadata()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        if (GetMetaData())
        {
          // The shared set stays locked while the events are raised, so those handlers run under
          // it.
          lock (rebootingDevices)
          {
            if (!rebootingDevices.Contains(InstrumentInfo.SerialNumber))
            {
              StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.MetadataEventArgs(InstrumentInfo.SerialNumber, InstrumentInfo.HasDeviceId));

              //Need to check duplicate bt connections
              if(InstrumentInfo.ConnectionType == ConnectionType.USB)
                CheckDuplicateBtConnections?.Invoke(this, null);
            }
          }
        }

        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Registers the instrument with the cloud. Builds a CloudDevice from metadata, chooses
    /// certificate material by account and region, gets an authorization token and posts the device
    /// JSON. From a good response it takes a certificate, key and device id, then writes a PFX and
    /// the device id file to the instrument. Success also needs the instrument to report a
    /// certificate; any failure shows the connection error dialog and raises
    /// InitializationErrorEventArgs.
    /// </summary>
    private void OnStateMachineEvents_Initialize()
    {
      lock (e1ActionLock)
      {
        // These lists are built on every call, so the Insert and Add calls below change only this
        // call's copies.
        List<string> productionCertList = new List<string>()
        {
          "MIIDWTCCAkGgAwIBAgIUfZ4Uef0jsc3xuRgPGFqcKOaNet8wDQYJKoZIhvcNAQEL",
          "BQAwTTFLMEkGA1UECwxCQW1hem9uIFdlYiBTZXJ2aWNlcyBPPUFtYXpvbi5jb20g",
          "SW5jLiBMPVNlYXR0bGUgU1Q9V2FzaGluZ3RvbiBDPVVTMB4XDTE3MDEwOTEwMDI0",
          "NVoXDTQ5MTIzMTIzNTk1OVowHjEcMBoGA1UEAwwTQVdTIElvVCBDZXJ0aWZpY2F0",
          "ZTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBAJmQvfm3DjFI7Sdd/SpV",
          "1+sC7sN/AdG2eAbMv/uFYTsksplysNrv90dthd8w2pIqOdCZStuIUy6qgPBiaczs",
          "+yLh3HlA49YU3ZludZ++snCBn9d10myBhdfi3e4ZzqJRrvGKbj5Mt9fB5n1NXBx1",
          "nxNm8eBn5Xc+lqGCwc4T/ZIbwrDDNEXG8uUjeas8MLRJy7gfniqZ4/kgFqZjGasU",
          "e6PE1Jd3VmccH5POEHoxFiBBvh4Jwk4tuD0cpKXh3NNmlmk7orm+/xbOnTHyJRp7",
          "69N02UvYBrZd8Zd41/+1ocyViNxWLEFJx3Lr1kqS61Ke4sE/mvW1buMai+rqtL7y",
          "11ECAwEAAaNgMF4wHwYDVR0jBBgwFoAUz++AV8pMox9iNqwhRs/DbPaHyV0wHQYD",
          "VR0OBBYEFKcdFSnnmDDnRJ04PfQtqZWlhxf+MAwGA1UdEwEB/wQCMAAwDgYDVR0P",
          "AQH/BAQDAgeAMA0GCSqGSIb3DQEBCwUAA4IBAQAHewyJlDtNa6pNWmSfmmb4Lf55",
          "QVVd/kQEjaP71c681QdHf2Df4D8QxMCMGR/ZrrrNxdSFyipDr1KpvbY8keTyfvDI",
          "fCLcWfMAHj47JRdSJh9Mv66wCeDkeU84My1GUk7c6gv2R+x672U6U/vLKXBeMBeW",
          "uwoEN5gioKkUH/XAkZtYavye1+VcT8k7TDRyXBpduN3ctZDpj/utiv3JPBxBPSZe",
          "aidwUt3QYef0IZe2RNA9fgBfHdv8kHE6SnqnRbmLLlJ0vWgnaVaD+Lk6wJImLPgb"
        };

        List<string> preproductionCertList = new List<string>()
        {
          "MIIDWjCCAkKgAwIBAgIVAIlqaN03FNbBl/4p7DxAO1TVvajlMA0GCSqGSIb3DQEB",
          "CwUAME0xSzBJBgNVBAsMQkFtYXpvbiBXZWIgU2VydmljZXMgTz1BbWF6b24uY29t",
          "IEluYy4gTD1TZWF0dGxlIFNUPVdhc2hpbmd0b24gQz1VUzAeFw0xNjA1MTgxMDAz",
          "NTVaFw00OTEyMzEyMzU5NTlaMB4xHDAaBgNVBAMME0FXUyBJb1QgQ2VydGlmaWNh",
          "dGUwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCi4bQfw+LnrkIeb+e3",
          "ZBKXRL9DJ/flJ7nPg2F32NtwnFykUR+B7Z6rvhftKvG/faMt5lE+zCVC8AquqRh3",
          "GXZ+/sY4jmJM1gc7uInepYS6/jZ4cwBq1YLdezpF2iJcOlNHTZkJbGcLVRObSLbF",
          "6KgFe8EXK57SLWfg4NycSDt0PorodUeB2JaOlpzzSuPcm7VkGxEcOX6Pcbpqqe/a",
          "V8CO7V96siRFfHiAXcVWVz7Rqyw8FFQpIwgFf5ycrBxge+4nOy36Gybo2xXqvvp5",
          "wj3EWSqYJjJh3vpVk/NWboUOgoVNktzS0riva40CTOcQx3UdPXXcNgd/KObVtiQS",
          "eva9AgMBAAGjYDBeMB8GA1UdIwQYMBaAFFG38a7GXGsyWhtAR4BdQOJR4BLpMB0G",
          "A1UdDgQWBBRgK/dIsHXg5GTn38hjGh5gs1oovjAMBgNVHRMBAf8EAjAAMA4GA1Ud",
          "DwEB/wQEAwIHgDANBgkqhkiG9w0BAQsFAAOCAQEAh3TBrpmMuSRJuPzYqQIlIWig",
          "3ds7C64zSMNiEUupO7zSV6ogDC6pFv+LN2OviIZ7V73h6W2UvZ87mJ4GHiub/mLR",
          "wr+kGyP77eAqDFeSVyyPZJxs0oSFEUEzXo+ya0PiyYFPvlZ/Lp2ufEsRRnWLmTWU",
          "fx27ldhaiQmnQPHBUSOZYmYn0NRfK8Bl/3w2+epRE3EMFbADeUahj/Ji/V5Iu+vB",
          "gKic1J55YyjWpWmtolCqT+b4M9LS8rxa488vS+9N5I4REYzyUkFvclwoWUtugVFH"
        };

        List<string> testCertListNonUsOld = new List<string>()
        {
          "MIIDWjCCAkKgAwIBAgIVANv9O9YE6wPyehbpWrWb4b4imvMWMA0GCSqGSIb3DQEB",
          "CwUAME0xSzBJBgNVBAsMQkFtYXpvbiBXZWIgU2VydmljZXMgTz1BbWF6b24uY29t",
          "IEluYy4gTD1TZWF0dGxlIFNUPVdhc2hpbmd0b24gQz1VUzAeFw0xNzA4MzExMzI3",
          "MzZaFw00OTEyMzEyMzU5NTlaMB4xHDAaBgNVBAMME0FXUyBJb1QgQ2VydGlmaWNh",
          "dGUwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCywjKPgRaAnGVMejcu",
          "8mbdAOf/Ui/S7GD6MuRyIU8q7fdsjSW+frExfZuPu80gd1t2oL23r7mLiuwtUC/6",
          "1z286Famuju8cTXfHgB/FczDdvUS8I6zzUMUjNC5aEKkxiItACGdXJikLvTu3rNS",
          "i9/n/M86XKwl2HuGWrCBNfQRKMomTjvgbQgJQWUGQ4htP7FOthPklYJB0FPXPfzq",
          "QSmfzYlKTi5iz4FuxWM1EaEWc2fNxTCMAymyYQsF8+/kjYiSKit7Lep5e1oXI952",
          "2zpVtPoJXior3WL8ADhEcx5R8czPe9tTlzwzhzrFx+kDV+6jd/3o2tWMKcy3/ZmH",
          "pT5TAgMBAAGjYDBeMB8GA1UdIwQYMBaAFET4yZQQt02mYqbdLq/RIlxp4DwrMB0G",
          "A1UdDgQWBBSzc/PFOBSzEz38PIZsk77p9sq0KjAMBgNVHRMBAf8EAjAAMA4GA1Ud",
          "DwEB/wQEAwIHgDANBgkqhkiG9w0BAQsFAAOCAQEAMTaBydNPlShGK7NlYV9/wmQV",
          "JZkTO7GOSMUm4vcPQxoBgxQDh55cp5pkkVaBeuHYVq6VBf6rPqdIbtUyO1YFHD80",
          "9ZGSuTTvb8qv1Vube7xUMp6Y4UFXrUDACQNg6ZIwW48WbtUeD8Y6ptOfpcUI7Y0b",
          "t4OZ7iCpMg/RqKa3xGRCqv94HBDmwMum+kHubWWNv/trdhXNIN/W3kpATRZbLN0x",
          "S9oAZG0y956m93tJ1etAw7HE7uk9zquNp/q2trY8pn5yzC5ns7HcXEWW1RUyTfZL"
        };

        List<string> testCertListNonUs = new List<string>()
        {
          "MIIDWjCCAkKgAwIBAgIVAIBFyMKUkz3X3fyA1Q0W3kzSkQ0YMA0GCSqGSIb3DQEB",
          "CwUAME0xSzBJBgNVBAsMQkFtYXpvbiBXZWIgU2VydmljZXMgTz1BbWF6b24uY29t",
          "IEluYy4gTD1TZWF0dGxlIFNUPVdhc2hpbmd0b24gQz1VUzAeFw0xNzA4MDMxMzAy",
          "NTlaFw00OTEyMzEyMzU5NTlaMB4xHDAaBgNVBAMME0FXUyBJb1QgQ2VydGlmaWNh",
          "dGUwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCcaBobHAxWZS28cZAD",
          "dGQzmRQN1kjjgv1YoTDPmIriqjNknhsx/F40UToKZtLm3IV6ewAPrQkDehM9PEOd",
          "dUNhJbsu+bVxFkmilrjntUSM3rO5NHro3qCbYD8ZA+8URYCd6ImtCNYQvqn95i6O",
          "rkYdNSRv08fWCaEe3CKAvnjmnmtZgc5J80GOyawdV3dDHyiUJmiWGAuvPEcUazUR",
          "WEMX2TeFEsqIa6q/bqN+sI3wfgj3N1kP5YBtEsfrh3TXdPZ15jenyVvaftcsbQUt",
          "5uvKCn0p0/5z4UGXJF+hoNaIqinfoyk482X9gYV4fGZAKolJqegrjzBCs7wYVDSV",
          "m4kVAgMBAAGjYDBeMB8GA1UdIwQYMBaAFFEZFdFD+E7/3tT3LoGywxD5SpD1MB0G",
          "A1UdDgQWBBRfiuPi7ZxVYQov/NDfQXGU/V/+MzAMBgNVHRMBAf8EAjAAMA4GA1Ud",
          "DwEB/wQEAwIHgDANBgkqhkiG9w0BAQsFAAOCAQEAQ84jOzlK5SqeD547GoMeJwdf",
          "sDjYW6EnLzVCpJdchjsiXG9h0aXn3kz1m/xK8+qpsxFJiuXZEq1AN24UV8mTDi6S",
          "hUBf3ER3Jcx2hlunideeEH6x3GfohN1LcmREVxgwIMUwUTUdviob6BOoanmrq0bC",
          "AV5T5EJRo6lEpcvVhaLVp0miZZ/oqvBlZeHrrg1/Vi0/2aUDaClAj72CkZJqrdf7",
          "A9WmbW74+OWBkauum9+Lyev8p7DhPvUKV9Z/NGrcl2/p5k6PtM7wC+hKMYZ7W7MX"

        };

        SetCurrentStub(e1ActionLock, true);

        // Spaces in CpuId become underscores for the cloud serial number; for example, "12 AB 34"
        // becomes "12_AB_34".
        CloudDevice device = new CloudDevice
        {
          Model = InstrumentInfo.ProductCode,
          SerialNumber = InstrumentInfo.CpuId.Replace(" ", "_"),
          Type = Statics.TFC_MODEL_TYPE
        };

        _cloudManager.CloudDevice = device;

        string authorizationToken = string.Empty;
        string tfcEnv = _settingsManager.TfsAwsAccount.ToLowerInvariant();
        string cert = string.Empty;
        string privKey = string.Empty;
        List<string> certs = null;

        // cust, stage and test share the same choice. In each account group, region "us" (any
        // case) picks one set and every other region picks the other; an unknown account throws
        // inside the action lock.
        switch (tfcEnv)
        {
          case "cust":
          case "stage":
          case "test":
            if (_settingsManager.Region.ToLowerInvariant() == "us")
            {
              privKey = Statics.tl;
              cert = Statics.t;
              certs = preproductionCertList;
            }
            else
            {
              privKey = Statics.csl;
              cert = Statics.cs;
              certs = testCertListNonUs;
            }
            break;

          case "prod":
            if (_settingsManager.Region.ToLowerInvariant() == "us")
            {
              privKey = Statics.pl;
              cert = Statics.p;
              certs = productionCertList;
            }
            else
            {
              privKey = Statics.cpl;
              cert = Statics.cp;
              certs = testCertListNonUsOld;
            }
            break;

          default:
            throw new Exception("Incorrect setting in App.config: element TfsAwsAccount");
        }

        // If cert or privKey is empty, authorizationToken stays empty and the request below is
        // sent with an empty token.
        if (certs != null &&
            cert != String.Empty &&
            privKey != String.Empty)
        {
          string openString = string.Empty;
          // The text becomes the BEGIN line, the body lines, the privKey value and the END line,
          // each followed by Environment.NewLine.
          certs.Insert(0, "-----BEGIN CERTIFICATE-----");
          certs.Add(privKey);
          certs.Add("-----END CERTIFICATE-----");

          foreach (var line in certs)
          {
            openString = openString + line + Environment.NewLine;
          }
          // The assembled text is passed as UTF-8 bytes, together with cert and the device type
          // and model.
          authorizationToken = Certificate.GetAuthorizationToken(device.Type, device.Model, Encoding.UTF8.GetBytes(openString), cert);
        }

        _cloudManager.PostJson = JsonConvert.SerializeObject(device);

        // CloudDevice and PostJson must both be set before this request, which sends the
        // serialized device.
        string response = _cloudManager.GetDeviceInitializeResponse(authorizationToken);
        // Success is decided by text: the response must be non-empty, lack "\"message\":null" and
        // lack the lowercase substring "error" anywhere. For example, a body with "Error" passes,
        // while one with "errors" fails.
        bool success = (!string.IsNullOrEmpty(response) && 
                       !response.Contains("\"message\":null") && 
                       !response.Contains("error"));

        byte[] cloudCertArray = null;
        byte[] cloudKeyArray = null;
        if (success)
        {
          cloudCertArray = Encoding.UTF8.GetBytes(CloudManager.ParseDeviceInitializationResponse(response, DeviceInitializationResponseParts.Certificate));
          cloudKeyArray = Encoding.UTF8.GetBytes(CloudManager.ParseDeviceInitializationResponse(response, DeviceInitializationResponseParts.Key));

          // The parsed device id is stored even when the certificate or key turns out to be
          // unusable.
          InstrumentInfo.TFCDeviceId = CloudManager.ParseDeviceInitializationResponse(response, DeviceInitializationResponseParts.DeviceId);

          success = (cloudCertArray != null && cloudKeyArray != null);
        }

        if (success)
        {
          X509Certificate2 deviceCertificate = Certificate.Create(cloudCertArray, cloudKeyArray);
          lock (e1CommLock)
          {
            SetCurrentStub(e1CommLock, true);

            // The PFX is protected with CpuId, which is the first password CloudInitialize tries
            // when reading it back.
            byte[] pfx = deviceCertificate.Export(X509ContentType.Pfx, InstrumentInfo.CpuId);
            _e1Manager.WriteBytesToPath(E1Manager.DEVICE_CERTIFICATE_FILENAME, pfx, string.Empty);

            // Short-circuits, so the device id file is written only when a device id was parsed.
            InstrumentInfo.HasDeviceId = !string.IsNullOrEmpty(InstrumentInfo.TFCDeviceId) 
              && _e1Manager.WriteStringToPath(E1Manager.DEVICE_ID_FILENAME, "<deviceId>" + InstrumentInfo.TFCDeviceId + "</deviceId>", string.Empty);
            // Checks the instrument itself; writing the files without error is not enough.
            success = InstrumentInfo.HasDeviceId && _e1Manager.GetHasDeviceCertificate();

            SetCurrentStub(e1CommLock, false);
          }
        }

        if (success)
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.InitializedEventArgs());
        }
        else
        {
          // The dialog is shown under e1CommLock before the error is reported to the state
          // machine.
          lock (e1CommLock)
          {
            SetCurrentStub(e1CommLock, true);
            _e1Manager.ShowConnectionErrorDialog();
            SetCurrentStub(e1CommLock, false);
          }
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.InitializationErrorEventArgs());
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Reads the device certificate back from the instrument and imports it through a temporary
    /// file. It then opens MQTT with that certificate and, on success, publishes the firmware
    /// version and metadata. Finally it raises CloudInitializedEventArgs with HasPrincipalId, or
    /// InitializationErrorEventArgs at the first failure.
    /// </summary>
    private void OnStateMachineEvents_CloudInitialize()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        bool success = true;
        byte[] rawDeviceCertificate = null;

        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          rawDeviceCertificate = _e1Manager.GetDeviceCertificate();
          SetCurrentStub(e1CommLock, false);
        }

        if (rawDeviceCertificate == null)
        {
          success = false;
        }

        X509Certificate2 deviceCertificate = null;
        if (success)
        {
          string serialNumber = InstrumentInfo.CpuId;
          // The GUID name keeps concurrent instances from writing the same temporary file.
          string path = Path.Combine(_e1Manager.TempPath, "Temp-" + Guid.NewGuid().ToString());
          success = false;
          // At most two attempts: the first uses CpuId and the second the fallback constant. If
          // CpuId already equals the fallback, only one attempt is made.
          while (!success)
          {
            try
            {
              File.WriteAllBytes(path, rawDeviceCertificate);
              X509Certificate2Collection collection = new X509Certificate2Collection();
              // MachineKeySet and PersistKeySet keep the private key in the machine key store
              // after the temporary file is deleted, and Exportable allows it to be exported
              // again.
              collection.Import(path, serialNumber, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

              deviceCertificate = (collection.Count > 0) ? collection[0] : null;
              success = deviceCertificate != null;
            }
            catch (Exception)
            {
              success = false;
            }
            finally
            {
              // Deleted after every attempt, whether or not the import worked; the next attempt
              // writes it again.
              File.Delete(path);
            }

            if (!success)
            {
              if (serialNumber == VANHAAVAUSKETJU)
                break; // Exhausted possibilities
              else
                serialNumber = VANHAAVAUSKETJU;
            }
          }
        }

        if (success)
        {
          InitializeMqtt();
          success = _mqttManager.InitConnection(deviceCertificate);
          // The owner is notified once per detection; later failures stay quiet until
          // DeviceDetected clears the flag.
          if (!success && !_mqttPortErrorNotificationShown)
          {
            _mqttPortErrorNotificationShown = true;
            MqttManagerInitializationFailed?.Invoke(this, null);
          }
        }
        if (success)
        {
          // The firmware version goes to the shadow first, then metadata, both before the state
          // machine hears that cloud initialization is done.
          PublishUpdateFwVersion();
          PublishUpdateMetadata();

          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.CloudInitializedEventArgs(InstrumentInfo.HasPrincipalId));
        }
        else
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.InitializationErrorEventArgs());
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Refreshes metadata so the device id is current, then subscribes to the link code topic. Up
    /// to three rounds follow, each a 500 ms check, a GET_LINKCODE publish and up to twenty 100 ms
    /// checks, at most about 7.5 s in total. When the reply flag is seen the method simply returns,
    /// because the MQTT handler has already raised LinkCodeEventArgs. If no reply comes, nothing is
    /// raised.
    /// </summary>
    private void OnStateMachineEvents_GetLinkCode()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        if (!GetMetaData())
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.LinkingErrorEventArgs(ProxyError.CouldNotGetMetadataFromDevice, null));
        }
        else
        {
          _mqttManager.SubscribeToTopic(string.Format(MqttTopicTemplates.LINKCODE,
              Statics.TFC_MODEL_TYPE,
              InstrumentInfo.TFCDeviceId));

          // Cleared after subscribing and before the first publish, so a reply from an earlier
          // request is not counted.
          _replyReceived_LinkCode = false;

          for (int ii = 0; ii < 3; ii++)
          {
            Thread.Sleep(500);
            if (_replyReceived_LinkCode) return;
            _mqttManager.PublishToTopic(string.Format(MqttTopicTemplates.GET_LINKCODE,
                Statics.TFC_MODEL_TYPE,
                InstrumentInfo.TFCDeviceId), string.Empty);
            for (int jj = 0; jj < 20; jj++)
            {
              Thread.Sleep(100);
              if (_replyReceived_LinkCode) return;
            }
          }
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Metadata is published before the link code topic is dropped.
    /// </summary>
    private void OnStateMachineEvents_UnsubscribeLinkCode()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        PublishUpdateMetadata();

        _mqttManager.UnsubscribeFromTopic(string.Format(MqttTopicTemplates.LINKCODE,
            Statics.TFC_MODEL_TYPE,
            InstrumentInfo.TFCDeviceId));
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Asks the instrument up to three times to show the linking code, stopping at the first Open
    /// reply. If it never opens, an InstrumentBusy linking error is raised. Otherwise the link-user
    /// topic for this code is subscribed, and its reply comes back through the MQTT handler.
    /// </summary>
    private void OnStateMachineEvents_InitLinkUser(string linkCode)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        ShowDialogReply result = ShowDialogReply.Incomplete;
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          for (int ii = 0; ii < 3; ii++)
          {
            result = _e1Manager.ShowLinkingCodeDialog(linkCode);
            if (result == ShowDialogReply.Open) break;
          }
          SetCurrentStub(e1CommLock, false);
        }
        if (result != ShowDialogReply.Open)
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.LinkingErrorEventArgs(ProxyError.InstrumentBusy, null));
        }
        else
        {
          _mqttManager.SubscribeToTopic(string.Format(MqttTopicTemplates.LINKUSER,
            Statics.TFC_MODEL_TYPE,
            InstrumentInfo.TFCDeviceId,
            linkCode));
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    private void OnStateMachineEvents_UnsubscribeLinkUser(string linkCode)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        _mqttManager.UnsubscribeFromTopic(string.Format(MqttTopicTemplates.LINKUSER,
            Statics.TFC_MODEL_TYPE,
            InstrumentInfo.TFCDeviceId,
            linkCode));
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Saves a newly linked user into the current user's slot. It refuses when another slot already
    /// holds the same principal id, naming that slot in the error. Otherwise it sets the slot's
    /// principal and publishes metadata. It then writes user.pfx, protected with CpuId, and
    /// userpid.xml under the user path, and raises UserSavedEventArgs. Exactly one slot must have
    /// the current user number.
    /// </summary>
    private void OnStateMachineEvents_SaveUser(string linkCode, string principalId, byte[] privateKey, byte[] certificate)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        // For example, a principal already in slot 2 while user 1 is active is rejected; the same
        // principal already in slot 1 is accepted and relinked.
        InstrumentUserSlot slot = InstrumentInfo.Slots.FirstOrDefault(s => s.PrincipalId == principalId && s.Number != InstrumentInfo.UserNumber);
        if (slot != null) // MF-379/MF-388: Add error handling when other slot already contains same principal ID.
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.LinkingErrorEventArgs(ProxyError.PrincipalIdInUse, slot.Name));
        }
        else
        {
          InstrumentUserSlot selectedSlot = InstrumentInfo.Slots.SingleOrDefault(s => s.Number == InstrumentInfo.UserNumber);
          selectedSlot.PrincipalId = principalId;

          PublishUpdateMetadata();

          lock (e1CommLock)
          {
            SetCurrentStub(e1CommLock, true);
            byte[] pfx = Certificate.Create(certificate, privateKey).Export(X509ContentType.Pfx, InstrumentInfo.CpuId);
            _e1Manager.WriteBytesToPath("user.pfx", pfx, InstrumentInfo.UserPath);
            _e1Manager.WriteStringToPath("userpid.xml", "<principalId>" + selectedSlot.PrincipalId + "</principalId>", InstrumentInfo.UserPath);
            SetCurrentStub(e1CommLock, false);
          }

          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.UserSavedEventArgs());
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    private void OnStateMachineEvents_LinkUserAck(string linkCode, ProxyError result)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        string topic = string.Format(MqttTopicTemplates.LINKUSER_ACK,
            Statics.TFC_MODEL_TYPE,
            InstrumentInfo.TFCDeviceId,
            linkCode);
        // Errors are sent with their description looked up from the error resource, for example
        // "PR-012: text" inside ERROR_JSON.
        string message = (result == ProxyError.NoError) ? SUCCESS_JSON : GetErrorMessage(result, true);
        _mqttManager.PublishToTopic(topic, message);
        ConsoleWriter.WriteLine(InstrumentInfo.SerialNumber + " Link user acknowledged with " + message);
        SetCurrentStub(e1ActionLock, false);
      }
    }

    private void OnStateMachineEvents_ShowConnectionErrorDialog()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          _e1Manager.ShowConnectionErrorDialog();
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    private void OnStateMachineEvents_ShowAlreadyLinkedErrorDialog(string linkedUser)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          _e1Manager.ShowAnotherUserAlreadyLinkedDialog(linkedUser);
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Publishes a three-part status code: online as 1 or 0, USB as 1 or 0, then the user number.
    /// For example, online over USB with user 2 gives {"status":"112"}, and offline over Bluetooth
    /// with user 10 gives "0010". OnlineStatusEventArgs is raised only when the publish returns
    /// true.
    /// </summary>
    private void OnStateMachineEvents_SetGetDeviceStatus(bool online)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        if (InstrumentInfo.ConnectedToCloud != online)
        {
          InstrumentInfo.ConnectedToCloud = online;
        }

        string deviceStatus = "{\"status\":\"" + string.Format("{0}{1}{2}", (online) ? 1 : 0, (InstrumentInfo.ConnectionType == ConnectionType.USB) ? 1 : 0, InstrumentInfo.UserNumber) + "\"}";
        if (_mqttManager.PublishToTopic(string.Format(MqttTopicTemplates.DEVICE_STATUS,
                      Statics.TFC_MODEL_TYPE,
                      InstrumentInfo.TFCDeviceId),
          deviceStatus)
        )
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.OnlineStatusEventArgs(online));
        
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Same format as SetGetDeviceStatus, but with the online digit fixed to 1.
    /// CloudStatusEventArgs(true) is raised whatever the publish returns.
    /// </summary>
    private void OnStateMachineEvents_GetCloudStatus()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        _mqttManager.PublishToTopic(string.Format(MqttTopicTemplates.DEVICE_STATUS,
            Statics.TFC_MODEL_TYPE,
            InstrumentInfo.TFCDeviceId),
          "{\"status\":\"" + String.Format("1{0}{1}", (InstrumentInfo.ConnectionType == ConnectionType.USB) ? 1 : 0, InstrumentInfo.UserNumber) + "\"}");
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.CloudStatusEventArgs(true));
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Requests the accepted offline commands. The reply arrives on a shadow/get/accepted topic and
    /// is handled in the MQTT handler.
    /// </summary>
    private void GetOfflineCommand()
    {
      Thread.Sleep(2000); // We do not know when AWS is ready to give this.
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        _mqttManager.PublishToTopic(string.Format(MqttTopicTemplates.GET_ACCEPTED_REMOTE_COMMANDS,
            InstrumentInfo.TFCDeviceId), string.Empty);
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// The reply topic is subscribed before the request is published. GetOfflineCommand's 2 s sleep
    /// then runs while this method still holds e1ActionLock.
    /// </summary>
    private void OnStateMachineEvents_SubscribeOfflineRemoteCommands()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        _mqttManager.SubscribeToTopic(string.Format(MqttTopicTemplates.ACCEPTED_REMOTE_COMMANDS,
            InstrumentInfo.TFCDeviceId));
        GetOfflineCommand();
        SetCurrentStub(e1ActionLock, false);
      }
    }

    private void OnStateMachineEvents_UnsubscribeOfflineRemoteCommands()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        _mqttManager.UnsubscribeFromTopic(string.Format(MqttTopicTemplates.ACCEPTED_REMOTE_COMMANDS,
            InstrumentInfo.TFCDeviceId));
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// The shadow command is cleared before subscribing, so the subscription starts with no desired
    /// command set.
    /// </summary>
    private void OnStateMachineEvents_SubscribeRemoteCommands()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        PublishClearShadow();
        _mqttManager.SubscribeToTopic(string.Format(MqttTopicTemplates.REMOTE_COMMAND,
            InstrumentInfo.TFCDeviceId));
        SetCurrentStub(e1ActionLock, false);
      }
    }

    private void OnStateMachineEvents_UnsubscribeRemoteCommands()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        _mqttManager.UnsubscribeFromTopic(string.Format(MqttTopicTemplates.REMOTE_COMMAND,
            InstrumentInfo.TFCDeviceId));
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Single throws when Slots is null or when zero or several slots match the current user. Those
    /// cases and a failed subscribe all raise SubscribingAssetsError.
    /// </summary>
    private void OnStateMachineEvents_SubscribeAssets()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        bool result;
        try
        {
          InstrumentUserSlot slot = InstrumentInfo.Slots.Single(s => s.Number == InstrumentInfo.UserNumber);
          string topic = string.Format(MqttTopicTemplates.SECURE_UPLOAD_URL,
            Statics.TFC_MODEL_TYPE,
            InstrumentInfo.TFCDeviceId,
            slot.PrincipalId);
            result = _mqttManager.SubscribeToTopic(topic);
        }
        catch (Exception)
        {
          result = false;
        }
        if (!result)
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.SubscribingAssetsError));
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Every exception is ignored, including a missing or ambiguous slot, so unsubscribing never
    /// reports an error.
    /// </summary>
    private void OnStateMachineEvents_UnsubscribeAssets()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        try
        {
          InstrumentUserSlot slot = InstrumentInfo.Slots.Single(s => s.Number == InstrumentInfo.UserNumber);
          _mqttManager.UnsubscribeFromTopic(string.Format(MqttTopicTemplates.SECURE_UPLOAD_URL,
            Statics.TFC_MODEL_TYPE,
            InstrumentInfo.TFCDeviceId,
            slot.PrincipalId));
        }
        catch (Exception)
        {
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Closes the link and tells the owner, by Id, that this device is gone.
    /// </summary>
    private void OnStateMachineEvents_Loose()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          _e1Manager.CloseConnection();
          SetCurrentStub(e1CommLock, false);
        }

        DeviceLostForGood?.Invoke(this, Id);
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Logs the command and publishes IN_PROGRESS_JSON on the ack topic for this execution id.
    /// </summary>
    private void OnStateMachineEvents_RemoteCommandInProgress(Command command)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        ConsoleWriter.WriteLine(InstrumentInfo.SerialNumber + (command.IsOfflineCommand ? " offline" : string.Empty) + " cmd " + command.Key + " " + command.ExecutionId + " IN PROGRESS");
        string topic = string.Format(MqttTopicTemplates.REMOTE_COMMAND_ACK,
            Statics.TFC_MODEL_TYPE,
            InstrumentInfo.TFCDeviceId,
            command.ExecutionId);
        _mqttManager.PublishToTopic(topic, IN_PROGRESS_JSON);
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Builds the result for a finished remote command. A file list returns the parsed program
    /// list, a cloud upload returns the asset id, and anything else returns success or an error
    /// code. The ack and a shadow clear are published, except for a failed online unlinkUser. A
    /// firmware update republishes the firmware version, and an offline command asks for the next
    /// one. The instrument's serial is then removed from the rebooting set.
    /// </summary>
    private void OnStateMachineEvents_RemoteCommandCompleted(Command command, object error)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        string result;
        bool is_error = GetIsError(error);
        // Command keys are compared case-sensitively.
        if (command.Key == "GET_FILE_LIST_FROM_E1")
        {
          if (InstrumentInfo.ProgramList != null)
          {
            result = JsonConvert.SerializeObject(InstrumentInfo.ProgramList);
          }
          else
          {
            // With no parsed list, a ProgramList whose Status is "ERROR" is serialized.
            result = JsonConvert.SerializeObject(new ProgramList { Status = "ERROR" });
          }
        }
        else if (command.Key == "FILE_TRANSFER_TO_CLOUD")
        {
          // A missing UploadInfo is answered with an error message even when error means success.
          UploadInfo uploadInfo = command.CustomData as UploadInfo;
          if (uploadInfo != null && !is_error)
          {
            result = JsonConvert.SerializeObject(new UploadProgram { Status = "SUCCESS", Result = new UploadResult { AssetId = uploadInfo.AssetId } });
          }
          else
          {
            result = GetErrorMessage(error);
          }
        }
        else
        {
          if (!is_error)
          {
            result = SUCCESS_JSON;
          }
          else
          {
            result = GetErrorMessage(error);
          }
        }

        // Skipped only when all three hold: key "unlinkUser", an error, and an online command. For
        // example, a failed offline unlinkUser is still acknowledged.
        if (!((command.Key == "unlinkUser") && is_error && !command.IsOfflineCommand))
        {
          string topic = string.Format(MqttTopicTemplates.REMOTE_COMMAND_ACK,
              Statics.TFC_MODEL_TYPE,
              InstrumentInfo.TFCDeviceId,
              command.ExecutionId);
          _mqttManager.PublishToTopic(topic, result);
          PublishClearShadow();
          ConsoleWriter.WriteLine(InstrumentInfo.SerialNumber + (command.IsOfflineCommand ? " offline" : string.Empty) + " cmd " + command.Key + " Result: " + result);
        }

        if (command.Key == "UPDATE_DEVICE_FIRMWARE")
        {
          PublishUpdateFwVersion();
        }

        //  Get next accepted offline command when current remote command was offline command
        if (command.IsOfflineCommand)
        {
            // Its 2 s sleep runs while e1ActionLock is held.
            GetOfflineCommand();
        }
        // Removed after every command, not only after reboots. Removing a serial that is not in
        // the set does nothing.
        lock (rebootingDevices)
        {
          rebootingDevices.Remove(InstrumentInfo.SerialNumber);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    private void OnStateMachineEvents_ClearDialog(int delay)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          _e1Manager.ClearDialog(delay);
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Downloads the program file from the command's secure URL into the fixed temporary file,
    /// replacing any earlier copy. A 403 response raises DownloadForbiddenErrorProgramTransfer; any
    /// other failure raises DownloadErrorProgramTransfer.
    /// </summary>
    private void OnStateMachineEvents_DownloadFileFromCloud(Command command)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        try
        {
          string path = _e1Manager.TempPath + LOCAL_E1_TEMP_FILE;
          if (File.Exists(path))
          {
            File.Delete(path);
          }

          using (WebClient client = new WebClient())
          {
            client.DownloadFile(command.Parameters.SecureUrl, path);
          }

          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.DownloadCompletedEventArgs(path));
        }
        catch (Exception ex)
        {
          if (ex is WebException && (ex as WebException).Response is HttpWebResponse && ((ex as WebException).Response as HttpWebResponse).StatusCode == HttpStatusCode.Forbidden)
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.DownloadForbiddenErrorProgramTransfer));
          }
          else
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.DownloadErrorProgramTransfer));
          }
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Makes up to three attempts, each after a 500 ms wait, and takes the locks per attempt so
    /// other work can run between tries. The first Open reply raises DialogVisibleEventArg(false)
    /// and stops. notBusy ends true only when no attempt got Open, which raises InstrumentBusy.
    /// </summary>
    private void OnStateMachineEvents_ShowDownloadingDialog(string programName)
    {
      bool notBusy = false;
      for (int ii = 0; ii < 3; ii++)
      {
        Thread.Sleep(500);
        lock (e1ActionLock)
        {
          SetCurrentStub(e1ActionLock, true);
          lock (e1CommLock)
          {
            SetCurrentStub(e1CommLock, true);
            if (_e1Manager.ShowDownloadingDialog(programName) != ShowDialogReply.Open)
            {
              notBusy = true;
            }
            else
            {
              StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.DialogVisibleEventArg(false));
              notBusy = false;
              break;
            }
            SetCurrentStub(e1CommLock, false);
          }
          SetCurrentStub(e1ActionLock, false);
        }
      }
      if (notBusy)
      {
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.InstrumentBusy));
      }
    }

    /// <summary>
    /// Only a failed transfer raises an event here; a successful one raises nothing.
    /// </summary>
    private void OnStateMachineEvents_UploadFileToE1()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          if (!_e1Manager.TransferProgram(_e1Manager.TempPath + LOCAL_E1_TEMP_FILE))
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.WriteFileError));
          }
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Makes up to three attempts with a 500 ms pause after each. RemoteCommandFinishedEventArgs is
    /// raised whatever the dialog replied.
    /// </summary>
    private void OnStateMachineEvents_ShowDownloadCompletedDialog(string programName)
    {
      for (int ii = 0; ii < 3; ii++)
      {
        lock (e1ActionLock)
        {
          SetCurrentStub(e1ActionLock, true);
          lock (e1CommLock)
          {
            SetCurrentStub(e1CommLock, true);
            if (_e1Manager.ShowDownloadCompletedDialog(programName) == ShowDialogReply.Open)
            {
              break;
            }
            SetCurrentStub(e1CommLock, false);
          }
          SetCurrentStub(e1ActionLock, false);
        }
        Thread.Sleep(500);
      }
      StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.RemoteCommandFinishedEventArgs());
    }

    /// <summary>
    /// Makes a single attempt: Open raises DialogVisibleEventArg(false), and any other reply raises
    /// InstrumentBusy.
    /// </summary>
    private void OnStateMachineEvents_ShowUploadingDialog(string programName)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          if (_e1Manager.ShowUploadingDialog(programName) == ShowDialogReply.Open)
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.DialogVisibleEventArg(false));
          }
          else
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.InstrumentBusy));
          }
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Looks up the program by type, name and quickUse in the last parsed program list. quickUse
    /// compares as the text "true" or "false" written by ParseProgramsList. The device file is
    /// fetched into TempPath and renamed to the .e1 extension, replacing any file of that name.
    /// Needs a successful program list first, or ProgramNotFound is raised.
    /// </summary>
    private void OnStateMachineEvents_DownloadFileFromE1(string type, string name, string quickUse)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          bool found = false;
          string selectedName = null;
          // Every link in the chain must be present and Status must be "SUCCESS"; an ERROR list
          // finds nothing.
          if (InstrumentInfo.ProgramList != null && InstrumentInfo.ProgramList.Status == "SUCCESS" && InstrumentInfo.ProgramList.Result != null && InstrumentInfo.ProgramList.Result.Programs != null)
          {
            foreach (var pj in InstrumentInfo.ProgramList.Result.Programs)
            {
              if (pj.Type == type && pj.Name == name && pj.QuickUse == quickUse)
              {
                selectedName = pj.FilePath;
                found = !string.IsNullOrWhiteSpace(selectedName);
                break;
              }
            }
          }
          _e1Manager.PingCloud();

          if (!found)
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.ProgramNotFound));
          }
          else if (_e1Manager.GetFile(selectedName, _e1Manager.TempPath, E1Manager.DEFAULT_DEVICE_FILE_DOWNLOAD_TIMEOUT))
          {
            // For example, device path "/prg/mix.pgm" gives source TempPath+"mix.pgm" and
            // destination TempPath+"mix.e1".
            string source = _e1Manager.TempPath + Path.GetFileName(selectedName);
            string destination = _e1Manager.TempPath + Path.GetFileNameWithoutExtension(selectedName) + ".e1";
            if (File.Exists(destination))
            {
              File.Delete(destination);
            }
            File.Move(source, destination);

            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.DownloadCompletedEventArgs(destination));
          }
          else
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.GetFileError));
          }
          _e1Manager.PingCloud();
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Requests a secure upload URL for the current user's slot. Retries follow the same pattern as
    /// GetLinkCode, up to about 7.5 s. The MQTT handler sets the flag and raises
    /// UploadInfoEventArgs; here the method just returns.
    /// </summary>
    private void OnStateMachineEvents_GetUploadInfo(string filePath, string programName)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        InstrumentUserSlot slot = InstrumentInfo.Slots.Single(s => s.Number == InstrumentInfo.UserNumber);
        FileInfo fi = new FileInfo(filePath);
        // For example, program "Mix" with a 2048-byte file gives
        // {"fileName":"Mix.e1","fileSize":"2048"}; the size is sent as a string.
        string uploadRequest = "{\"fileName\":\"" + programName + ".e1\",\"fileSize\":\"" + fi.Length.ToString() + "\"}";

        _replyReceived_SecureUploadUrl = false;

        for (int ii = 0; ii < 3; ii++)
        {
          Thread.Sleep(500);
          if (_replyReceived_SecureUploadUrl) return;
          _mqttManager.PublishToTopic(string.Format(MqttTopicTemplates.GET_SECURE_UPLOAD_URL,
              Statics.TFC_MODEL_TYPE,
              InstrumentInfo.TFCDeviceId,
              slot.PrincipalId), 
              uploadRequest);
          for (int jj = 0; jj < 20; jj++)
          {
            Thread.Sleep(100);
            if (_replyReceived_SecureUploadUrl) return;
          }
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Uploads the file with HTTP PUT, then publishes completion with the secure URL on the asset's
    /// topic and raises UploadCompletedEventArgs. Any exception, including no matching slot, raises
    /// UploadError. The local file is deleted either way, and errors from that delete are ignored.
    /// </summary>
    private void OnStateMachineEvents_UploadToCloud(UploadInfo uploadInfo)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        try
        {
          InstrumentUserSlot slot = InstrumentInfo.Slots.Single(s => s.Number == InstrumentInfo.UserNumber);
          using (WebClient client = new WebClient())
          {
            client.UploadFile(uploadInfo.SecureUploadUrl, "PUT", uploadInfo.FilePath);
          }

          string topic = string.Format(MqttTopicTemplates.UPLOAD_COMPLETED,
            Statics.TFC_MODEL_TYPE,
            InstrumentInfo.TFCDeviceId,
            slot.PrincipalId,
            uploadInfo.AssetId);

          string message = "{\"secureUploadUrl\":\"" + uploadInfo.SecureUploadUrl + "\"}";

          _mqttManager.PublishToTopic(topic, message);

          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.UploadCompletedEventArgs());
        }
        catch 
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.UploadError));
        }
        if (File.Exists(uploadInfo.FilePath))
        {
          try
          {
            File.Delete(uploadInfo.FilePath);
          }
          catch (Exception)
          {
          }
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    private void OnStateMachineEvents_ShowUploadCompletedDialog(string programName)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          _e1Manager.PingCloud();
          _e1Manager.ShowUploadCompletedDialog(programName);
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Only a reply other than Open raises an event (InstrumentBusy); a shown dialog raises nothing
    /// here.
    /// </summary>
    private void OnStateMachineEvents_ShowDeleteDialog(string programName)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          if (_e1Manager.ShowDeleteDialog(programName) != ShowDialogReply.Open)
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.InstrumentBusy));
          }
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    private void OnStateMachineEvents_DeleteProgram(string programName)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          bool earlierCommands = false;
          try
          {
            string[] splittedFirmwareVersion = InstrumentInfo.FirmwareVersion.Split('.');
            Version firmwareVersion = new Version(int.Parse(splittedFirmwareVersion[0]), int.Parse(splittedFirmwareVersion[1]), 0, int.Parse(splittedFirmwareVersion[3]));
            earlierCommands = firmwareVersion.CompareTo(new Version(1, 28, 0, 188)) <= 0;
          }
          catch
          {
          }
          if (!_e1Manager.DeleteProgram(programName, earlierCommands))
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.DeleteFileError));
          }
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    private void OnStateMachineEvents_ShowDeleteCompletedDialog(string programName)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          _e1Manager.ShowDeleteCompletedDialog(programName);
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// If no slot holds the principal id, nothing is raised.
    /// </summary>
    private void OnStateMachineEvents_ShowUnlinkDialog(string principalId)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        InstrumentUserSlot slot = InstrumentInfo.Slots.SingleOrDefault(s => s.PrincipalId == principalId);
        if (slot != null)
        {
          lock (e1CommLock)
          {
            SetCurrentStub(e1CommLock, true);
            if (_e1Manager.ShowUnlinkDialog(slot.Name) == ShowDialogReply.Open)
            {
              StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.DialogVisibleEventArg(false));
            }
            else
            {
              StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.InstrumentBusy));
            }
            SetCurrentStub(e1CommLock, false);
          }
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Only sends the request for the slot number. The result arrives later as the "unlinked"
    /// device event.
    /// </summary>
    private void OnStateMachineEvents_UnlinkUser(string principalId)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        InstrumentUserSlot slot = InstrumentInfo.Slots.SingleOrDefault(s => s.PrincipalId == principalId);
        if (slot != null)
        {
          lock (e1CommLock)
          {
            SetCurrentStub(e1CommLock, true);
            _e1Manager.UnlinkUser(slot.Number);
            SetCurrentStub(e1CommLock, false);
          }
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Rewrites the target version, replacing its second-to-last dotted field with the model number
    /// as three digits. For example, "2.1.0.45.000.12" with model 7 becomes "2.1.0.45.007.12", and
    /// it is stored back into the command. Fewer than two dots makes Substring or LastIndexOf
    /// throw, which raises InvalidVersionString. Only USB links may go on to the dialog; Bluetooth
    /// raises BluetoothNotAllowed.
    /// </summary>
    private void OnStateMachineEvents_ShowFwUpgradeDialog(Command command)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          bool success = true;
          try
          {
            string sourceSequence = command.Parameters.Version;
            int firstDotPos = sourceSequence.LastIndexOf('.');
            int secondDotPos = sourceSequence.LastIndexOf('.', firstDotPos - 1);
            command.Parameters.Version = sourceSequence.Substring(0, secondDotPos + 1) + InstrumentInfo.ModelNumber.ToString("D3") + sourceSequence.Substring(firstDotPos);
          }
          catch
          {
            success = false;
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.InvalidVersionString));
          }
          if (success)
          {
            if (InstrumentInfo.ConnectionType == ConnectionType.USB)
            {
              if (_e1Manager.ShowStartUpdateFwDialog(command.Parameters.Version) == ShowDialogReply.Open)
              {
                StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.DialogVisibleEventArg(false));
              }
              else
              {
                StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.InstrumentBusy));
              }
            }
            else
            {
              StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.BluetoothNotAllowed));
            }
          }
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Runs under the static upgrade lock without the per-instance locks. The download is skipped
    /// when the package already on disk matches the target version; otherwise the old file is
    /// deleted and the new one downloaded. GotFwPackageEventArgs is raised in both cases, while a
    /// 403 or any other failure raises its own download error.
    /// </summary>
    private void OnStateMachineEvents_GetFwPackage(Command command)
    {
      lock (e1UpgradeLock)
      {
        try
        {
          if (!CheckIsCorrectPackage(command.Parameters.Version)) // MF-147 Check that the instrument is not already running correct version.
          {
            if (File.Exists(UpdatePackageFilePath))
            {
              File.Delete(UpdatePackageFilePath);
            }

            using (WebClient client = new WebClient())
            {
              client.DownloadFile(command.Parameters.DownloadUrl, UpdatePackageFilePath);
            }
          }
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.GotFwPackageEventArgs());
        }
        catch (Exception ex)
        {
          if (ex is WebException && (ex as WebException).Response is HttpWebResponse && ((ex as WebException).Response as HttpWebResponse).StatusCode == HttpStatusCode.Forbidden)
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.DownloadForbiddenErrorFwUpdate));
          }
          else
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.DownloadErrorFwUpdate));
          }
        }
      }
    }

    /// <summary>
    /// While another instrument holds the upgrade lock, this loop pings the cloud through the
    /// device about every second. Once it gets the lock, it checks the package, then extracts and
    /// writes each file from CURRBAT up to COUNT_OF except RELEASE, stopping at the first failure.
    /// A release.xml is written last, and the upgrade lock is released in finally.
    /// </summary>
    private void OnStateMachineEvents_ProgramInstrument(Command command)
    {
      bool end = false;
      while (!end)
      {
        // TryEnter rather than lock lets the waiting branch keep the device link active instead of
        // blocking.
        if (Monitor.TryEnter(e1UpgradeLock))
        {
          lock (e1ActionLock)
          {
            SetCurrentStub(e1ActionLock, true);
            lock (e1CommLock)
            {
              SetCurrentStub(e1CommLock, true);
              try
              {
                bool success = CheckIsCorrectPackage(command.Parameters.Version);

                string extractFolder = Application.UserAppDataPath + "\\" + ExtractFolder + "\\";
                if (success)
                {
                  // Progress is shown as the file id over COUNT_OF before each file, and as
                  // COUNT_OF over COUNT_OF after the release file.
                  for (E1SWUpdater.E1Updater.FileIds fileId = E1SWUpdater.E1Updater.FileIds.CURRBAT; fileId < E1SWUpdater.E1Updater.FileIds.COUNT_OF; fileId++)
                  {
                    if (E1SWUpdater.E1Updater.FileIds.RELEASE != fileId)
                    {
                      _e1Manager.ShowProgressUpdateFwDialog(command.Parameters.Version, (int)fileId, (int)E1SWUpdater.E1Updater.FileIds.COUNT_OF);
                      try
                      {
                        int fileNumber = (int)fileId;
                        string targetPathAndFile = extractFolder + E1SWUpdater.E1Updater.Files[fileNumber].TargetName;
                        // Deleting a file that does not exist is not an error, so a first run
                        // starts cleanly.
                        File.Delete(targetPathAndFile);
                        string tempExtractedFile = E1SWUpdater.E1Updater.ExtractFile(fileId, UpdatePackageFilePath, null);
                        File.Copy(tempExtractedFile, targetPathAndFile);
                        File.Delete(tempExtractedFile);
                        success = _e1Manager.WriteFileToPathAndDeleteFile(targetPathAndFile, E1SWUpdater.E1Updater.Files[fileNumber].TargetPath);
                      }
                      catch (Exception)
                      {
                        success = false;
                      }
                      if (!success)
                      {
                        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.E1ProgrammingError));
                        break;
                      }
                      _e1Manager.PingCloud();
                    }
                  }
                }
                else
                {
                  StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.IncorrectPackage));
                }

                if (success)
                {
                  string targetPathAndReleaseFile = extractFolder + "release.xml";
                  string[] splittedPackageVersion = GetVersionInPackage().Split('.');
                  // Uses the first three dotted parts of the package version. For example,
                  // "2.1.0.45.007.12" gives <version value="2.1.0" /> inside a release element.
                  string releaseXml = "<release>\r\n\t<version value=\"" + splittedPackageVersion[0] + "." + splittedPackageVersion[1] + "." + splittedPackageVersion[2] + "\" />\r\n</release>\r\n";
                  try
                  {
                    if (File.Exists(targetPathAndReleaseFile))
                      File.Delete(targetPathAndReleaseFile);
                    File.WriteAllText(targetPathAndReleaseFile, releaseXml);
                  }
                  catch (Exception)
                  {
                    success = false;
                  }
                  if (success)
                  {
                    // After all the other files are programmed, the release.xml will be loaded last.
                    success = _e1Manager.WriteFileToPathAndDeleteFile(targetPathAndReleaseFile, String.Empty);
                  }
                  if (success)
                  {
                    _e1Manager.ShowProgressUpdateFwDialog(command.Parameters.Version, (int)E1SWUpdater.E1Updater.FileIds.COUNT_OF, (int)E1SWUpdater.E1Updater.FileIds.COUNT_OF);
                    _e1Manager.PingCloud();
                  }
                  if (success)
                  {
                    StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.E1ProgrammingCompletedEventArgs());
                  }
                  else
                  {
                    StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.E1ProgrammingFinalizeError));
                  }
                }
              }
              catch (Exception)
              {
                StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.UnknownError));
              }
              finally
              {
                Monitor.Exit(e1UpgradeLock);
                end = true;
              }
              SetCurrentStub(e1CommLock, false);
            }
            SetCurrentStub(e1ActionLock, false);
          }
        }
        else
        {
          // Only e1CommLock is taken here, and only for the ping, so other actions can run between
          // waits.
          lock (e1CommLock)
          {
            SetCurrentStub(e1CommLock, true);
            _e1Manager.PingCloud();
            SetCurrentStub(e1CommLock, false);
          }
          Thread.Sleep(1000);
        }
      }
    }

    private void OnStateMachineEvents_ShowRebootDialog()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          _e1Manager.ShowRebootDialog();
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// The serial is added to the rebooting set before the reboot command. Metadata reports stay
    /// suppressed until a remote command completes and removes it.
    /// </summary>
    private void OnStateMachineEvents_Reboot()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          lock (rebootingDevices)
          {
            rebootingDevices.Add(InstrumentInfo.SerialNumber);
          }
          _e1Manager.Reboot();
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.RebootingEventArgs());
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Reconnect failure
    /// </summary>
    private void OnStateMachineEvents_ShowReconnectErrorNotification()
    {
      DeviceReconnectingFailure?.Invoke(this, null);
    }

    /// <summary>
    /// Reconnect success
    /// </summary>
    private void OnStateMachineEvents_RebootCompleted()
    {
      // Reopens the link after a reboot, as USB or not according to ConnectionType and with an
      // empty address. IsConnected is updated and OpenedEventArgs or OpenConnectionFailure is
      // raised.
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          bool success = false;
          if (_e1Manager.OpenConnection(InstrumentInfo.ConnectionType == ConnectionType.USB, string.Empty) == ConnectionError.NO_ERROR)
          {
            success = true;
          }
          if (success)
          {
            IsConnected = true;
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.OpenedEventArgs());
          }
          else
          {
            IsConnected = false;
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.OpenConnectionFailure));
          }
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Refreshes metadata and compares the firmware version string exactly with the command's
    /// version. If the refresh fails, two errors are raised in turn: CouldNotGetMetadataFromDevice,
    /// then VerificationError. On a match, the completion dialog is shown and
    /// UpgradeVerifiedEventArgs is raised.
    /// </summary>
    private void OnStateMachineEvents_VerifyUpgrade(Command command)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          // GetMetaData takes e1CommLock again on this thread, which is allowed because the lock
          // is reentrant.
          bool success = GetMetaData();
          if (success)
          {
            success = InstrumentInfo.FirmwareVersion == command.Parameters.Version;
          }
          else
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.CouldNotGetMetadataFromDevice));
          }
          if (success)
          {
            _e1Manager.ShowUpdateCompletedDialog(InstrumentInfo.FirmwareVersion);
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.UpgradeVerifiedEventArgs());
          }
          else
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.VerificationError));
          }
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    private void OnStateMachineEvents_ShowFwUpgradeFailureDialog(Command command)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        lock (e1CommLock)
        {
          SetCurrentStub(e1CommLock, true);
          _e1Manager.ShowUpdateFailedDialog(command.Parameters.Version);
          SetCurrentStub(e1CommLock, false);
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Writes a new serial number and confirms it by reading metadata back. Each stage runs only if
    /// the previous one succeeded, and a failed stage raises its own error plus every later one.
    /// For example, "ab12345" raises InvalidSerialNumber, WriteSerialNumberError,
    /// CouldNotGetMetadataFromDevice and UpdatingSerialNumberFailed, in that order.
    /// </summary>
    private void OnStateMachineEvents_UpdateSerialNumber(string serialNumber)
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        // Requires seven characters: two uppercase letters and then five digits, so "AB12345"
        // passes while "AB1234" fails. IsUpper and IsNumber also accept non-ASCII Unicode letters
        // and digits.
        bool result = serialNumber.Length == 7 && char.IsUpper(serialNumber[0]) && char.IsUpper(serialNumber[1]) && char.IsNumber(serialNumber[2]) && char.IsNumber(serialNumber[3]) && char.IsNumber(serialNumber[4]) && char.IsNumber(serialNumber[5]) && char.IsNumber(serialNumber[6]);
        if (result)
        {
          lock (e1CommLock)
          {
            SetCurrentStub(e1CommLock, true);
            result = _e1Manager.WriteStringToPath(E1Manager.DEVICE_SERIAL_FILENAME, "<serial value=\"" + serialNumber + "\" />", string.Empty);
            SetCurrentStub(e1CommLock, false);
          }
        }
        else
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.InvalidSerialNumber));
        }
        if (result)
        {
          result = GetMetaData();
        }
        else
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.WriteSerialNumberError));
        }
        if (result)
        {
          PublishUpdateMetadata();
          // Succeeds only when the instrument reports the new serial back.
          result = (serialNumber == InstrumentInfo.SerialNumber);
        }
        else
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.CouldNotGetMetadataFromDevice));
        }
        if (result)
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.SerialNumberUpdatedEventArgs());
        }
        else
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.UpdatingSerialNumberFailed));
        }
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Sends a metadata request under e1CommLock. With publishUpdateMetadata true it returns the
    /// send result at once, and the reply handler publishes metadata when the reply arrives.
    /// Otherwise it polls every 200 ms for up to 20 rounds, about 4 s, and returns true only if the
    /// reply was parsed in that time.
    /// </summary>
    private bool GetMetaData(bool publishUpdateMetadata = false)
    {
      lock (e1CommLock)
      {
        SetCurrentStub(e1CommLock, true);
        // Both flags are set before sending, so a reply already in flight is read with the new
        // settings rather than stale ones.
        _replyReceived_GetMetadata = false;
        _publishUpdateMetadata = publishUpdateMetadata;
        bool result = _e1Manager.GetMetadata();
        if (!publishUpdateMetadata) 
        {
          if (result)
          {
            result = false;
            for (int ii = 0; ii < 20; ii++)
            {
              Thread.Sleep(200);
              if (_replyReceived_GetMetadata)
              {
                result = true;
                break;
              }
            }
          }
        }
        SetCurrentStub(e1CommLock, false);
        return result;
      }
    }

    /// <summary>
    /// Joins up to four values read from the package, with dots between them: the release version,
    /// the programmer version, the firmware version, and the model number and version. A piece that
    /// cannot be extracted is left out, which changes how many dotted parts the result has. For
    /// example, a missing release piece makes the string start with a dot.
    /// </summary>
    private string GetVersionInPackage()
    {
      string tempExtractedFile;
      string version = string.Empty;

      tempExtractedFile = E1SWUpdater.E1Updater.ExtractFile(E1SWUpdater.E1Updater.FileIds.RELEASE, UpdatePackageFilePath, ExtractFolder);
      if (tempExtractedFile != null)
      {
        version += E1SWUpdater.E1Updater.GetReleaseVersion(tempExtractedFile);
        version += "." + E1SWUpdater.E1Updater.GetProgrammerVersionFromReleaseXmlString(tempExtractedFile);
      }

      tempExtractedFile = E1SWUpdater.E1Updater.ExtractFile(E1SWUpdater.E1Updater.FileIds.FW0VERSION, UpdatePackageFilePath, ExtractFolder);
      if (tempExtractedFile != null)
      {
        version += "." + E1SWUpdater.E1Updater.GetFirmwareVersion(tempExtractedFile);
      }
      tempExtractedFile = E1SWUpdater.E1Updater.ExtractFile(E1SWUpdater.E1Updater.FileIds.MODEL1, UpdatePackageFilePath, ExtractFolder);
      if (tempExtractedFile != null)
      {
        version += "." + E1SWUpdater.E1Updater.GetModelNumberAndVersion(1, tempExtractedFile);
      }

      return version;
    }

    /// <summary>
    /// Returns false when there is no package file or when either version splits into anything
    /// other than six parts. Parts 0–3 and 5 must match, while part 4, the field
    /// ShowFwUpgradeDialog fills with the model number, is ignored. For example, package
    /// "2.1.0.45.003.12" matches target "2.1.0.45.007.12".
    /// </summary>
    private bool CheckIsCorrectPackage(string targetVersion)
    {
      if (File.Exists(UpdatePackageFilePath))
      {
        string[] splittedPackageVersion = GetVersionInPackage().Split('.');
        string[] splittedTargetVersion = targetVersion.Split('.');
        if (splittedPackageVersion.Count() == 6 && splittedTargetVersion.Count() == 6 &&
            splittedPackageVersion[0] == splittedTargetVersion[0] &&
            splittedPackageVersion[1] == splittedTargetVersion[1] &&
            splittedPackageVersion[2] == splittedTargetVersion[2] &&
            splittedPackageVersion[3] == splittedTargetVersion[3] &&
            splittedPackageVersion[5] == splittedTargetVersion[5])
          return true;
      }
      return false;
    }

    /// <summary>
    /// Routes MQTT messages by substring of the topic, and the first match wins. Every exception is
    /// swallowed, so malformed JSON or a missing slot drops the message without any event.
    /// </summary>
    private void _mqttManager_MessagePublishReceived(object sender, MqttMessagePublishReceivedArgs e)
    {
      try
      {
        string str = Encoding.UTF8.GetString(e.Message);
        if (e.Topic.Contains("linkcode"))
        {
          // Set before deserializing, so even a malformed reply ends GetLinkCode's retries.
          _replyReceived_LinkCode = true;
          var response = JsonConvert.DeserializeObject<GetLinkcodeResponse>(str);
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.LinkCodeEventArgs(response.LinkCode));
        }
        else if (e.Topic.Contains("linkuser"))
        {
          var response = JsonConvert.DeserializeObject<GetLinkUserResponse>(str);
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.LinkUserEventArgs(response.PrincipalId,
            Encoding.UTF8.GetBytes(response.CertificateMetadata.PrivateKey),
            Encoding.UTF8.GetBytes(response.CertificateMetadata.Certificate)));
        }
        else if (e.Topic.Contains("shadow/get/accepted"))
        {
          RemoteCommand response = JsonConvert.DeserializeObject<RemoteCommand>(str);
          // An empty reply or one with no desired command means no offline commands are left.
          if ((response == null) || (response.State == null) || (response.State.Desired == null) || (response.State.Desired.Command == null))
          {
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.OfflineRemoteCommandsHandledEventArgs());
          }
          else
          {
            // Offline commands are raised with the current slot's principal id and the offline
            // flag true.
            InstrumentUserSlot slot = InstrumentInfo.Slots.SingleOrDefault(s => s.Number == InstrumentInfo.UserNumber);
            StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.RemoteCommandEventArgs(response.State.Desired.Command, slot.PrincipalId, InstrumentInfo.SerialNumber, true));
          }
        }
        else if (e.Topic.Contains("shadow/update/delta"))
        {
          // Delta messages carry the command at State.Command rather than State.Desired.Command,
          // and are raised with the offline flag false.
          RemoteCommand response = JsonConvert.DeserializeObject<RemoteCommand>(str);
          InstrumentUserSlot slot = InstrumentInfo.Slots.SingleOrDefault(s => s.Number == InstrumentInfo.UserNumber);
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.RemoteCommandEventArgs(response.State.Command, slot.PrincipalId, InstrumentInfo.SerialNumber, false));
        }
        else if (e.Topic.Contains("file/secureuploadurl"))
        {
          // As with link codes, the flag is set before parsing, so GetUploadInfo stops retrying
          // even if parsing fails.
          _replyReceived_SecureUploadUrl = true;
          var response = JsonConvert.DeserializeObject<UploadInfo>(str);
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.UploadInfoEventArgs(response));
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Handles replies and events from the instrument on whatever thread E1Manager raises them.
    /// Dialog events carry the selected button, or -1 when Data is not an int. Metadata and program
    /// list replies are parsed into InstrumentInfo before anything is raised.
    /// </summary>
    private void _e1Manager_TfcCommandReplyOrEventReceived(object sender, TfcCommandReplyOrEventReceivedEventArgs e)
    {
      // "signin" runs synchronously under e1ActionLock, so the event thread waits for any action
      // in progress.
      if (e.EventName == "signin")
      {
        lock (e1ActionLock)
        {
          SetCurrentStub(e1ActionLock, true);
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.SignInEventArgs());
          SetCurrentStub(e1ActionLock, false);
        }
      }
      else if (e.EventName == "signout")
      {
        // Queued as a task so the event thread is not blocked while the dialog is shown.
        Task.Factory.StartNew(() => {
          lock (e1ActionLock)
          {
            SetCurrentStub(e1ActionLock, true);
            lock (e1CommLock)
            {
              SetCurrentStub(e1CommLock, true);
              _e1Manager.ShowNotSupportedDialog();
              SetCurrentStub(e1CommLock, false);
            }
            SetCurrentStub(e1ActionLock, false);
          }
        });
      }
      else if (e.EventName == "pong")
      {
        // No lock is taken, so a Ping polling under e1CommLock sees the flag.
        _replyReceived_Ping = true;
      }
      else if (e.EventName == "open")
      {
        int buttonSelected = -1;
        if (e.Data is int)
        {
          buttonSelected = (int)e.Data;
        }
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.E1DialogOpenedEventArgs(buttonSelected));
      }
      else if (e.EventName == "busy")
      {
        int buttonSelected = -1;
        if (e.Data is int)
        {
          buttonSelected = (int)e.Data;
        }
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.E1BusyEventArgs(buttonSelected));
      }
      else if (e.EventName == "cancel")
      {
        int buttonSelected = -1;
        if (e.Data is int)
        {
          buttonSelected = (int)e.Data;
        }
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.E1CancelEventArgs(buttonSelected));
      }
      else if (e.EventName == "ok")
      {
        int buttonSelected = -1;
        if (e.Data is int)
        {
          buttonSelected = (int)e.Data;
        }
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.E1OkEventArgs(buttonSelected));
      }
      else if (e.EventName == "closed")
      {
        int buttonSelected = -1;
        if (e.Data is int)
        {
          buttonSelected = (int)e.Data;
        }
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.E1DialogClosedEventArgs(buttonSelected));
      }
      else if (e.EventName == "saved")
      {
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.E1ProgramSavedEventArgs());
      }
      else if (e.EventName == "deleted")
      {
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.E1ProgramDeletedEventArgs());
      }
      else if (e.EventName == "unlinked")
      {
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.E1UserUnlinkedEventArgs());
      }
      else if (e.EventName == "error")
      {
        // Only non-negative codes defined in E1Error are passed on as themselves. For example, -3
        // or an undefined 999 becomes UnknownE1Error.
        if (e.ErrorCode >= 0 && Enum.IsDefined(typeof(E1Error), e.ErrorCode))
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs((E1Error)e.ErrorCode));
        }
        else
        {
          StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.UnknownE1Error));
        }
      }
      else if (e.EventName == "syncreq metadata")
      {
        // Asks for metadata without waiting; the reply below publishes it to the cloud.
        lock (e1ActionLock)
        {
          SetCurrentStub(e1ActionLock, true);
          GetMetaData(true);
          SetCurrentStub(e1ActionLock, false);
        }
      }
      else if (e.EventName.Contains("tfc: metadata:"))
      {
        // If ParseMetadata throws, the flag is not set, and a waiting GetMetaData times out.
        ParseMetadata(e.EventName);
        _replyReceived_GetMetadata = true;

        if (_publishUpdateMetadata)
        {
          PublishUpdateMetadata();
        }
      }
      else if (e.EventName.Contains("tfc: programs:") || e.EventName == string.Empty) // a pipette without programs sends an empty list
      {
        // An empty event name parses to an empty list with Status "SUCCESS".
        ParseProgramsList(e.EventName);
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.E1ProgramsListEventArgs());
      }
    }

    /// <summary>
    /// These three handlers react only to events for this connection's Id.
    /// </summary>
    private void _proxyManager_DeviceDisconnected(object sender, string e)
    {
      if (e == Id)
      {
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.DeviceDisconnectedEventArgs());
      }
    }

    private void _proxyManager_DeviceReconnected(object sender, string e)
    {
      if (e == Id)
      {
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.DeviceReconnectedEventArgs());
      }
    }

    private void _proxyManager_DeviceLost(object sender, string e)
    {
      if (e == Id)
      {
        StateMachineEvents?.Invoke(this, new InstrumentStateMachineEvents.DeviceLostEventArgs());
      }
    }

    /// <summary>
    /// Anything other than E1Error or ProxyError, including null, counts as an error.
    /// </summary>
    private bool GetIsError(object error)
    {
      if (error is E1Error)
      {
        E1Error e1Error = (E1Error)error;
        return e1Error != E1Error.TFC_ERROR_NO_ERROR;
      }
      else if (error is ProxyError)
      {
        ProxyError proxyError = (ProxyError)error;
        return proxyError != ProxyError.NoError;
      }
      return true;
    }

    /// <summary>
    /// Formats the error as a prefix and a zero-padded code. For example, E1Error 5 becomes
    /// "E1-005", and ProxyError 12 becomes "PR-012". An unknown error object becomes the
    /// UnknownError code. With includeDescription, the code's entry in the embedded error XML adds
    /// ": description"; if no entry is found, the code is used alone.
    /// </summary>
    private string GetErrorMessage(object error, bool includeDescription = false)
    {
      string failure;
      if (error is E1Error)
      {
        E1Error e1Error = (E1Error)error;
        // "d3" pads to at least three digits and does not truncate, so 1234 stays "1234".
        failure = "E1-" + ((int)e1Error).ToString("d3");
      }
      else if (error is ProxyError)
      {
        ProxyError proxyError = (ProxyError)error;
        failure = "PR-" + ((int)proxyError).ToString("d3");
      }
      else
      {
        failure = "PR-" + ((int)ProxyError.UnknownError).ToString("d3");
      }
      string description = failure;
      if (includeDescription)
      {
        // The resource is scanned from the start on every call and stops at the first matching
        // Error element.
        using (XmlReader reader = XmlReader.Create(new MemoryStream(Resource.E1Errors)))
        {
          reader.MoveToContent();

          while (reader.Read())
          {
            if (reader.Name == "Error" && reader.HasAttributes)
            {
              if (reader.GetAttribute("failureReason") == failure)
              {
                description = failure + ": " + reader.GetAttribute("description");
                break;
              }
            }
          }
        };
      }
      // The description is inserted without JSON escaping.
      return string.Format(ERROR_JSON, description);
    }

    /// <summary>
    /// Replaces the program list with a new one on every call. Lines are split on
    /// Environment.NewLine. Any exception sets Status to "ERROR" and keeps the entries added before
    /// it.
    /// </summary>
    private void ParseProgramsList(string programsList)
    {
      InstrumentInfo.ProgramList = new ProgramList();
      try
      {
        string[] lines = programsList.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        string entry = string.Empty;
        InstrumentInfo.ProgramList.Status = "SUCCESS";
        InstrumentInfo.ProgramList.Result = new ProgramsJson { Programs = new List<ProgramJson>() };
        foreach (string line in lines)
        {
          // Traced for the line tfc: programs: /p/mix.pgm: q: pip: "My mix" with entry
          // "/p/mix.pgm: q: pip: \"My mix\"". Name is the text between the first and last quotes,
          // "My mix". Splitting on spaces gives FilePath "/p/mix.pgm", QuickUse "true" from "q:"
          // and Type "pip", so the path must contain no spaces. A line without the prefix loses
          // its first 14 characters, because IndexOf returns -1.
          ProgramJson pgmjs = new ProgramJson();
          // First, remove the preamble
          entry = line.Substring(line.IndexOf("tfc: programs: ") + "tfc: programs: ".Length);
          // Then, parse UTF8 name
          pgmjs.Name = ConvertToUtf8(entry.Substring(entry.IndexOf("\"") + 1, entry.LastIndexOf("\"") - entry.IndexOf("\"") - 1));
          string[] remainingString = entry.Split(' ');
          pgmjs.FilePath = remainingString[0].Trim(new char[] { ':' });
          pgmjs.QuickUse = ((remainingString[1] == "q:") ? "true" : "false");
          pgmjs.Type = remainingString[2].Trim(new char[] { ':' });
          InstrumentInfo.ProgramList.Result.Programs.Add(pgmjs);
        }
      }
      catch
      {
        InstrumentInfo.ProgramList.Status = "ERROR";
      }
    }

    /// <summary>
    /// Parse instrument metadata provided by e1 functions library
    /// </summary>
    /// <param name="metadata"></param>
    private void ParseMetadata(string metadata)
    {
      // Remove console printout prefix
      int offset = ("tfc: metadata: ").Length;
      string[] lines = metadata.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
      string entry = string.Empty;
      int currentSlotNumber = -1;

      foreach (string line in lines)
      {
        int len = line.Length - offset;
        entry = line.Substring(offset, len);
        if (entry.Contains("serialNumber: "))
        {
          // A serialNumber line clears the slot list, so each metadata block rebuilds the slots
          // from nothing.
          InstrumentInfo.Slots = null;
          string cpu_id = entry.Substring("serialNumber".Length + 2, entry.Length - ("serialNumber".Length + 2));
          if ((cpu_id != null) && (cpu_id != string.Empty))
          {
            InstrumentInfo.CpuId = cpu_id;
          }
        }

        if (entry.Contains("secSerialNumber: "))
        {
          string serial_number = entry.Substring("secSerialNumber".Length + 2, entry.Length - ("secSerialNumber".Length + 2));
          // A value containing "?" is treated as unreadable and the old serial is kept.
          if ((serial_number != null) && (serial_number != string.Empty) && !serial_number.Contains("?"))
          {
            InstrumentInfo.SerialNumber = serial_number;
            if (!_e1Manager.IsUsb())
              BluetoothConnectionEstablished = true;
          }
        }

        if (entry.Contains("fwVersion: "))
        {
          string version = entry.Substring("fwVersion".Length + 2, entry.Length - ("fwVersion".Length + 2));
          if ((version != null) && (version != string.Empty))
          {
            InstrumentInfo.FirmwareVersion = version;
          }
        }

        if (entry.Contains("hwVersion: "))
        {
          string version = entry.Substring("hwVersion".Length + 2, entry.Length - ("hwVersion".Length + 2));
          if ((version != null) && (version != string.Empty))
          {
            InstrumentInfo.HardwareVersion = version;
          }
        }

        if (entry.Contains("deviceId: "))
        {
          string deviceId = entry.Substring("deviceId".Length + 2, entry.Length - ("deviceId".Length + 2));
          // A blank value or "null" in any case means no device id, stored as an empty string.
          bool hasDeviceId = !string.IsNullOrWhiteSpace(deviceId) && !string.Equals(deviceId.ToLower(), "null");
          InstrumentInfo.TFCDeviceId = hasDeviceId ? deviceId : string.Empty;
          InstrumentInfo.HasDeviceId = hasDeviceId;
        }

        if (entry.Contains("currmodel: "))
        {
          string modelNumberString = entry.Substring("currmodel".Length + 2, entry.Length - ("currmodel".Length + 2));
          int modelNumberInt = -1;
          if (Int32.TryParse(modelNumberString, out modelNumberInt))
          {
            InstrumentInfo.ModelNumber = modelNumberInt;
          }
        }

        if (entry.Contains("curruser: "))
        {
          string userNumberString = entry.Substring("curruser".Length + 2, entry.Length - ("curruser".Length + 2));
          int userNumber = -1;
          if (Int32.TryParse(userNumberString, out userNumber))
          {
            InstrumentInfo.UserNumber = userNumber;
          }
        }

        if (entry.Contains("curruserpath: "))
        {
          string userPath = entry.Substring("curruserpath".Length + 2, entry.Length - ("curruserpath".Length + 2));
          if ((userPath != null) && (userPath != string.Empty))
          {
            InstrumentInfo.UserPath = userPath;
          }
        }

        if (entry.Contains("productCode: "))
        {
          string productCode = entry.Substring("productCode".Length + 2, entry.Length - ("productCode".Length + 2));
          if ((productCode != null) && (productCode != string.Empty))
          {
            InstrumentInfo.ProductCode = productCode;
          }
        }

        // Opens a new slot. A number already present throws, and the exception propagates out of
        // the event handler.
        if (entry.Contains("slot: "))
        {
          string slotNumberString = entry.Substring("slot".Length + 2, entry.Length - ("slot".Length + 2));
          int slotNumberInt = -1;
          if (Int32.TryParse(slotNumberString, out slotNumberInt))
          {
            InstrumentUserSlot slot = new InstrumentUserSlot();
            slot.Number = slotNumberInt;
            currentSlotNumber = slotNumberInt;
            if (InstrumentInfo.Slots == null)
            {
              InstrumentInfo.Slots = new List<InstrumentUserSlot>
              {
                slot
              };
            }
            else
            {
              if (InstrumentInfo.Slots.Any(s => s.Number == slotNumberInt)) // Slot number should not exist yet.
                throw new ApplicationException("User slot number does already exist.");

              InstrumentInfo.Slots.Add(slot);
            }
          }
        }

        if (entry.StartsWith("pname: "))
        {
          string pipetteName = entry.Substring("pname".Length + 2, entry.Length - ("pname".Length + 2));
          if (InstrumentInfo.Slots == null)
            throw new ApplicationException("No user slots defined");
          InstrumentUserSlot slot = InstrumentInfo.Slots.SingleOrDefault(s => s.Number == currentSlotNumber);
          if (slot == null)
            throw new ApplicationException("Expected user slot number not found");
          // The value's first and last characters, the quotes, are removed, so "\"Pip 1\"" becomes
          // "Pip 1".
          slot.PipetteName = ConvertToUtf8(pipetteName.Substring(1, pipetteName.Length - 2));
        }

        if (entry.StartsWith("user: "))
        {
          string userName = entry.Substring("user".Length + 2, entry.Length - ("user".Length + 2));
          if (InstrumentInfo.Slots == null)
            throw new ApplicationException("No user slots defined");
          InstrumentUserSlot slot = InstrumentInfo.Slots.SingleOrDefault(s => s.Number == currentSlotNumber);
          if (slot == null)
            throw new ApplicationException("Expected user slot number not found");
          slot.Name = ConvertToUtf8(userName.Substring(1, userName.Length - 2));
        }

        if (entry.Contains("principalId"))
        {
          string principalId = entry.Substring("principalId".Length + 2, entry.Length - ("principalId".Length + 2));
          if (InstrumentInfo.Slots == null)
            throw new ApplicationException("No user slots defined");
          InstrumentUserSlot slot = InstrumentInfo.Slots.SingleOrDefault(s => s.Number == currentSlotNumber);
          if (slot == null)
            throw new ApplicationException("Expected user slot number not found");
          // "null" in any case is stored as an empty principal id.
          slot.PrincipalId = (principalId.ToLower() == "null") ? string.Empty : principalId;

          // HasPrincipalId is updated only for the current user's slot, so the curruser line must
          // come earlier in the same block.
          if (slot.Number == InstrumentInfo.UserNumber)
          {
            InstrumentInfo.HasPrincipalId = (!string.IsNullOrEmpty(slot.PrincipalId));
          }
        }
      }
    }

    /// <summary>
    /// Treats each char as one raw byte and decodes the bytes as UTF-8. For example, the two chars
    /// U+00C3 U+00A9 become "é". A char above U+00FF makes Convert.ToByte throw OverflowException.
    /// </summary>
    private string ConvertToUtf8(string str)
    {
      byte[] array = new byte[str.Length];
      for (int i = 0; i < str.Length; i++)
      {
        array[i] = Convert.ToByte(str.ElementAt(i));
      }
      return Encoding.UTF8.GetString(array);
    }

    /// <summary>
    /// Takes e1ActionLock again, which is reentrant, so callers already holding it are not blocked.
    /// Called from the metadata reply handler, it waits for any action in progress. Needs
    /// _mqttManager, which CloudInitialize creates.
    /// </summary>
    private void PublishUpdateMetadata()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        ConsoleWriter.WriteLine(InstrumentInfo.SerialNumber + " Update metadata to the cloud");
        _mqttManager.PublishToTopic(string.Format(MqttTopicTemplates.UPDATE_METADATA,
            Statics.TFC_MODEL_TYPE,
            InstrumentInfo.TFCDeviceId),
            InstrumentInfo.InstrumentMetadataJSON);
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Reports the firmware version to the device's shadow topic, wrapped as
    /// Result.Reported.FirmwareVersion.
    /// </summary>
    private void PublishUpdateFwVersion()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        ConsoleWriter.WriteLine(InstrumentInfo.SerialNumber + " Update FW version to the cloud");
        _mqttManager.PublishToTopic(string.Format(MqttTopicTemplates.SHADOW_MESSAGE,
            InstrumentInfo.TFCDeviceId),
            JsonConvert.SerializeObject(new Firmware
            {
              Result = new ResultJson { Reported = new ReportedJson { FirmwareVersion = InstrumentInfo.FirmwareVersion } }
            })
          );
        SetCurrentStub(e1ActionLock, false);
      }
    }

    /// <summary>
    /// Publishes CLEAR_SHADOW to this device's shadow topic under e1ActionLock.
    /// </summary>
    private void PublishClearShadow()
    {
      lock (e1ActionLock)
      {
        SetCurrentStub(e1ActionLock, true);
        string topic = string.Format(MqttTopicTemplates.SHADOW_MESSAGE, InstrumentInfo.TFCDeviceId);
        _mqttManager.PublishToTopic(topic, CLEAR_SHADOW);
        SetCurrentStub(e1ActionLock, false);
      }
    }
  }
}
