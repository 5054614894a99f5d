using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.IO.Pipes;

namespace Nimbus
{
    /// <summary>
    /// A connection for the PegApp.exe, which can be connected and interfaced to only one application at the time.
    /// </summary>
    public class PegAppConnection : DeviceConnection
    {
        /// <summary>
        /// Pipe names the helper must also use. Output commands go out on one pipe and device bytes
        /// come back on the other.
        /// </summary>
        private static string remotePipeName = "NimbusRemote";
        private static string serialInPipeName = "NimbusOut";

        private bool isDisposed;
        private Process pegappProcess;
        private NamedPipeServerStream remotePipe;
        private Thread serInThread;
        private NamedPipeServerStream serialInPipe;

        /// <summary>
        /// Initializes a connection defined by PegApp.exe
        /// </summary>
        /// <param name="methodForTextOutput">Method that is used for sending textual data (logging)</param>
        /// <param name="methodForDisconnectionCallback">Callback method to trigger when device is disconnected</param>
        /// <param name="parsers">Parsers to use</param>
        public PegAppConnection(TextOutputDelegate methodForTextOutput, DisconnectedDelegate methodForDisconnectionCallback,
                                        ParserContainer parsers) : base(methodForTextOutput, methodForDisconnectionCallback, parsers)
        {
            isDisposed = false;
            // Reuses any running process whose name contains "PegApp" and starts the local
            // executable only if none is found.
            pegappProcess = FindPegAppProcess();
            remotePipe = new NamedPipeServerStream(remotePipeName, PipeDirection.Out);
            serialInPipe = new NamedPipeServerStream(serialInPipeName, PipeDirection.In);

            if (pegappProcess == null)
            {
                pegappProcess = new Process();
                pegappProcess.StartInfo.FileName = ".\\PegApp.exe";
                pegappProcess.StartInfo.LoadUserProfile = true;
                pegappProcess.Start();
            }

            // Blocks until the helper connects both pipes, with no timeout, in this order.
            remotePipe.WaitForConnection();
            serialInPipe.WaitForConnection();

            // Start input thread
            serInThread = new Thread(new ThreadStart(SerialInputThreadFunc));
            serInThread.Start();

            // Set return value
            OperationMode = operationModeId.applicationMode;

            TextOutputMethod("Connected to PegApp.exe" + Environment.NewLine);
        }

        /// <summary>
        /// Finalizer
        /// </summary>
#pragma warning disable 1591
        ~PegAppConnection()
        {
            // Disposes the pipes even without an explicit Dispose, since the reader thread may
            // still hold them.
            Dispose(false);
        }
#pragma warning restore 1591

        /// <summary>
        /// Converts a path from what is understood from the system to the Clip Tip device
        /// For example this method will convert UNIX-style paths to Windows paths
        /// </summary>
        /// <param name="path">The string containing the path to be converted.</param>
        /// <returns>Returns the converted path.</returns>
        public override string ConvertPath(string path)
        {
            return path.Replace("/", "\\");
        }

        /// <summary>
        /// Writes a command to the connected device
        /// </summary>
        /// <param name="s">String containing the command to be written</param>
        /// <returns>Returns true if the write was succesful, otherwise false</returns>
        public override Boolean Write(String s)
        {
            s = s.Trim();
            try
            {
                return Write(new System.Text.ASCIIEncoding().GetBytes(s));
            }
            catch (Exception e)
            {
                // Notify listeners
                TextOutputMethod(e.ToString() + Environment.NewLine);
                Disconnect(); // Connection is broken, do a controlled disconnect

                return false;
            }
        }

        /// <summary>
        /// Writes a Byte array to the Clip Tip device.
        /// </summary>
        /// <param name="byteArray">The Byte array to be sent to the Clip Tip device.</param>
        /// <returns>Returns true if the write was suceccful, otherwise false</returns>
        public override Boolean Write(byte[] byteArray)
        {
            try
            {
                // Write 4 byte (int32) with length
                byte[] lenthAsByteArray = BitConverter.GetBytes(byteArray.Length);
                // Framing: a 4-byte length in machine byte order, little-endian on x86, then the
                // payload. The reader thread expects the same layout.
                remotePipe.Write(lenthAsByteArray, 0, lenthAsByteArray.Length);

                remotePipe.Write(byteArray, 0, byteArray.Length);
                return true;
            }
            catch (Exception e)
            {
                TextOutputMethod(e.ToString() + Environment.NewLine);

                // Connection is broken, do a controlled disconnect
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Clean exit method
        /// </summary>
        /// <param name="disposing"></param>
        /// <returns></returns>
        protected override void Dispose(Boolean disposing)
        {
            // Runs once. Nulling the pipes tells the reader thread to stop after its current Read.
            // A pipe is null when the constructor failed before making it.
            if (!isDisposed)
            {
                remotePipe?.Dispose();
                remotePipe = null;
                serialInPipe?.Dispose();
                serialInPipe = null;
            }
            isDisposed = true;
        }

        /// <summary>
        /// Thread function for handling input from Clip Tip
        /// </summary>
        private void SerialInputThreadFunc()
        {
            // A 255-byte buffer, made larger for a longer frame.
            Byte[] tempArray = new Byte[255];
            while (true)
            {
                try
                {
                    int count = ReadFromPipe(tempArray, 4);
                    // Set to null by Dispose, which can run during a blocking Read.
                    if (serialInPipe == null)
                        break;
                    int len = count < 4 ? 0 : BitConverter.ToInt32(tempArray, 0);

                    // Length zero, or the end of the pipe, is the helper's sign that it has closed.
                    if (len == 0)
                    {
                        TextOutputMethod("PegApp.exe closed" + Environment.NewLine);
                        Disconnect();
                        break;
                    }

                    if (len > tempArray.Length)
                        tempArray = new Byte[len];
                    count = ReadFromPipe(tempArray, len);
                    if (serialInPipe == null)
                        break;
                    // A frame cut short by the end of the pipe is parsed as far as it came.
                    for (int i = 0; i < count; ++i)
                    {
                        // A byte refused by the parser ends the connection.
                        if (!ParseByte(tempArray[i]))
                        {
                            Disconnect();
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    TextOutputMethod(e.ToString() + Environment.NewLine);

                    Disconnect(); // Connection is broken, do a controlled disconnect
                    break;
                }
            }
        }

        /// <summary>
        /// Reads count bytes from the helper into buffer; fewer only when the pipe has ended.
        /// </summary>
        private int ReadFromPipe(Byte[] buffer, int count)
        {
            int total = 0;
            int read = 1;
            while (total < count && read > 0)
            {
                read = serialInPipe.Read(buffer, total, count - total);
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Finds a running process whose name contains PegApp
        /// </summary>
        /// <returns></returns>
        private Process FindPegAppProcess()
        {
            Process[] processList = Process.GetProcesses();

            foreach (Process process in processList)
            {
                try
                {
                    if (process.ProcessName.Contains("PegApp"))
                    {
                        return process;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process ended after the list was taken.
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a file from the computer to the connected device's filesystem
        /// </summary>
        /// <param name="filename">File to write</param>
        /// <param name="targetPath">Where to put file on device</param>
        /// <returns></returns>
        public override bool FileToDevice(string filename, string targetPath)
        {
            if (!File.Exists(filename))
            {
                TextOutputMethod("Could not find file " + filename);
                return false;
            }

            // Spaces become underscores and a trailing separator is added before '/' becomes '\'.
            // The device command is space-separated.
            targetPath = targetPath.Replace(" ", "_");

            targetPath = targetPath.Trim();
            if (!targetPath.EndsWith("\\") && !targetPath.EndsWith("/"))
                targetPath += "\\";

            targetPath = ConvertPath(targetPath);

            FileInfo fi = new FileInfo(filename);
            // Sends the size as well as the name; the helper reads and transfers the file itself,
            // so true means only that the command was sent.
            WriteLine("fsys save " + targetPath + " " + fi.Length.ToString() + " " + filename);
            return true;
        }
    }
}
