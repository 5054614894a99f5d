/*
 * Drives one pipette over a serial or Bluetooth link. It opens the connection with two line
 * parsers, sends text commands, and moves files to and from the device through a per-port temp
 * folder. It shows dialogs on the device by uploading dialog XML to "ramfile/dialog". Replies come
 * back through TextDisplayMethod and the tfc parser, and both end in
 * TfcCommandReplyOrEventCallback and the TfcCommandReplyOrEventReceived event. ShowDialogWaitReply
 * and TextDisplayMethod share _showDialogReply: the first resets and polls it, and the second sets
 * it when the device reports a dialog as open or busy. OpenConnection must run first; once Close
 * clears _connection, the commands that check it do nothing or return false.
 */
using Brimerel.E1.CloudWrapper;
using Nimbus;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;


namespace Brimerel.E1.TrayApplication
{
    public class E1Manager
    {
        /// <summary>
        /// Number of back-to-back Bluetooth system failures after which GetPipetteConnection stops
        /// trying to open the link.
        /// </summary>
        public const int BLUETOOTH_SYSTEM_FAILURE_TRIGGER = 3;
        /// <summary>
        /// Milliseconds to wait for a file download from the device; 20 * 1000 is 20 seconds.
        /// </summary>
        public const int DEFAULT_DEVICE_FILE_DOWNLOAD_TIMEOUT = 20 * 1000;

        /// <summary>
        /// Device-side file names, also used as the names of the local copies downloaded into
        /// TempPath.
        /// </summary>
        public const string DEVICE_CERTIFICATE_FILENAME = "device.pfx";
        public const string DEVICE_ID_FILENAME = "deviceid.xml";
        public const string DEVICE_SERIAL_FILENAME = "serial.xml";

        /// <summary>
        /// Dialog templates are filled with string.Format and uploaded to the device. The value
        /// attribute identifies the dialog. Templates with {0} there get a fresh RunningDialogId,
        /// and the others carry a fixed number.
        /// </summary>
        private const string CLOUD_DIALOG_LINKING_CODE = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"100\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Cancel\"/></hotkeys><note value = \"Linking code:|{0}\" /></dialog >";
        private const string CLOUD_DIALOG_CONNECTION_ERROR = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"102\" ><style value = \"error\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><left value = \"OK\"/></hotkeys><note value = \"Could not connect to Brimerel Fisher Cloud.\" /></dialog >";
        /// <summary>
        /// {0} is the dialog id and {1} the program name.
        /// </summary>
        private const string CLOUD_DIALOG_DOWNLOAD = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"{0}\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Cancel\"/></hotkeys><note value = \"Downloading|{1}\" /></dialog >";
        private const string CLOUD_DIALOG_UPLOAD = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"{0}\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Cancel\"/></hotkeys><note value = \"Uploading|{1}\" /></dialog >";
        private const string CLOUD_DIALOG_DOWNLOAD_COMPLETED = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"105\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Close\"/></hotkeys><note value = \"Downloading|{0}|completed\" /></dialog >";
        private const string CLOUD_DIALOG_UPLOAD_COMPLETED = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"106\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Close\"/></hotkeys><note value = \"Uploading|{0}|completed\" /></dialog >";
        private const string CLOUD_DIALOG_DELETE = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"{0}\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Cancel\"/></hotkeys><note value = \"Deleting|{1}\" /></dialog >";
        private const string CLOUD_DIALOG_DELETE_COMPLETED = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"108\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Close\"/></hotkeys><note value = \"Deleted|{0}|successfully\" /></dialog >";
        private const string CLOUD_DIALOG_UNLINK = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"109\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Close\"/></hotkeys><note value = \"&quot;{0}&quot; unlinked from the cloud.\" /></dialog >";
        private const string DIALOG_NOT_SUPPORTED = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"999\" ><style value = \"error\" /><title value = \"Error Not Supported\" /> <hotkeys><right value = \"Close\"/></hotkeys><note value = \"Delete linking from Brimerel Fisher Cloud or disconnect and retry.\" /></dialog >";
        private const string CLOUD_DIALOG_START_FW_UPDATE = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"110\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Close\"/></hotkeys><note value = \"Updating to|{0}||Progress:|Waiting for a turn...\" /></dialog >";
        /// <summary>
        /// {1}/{2} are the current and total steps, so step 3 of 8 shows as 3/8.
        /// </summary>
        private const string CLOUD_DIALOG_FW_UPDATE_PROGRESS = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"110\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Close\"/></hotkeys><note value = \"Updating to|{0}||Progress:|{1}/{2}\" /></dialog >";
        private const string CLOUD_DIALOG_REBOOT = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"111\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Close\"/></hotkeys><note value = \"Rebooting...\" /></dialog >";
        private const string CLOUD_DIALOG_FW_UPDATE_COMPLETED = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"112\" ><style value = \"cloud\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Close\"/></hotkeys><note value = \"E1-ClipTip successfully updated to version|{0}\" /></dialog >";
        private const string CLOUD_DIALOG_FW_UPDATE_FAILED = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"113\" ><style value = \"error\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Close\"/></hotkeys><note value = \"Failed to update E1-ClipTip to version|{0}\" /></dialog >";
        private const string CLOUD_DIALOG_ANOTHER_USER_ALREADY_LINKED = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dialog value = \"114\" ><style value = \"error\" /><title value = \"Brimerel Fisher Cloud\" /> <hotkeys><right value = \"Close\"/></hotkeys><note value = \"It's not possible to add the same E1-ClipTip pipette multiple times with different user profiles to the same cloud account. Please unlink &quot;{0}&quot; before retrying.\" /></dialog >";

        
        /// <summary>
        /// Reached only through GetFileName for TfcFiles.UserCertificate.
        /// </summary>
        private const string USER_CERTIFICATE_FILENAME = "user.pfx";

        private const string DEVICE_DIALOG_FILENAME = "dialog.xml";
        private const string DEVICE_DELETE_FILENAME = "delprog.xml";

        /// <summary>
        /// Names of device files picked through the TfcFiles mapping in GetFileName.
        /// </summary>
        private const string DEVICE_CURRMOD_FILENAME = "currmod.xml";
        private const string DEVICE_CURRUSER_FILENAME = "curruser.xml";
        private const string TFC_DEVICE_ID_FILENAME = "tfcid.txt"; 

        /// <summary>
        /// Chooses between serial and Bluetooth opening, and gates the logout that Close sends.
        /// </summary>
        private bool _isUsb;
        /// <summary>
        /// Consecutive Bluetooth opens that ended in SYSTEM_FAILURE_WHILE_OPENING_PORT; only a
        /// successful Bluetooth open resets it.
        /// </summary>
        private int _bltSystemFailureCounter;
        /// <summary>
        /// Latest dialog reply, written by TextDisplayMethod and polled by ShowDialogWaitReply.
        /// </summary>
        private ShowDialogReply _showDialogReply;
        /// <summary>
        /// Filled by VersionParser with "serial" and "fw"; each OpenConnection replaces it with a
        /// new dictionary, so old values do not carry over.
        /// </summary>
        private Dictionary<string, string> _data;
        private SerialConnection _connection;
        /// <summary>
        /// Bluetooth address handed to the Bluetooth connection; it is empty when OpenConnection
        /// gets no address.
        /// </summary>
        private string _bltAddress = string.Empty;

        public E1Manager(string port)
        {
            Port = port;
        }

        public event EventHandler<TfcCommandReplyOrEventReceivedEventArgs> TfcCommandReplyOrEventReceived;

        public string Port { get; private set; }
        /// <summary>
        /// Per-port scratch folder under the system temp path. For example, port COM5 gives
        /// &lt;temp&gt;COM5_mpcutmp\, so managers on different ports keep their staging files
        /// apart. Every read recreates the folder if it has been removed.
        /// </summary>
        public string TempPath
        {
            get
            {
                string tempPath = Path.GetTempPath() + Port + "_mpcutmp\\";
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
                return tempPath;
            }
        }

        public bool IsUsb()
        {
            return _isUsb;
        }

        /// <summary>
        /// Stores the link type and address for GetPipetteConnection and Close. It then builds a
        /// parser container holding a VersionParser that writes into a fresh _data and a tfc parser
        /// whose callback raises TfcCommandReplyOrEventReceived. The result is COULD_NOT_OPEN_PORT
        /// for an empty Port, otherwise whatever the open reports.
        /// </summary>
        public SerialConnection.ConnectionError OpenConnection(bool isUsb, string bltAddress = "")
        {
            _isUsb = isUsb;
            _bltAddress = bltAddress;

            // Working data structure
            _data = new Dictionary<string, string>();

            ParserContainer parserContainer = new ParserContainer();
            VersionParser versionParser = new VersionParser(_data);

            // Handle proxy cmds
            TfcCommandReplyOrEvent tfcCmdCallback = new TfcCommandReplyOrEvent(TfcCommandReplyOrEventCallback);
            TfcCommandReplyOrEventParser tfcCmdReplyOrEventParser = new TfcCommandReplyOrEventParser(tfcCmdCallback);

            parserContainer.AddParser(versionParser);
            parserContainer.AddParser(tfcCmdReplyOrEventParser);

            return Open(parserContainer, isUsb);
        }

        /// <summary>
        /// Returns false when nothing was open, so callers can tell whether a close actually
        /// happened.
        /// </summary>
        public bool CloseConnection()
        {
            if (_connection != null)
            {
                Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Static, so the counter is shared by every manager; RunningDialogId keeps it within 800
        /// to 899.
        /// </summary>
        private static int runningDialogId = 800;
        private static readonly object runningDialogIdLock = new object();
        /// <summary>
        /// Each read advances the counter, so read it once per dialog. Managers on several ports
        /// take turns with it.
        /// </summary>
        private int RunningDialogId
        {
            // Increments before returning, so the first read gives 801. When the value is 899, the
            // next read makes it 900, which wraps to 800.
            get
            {
                lock (runningDialogIdLock)
                {
                    runningDialogId++;
                    if (runningDialogId > 899)
                    {
                        runningDialogId = 800;
                    }
                    return runningDialogId;
                }
            }
        }

        public ShowDialogReply ShowLinkingCodeDialog(string linkingCode)
        {
            return ShowDialogWaitReply(string.Format(CLOUD_DIALOG_LINKING_CODE, linkingCode));
        }

        public void ShowConnectionErrorDialog()
        {
            ShowDialog(CLOUD_DIALOG_CONNECTION_ERROR);
        }

        /// <summary>
        /// Reading RunningDialogId here gives each downloading dialog its own id.
        /// </summary>
        public ShowDialogReply ShowDownloadingDialog(string programName)
        {
            return ShowDialogWaitReply(string.Format(CLOUD_DIALOG_DOWNLOAD, RunningDialogId, programName));
        }

        public ShowDialogReply ShowDownloadCompletedDialog(string programName)
        {
            return ShowDialogWaitReply(string.Format(CLOUD_DIALOG_DOWNLOAD_COMPLETED, programName));
        }

        public ShowDialogReply ShowUploadingDialog(string programName)
        {
            return ShowDialogWaitReply(string.Format(CLOUD_DIALOG_UPLOAD, RunningDialogId, programName));
        }

        public void ShowUploadCompletedDialog(string programName)
        {
            ShowDialog(string.Format(CLOUD_DIALOG_UPLOAD_COMPLETED, programName));
        }

        public ShowDialogReply ShowDeleteDialog(string programName)
        {
            return ShowDialogWaitReply(string.Format(CLOUD_DIALOG_DELETE, RunningDialogId, programName));
        }

        public void ShowDeleteCompletedDialog(string programName)
        {
            ShowDialog(string.Format(CLOUD_DIALOG_DELETE_COMPLETED, programName));
        }

        public ShowDialogReply ShowUnlinkDialog(string userName)
        {
            return ShowDialogWaitReply(string.Format(CLOUD_DIALOG_UNLINK, userName));
        }

        public void ShowNotSupportedDialog()
        {
            ShowDialog(DIALOG_NOT_SUPPORTED);
        }

        public ShowDialogReply ShowStartUpdateFwDialog(string version)
        {
            return ShowDialogWaitReply(string.Format(CLOUD_DIALOG_START_FW_UPDATE, version));
        }

        /// <summary>
        /// The step numbers go into the note as text, for example "3/8".
        /// </summary>
        public void ShowProgressUpdateFwDialog(string version, int currentStep, int totalSteps)
        {
            ShowDialog(string.Format(CLOUD_DIALOG_FW_UPDATE_PROGRESS, version, currentStep.ToString(), totalSteps.ToString()));
        }

        public void ShowRebootDialog()
        {
            ShowDialog(CLOUD_DIALOG_REBOOT);
        }

        /// <summary>
        /// If the first attempt is not confirmed as open, this pads the elapsed time up to one
        /// second and sends the same dialog again without waiting. For example, a busy reply after
        /// 300 ms leads to a 700 ms sleep before the resend; after more than a second the resend
        /// goes at once.
        /// </summary>
        public void ShowUpdateCompletedDialog(string newVersion)
        {
            var oldTime = DateTime.UtcNow;
            if (ShowDialogWaitReply(string.Format(CLOUD_DIALOG_FW_UPDATE_COMPLETED, newVersion)) != ShowDialogReply.Open)
            {
                var newTime = DateTime.UtcNow;
                var span = newTime - oldTime;
                // Wait at least 1 second to be sure dialog is opened
                if (span.TotalMilliseconds < 1000)
                {
                    System.Threading.Thread.Sleep(1000 - (int)span.TotalMilliseconds);
                }
                ShowDialog(string.Format(CLOUD_DIALOG_FW_UPDATE_COMPLETED, newVersion));
            }
        }

        public void ShowUpdateFailedDialog(string newVersion)
        {
            ShowDialog(string.Format(CLOUD_DIALOG_FW_UPDATE_FAILED, newVersion));
        }

        public void ShowAnotherUserAlreadyLinkedDialog(string userName)
        {
            ShowDialog(string.Format(CLOUD_DIALOG_ANOTHER_USER_ALREADY_LINKED, userName));
        }

        /// <summary>
        /// Uploads the file at path to "ramfile/program" and deletes that local file afterwards,
        /// whether or not the upload worked.
        /// </summary>
        public bool TransferProgram(string path)
        {
            return WriteFileToPathAndDeleteFile(path, "ramfile/program");
        }

        /// <summary>
        /// Legacy devices take a one-line command with the name in double quotes. Newer ones get an
        /// XML file uploaded to "ramfile/delprog". Returns false when there is no connection.
        /// </summary>
        public bool DeleteProgram(string name, bool isLegacy = false)
        {
            // Tempfile: delprog.xml
            if (_connection != null)
            {
                if (isLegacy)
                {
                    return _connection.WriteLine("tfc delprog \"" + name + "\"");
                }
                else
                {
                    // Clears any leftover delprog.xml in TempPath before the new one is written.
                    string deleteFile = GetDeleteFile();
                    // The name is escaped for XML, so a quote or ampersand in it stays in the value.
                    File.WriteAllText(deleteFile, "<name value=\"" + System.Security.SecurityElement.Escape(name) + "\"/>");
                    return WriteFileToPathAndDeleteFile(deleteFile, "ramfile/delprog");
                }
            }
            return false;
        }

        /// <summary>
        /// Blocks the calling thread for delay milliseconds after sending, even if the device is
        /// done sooner. Nothing is sent and nothing waits when there is no connection.
        /// </summary>
        public void ClearDialog(int delay)
        {
            if (_connection != null)
            {
                ConsoleWriter.WriteLine(Port.PadRight(8) + "cleardialog");
                _connection.WriteLine("fsys cleardialog");
                System.Threading.Thread.Sleep(delay);
            }
            
        }

        /// <summary>
        /// Deletes any stale dialog.xml, ignoring failures such as a locked file, and returns the
        /// path so the caller writes a fresh one.
        /// </summary>
        private string GetDialogFile()
        {
            try
            {
                File.Delete(TempPath + DEVICE_DIALOG_FILENAME);
            }
            catch (Exception)
            {
            }
            return TempPath + DEVICE_DIALOG_FILENAME;
        }

        /// <summary>
        /// Same stale-file cleanup as GetDialogFile, for delprog.xml.
        /// </summary>
        private string GetDeleteFile()
        {
            try
            {
                File.Delete(TempPath + DEVICE_DELETE_FILENAME);
            }
            catch (Exception)
            {
            }
            return TempPath + DEVICE_DELETE_FILENAME;
        }

        /// <summary>
        /// userNumber goes out as decimal text, so 2 sends "tfc unlink 2".
        /// </summary>
        public void UnlinkUser(int userNumber)
        {
            if (_connection != null)
            {
                _connection.WriteLine("tfc unlink " + userNumber.ToString());
            }
        }

        /// <summary>
        /// Returns only whether the command line was written. The metadata itself arrives later as
        /// a block, gathered by TfcCommandReplyOrEventParser and raised through
        /// TfcCommandReplyOrEventReceived.
        /// </summary>
        public bool GetMetadata()
        {
            if (_connection != null)
            {
                return _connection.WriteLine("tfc metadata");
            }
            return false;
        }

        /// <summary>
        /// The list arrives later as a programs block through the tfc parser.
        /// </summary>
        public void GetProgramsList()
        {
            if (_connection != null)
            {
                _connection.WriteLine("tfc programs");
            }
        }

        /// <summary>
        /// Replies containing "pong" are reported by the tfc parser as a "pong" callback.
        /// </summary>
        public void PingProxy()
        {
            if (_connection != null)
            {
                _connection.WriteLine("tfc ping proxy");
            }
        }

        public void PingCloud()
        {
            if (_connection != null)
            {
                _connection.WriteLine("tfc ping cloud");
            }
        }

        /// <summary>
        /// Close runs right after, so over USB a logout is also sent before disposal. The manager
        /// must be reopened with OpenConnection afterwards.
        /// </summary>
        public void Reboot()
        {
            if (_connection != null)
            {
                _connection.WriteLine("reboot");
                Close();
            }
        }

        /// <summary>
        /// Downloads device.pfx only to test that it is present; the local copy is thrown away.
        /// </summary>
        public bool GetHasDeviceCertificate()
        {
            return CheckIfFileExist(TfcFiles.DeviceCertificate, null, DEFAULT_DEVICE_FILE_DOWNLOAD_TIMEOUT);
        }

        public byte[] GetDeviceCertificate()
        {
            return GetTfcFileBytes(TfcFiles.DeviceCertificate, DEFAULT_DEVICE_FILE_DOWNLOAD_TIMEOUT);
        }

        /// <summary>
        /// Clears any old local copy, downloads the file into TempPath, then deletes it again,
        /// returning only whether the download succeeded. Any exception gives false; a null
        /// _connection throws before fileExist is assigned, so it also gives false.
        /// </summary>
        private bool CheckIfFileExist(TfcFiles fileToVerify, string path = null, int timeout = DEFAULT_DEVICE_FILE_DOWNLOAD_TIMEOUT)
        {
            try
            {
                File.Delete(TempPath + GetFileName(fileToVerify));
            }
            catch (Exception)
            {
            }
            bool fileExist = false;
            try
            {
                string file = GetFileName(fileToVerify);
                // A null path is not string.Empty, so it also goes through string.Format, which
                // renders null as nothing and leaves the name unchanged. A prefix such as "sys/"
                // with device.pfx would ask for "sys/device.pfx".
                if (path != string.Empty)
                {
                    file = string.Format("{0}{1}", path, file);
                }


                // The assignment inside the condition records the result before the local copy is
                // deleted.
                if (fileExist = _connection.FileFromDevice(file, TempPath, timeout))
                {
                    File.Delete(TempPath + "\\" + file);
                }
            }
            catch (Exception)
            {
            }
            return fileExist;
        }

        /// <summary>
        /// Returns the file's bytes, or null when there is no connection, the download fails, or no
        /// local file appears. The local copy is removed before the download, so a stale file is
        /// never read, and again after reading.
        /// </summary>
        private byte[] GetTfcFileBytes(TfcFiles fileToGet, int timeout = DEFAULT_DEVICE_FILE_DOWNLOAD_TIMEOUT)
        {
            byte[] bytes = null;
            if (_connection != null)
            {
                string path = GetFilePath(fileToGet);
                try
                {
                    File.Delete(path);
                }
                catch (Exception)
                {
                }
                if (_connection.FileFromDevice(GetFileName(fileToGet), TempPath, timeout))
                {
                    if (File.Exists(path))
                    {
                        bytes = File.ReadAllBytes(path);
                        File.Delete(path);
                    }
                }
            }

            return bytes;
        }

        /// <summary>
        /// Returns the download result unchanged; destination is handed to FileFromDevice the way
        /// the other calls hand it TempPath.
        /// </summary>
        public bool GetFile(string source, string destination, int timeout = DEFAULT_DEVICE_FILE_DOWNLOAD_TIMEOUT)
        {
            if (_connection.FileFromDevice(source, destination, timeout))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stages the text under TempPath with the given name, pushes it to targetPath on the
        /// device, deletes the staging file, and returns the transfer result.
        /// </summary>
        public bool WriteStringToPath(string filename, string textToWrite, string targetPath)
        {
            string tempFilePath = TempPath + filename;
            File.WriteAllText(tempFilePath, textToWrite);
            bool result = _connection.FileToDevice(tempFilePath, targetPath);
            File.Delete(tempFilePath);
            return result;
        }

        /// <summary>
        /// Same staging and cleanup as WriteStringToPath, but for raw bytes.
        /// </summary>
        public bool WriteBytesToPath(string filename, byte[] bytesToWrite, string targetPath)
        {
            string tempFilePath = TempPath + filename;
            File.WriteAllBytes(tempFilePath, bytesToWrite);
            bool result = _connection.FileToDevice(tempFilePath, targetPath);
            File.Delete(tempFilePath);
            return result;
        }

        /// <summary>
        /// Deletes filename locally whether or not the transfer succeeds, and even with no
        /// connection, so callers must not need the file afterwards.
        /// </summary>
        public bool WriteFileToPathAndDeleteFile(string filename, string targetPath)
        {
            bool isSuccess = false;
            if (_connection != null)
            {
                isSuccess = _connection.FileToDevice(filename, targetPath);
            }
            File.Delete(filename);
            return isSuccess;
        }

        /// <summary>
        /// Only TextDisplayMethod changes _showDialogReply, and only to Open or Busy, so this
        /// returns Open or Busy. A failed upload, or no reply within 20 polls of 100 ms (about two
        /// seconds), also gives Busy.
        /// </summary>
        private ShowDialogReply ShowDialogWaitReply(string dialogXml)
        {
            string filePath = GetDialogFile();
            File.WriteAllText(filePath, dialogXml);
            // Reset before the upload so that a reply left over from an earlier dialog cannot be
            // returned for this one.
            _showDialogReply = ShowDialogReply.Incomplete;
            // Wait until reply read max 2 seconds
            if (WriteFileToPathAndDeleteFile(filePath, "ramfile/dialog"))
            {
                for (int i = 0; i < 20; i++)
                {
                    Thread.Sleep(100);
                    if (_showDialogReply != ShowDialogReply.Incomplete)
                    {
                        return _showDialogReply;
                    }
                }
            }
            return ShowDialogReply.Busy;
        }

        /// <summary>
        /// Sends the dialog without waiting for an answer; use ShowDialogWaitReply when the open or
        /// busy answer matters.
        /// </summary>
        private void ShowDialog(string dialogXml)
        {
            string filePath = GetDialogFile();
            File.WriteAllText(filePath, dialogXml);
            WriteFileToPathAndDeleteFile(filePath, "ramfile/dialog");
        }

        /// <summary>
        /// Shared entry for tfc parser results and dialog replies; with no subscribers, nothing is
        /// raised.
        /// </summary>
        public void TfcCommandReplyOrEventCallback(string eventName, object data = null, int errorCode = 0)
        {
            TfcCommandReplyOrEventReceived?.Invoke(this, new TfcCommandReplyOrEventReceivedEventArgs(eventName, data, errorCode));
        }

        /// <summary>
        /// An empty Port fails at once without touching the device.
        /// </summary>
        private SerialConnection.ConnectionError Open(ParserContainer pc, bool isUsb)
        {
            if (Port != string.Empty)
            {
                return GetPipetteConnection("<device-password>", Port, pc, isUsb);
            }
            return SerialConnection.ConnectionError.COULD_NOT_OPEN_PORT;
        }

        /// <summary>
        /// The logout line is sent only over USB and only while the port is open, followed by a 500
        /// ms pause before Dispose. Clearing _connection turns later calls that check it into
        /// no-ops.
        /// </summary>
        private void Close()
        {
            if (_connection != null)
            {
                string leftPadding = Port.PadRight(8);

                ConsoleWriter.WriteLine(leftPadding + "Closing...");
                if (_connection.IsPortOpen() && _isUsb)
                {
                    ConsoleWriter.WriteLine(leftPadding + "Logging out...");
                    _connection.WriteLine("SB01FE logout");
                    System.Threading.Thread.Sleep(500);
                }
                _connection.Dispose();
                _connection = null;
                ConsoleWriter.WriteLine(leftPadding + "Disposed");
            }
        }

        /// <summary>
        /// USB opens go straight through. Each Bluetooth system failure is reported as
        /// COULD_NOT_OPEN_PORT until the counter reaches BLUETOOTH_SYSTEM_FAILURE_TRIGGER; after
        /// that, every call returns SYSTEM_FAILURE_WHILE_OPENING_PORT without trying. For example,
        /// three failures in a row take the counter from 0 to 1, 2 and 3, and the fourth call is
        /// refused. Success resets the counter to 0, and other errors leave it unchanged.
        /// </summary>
        private SerialConnection.ConnectionError GetPipetteConnection(string pwd, string port, ParserContainer pc, bool isUsb)
        {
            SerialConnection.ConnectionError ret = SerialConnection.ConnectionError.COULD_NOT_OPEN_PORT;

            if (isUsb)
            {
                _connection = SerialConnection.GetConnection(port, TextDisplayMethod, null, pc, pwd, "460800", false);
                ret = _connection.Open();
            }
            else
            {
                if (_bltSystemFailureCounter < BLUETOOTH_SYSTEM_FAILURE_TRIGGER)
                {
                    _connection = BluetoothConnection.GetBluetoothConnection(port, TextDisplayMethod, null, pc, pwd, string.Empty, true, _bltAddress);
                    ret = _connection.Open();
                    if (ret == SerialConnection.ConnectionError.SYSTEM_FAILURE_WHILE_OPENING_PORT)
                    {
                        _bltSystemFailureCounter++;
                        ret = SerialConnection.ConnectionError.COULD_NOT_OPEN_PORT;
                    }
                    else if (ret == SerialConnection.ConnectionError.NO_ERROR)
                    {
                        _bltSystemFailureCounter = 0;
                    }
                }
                else
                {
                    ret = SerialConnection.ConnectionError.SYSTEM_FAILURE_WHILE_OPENING_PORT;
                }
            }

            return ret;
        }
        
        /// <summary>
        /// Receives text from the connection, echoes it to the console after the port name, and
        /// turns lines starting with "dialog" into dialog replies. The number between the first ':'
        /// and the first space becomes the dialog id, so "dialog:801 open" gives 801; a missing or
        /// non-numeric value leaves -1. Only open and busy update _showDialogReply and end a
        /// ShowDialogWaitReply wait. Cancel, ok and close are only raised as events, with close
        /// sent as "closed".
        /// </summary>
        private void TextDisplayMethod(string text)
        {
            text = text.Trim();
            if (_connection != null)
            {
                ConsoleWriter.WriteLine(_connection.Portname.PadRight(8) + text);
            }
            else
            {
                ConsoleWriter.WriteLine(text);
            }

            if (text.StartsWith("dialog"))
            {
                int dialogValue = -1;
                try
                {
                    var valueStart = text.IndexOf(':') + 1;
                    // If the space comes before the colon, the length is negative and Substring
                    // throws; the catch keeps -1.
                    if (!int.TryParse(text.Substring(valueStart, text.IndexOf(' ') - valueStart), out dialogValue))
                    {
                        dialogValue = -1;
                    }
                }
                catch (Exception) { }

                // The endings are compared in lower case, so "OPEN" matches too, while the
                // "dialog" start is case-sensitive.
                if (text.ToLower().EndsWith("open"))
                {
                    _showDialogReply = ShowDialogReply.Open;
                    TfcCommandReplyOrEventCallback("open", dialogValue);
                }
                else if (text.ToLower().EndsWith("busy"))
                {
                    _showDialogReply = ShowDialogReply.Busy;
                    TfcCommandReplyOrEventCallback("busy", dialogValue);
                }
                else if (text.ToLower().EndsWith("cancel"))
                {
                    TfcCommandReplyOrEventCallback("cancel", dialogValue);
                }
                else if (text.ToLower().EndsWith("ok"))
                {
                    TfcCommandReplyOrEventCallback("ok", dialogValue);
                }
                else if (text.ToLower().EndsWith("close"))
                {
                    TfcCommandReplyOrEventCallback("closed", dialogValue);
                }
            }
        }

        /// <summary>
        /// Any TfcFiles value not listed maps to an empty name.
        /// </summary>
        private string GetFileName(TfcFiles file)
        {
            switch (file)
            {
                case TfcFiles.CurrMod:
                    return DEVICE_CURRMOD_FILENAME;
                case TfcFiles.CurrUser:
                    return DEVICE_CURRUSER_FILENAME;
                case TfcFiles.DeviceCertificate:
                    return DEVICE_CERTIFICATE_FILENAME;
                case TfcFiles.UserCertificate:
                    return USER_CERTIFICATE_FILENAME;
                case TfcFiles.TfcID:
                    return TFC_DEVICE_ID_FILENAME;
                case TfcFiles.SerialNumber:
                    return DEVICE_SERIAL_FILENAME;
            }
            return string.Empty;
        }

        /// <summary>
        /// Every listed file lives directly in TempPath; any unlisted value gives an empty path.
        /// </summary>
        private string GetFilePath(TfcFiles file)
        {
            string filePath = string.Empty;

            switch (file)
            {
                case TfcFiles.CurrMod:
                case TfcFiles.CurrUser:
                case TfcFiles.DeviceCertificate:
                case TfcFiles.UserCertificate:
                case TfcFiles.TfcID:
                case TfcFiles.SerialNumber:
                    filePath = TempPath + GetFileName(file);
                    break;
            }

            return filePath;
        }

    }
}
