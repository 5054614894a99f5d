/*
 * Talks to a device over a serial port in two ways: text commands while its application runs, and
 * a raw byte handshake plus image upload while it is in boot mode. Opening the port starts a
 * reader thread that pushes received bytes into a concurrent queue and a parser thread that feeds
 * each byte, in order, to ParseByte. Most request methods follow one pattern: register a parser
 * holding a wait event, send a command line, wait with a timeout, then remove the parser.
 * OperationMode gates which requests are allowed. LoadFirmwareToRAM chains SendBootloaderToTarget
 * and SendFirmwareImageToTarget through temporary files.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;

namespace Nimbus
{
    public class BootloaderConnection : DeviceConnection
    {
        private const int handShakeDelayInMs = 24;
        private SerialPort port;
        /// <summary>
        /// Read by the progress thread as its stop signal. It is false only while
        /// SendFirmwareImageToTarget is sending, and the constructor sets it true only after both
        /// connecting and detection succeed.
        /// </summary>
        private bool firmwareLoadingIsReady;
        private bool isDisposed;
        /// <summary>
        /// Progress callback taking a percentage and a done flag. When it is null, the progress
        /// thread returns at once without reporting.
        /// </summary>
        private FirmwareLoadProgressDelegate progressMethod; 
        /// <summary>
        /// Set before the port is closed, so that the read exception this causes in the reader
        /// thread ends the thread without being reported as an error.
        /// </summary>
        private bool receivingThreadStoppingDesired;
        private Thread serInThread;
        private Thread parserThread;
        /// <summary>
        /// Hands data from the reader thread to the parser thread. An empty array queued here is
        /// the stop marker for the parser thread.
        /// </summary>
        private ConcurrentQueue<byte[]> dataInQueue;

        /// <summary>
        /// The rate used whenever the port is opened or restored after a boot upload. The
        /// constructor can only change it to 115200 or 460800.
        /// </summary>
        private int highestPossibleBaudRate =  460800;

        /// <summary>
        /// Any exception from opening or detecting is caught and reported through TextOutputMethod
        /// and is not rethrown. The caller therefore always gets an instance and has to judge
        /// success from the text output and the port state.
        /// </summary>
        protected BootloaderConnection(String portName, DeviceConnection.TextOutputDelegate methodForTextOutput, DeviceConnection.DisconnectedDelegate methodForDisconnectionCallback, ParserContainer parsers, string pwd = "",string highestBaudRate = "460800",bool slowDetect = false) : base (methodForTextOutput, methodForDisconnectionCallback, parsers)
        {
            this.isDisposed=false;

            // Any other string keeps the default of 460800. For example, "9600" is ignored without
            // a message.
            if(highestBaudRate == "115200" || highestBaudRate == "460800" )
            {
                highestPossibleBaudRate = Convert.ToInt32(highestBaudRate);
            }

            try
            {
                OpenSerialPortCommunication(portName);
                // OpenSerialPortCommunication has already opened the port and started the reader
                // and parser threads before the device state is probed.
                DetectDeviceState(slowDetect,pwd);
                TextOutputMethod("Connected to: " + portName + " at baudrate " + this.port.BaudRate.ToString() + Environment.NewLine);
                firmwareLoadingIsReady = true;
            }
            catch(Exception)
            {
                TextOutputMethod("Could not open the port " + portName);
            } 

        }

        public String Portname
        {
            get
            {
                return this.port.PortName;
            }
        }

        public override bool IsPortOpen()
        {
            return this.port.IsOpen;
        }

        public static BootloaderConnection GetConnection(String portName, DeviceConnection.TextOutputDelegate methodForTextOutput,DeviceConnection.DisconnectedDelegate methodForDisconnectionCallback, ParserContainer parsers, string pwd="",string highestBaudRate="460800",bool slowDetect = false)
        {
            return new BootloaderConnection(portName, methodForTextOutput, methodForDisconnectionCallback, parsers, pwd,highestBaudRate, slowDetect);
        }

        /// <summary>
        /// Device paths use forward slashes. For example, "BOOT\\a.bmot" becomes "BOOT/a.bmot".
        /// </summary>
        public override String ConvertPath(String path)
        {
            return path.Replace("\\", "/");
        }

        /// <summary>
        /// Sends "current meas &lt;value&gt;" and succeeds only if the parser signals within 3 s
        /// and also reports ok. The parser is removed on both paths, so it does not react to later
        /// lines.
        /// </summary>
        public bool SetCurrentCalibration (int value)
        {
            ManualResetEventSlim dataOk = new ManualResetEventSlim();
            CurrentCalibrationParser currentCalibrationParser = new CurrentCalibrationParser(dataOk);
            this.Parsers.AddParser(currentCalibrationParser);
            WriteLine("current meas " + value.ToString());
            if( dataOk.Wait(3000) && currentCalibrationParser.ok)
            {
                this.Parsers.RemoveParser(currentCalibrationParser);
                return true;
            }

            this.Parsers.RemoveParser(currentCalibrationParser);
            this.TextOutputMethod("SetCurrentCalibration failed!");
            return false;
        }

        /// <summary>
        /// Returns the version read by the parser, or -1 when no reply arrives within 3 s. A reply
        /// is accepted without any further check of its content.
        /// </summary>
        public int GetBootloaderVersion()
        {
            ManualResetEventSlim dataOk = new ManualResetEventSlim();
            BootloaderVersionParser bootVerParser = new BootloaderVersionParser(dataOk);
            this.Parsers.AddParser(bootVerParser);

            WriteLine("bootver");


            if (dataOk.Wait(3000))
            {
                int bootVersion = bootVerParser.bootVer;

                this.Parsers.RemoveParser(bootVerParser);

                return bootVersion;
            }

            this.Parsers.RemoveParser(bootVerParser);
            this.TextOutputMethod("GetBootloaderVersion failed!");
            return -1;
        }

        /// <summary>
        /// Success is judged only by whether the parser signals within 10 s. Nothing else about the
        /// reply is checked here.
        /// </summary>
        public bool DeleteCalibrations()
        {
            ManualResetEventSlim responseFound = new ManualResetEventSlim();
            DeleteCalResultParser deleteCalResultParser = new DeleteCalResultParser(responseFound);
            this.Parsers.AddParser(deleteCalResultParser);
            WriteLine("fsys delcal");

            Boolean deleteOk = responseFound.Wait(10000);

            this.Parsers.RemoveParser(deleteCalResultParser);
            if(deleteOk)
            {
                return true;
            }

            this.TextOutputMethod("Deleting of calibrations failed!");
            return false;
        }

        public bool DeletePrograms()
        {
            ManualResetEventSlim responseFound = new ManualResetEventSlim();
            DeleteProgResultParser deleteProgResultParser = new DeleteProgResultParser(responseFound);
            this.Parsers.AddParser(deleteProgResultParser);
            WriteLine("fsys delprog");

            Boolean deleteOk = responseFound.Wait(10000);

            this.Parsers.RemoveParser(deleteProgResultParser);
            if(deleteOk)
            {
                return true;
            }

            this.TextOutputMethod("Deleting of programs failed!");
            return false;
        }

        /// <summary>
        /// Works only in application mode. The path is converted to forward slashes before it is
        /// sent as "fsys del &lt;path&gt;".
        /// </summary>
        public override bool Delete (string path)
        {
            path = ConvertPath(path);
            if(OperationMode == operationModeId.applicationMode)
            {
                ManualResetEventSlim responseFound = new ManualResetEventSlim();
                DeleteResultParser deleteResultParser = new DeleteResultParser(responseFound, path);
                this.Parsers.AddParser(deleteResultParser);
                WriteLine("fsys del " + path);

                // Success depends only on what the parser saw; Result stays null when no reply
                // comes within 10 s, and a missing reply is a failure.
                responseFound.Wait(10000);

                this.Parsers.RemoveParser(deleteResultParser);
                if(deleteResultParser.Result != true)
                {
                    this.TextOutputMethod("ERROR: Path " + path + " cannot be deleted!");
                    return false;
                }
                
                return true;
            }

            this.TextOutputMethod("Device not in application mode, cannot delete");
            return false;
        }
        /// <summary>
        /// Uploads a local file in four phases. It announces "fsys save &lt;target&gt;&lt;name&gt;
        /// &lt;size&gt;", waits for the device's permission, streams the bytes in chunks, then
        /// sends the end-of-block marker and waits for the saved confirmation. Example:
        /// "C:\\data\\my file.txt" with target "logs" gives the command "fsys save logs/my_file.txt
        /// &lt;length&gt;".
        /// </summary>
        public override bool FileToDevice (String filename, String targetPath)
        {
            if(OperationMode != operationModeId.applicationMode)
            {
                this.TextOutputMethod("Application not running, file loading cannot be done");
                return false;
            }
            
            if (!File.Exists(filename))
            {
                this.TextOutputMethod("Could not find file " + filename);
                return false;
            }

            // This is a temporary solution to avoid writing dfiles by itself
            if(filename.Contains("dfile0.txt") || filename.Contains("dfile1.txt"))
            {
                return true;
            }


            Srec srec = new Srec();
            // Only the part after the last backslash or slash is used.
            String fileNameOnly = filename.Substring(filename.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            fileNameOnly = fileNameOnly.Replace(" ", "_");
            targetPath = targetPath.Replace(" ", "_");
            targetPath = targetPath.Trim();
            // Ensures a trailing separator so the file name can be appended directly. For example,
            // "logs" becomes "logs\\" and then "logs/" after ConvertPath.
            if(!targetPath.EndsWith("\\") && !targetPath.EndsWith("/"))
            {
                targetPath += "\\";
            }

            targetPath=ConvertPath(targetPath);

            ManualResetEvent start = new ManualResetEvent(false);
            FileAccessParser fileAccessParser = new FileAccessParser(start);
            this.Parsers.AddParser(fileAccessParser);

            FileInfo fi = new FileInfo(filename);
            // The size announced is the file's length on disk, and it is sent before the file is
            // read.
            WriteLine("fsys save " + targetPath + fileNameOnly + " " + fi.Length.ToString());
            srec.ReadBareFile(filename);
            List<Byte> srecContents = srec.SrecBinary;

            Boolean transferOk;

            // The comparison runs after ConvertPath, so a target given as "ramfile\\dialog" also
            // gets the short 1.5 s wait. Every other target waits up to 10 s.
            if(targetPath =="ramfile/dialog/")
            {
                transferOk = start.WaitOne(1500); 
            }
            else
            {
                transferOk = start.WaitOne(10000);
            }
            

            // A denial from the parser overrides a successful wait, so a quick refusal still
            // fails.
            if (!fileAccessParser.ok)
            {
                this.TextOutputMethod("File transfer denied.");
                transferOk = false;
            }

            // Removed before the data phase, so it does not see the file bytes or the later
            // replies.
            this.Parsers.RemoveParser(fileAccessParser);

            if (!transferOk)
            {
                this.TextOutputMethod("Device did not respond to fsys save");
                return false;
            }

            // Sends at most 256 KiB per write. For example, 600,000 bytes go out as 262,144 +
            // 262,144 + 75,712. On a failed write, Write has already disconnected.
            while (srecContents.Count > 0)
            {
                int LengthOneWrite = Math.Min(srecContents.Count, 256 * 1024);
                Byte[] contentsToBeWritten = srecContents.GetRange(0, LengthOneWrite).ToArray();
                if (!Write(contentsToBeWritten))
                {
                    return false;
                }
                srecContents.RemoveRange(0, LengthOneWrite);
            }

            // Registered before the end-of-block marker is written, so a fast confirmation cannot
            // arrive before anyone is listening for it.
            ManualResetEvent fileWritten = new ManualResetEvent(false);
            FileWrittenParser fileWrittenParser = new FileWrittenParser(fileWritten);
            this.Parsers.AddParser(fileWrittenParser);

            if (!Write(srec.EndOfBlock.ToArray()))
            {
                this.Parsers.RemoveParser(fileWrittenParser);
                return false;
            }

            transferOk = fileWritten.WaitOne(10000);

            this.Parsers.RemoveParser(fileWrittenParser);

            if (!transferOk)
            {
                this.TextOutputMethod("Device did not save the file");
                return false;
            }

            this.TextOutputMethod(filename + " sent" + Environment.NewLine);
            return true;
        }

        /// <summary>
        /// Requests a file with "fsys load" and saves what the parser collects under localFolder.
        /// The result is true only if the wait succeeds, the save succeeds and the parser reports
        /// ReceivingIsOk.
        /// </summary>
        public override bool FileFromDevice (string targetPath, String localFolder, int timeout =0)
        {
            if(OperationMode == operationModeId.applicationMode)
            {
                // A null or empty folder means the current directory.
                if(localFolder == null || String.IsNullOrEmpty(localFolder))
                {
                    localFolder = ".";
                }
                targetPath = targetPath.Replace(" ", "_");
                targetPath = targetPath.Replace(" ", "_");
                targetPath = targetPath.Trim();
                targetPath=ConvertPath(targetPath);

                ManualResetEvent start = new ManualResetEvent(false);
                Srec srec = new Srec();
                FileReceiverParser fileReceiverparser = new FileReceiverParser(start, srec);
                this.Parsers.AddParser(fileReceiverparser);
                WriteLine("fsys load " + targetPath);

                Boolean received;
                // A timeout of 0 waits with no limit, so the call blocks until the parser signals.
                if(timeout == 0)
                {
                    start.WaitOne();
                    received = true;
                }
                else
                {
                    received = start.WaitOne(timeout);
                }
                    
                
                this.Parsers.RemoveParser(fileReceiverparser);

                if(!received)
                {
                    return false;
                }

                // Only the last path segment is kept. For example, target "logs/run1.txt" with
                // folder "out" is saved as "out\\run1.txt".
                String savePath = localFolder.Trim() + "\\";
                if(targetPath.Contains("/"))
                {
                    savePath += (targetPath.Substring(targetPath.LastIndexOf("/") + 1));
                }
                else
                {
                    savePath += (targetPath);
                }
                

                if(!srec.SaveRawDataToFile(savePath))
                {
                    return false;
                }

                

                return fileReceiverparser.ReceivingIsOk;
            }  

            return false;
        }
    


        /// <summary>
        /// Uploads a boot image over the raw handshake. The sequence is: drop to 115200 baud,
        /// complete the handshake, send the 4-byte start address, the 4-byte code size and then the
        /// image. Afterwards it marks bootloader mode and raises the rate again.
        /// </summary>
        public override bool SendBootloaderToTarget(String filename)
        {
            if (OperationMode != operationModeId.serviceBootMode)
            { 
                // After a successful reboot command, the mode is set to service boot without
                // asking the device.
                if (!SendRebootCommand())
                {
                    return false;
                }
                OperationMode =  operationModeId.serviceBootMode;  
            }

            if (OperationMode == operationModeId.serviceBootMode ||
                OperationMode == operationModeId.unknownMode)
            {
                // The handshake and upload run at 115200 baud. Every return after this point calls
                // RaiseBaudrate, so normal traffic goes back to the high rate.
                this.port.BaudRate= 115200;
                Srec srec = new Srec(filename);
                List<Byte> data = srec.BinaryData;

                if (!BootHandshake())
                {
                    RaiseBaudrate();
                    return false;
                }


                // The start address goes out as four bytes. For example, 0x20001000 is sent as 00
                // 10 00 20.
                Byte[] address = new Byte[4];
                address[0] = (byte)srec.StartAddress;
                address[1] = (byte)(srec.StartAddress >> 8);
                address[2] = (byte)(srec.StartAddress >> 16);
                // The four bytes go out least significant first.
                address[3] = (byte)(srec.StartAddress >> 24);
                
                if (!Write(address))
                {
                    RaiseBaudrate();
                    return false;
                }

                TextOutputMethod(">= start address" + Environment.NewLine);

                // The same buffer is reused for the image length, in the same byte order. For
                // example, 70,000 bytes (0x11170) is sent as 70 11 01 00.
                address[0] = (byte)(data.Count);
                address[1] = (byte)(data.Count >> 8);
                address[2] = (byte)(data.Count >> 16);
                address[3] = (byte)(data.Count >> 24);

                if (!Write(address))
                {
                    RaiseBaudrate();
                    return false;
                }
                TextOutputMethod(">= Code size" + Environment.NewLine);

                Byte[] dataToWrite = data.ToArray();
 
                
                if(!Write(dataToWrite))
                {
                    RaiseBaudrate();
                    return false;
                }
                TextOutputMethod(">= Image" + Environment.NewLine);

                
                Thread.Sleep(500);
                OperationMode =  operationModeId.bootloaderMode;
                
                RaiseBaudrate();
                return true;

            }
            TextOutputMethod("Device not in service boot mode, set to service mode and restart the device");
            return false;
        }

        /// <summary>
        /// Merges every listed S-record file into one Srec, then sends its binary followed by the
        /// end-of-block marker. It then waits up to 5 s for the load result while a progress thread
        /// reports on the send. The device state is always re-detected afterwards, and the result
        /// needs both a signalled wait and LoadIsOk.
        /// </summary>
        public override bool SendFirmwareImageToTarget(List<string> files, int baudrate)
        {
            if (OperationMode == operationModeId.bootloaderMode)
            {
                Srec tempSrec = new Srec();
                // Cleared so that the progress thread keeps reporting until the flag is set again
                // after the send and wait.
                this.firmwareLoadingIsReady = false;
                foreach (string s in files)
                {
                    tempSrec.ReadSrecFile(s);
                }
                List<Byte> dataToSend = tempSrec.SrecBinary;
                byte[] dataInArray = dataToSend.ToArray();
                ManualResetEvent gotResultOk = new ManualResetEvent(false);
                ImageLoadResultParser imageLoadResultParser = new ImageLoadResultParser(gotResultOk);
                this.Parsers.AddParser(imageLoadResultParser);

                Thread progressThread = new Thread(new ParameterizedThreadStart(SerialPortProgressThread));
                // The thread receives the total byte count, which it uses to compute percentages.
                progressThread.Start(dataToSend.Count);

                Boolean ok = Write(dataInArray);
                if(ok)
                {
                    ok = Write(tempSrec.EndOfBlock.ToArray());
                }

                
                if(ok)
                {
                    ok = gotResultOk.WaitOne(5000);       
                }

                // Must be set before Join. With a progress callback present, the progress thread
                // only leaves its loop on this flag or on an exception, so Join would otherwise
                // wait forever.
                this.firmwareLoadingIsReady = true;
                progressThread.Join();
                
                this.Parsers.RemoveParser(imageLoadResultParser);
                System.Threading.Thread.Sleep(1000);
                // Runs whether or not the load succeeded, after a 1 s pause, so OperationMode
                // reflects the device again.
                DetectDeviceState(false,"");

                if(!imageLoadResultParser.LoadIsOk)
                {
                    ok=false;
                }
                return ok;
            }   
            TextOutputMethod("Device not in bootloader mode" + Environment.NewLine);
            return false;
        }

        /// <summary>
        /// Any exception while writing disconnects the link and returns false. Callers only check
        /// the boolean result.
        /// </summary>
        public override bool Write(string s)
        {
            try
            {
                port.Write(s);
                return true;
            }
            catch(Exception) // Can't be tested in unit tests
            {
                Disconnect();
                return false;
            }
        }
        public override bool Write(byte[] byteArray)
        {
            try
            {
                port.Write(byteArray, 0, byteArray.Length);
                return true;
            }
            catch(Exception) // Can't be tested in unit tests
            {
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Loads firmware in three steps through temporary files. The RAM loader goes up as a boot
        /// image and bootNotify is called. The external loader is then sent as a firmware image.
        /// Finally the two ROM images are sent together in one image transfer. The later steps run
        /// only if the earlier ones succeed.
        /// </summary>
        public override bool LoadFirmwareToRAM (byte[] IramLoader, byte[] Eramloader,
             byte[] IROMcontents ,byte[] EROMcontents, DeviceConnection.DeviceBootedInformDelegate bootNotify)
        {
            bool ok = true;
            string path = Path.GetTempFileName();
            FileStream file = new FileStream(path, FileMode.Create);
            file.Write(IramLoader, 0, IramLoader.Length);
            file.Close();
            ok = SendBootloaderToTarget(path);
            
            // Called whether or not the boot upload succeeded.
            if(bootNotify != null)
            {
                bootNotify();
            }


            if(ok)
            {
                // Reuses the same temporary path, overwriting the first loader before sending the
                // second.
                file = new FileStream(path, FileMode.Create);
                file.Write(Eramloader, 0, Eramloader.Length);
                file.Close();
                List<string> filenames = new List<string>();
                filenames.Add(path);
                ok = SendFirmwareImageToTarget(filenames, this.highestPossibleBaudRate);
                File.Delete(path);
                if(ok)
                {
                    path = Path.GetTempFileName();
                    file = new FileStream(path, FileMode.Create);
                    file.Write(IROMcontents, 0, IROMcontents.Length);
                    file.Close();

                    string path2 = Path.GetTempFileName();
                    file = new FileStream(path2, FileMode.Create);
                    file.Write(EROMcontents, 0, EROMcontents.Length);
                    file.Close();

                    filenames = new List<string>();
                    filenames.Add(path);
                    filenames.Add(path2);
                    ok = SendFirmwareImageToTarget(filenames, this.highestPossibleBaudRate);
                    File.Delete(path);
                    File.Delete(path2);
                }
            }
            else
            {
                File.Delete(path);
            }
            return ok;
        }

        /// <summary>
        /// Works only in application mode. It deletes "BOOT", converts each file to a binary
        /// S-record with a .bmot extension (for example "boot1.mot" becomes "boot1.bmot") and
        /// uploads it to BOOT. It then sends "flashboot" and waits up to 5 s. The result of the
        /// delete is not checked.
        /// </summary>
        public override bool FlashBootloaders(List<String> bootloaderFiles)
        {
            if(OperationMode != operationModeId.applicationMode)
            {
                this.TextOutputMethod("Device not in application mode. " +
                                      "Unable to flash bootloaders!");
                return false;
            }
            
            Delete("BOOT");
            
            foreach(String bootloader in bootloaderFiles)
            {
                Srec srec = new Srec(bootloader);
                string renamedFileName = Path.ChangeExtension(
                                                    bootloader, ".bmot");
                srec.SaveBinarySrecToFile(renamedFileName);
                if(!this.FileToDevice(renamedFileName, "BOOT"))
                {
                    this.TextOutputMethod("Instrument problem! " + 
                                          "Could not send file " + 
                                          bootloader +
                                          " to device!");
                    return false;
                }

                File.Delete(renamedFileName);
            }
            
            ManualResetEventSlim responseFound = new ManualResetEventSlim();
            FlashbootResultParser flashResultParser = 
                     new FlashbootResultParser(responseFound);
            this.Parsers.AddParser(flashResultParser);

            WriteLine("flashboot");


            Boolean flashOk = responseFound.Wait(5000);

            this.Parsers.RemoveParser(flashResultParser);
            if(flashOk)
            {
                return true;
            }

            this.TextOutputMethod("Instrument problem! " + 
                               "Could not program bootloaders to flash sectors!");
            return false;
        }
        
        /// <summary>
        /// Outside application mode, it returns true without sending anything. Otherwise it sends
        /// "reboot" and runs the slow detection.
        /// </summary>
        public override bool Reboot()
        {
            if(OperationMode != operationModeId.applicationMode)
            {
                return true;
            }

            WriteLine("reboot");
            DetectDeviceState(true,"");
            
            return true;
        }

        /// <summary>
        /// Stops the receiving threads before disposing the port. The flag makes repeated calls do
        /// nothing.
        /// </summary>
        protected override void Dispose(bool disposing) { 
            if(!isDisposed)
            {
                this.StopUartReceiving();
                port.Dispose(); 
            }
            isDisposed = true;
        }

        /// <summary>
        /// Sets the stop flag first, then closes the port, which ends the reader thread's blocking
        /// read with an exception. That thread then queues the stop marker and joins the parser
        /// thread, so the Join here returns only after both threads have finished.
        /// </summary>
        protected void StopUartReceiving()
        {
            receivingThreadStoppingDesired = true;
        
            try
            {
                if (port.IsOpen)
                {
                    port.Close();
                }
            }
            catch(System.IO.IOException)
            {
                TextOutputMethod("Port has already been closed" + Environment.NewLine);
            }
            if(serInThread != null)
            {
                serInThread.Join();
            }
            
        }

        /// <summary>
        /// Configures CRLF line endings, a 32 KiB read buffer, DTR and RTS on, and XON/XOFF flow
        /// control. RaiseBaudrate then opens the port at the high rate and starts the receiving
        /// threads.
        /// </summary>
        protected void OpenSerialPortCommunication(string portName)
        {
            this.port = new SerialPort(portName);
            this.port.NewLine = "\r\n";
            this.port.ReadBufferSize = 32768;
            this.port.DtrEnable = true;
            this.port.RtsEnable = true;
            this.port.Handshake = Handshake.XOnXOff;
            this.RaiseBaudrate();
        }

        /// <summary>
        /// Each step runs only if the one before succeeded. It waits up to 20 s for the boot-mode
        /// character, sends 'A' and waits 100 ms for that character again. It then sends "U3" and
        /// waits 100 ms for 'R'. It returns whether the whole sequence completed.
        /// </summary>
        private bool BootHandshake()
        {
            TextOutputMethod("Starting boot sequence");
            ManualResetEvent start = new ManualResetEvent(false);
            BootModeCharacterWaiter bootModeCharacterWaiter = new BootModeCharacterWaiter(start);
            this.Parsers.AddParser(bootModeCharacterWaiter);

            Boolean transferOk = start.WaitOne(20000);
            if (transferOk)
            {
                TextOutputMethod(@"<= Boot_id");
                Byte[] boot = {Convert.ToByte('A')}; 

                // The same event is reused for each step, reset so that each wait takes the
                // device's reply to what was sent.
                start.Reset();
                transferOk = Write(boot);
            }

            if (transferOk)
            {
                TextOutputMethod(@"=> 'A'");
                // This short wait applies only after 'A' has been written successfully. The waiter
                // is removed afterwards whatever the outcome.
                transferOk = start.WaitOne(100);
            }
            this.Parsers.RemoveParser(bootModeCharacterWaiter);

            if (transferOk)
            {
                TextOutputMethod(@"<= Boot_id");
                List<byte> expectedResult = new List<byte> { Convert.ToByte('R') };
                start.Reset();
                ByteStreamWaiter firmwareLoadByteWaiter = new ByteStreamWaiter(expectedResult, start);
                this.Parsers.AddParser(firmwareLoadByteWaiter);
                Byte[] boot = {Convert.ToByte('U'), Convert.ToByte('3')}; 

                transferOk = Write(boot);
                
                if (transferOk)
                {
                    TextOutputMethod(@"=> 'U3'");
                    transferOk = start.WaitOne(100);
                    
                }
            
                this.Parsers.RemoveParser(firmwareLoadByteWaiter);
            }

            if (transferOk)
            {
                TextOutputMethod(@"<= 'R'");
                TextOutputMethod("Handshake done");
            }

            return transferOk;
        }

        /// <summary>
        /// If the port is closed, it sets the rate, opens the port, discards pending input and
        /// starts the receiving threads. If the port is already open, it only changes the rate.
        /// Exceptions are reported and rethrown, and the constructor catches them.
        /// </summary>
        private void RaiseBaudrate()
        {
            try
            {
                if(!port.IsOpen)
                {
                    this.port.BaudRate= this.highestPossibleBaudRate; 
                    port.Open();
                    port.DiscardInBuffer();
                    StartUartReceiving();
                }
                else
                {
                    if(this.port.BaudRate != highestPossibleBaudRate)
                    {
                        this.port.BaudRate= this.highestPossibleBaudRate; 
                    }
                }
            }
            catch(Exception e)
            {
                this.TextOutputMethod("The port does not support " + highestPossibleBaudRate.ToString() +" baud.");
                throw e;
            }
        }

        /// <summary>
        /// Runs on its own thread and parses bytes strictly in arrival order. It sleeps 1 ms when
        /// the queue is empty and returns on the empty-array stop marker.
        /// </summary>
        private void ParserThreadFunc()
        {
            while (true)
            {
                byte[] inBytes = new byte[0];
                if (dataInQueue.TryDequeue(out inBytes))
                {
                    int byteCount = inBytes.Length;
                    if (byteCount == 0)  
                    { 
                        return; 
                    }
                    foreach (Byte b in inBytes) 
                    {
                        this.ParseByte(b);
                    }
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Blocks with no read timeout for one byte, then drains whatever is already buffered in
        /// chunks. Any exception ends the loop. It is reported unless a stop was requested, then
        /// the stop marker is queued and the parser thread is joined.
        /// </summary>
        private void SerialInputThreadFunc()
        {
            port.ReadTimeout = -1;
            dataInQueue = new ConcurrentQueue<byte[]>();
            parserThread = new Thread(this.ParserThreadFunc);
            parserThread.Priority = ThreadPriority.AboveNormal;
            parserThread.Start();

            while (true)
            {
                try
                {
                    // This blocking read is what keeps the thread idle until data arrives.
                    byte[] savedbytes = { (byte)port.ReadByte() };
                    dataInQueue.Enqueue(savedbytes);

                    //To improve performance, we receive uart data as large chunks
                    int byteCount = port.BytesToRead;
                    while (byteCount > 0)
                    {
                        byte[] receivebytes = new byte[byteCount];
                        // Read can return fewer bytes than requested, so the array is trimmed to
                        // the actual count. For example, if 500 bytes were requested and 320 were
                        // read, a 320-byte array is queued.
                        Array.Resize(ref receivebytes, port.Read(receivebytes, 0, byteCount));
                        dataInQueue.Enqueue(receivebytes);
                        byteCount = port.BytesToRead;
                    }
                }
                catch (Exception e)
                {
                    try {
                        if (!receivingThreadStoppingDesired)
                        {
                            this.TextOutputMethod(e + Environment.NewLine);
                        } 
                    }
                    catch (Exception ex) {
                        this.TextOutputMethod(ex.ToString());
                    }                     
                    break;
                }
            }

            byte[] closeCmd = new byte[0];
            dataInQueue.Enqueue(closeCmd);
            parserThread.Join();            
        }

        /// <summary>
        /// Opens the port if needed and throws away bytes already waiting. The stop flag is cleared
        /// before the reader thread starts, so the thread does not begin in a stopping state.
        /// </summary>
        private void StartUartReceiving()
        {
            if(!port.IsOpen)
            {
                port.Open();
                port.ReadExisting();
            }

            receivingThreadStoppingDesired = false;
            serInThread = new Thread(SerialInputThreadFunc);
            serInThread.Priority = ThreadPriority.Highest;
            serInThread.Start();
        }

        private void WaitForByte(Byte expectedValue)
        {
            do
            {
            }
            while (port.ReadByte() != expectedValue);
        }

        /// <summary>
        /// Every 100 ms it reports the sent share using integer arithmetic. For example, length
        /// 10,000 with 2,500 bytes still in the output buffer gives 75. If the length is 0, the
        /// division throws, and the catch reports 100 as done.
        /// </summary>
        private void SerialPortProgressThread(object dataLength)
        {
            if(this.progressMethod!=null)
            {
                int length = (int)dataLength;
                while(true) 
                {
                    if(firmwareLoadingIsReady)
                    {
                        this.progressMethod(100, true);
                        return;
                    }
                    try
                    {
                        float percent = ((length-port.BytesToWrite)*100)/length;
                        this.progressMethod(percent,false);
                    }
                    catch
                    {
                        this.progressMethod(100, true);
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
    }
}
