/*
  Serial connection to the device.
  It inherits DeviceConnection.
  It declares protected instance members such as
  serialDataBuffer used for communication purpose.

  It can be instantiated through the static method GetConnection,
  accepting all parameters for instantiation. Especially a portname
  (such as "COM5") thereby selecting the serial port to connect to.
*/
using System;
using System.Threading;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Nimbus
{
  /// <summary>
  /// Serial implementation of DeviceConnection. Writes run on short-lived threads with a timed join,
  /// reads cycle through BeginRead callbacks into dataInQueue, and one parser thread drains that
  /// queue byte by byte.
  /// </summary>
  public class SerialConnection : DeviceConnection
  {
    protected byte[] serialDataBuffer;
    protected Action kickoffRead;
    private const int handShakeDelayInMs = 24;
    SerialPort port;
    protected string _portName;
    protected bool _slowDetect;
    protected string _pwd;
    protected bool isDisposed;
    protected Thread parserThread;
    protected ConcurrentQueue<byte[]> dataInQueue;
    /// <summary>
    /// Only 115200 or 460800 can replace this; any other string passed to the constructor leaves it
    /// at 460800.
    /// </summary>
    private int highestPossibleBaudRate = 460800;

    protected SerialConnection(string portName, TextOutputDelegate methodForTextOutput, DisconnectedDelegate methodForDisconnectionCallback, ParserContainer parsers,
                               string pwd = "", string highestBaudRate = "460800", bool slowDetect = false)
      : base(methodForTextOutput, methodForDisconnectionCallback, parsers)  // Call base class constructor.
    {
      isDisposed = false;
      // The string is compared literally, so "460800 " or "460 800" is ignored rather than parsed.
      if ("115200" == highestBaudRate || "460800" == highestBaudRate)
        highestPossibleBaudRate = Convert.ToInt32(highestBaudRate);
      _portName = portName;
      _slowDetect = slowDetect;
      _pwd = pwd;
    }

    public enum ConnectionError { NO_ERROR, // Connection OK
                                  COULD_NOT_OPEN_PORT, // Device not found
                                  SYSTEM_FAILURE_WHILE_OPENING_PORT,
                                  CONNECTED_BUT_NOT_RESPONDING, }

    public virtual ConnectionError Open()
    {
      try
      {
        port = new SerialPort(_portName);
        port.NewLine = "\r\n";
        port.ReadBufferSize = 0x00008000;
        port.DtrEnable = true;
        port.RtsEnable = true;
        // XOnXOff reserves 0x11 and 0x13 for flow control, so raw binary written under this
        // setting depends on the device handling those bytes.
        port.Handshake = Handshake.XOnXOff;   // default software flow control
        port.ReadTimeout = 5000;
        port.WriteTimeout = 5000;
        // RaiseBaudrate opens the port and starts the read loop; it throws on failure or after 30
        // s, and the catch below turns that into COULD_NOT_OPEN_PORT.
        this.RaiseBaudrate();
        // Any exception from detection is also reported as COULD_NOT_OPEN_PORT, even though the
        // port may already be open by then.
        this.DetectDeviceState(_slowDetect, _pwd);

        TextOutputMethod("Connected to: " + _portName + " at baudrate " + highestPossibleBaudRate + Environment.NewLine);
      }
      catch (Exception)
      {
        TextOutputMethod("Could not open the port " + _portName);
        return ConnectionError.COULD_NOT_OPEN_PORT;
      }
      return ConnectionError.NO_ERROR;
    }

    public virtual string Portname
    {
      get
      {
        String tmpStr = "???";
        try
        {
          // Reading PortName after disposal would touch a nulled port, so "???" is returned
          // instead.
          if (!(isDisposed) && port != null)
            tmpStr = port.PortName;
        }
        catch (Exception)
        {
          // When disposed, Port is null. Nothing todo, nothing to hand over
        }
        return tmpStr;
      }
    }

    public override bool IsPortOpen()
    {
      bool tmpBool = false;
      try
      {
        // Returns false rather than throwing once the connection is disposed.
        if (!(isDisposed) && port != null)
          tmpBool = port.IsOpen;
      }
      catch (Exception)
      {
        // When disposed, Port is null. Nothing todo, nothing to hand over
      }
      return tmpBool;
    }


    /// <summary>
    /// Returns a device connection
    /// </summary>
    /// <param name="portName">COM port name</param>
    /// <param name="methodForTextOutput">Delegate for console output</param>
    /// <param name="methodForDisconnectionCallback">Delegate for function when a disconnect event happen</param>
    /// <param name="pwd">Boot password</param>
    /// <param name="highestBaudRate">Boot baudrate</param>
    /// <param name="slowDetect">For slow startup MCUs max 1 sec/lower baudrate </param>
    /// <returns></returns>
    public static SerialConnection GetConnection(string portName, TextOutputDelegate methodForTextOutput, DisconnectedDelegate methodForDisconnectionCallback, ParserContainer parsers,
                                                string pwd = "", string highestBaudRate = "460800", bool slowDetect = false)
    {

      return new SerialConnection(portName, methodForTextOutput, methodForDisconnectionCallback, parsers, pwd, highestBaudRate, slowDetect);
    }


    public override string ConvertPath(string path)
    {
      return (path.Replace("\\", "/"));
    }


    public bool SetCurrentCalibration(int value)
    {
      ManualResetEventSlim responseEvent = new ManualResetEventSlim();
      CurrentCalibrationParser parser = new CurrentCalibrationParser(responseEvent);
      this.Parsers.AddParser(parser);

      this.WriteLine("current meas " + value.ToString());

      // Success needs both the reply within 3 s and the parser's ok flag; a reply the parser marks
      // as not ok counts as a failure.
      if (responseEvent.Wait(3000) && parser.ok)
      {
        this.Parsers.RemoveParser(parser);
        return true;
      }
      else
      {
        this.Parsers.RemoveParser(parser);
        TextOutputMethod("SetCurrentCalibration failed!");
      }

      return false;
    }


    public int GetBootloaderVersion()
    {
      ManualResetEventSlim responseEvent = new ManualResetEventSlim();
      BootloaderVersionParser parser = new BootloaderVersionParser(responseEvent);
      this.Parsers.AddParser(parser);

      this.WriteLine("bootver");

      // Only arrival within 3 s is checked; the returned version is whatever the parser stored,
      // and -1 means no reply came.
      if (responseEvent.Wait(3000))
      {

        int bootVer = parser.bootVer;
        this.Parsers.RemoveParser(parser);
        return bootVer;
      }
      else
      {
        this.Parsers.RemoveParser(parser);
        TextOutputMethod("GetBootloaderVersion failed!");
      }

      return -1;
    }


    public bool DeleteCalibrations()
    {
      ManualResetEventSlim responseEvent = new ManualResetEventSlim();
      DeleteCalResultParser parser = new DeleteCalResultParser(responseEvent);
      this.Parsers.AddParser(parser);

      this.WriteLine("fsys delcal");

      // Deleting in the device file system can take long, hence the 10 s wait. The parser is
      // removed whether or not the reply came.
      bool ret = responseEvent.Wait(10000);

      this.Parsers.RemoveParser(parser);

      if (ret)
      {
        return true;
      }
      else
      {
        TextOutputMethod("Deleting of calibrations failed!");
      }

      return false;
    }

    public bool DeletePrograms()
    {
      ManualResetEventSlim responseEvent = new ManualResetEventSlim();
      DeleteProgResultParser parser = new DeleteProgResultParser(responseEvent);
      this.Parsers.AddParser(parser);

      this.WriteLine("fsys delprog");

      bool ret = responseEvent.Wait(10000);

      this.Parsers.RemoveParser(parser);

      if (ret)
      {
        return true;
      }
      else
      {
        TextOutputMethod("Deleting of programs failed!");
      }

      return false;
    }


    public override bool Delete(string path)
    {
      path = ConvertPath(path);

      if (OperationMode == operationModeId.applicationMode)
      {
        ManualResetEventSlim responseEvent = new ManualResetEventSlim();
        DeleteResultParser parser = new DeleteResultParser(responseEvent, path);
        this.Parsers.AddParser(parser);
        this.WriteLine("fsys del " + path);
       
        // Success depends only on parser.Result, which stays null when no reply comes within
        // 10 s; a missing reply is a failure.
        responseEvent.Wait(10000);
        this.Parsers.RemoveParser(parser);
        if (parser.Result != true)
        {
          TextOutputMethod("ERROR: Path " + path + " cannot be deleted!");
          return false;
        }

        return true;
      }

      TextOutputMethod("Device not in application mode, cannot delete");
      return false;
    }

   
    /// <summary>
    /// Loads a file to the device and saves it in the target path under its own file name.
    /// Returns true if the device confirms that the file has been saved.
    /// </summary>
    /// <param name="filename">File to load (full path)</param>
    /// <param name="targetPath">Path on device to save file to</param>
    public override bool FileToDevice(string filename, string targetPath)
    {
      if (OperationMode != operationModeId.applicationMode)
      {
        TextOutputMethod("Application not running, file loading cannot be done");
        return false;
      }

      if (!File.Exists(filename))
      {
        TextOutputMethod("Could not find file " + filename);
        return false;
      }

      // These two names are reported as sent without any transfer. Contains also matches them
      // inside longer paths.
      if (filename.Contains("dfile0.txt") || filename.Contains("dfile1.txt"))
      {
        return true;
      }

      Srec srec = new Srec();
      // The base name is cut at the last backslash or slash.
      string outputfilename = filename.Substring(filename.LastIndexOfAny(new[] { '\\', '/' }) + 1);
      outputfilename = outputfilename.Replace(" ", "_");
      targetPath = targetPath.Replace(" ", "_");

      targetPath = targetPath.Trim();
      if (!targetPath.EndsWith("\\") && !targetPath.EndsWith("/"))
      {
        // A trailing separator is forced because the device path is built by plain concatenation
        // below, e.g. "BOOT" + "a.bmot" becomes "BOOT/a.bmot" after ConvertPath.
        targetPath += @"\";
      }
      targetPath = ConvertPath(targetPath);

      //Atomic load transaction, do not release until done.
      ManualResetEvent resultArrived = new ManualResetEvent(false);
      FileAccessParser accessParser = new FileAccessParser(resultArrived);
      // The access parser has to be registered before "fsys save" is written, otherwise a fast
      // reply would be missed. A false result from AddParser is treated as a deadlock.
      bool startTransactionOk = this.Parsers.AddParser(accessParser);

      if (!startTransactionOk)
      {
        TextOutputMethod("Deadlock with Parsers.");
        return false;
      }

      FileInfo info = new FileInfo(filename);

      // The device is told the raw file length, while the S-record encoded content is what gets
      // streamed next.
      this.WriteLine("fsys save " + targetPath + outputfilename + " " + info.Length.ToString());
      srec.ReadBareFile(filename);

      List<byte> sRecContent = srec.SrecBinary;
      // A timeout and a refusal both lead to the same failure path, but each prints its own
      // message first.
      startTransactionOk = resultArrived.WaitOne(10000);
      if (!accessParser.ok)
      {
        TextOutputMethod("File transfer denied.");
        startTransactionOk = false;
      }

      // The parser is removed before checking the result so that a failed handshake does not leave
      // it registered.
      if (!this.Parsers.RemoveParser(accessParser))
      {
        TextOutputMethod("Deadlock with Parsers.");
        return false;
      }

      if (!startTransactionOk)
      {
        TextOutputMethod("Device did not respond to fsys save");
        return false;
      }

      while (sRecContent.Count > 0)
      {
        // Each chunk is at most 0x40000 bytes (256 KiB), and each Write has its own time limit. A
        // failed chunk returns without sending the end-of-block marker.
        int chunkLength = Math.Min(sRecContent.Count, 0x00040000);
        byte[] chunk = sRecContent.GetRange(0, chunkLength).ToArray();
        if (!this.Write(chunk))
        {
          return false;
        }

        sRecContent.RemoveRange(0, chunkLength);
      }

      ManualResetEvent doneEvent = new ManualResetEvent(false);
      FileWrittenParser writtenParser = new FileWrittenParser(doneEvent);
      // The written parser is registered before the end-of-block marker goes out, because the
      // marker is what triggers the device's confirmation.
      startTransactionOk = this.Parsers.AddParser(writtenParser);

      if (!startTransactionOk)
      {
        TextOutputMethod("Deadlock with Parsers.");
        return false;
      }

      if (!this.Write(srec.EndOfBlock.ToArray()))
      {
        this.Parsers.RemoveParser(writtenParser);
        return false;
      }

      startTransactionOk = doneEvent.WaitOne(10000);

      if (!this.Parsers.RemoveParser(writtenParser))
      {
        TextOutputMethod("Deadlock with Parsers.");
        return false;
      }

      if (!startTransactionOk)
      {
        TextOutputMethod("Device did not save the file");
        return false;
      }

      TextOutputMethod(filename + " sent" + Environment.NewLine);
      return true;
    }


    public override bool FileFromDevice(string targetPath, string localFolder, int timeout = 0)
    {
      if (OperationMode == DeviceConnection.operationModeId.applicationMode)
      {
        if (string.IsNullOrEmpty(localFolder))
        {
          localFolder = ".";
        }
        // The repeated replace has no further effect, since the first call already removed every
        // space.
        targetPath = targetPath.Replace(" ", "_");
        targetPath = targetPath.Replace(" ", "_");
        targetPath = targetPath.Trim();
        targetPath = ConvertPath(targetPath);

        ManualResetEvent doneEvent = new ManualResetEvent(false);
        Srec srec = new Srec();
        FileReceiverParser receiverParser = new FileReceiverParser(doneEvent, srec);
        if (!this.Parsers.AddParser(receiverParser))
        {
          return false;
        }

        this.WriteLine("fsys load " + targetPath);

        bool received = true;
        if (timeout == 0)
        {
          // With timeout 0 this waits with no limit, so a device that never finishes blocks the
          // caller.
          doneEvent.WaitOne();
        }
        else
        {
          received = doneEvent.WaitOne(timeout);
        }

        if (!this.Parsers.RemoveParser(receiverParser))
        {
          return false;
        }

        // A timed-out transfer fails and leaves the local file as it was.
        if (!received)
        {
          return false;
        }

        // Save to local file  
        string outputFilename = localFolder.Trim() + @"\";
        if (targetPath.Contains("/"))
        {
          outputFilename += targetPath.Substring(targetPath.LastIndexOf("/") + 1);
        }
        else
        {
          outputFilename += targetPath;
        }
        if (srec.SaveRawDataToFile(outputFilename))
          return receiverParser.ReceivingIsOk;
        else
          return false;
      }

      return false;

    }

    /// <summary>
    /// Reboots the device into service boot mode and sends the bootloader image to it.
    /// </summary>
    /// <returns>True if the image has been sent</returns>
    public override bool SendBootloaderToTarget(string filename)
    {
      // Sanity check
      if (OperationMode != operationModeId.serviceBootMode)
      {
        // After a successful reboot command the mode is assumed to be service boot without asking
        // the device; the handshake below is what actually checks it.
        if (!SendRebootCommand())
        {
          return false;
        }
        OperationMode = operationModeId.serviceBootMode;
      }

      // The bootloader is accessed.
      if (OperationMode == operationModeId.serviceBootMode || OperationMode == operationModeId.unknownMode)
      {
        // The boot protocol runs at 115200 baud, and every exit path below calls RaiseBaudrate to
        // restore the high rate.
        port.BaudRate = 115200;

        // Convert the Moto s-file to a more compact format.
        // The bootloader accepts no checksum etc., just the
        // start address, sizeof(img) and the image in binary form.
        Srec boot = new Srec(filename);
        List<byte> image = boot.BinaryData;

        if (!BootHandshake())
        {
          this.RaiseBaudrate();
          return false;
        }

        byte[] fourBytes = new byte[4];

        // Indicate destination start address. 4 bytes, d31-d0.
        fourBytes[0] = (byte)(boot.StartAddress);
        fourBytes[1] = (byte)(boot.StartAddress >> 8);
        fourBytes[2] = (byte)(boot.StartAddress >> 16);
        fourBytes[3] = (byte)(boot.StartAddress >> 24);
        if (!Write(fourBytes))
        {
          this.RaiseBaudrate();
          return false;
        }
        TextOutputMethod(">= start address" + Environment.NewLine);

        // Explicitly indicate sizeof(img). 4 bytes, d31-d0.
        fourBytes[0] = (byte)(image.Count);
        fourBytes[1] = (byte)(image.Count >> 8);
        fourBytes[2] = (byte)(image.Count >> 16);
        fourBytes[3] = (byte)(image.Count >> 24);
        if (!Write(fourBytes))
        {
          this.RaiseBaudrate();
          return false;
        }
        TextOutputMethod(">= Code size" + Environment.NewLine);

        // Send the 'binary' image.
        byte[] imageBytes = image.ToArray();
        if (!Write(imageBytes))
        {
          this.RaiseBaudrate();
          return false;
        }
        TextOutputMethod(">= Image" + Environment.NewLine);

        // Gives the loaded bootloader time to start before the mode is switched and the baud rate
        // raised again.
        Thread.Sleep(500);
        OperationMode = operationModeId.bootloaderMode;
        this.RaiseBaudrate();
        return true;
      }

      TextOutputMethod("Device not in service boot mode, set to service mode and restart the device");
      return false;
    }


    public override bool SendFirmwareImageToTarget(List<string> files, int baudrate)
    {
      if (OperationMode != operationModeId.bootloaderMode)
      {
        TextOutputMethod("Device not in bootloader mode" + Environment.NewLine);
        return false;
      }

      Srec image = new Srec();
      foreach (string file in files)
        image.ReadSrecFile(file);
      // All files are merged into one Srec before sending, so they go out as a single stream with
      // a single end-of-block marker.
      byte[] imageBytes = image.SrecBinary.ToArray();

      // Wait for load confirm reception from the device.
      ManualResetEvent doneEvent = new ManualResetEvent(false);
      ImageLoadResultParser resultParser = new ImageLoadResultParser(doneEvent);
      // Registered before writing so that the load result cannot arrive unseen.
      this.Parsers.AddParser(resultParser);

      bool ret = this.Write(imageBytes);
      if (ret)
        ret = this.Write(image.EndOfBlock.ToArray());

      // Wait til device has processed the image load.
      if (ret)
      {
        ret = doneEvent.WaitOne(5000);
      }

      this.Parsers.RemoveParser(resultParser);

      // The device restarts after loading; detection runs whether or not the load succeeded, and
      // the parser's LoadIsOk flag can still turn a successful wait into a failure.
      Thread.Sleep(1000);
      // The baudrate argument of this method is not used anywhere in it.
      this.DetectDeviceState(false, "");

      if (!resultParser.LoadIsOk)
      {
        ret = false;
      }

      return ret;
    }


    public override bool Write(string s)
    {
      // A write that fails or does not finish within 5 s disconnects the whole connection, not
      // only the failed call.
      if (!StartWriteStringThread(s))
      {
        // Write failed, close connection.
        this.Disconnect();
        return false;
      }
      return true;
    }


    /// <summary>
    /// Start a thread to send a string
    /// </summary>
    /// <param name="s">string to send</param>
    protected virtual bool StartWriteStringThread(string s)
    {
      ThreadResult result = new ThreadResult();
      object[] threadArgs = { port, s, result };
      Thread writerThread = new Thread(this.WriteStringThread);
      writerThread.Start(threadArgs);
      // Thread.Abort works on .NET Framework 4.6.2; it is not supported on .NET Core and later, so
      // a port to those runtimes needs another way to stop the writer.
      if (!writerThread.Join(TimeSpan.FromSeconds(5)))
      {
        writerThread.Abort();
        return false;
      }
      // A write that threw has failed.
      return result.result == String.Empty;
    }

    /// <summary>
    /// Thread function writing a string to the serial port.
    /// </summary>
    /// <param name="args">array holding the port and the string to send</param>
    private void WriteStringThread(object args)
    {
      try
      {
        Array array = args as Array;
        SerialPort port = (SerialPort)array.GetValue(0);
        string s = (string)array.GetValue(1);

        // A writer that finishes after disposal skips the write; an exception from the port is
        // handed back as the result, so Start reports the write as failed.
        if (!isDisposed)
        {
          port.Write(s);
        }
      }
      catch (ThreadAbortException)
      {
        // Nothing todo, thread is aborted
      }
      catch (Exception e)
      {
        // Port may be disposed or broken: the write failed.
        ((ThreadResult)((Array)args).GetValue(2)).result = e.Message;
      }
    }

    /// <summary>
    /// Start a thread to send an array of bytes
    /// </summary>
    /// <param name="byteArray">byte array containing data to send</param>
    public override bool Write(byte[] byteArray)
    {
      if (!StartWriteByteArrayThread(byteArray))
      {
        // Write failed, close connection.
        this.Disconnect();
        return false;
      }
      return true;
    }


    /// <summary>
    /// Start a thread to send an array of bytes
    /// </summary>
    /// <param name="byteArray">byte array containing data to send</param>
    protected virtual bool StartWriteByteArrayThread(byte[] byteArray)
    {
      ThreadResult result = new ThreadResult();
      object[] threadArgs = { port, byteArray, result };
      // 5 s plus the time the array takes at the port's rate, with 10 bits per byte: at 460800
      // baud a 256 KiB chunk takes about 5.7 s. The port's own write timeout gets the same time.
      double seconds = 5;
      if (port != null)
      {
        seconds += byteArray.Length * 10.0 / port.BaudRate;
        port.WriteTimeout = (int)(seconds * 1000);
      }
      Thread writerThread = new Thread(this.WriteByteArrayThread);
      writerThread.Start(threadArgs);
      if (!writerThread.Join(TimeSpan.FromSeconds(seconds)))
      {
        writerThread.Abort();
        return false;
      }
      // A write that threw has failed.
      return result.result == String.Empty;
    }

    /// <summary>
    /// Thread function writing a byte array to the serial port.
    /// </summary>
    /// <param name="args">array holding the port and the byte array to send</param>
    private void WriteByteArrayThread(object args)
    {
      try
      {
        Array array = args as Array;
        SerialPort port = (SerialPort)array.GetValue(0);
        byte[] byteArray = (byte[])array.GetValue(1);

        if (!isDisposed)
        {
          port.Write(byteArray, 0, byteArray.Length);
        }
      }
      catch (ThreadAbortException)
      {
        // Nothing todo, thread is aborted
      }
      catch (Exception e)
      {
        // Port may be disposed or broken: the write failed.
        ((ThreadResult)((Array)args).GetValue(2)).result = e.Message;
      }
    }


    protected class ThreadResult { public string result = string.Empty; }

    public class DataReceivedEventArgs : EventArgs
    {
      public byte[] received;
    }

    /// <summary>
    /// Loads the internal memory loader, then the external memory loader,
    /// and finally the internal and external ROM contents to the device's RAM.
    /// </summary>
    /// <returns>True if all loading steps succeeded</returns>
    public override bool LoadFirmwareToRAM(byte[] IramLoader, byte[] Eramloader, byte[] IROMcontents, byte[] EROMcontents, DeviceBootedInformDelegate bootNotify)
    {
      bool loadIsOk = true;
     
      // Save internal memory loader to temp file
      string IRAMloaderTmp = Path.GetTempFileName();
      // The streams are closed without using blocks, so an exception from Write leaks the handle
      // and the temp file.
      FileStream IRAMloaderFileStream = new FileStream(IRAMloaderTmp, FileMode.Create);
      IRAMloaderFileStream.Write(IramLoader, 0, IramLoader.Length);
      IRAMloaderFileStream.Close();

      // The internal RAM loader goes through the bootloader path, and the next stages need the
      // bootloader mode that a successful send sets.
      loadIsOk = this.SendBootloaderToTarget(IRAMloaderTmp);   // Load internal memory loader

      if (bootNotify != null)
        bootNotify();

      if (loadIsOk)
      {
        // The same temp file is reused and overwritten with the external memory loader, which is
        // then sent as an S-record image.
        FileStream EramloaderFileStream = new FileStream(IRAMloaderTmp, FileMode.Create);
        EramloaderFileStream.Write(Eramloader, 0, Eramloader.Length);
        EramloaderFileStream.Close();

        List<String> filenames = new List<string>();
        filenames.Add(IRAMloaderTmp);
        loadIsOk = SendFirmwareImageToTarget(filenames, highestPossibleBaudRate);  // Load external memory loader
        File.Delete(IRAMloaderTmp);

        if (loadIsOk)
        {
          // Save content to temp file
          IRAMloaderTmp = Path.GetTempFileName();
          FileStream codeFileStream = new FileStream(IRAMloaderTmp, FileMode.Create);
          codeFileStream.Write(IROMcontents, 0, IROMcontents.Length);
          codeFileStream.Close();

          // Save content to temp file
          string EROMcontentsTmp = Path.GetTempFileName();
          FileStream dataFileStream = new FileStream(EROMcontentsTmp, FileMode.Create);
          dataFileStream.Write(EROMcontents, 0, EROMcontents.Length);
          dataFileStream.Close();

          // Load new 'dev' ROM content.
          filenames = new List<string>();
          filenames.Add(IRAMloaderTmp);
          filenames.Add(EROMcontentsTmp);
          loadIsOk = SendFirmwareImageToTarget(filenames, highestPossibleBaudRate);
          File.Delete(IRAMloaderTmp);
          File.Delete(EROMcontentsTmp);
        }
      }
      else
      {
        File.Delete(IRAMloaderTmp);
      }

      return loadIsOk;
    }
    

    public override bool FlashBootloaders(List<string> bootloaderFiles)
    {
      if (OperationMode != operationModeId.applicationMode)
      {
        TextOutputMethod("Device not in application mode. Unable to flash bootloaders!");
        return false;
      }

      // Clearing BOOT first keeps stale files from being flashed; failure is ignored because the
      // folder may not exist.
      this.Delete("BOOT"); // Result is ignored.

      foreach (string file in bootloaderFiles)
      {
        Srec bootimage = new Srec(file);
        // The binary copy goes beside the source under the extension .bmot.
        string strippedfile = Path.ChangeExtension(file, ".bmot");
        bootimage.SaveBinarySrecToFile(strippedfile);
        if (!this.FileToDevice(strippedfile, "BOOT"))
        {
          TextOutputMethod("Instrument problem! Could not send file " +  file + " to device!");
          return false;
        }
        
        File.Delete(strippedfile);
      }

      ManualResetEventSlim responseEvent = new ManualResetEventSlim();
      FlashbootResultParser parser = new FlashbootResultParser(responseEvent);
      this.Parsers.AddParser(parser);

      this.WriteLine("flashboot");
      // The flashboot result is judged only by whether a reply came within 5 s; the reply's
      // content is not checked.
      bool ret = responseEvent.Wait(5000);
      this.Parsers.RemoveParser(parser);

      if (ret)
      {
        return true;
      }

      TextOutputMethod("Instrument problem! Could not program bootloaders to flash sectors!");
      return false;
    }

    public override bool Reboot()
    {
      if (OperationMode == DeviceConnection.operationModeId.applicationMode)
      {
        this.WriteLine("reboot");
        // The reboot is sent only in application mode, yet true is returned in every mode.
        this.DetectDeviceState(true, "");
      }
      return true;
    }

    /// <summary>
    /// The disposing flag is ignored. The port is closed first, then the parser thread is stopped,
    /// each on its own thread with a time limit so that a hung driver cannot block Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Wait until disposer is finished, reserve some seconds for the buffer flush ...
      
      Thread disposeThread = new Thread(new ParameterizedThreadStart(DisposeThread));
      disposeThread.Start();
      if (!disposeThread.Join(TimeSpan.FromMilliseconds(4000)))
        disposeThread.Abort();

      Thread disposeParserThread = new Thread(new ParameterizedThreadStart(DisposeParserThread));
      disposeParserThread.Start();
      if (!disposeParserThread.Join(TimeSpan.FromMilliseconds(3000)))
        disposeParserThread.Abort();

    }


    protected virtual void DisposeThread(object args)
    {
      try
      {
        if (!isDisposed)
        {
          // The flag is set before closing so that pending read callbacks and writers stop
          // touching the port.
          isDisposed = true;
          DataReceivedEvent -= OnStreamDataReceived;
          if (port != null)
          {
            if (port.IsOpen)
            {
              port.Close();
            }

            port.Dispose();
            port = null;
          }
        }
      }
      catch (ThreadAbortException)
      {
        // Nothing todo, thread is aborted
      }
      catch (IOException)
      {
        // Could not lock, don't do anything else, nothing todo
      }
      catch (Exception)
      {
        // Something happen when closing the device, nothing todo. We are anyway disposing
      }
    }


    private void DisposeParserThread(object args)
    {
      try
      {
        if (parserThread != null)
        {
          // Wake up after parsing in-queue.
          this.dataInQueue.Enqueue(new byte[] { });
          if (!parserThread.Join(TimeSpan.FromMilliseconds(2000)))
            parserThread.Abort();
        }
      }
      catch (ThreadAbortException)
      {
        // Nothing todo, thread is aborted
      }
      catch (IOException)
      {
        // Could not lock, don't do anything else, nothing todo
      }
      catch (Exception)
      {
        // Something happen when closing the device, nothing todo. We are anyway disposing
      }
    }



    /// <summary>
    /// Returns true if the boot handshake with the device succeeds.
    /// </summary>
    private bool BootHandshake()
    {
      TextOutputMethod("Starting boot sequence");

      // Wait for boot ID character to be sent from device.
      ManualResetEvent doneEvent = new ManualResetEvent(false);
      BootModeCharacterWaiter waiter = new BootModeCharacterWaiter(doneEvent);

      this.Parsers.AddParser(waiter);

      bool retOk = doneEvent.WaitOne(20000);

      if (retOk)
      {
        TextOutputMethod("<= Boot_id");
        byte[] code = {0x41}; // 'A'
        // Reset so that the next wait takes the boot ID sent in reply to 'A'.
        doneEvent.Reset();
        retOk = this.Write(code);
      }

      if (retOk)
      {
        TextOutputMethod("=> 'A'");
        retOk = doneEvent.WaitOne(100);
      }

      this.Parsers.RemoveParser(waiter);

      if (retOk)
      {
        TextOutputMethod("<= Boot_id");
        byte[] s3 = { 0x55, 0x33 }; // 'U3'
        // The event is reused, reset so that only the 'R' sets it.
        doneEvent.Reset();
        ByteStreamWaiter bytestreamwaiter = new ByteStreamWaiter(new List<byte>(new byte[] {0x52}), doneEvent);
        this.Parsers.AddParser(bytestreamwaiter);
        retOk = this.Write(s3);
        if (retOk)
        {
          TextOutputMethod("=> 'U3'");
          retOk = doneEvent.WaitOne(100);
        }
        this.Parsers.RemoveParser(bytestreamwaiter);
      }

      if (retOk)
      {
        TextOutputMethod("<= 'R'");
        TextOutputMethod("Handshake done");
      }

      return retOk;
    }

    private void RaiseBaudrate()
    {
      ThreadResult retEr = new ThreadResult();
      object[] threadParameters = new object[1];
      threadParameters[0] = retEr;
      Thread openerThread = new Thread(this.RaiseBaudrateThread);
      openerThread.Start(threadParameters);
      // On a timeout or a recorded error this throws, which Open relies on to report failure.
      if (!openerThread.Join(TimeSpan.FromSeconds(30)))
      {
        openerThread.Abort();
        throw new Exception("Port open failed...");
      }
      if (retEr.result != String.Empty)
      {
        throw new Exception(retEr.result);
      }
    }

    private void RaiseBaudrateThread(object args)
    {
      try
      {
        Array array = args as Array;
        ThreadResult bothResult = (ThreadResult)array.GetValue(0);
        if (!isDisposed)
        {
          try
          {
            // Already open.
            if (!port.IsOpen)  // If not isDisposed, then port should not actually be null...
            {
              // The baud rate has to be set before Open so that the port opens at the fast rate.
              port.BaudRate = highestPossibleBaudRate;
              port.Open();
              // Discards anything buffered before the session; the reopen branch below is a second
              // try in case the first Open left the port closed.
              port.DiscardInBuffer();
              if (!port.IsOpen)
              {
                port.Open();
                port.ReadExisting();
              }

              // Prepare for inputs, will wait forever, i.e.,
              // thread will be aborted with port.Close() either way.
              serialDataBuffer = new byte[256];
              dataInQueue = new ConcurrentQueue<byte[]>();
              parserThread = new Thread(this.ParserThreadFunc);
              parserThread.Priority = ThreadPriority.AboveNormal;
              parserThread.Start();
              
              // Issue the first read request on the serial port's stream.
              kickoffRead = delegate 
              {
                try 
                {
                  if (!isDisposed)
                  {
                    // Only one read is outstanding at a time, because each callback issues the
                    // next one. That is what makes sharing the single 256-byte buffer workable.
                    port.BaseStream.BeginRead(serialDataBuffer, 0, serialDataBuffer.Length, delegate(IAsyncResult ar)
                    {
                      try 
                      {
                          if (!isDisposed)
                          {
                            // The bytes are copied out of the shared buffer before the next
                            // BeginRead can overwrite it.
                            int actualLength = port.BaseStream.EndRead(ar);
                            DataReceivedEventArgs actualEvent = new DataReceivedEventArgs();
                            actualEvent.received = new byte[actualLength];
                            System.Buffer.BlockCopy(serialDataBuffer, 0, actualEvent.received, 0, actualLength);
                            DataReceivedEvent?.Invoke(this, actualEvent);
                          }
                      }
                      catch (IOException)
                      {
                        // Reading after closing, nothing todo.
                      }
                      catch (Exception)
                      {
                        // Nothing todo, the next read is issued anyway.
                      }
                      // Issue the next read.
                      kickoffRead();
                    }, null);
                  }
                }
                catch (Exception)
                {
                  // Ignore all exceptions in kickoffRead, this last thread function.
                }
              };

              // Subscribed before the first read so that no received data is lost.
              DataReceivedEvent += OnStreamDataReceived;

              // Start cycling BeginReads. Each completed read issues the next one.
              kickoffRead();
            }
            else
            {
              if (port.BaudRate != highestPossibleBaudRate)
              {
                // It is already open, so just make sure the baudrate is high enough.
                port.BaudRate = highestPossibleBaudRate;
              }
            }
          }
          catch (IOException ex)
          {
            bothResult.result = ex.Message;
          }
          catch (Exception ex)
          {
            bothResult.result = ex.Message;
          }
        }
      }
      catch (ThreadAbortException)
      {
        // Nothing todo, thread is aborted
      }
      catch (Exception)
      {
        // What can we do, we fetch all. Probably error for port...
      }  
    }

    /// <summary>
    /// Takes received data from the in-queue and parses it byte by byte.
    /// Stops when an empty array is dequeued.
    /// </summary>
    protected void ParserThreadFunc()
    {
      try
      {
        while (true)
        {
          byte[] receivedData;
          if (this.dataInQueue.TryDequeue(out receivedData))
          {
            // An empty array is only ever queued by disposal, so it ends the thread.
            if (receivedData.Length == 0)
            {
              return;  // Port disposed.
            }

            foreach (byte receivedByte in receivedData)
            {
              ParseByte(receivedByte);
            }
          }
          else
          {
            // Nothing queued, wait a bit.
            Thread.Sleep(1);
          }
        }
      }
      catch (ThreadAbortException)
      {
        // Nothing todo, thread is aborted
      }
      catch (Exception)
      {
        // What can we do, we fetch all.
      }  
    }

    public event EventHandler<DataReceivedEventArgs> DataReceivedEvent;

    protected void OnStreamDataReceived(object sender, DataReceivedEventArgs e)
    {
      // Runs on the read callback thread; the concurrent queue hands data to the parser thread.
      this.dataInQueue.Enqueue(e.received);
    }
  }
}
