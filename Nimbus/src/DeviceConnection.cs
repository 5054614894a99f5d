/*
 * Base device link that sends text commands and keeps the state reported back by the device.
 * Transport methods here are virtual defaults that echo text or return false; flashing, sound
 * loading and mode detection build on them and work only as far as subclasses override them.
 * Replies are awaited by adding a Parser to the shared ParserContainer, writing a command, waiting
 * on the parser's event and removing the parser again. Incoming bytes reach the parsers through
 * ParseByte, and OperationMode, set by DetectDeviceState, gates version upload and clock setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.Reflection;

namespace Nimbus
{
  public class DeviceConnection : IDisposable
  {
    #region information bags *******************************************************
    //define a delegate for text forwarding method, which is used after receiveing "special" commands from the device
    public delegate void TextOutputDelegate(string text);
    //define a delegate for methods which shall be called when the device has been disconnected 
    public delegate void DisconnectedDelegate(DeviceConnection closedConnection);
    public delegate void DeviceBootedInformDelegate();
    // define a delegate to communicate uploading progress 
    public delegate void FirmwareLoadProgressDelegate(float progressInPercent, bool isReady);

    public enum operationModeId
    {
      serviceBootMode,
      bootloaderMode,
      applicationMode,
      monitorProgramMode,
      unknownMode
    }
    #endregion

    /// <summary>
    /// Registers a DebugMaskParser on the container straight away, so a null container throws here.
    /// </summary>
    public DeviceConnection(TextOutputDelegate methodForTextOutput,
                            DisconnectedDelegate methodForDisconnectionCallback,
                            ParserContainer parsers)
    {
      Parsers = parsers;
      TextOutputMethod = methodForTextOutput;
      DisconnectionCallbackMethod = methodForDisconnectionCallback;
      OperationMode = operationModeId.unknownMode;
      // Starts at 1; since DebugMaskParser ignores a reported 0, a device report never sets it
      // back to 0.
      DebugMask = 1;
      Parsers.AddParser(new DebugMaskParser(this));
    }
    public ParserContainer Parsers { get; set; }
    protected TextOutputDelegate TextOutputMethod { get; set; }
    protected DisconnectedDelegate DisconnectionCallbackMethod { get; set; }
    public operationModeId OperationMode { get; set; }
    public int DebugMask { get; set; }

    #region open and close
    // IDisposable
    public void Dispose()
    {
      // Suppressing finalization keeps the finalizer from calling Dispose(false) after this.
      this.Dispose(true);
      // we shall not bag this to the gc queue
      GC.SuppressFinalize(this);
    }

    ~DeviceConnection()
    {
      this.Dispose(false);
    }

    #endregion

    public virtual string ConvertPath(string path)
    {
      return path;
    }

    // Propertys *************************/
    public virtual bool IsPortOpen()
    {
      return true;
    }

    public virtual bool Delete (string path)
    {
      TextOutputMethod("Delete not supported on this connection");
      return false;
    }

    /// <summary>
    /// Uploads each file, then recurses into each subdirectory, stopping at the first failure; a
    /// missing folder returns false.
    /// </summary>
    public bool DirectoryToDevice(string directoryName, string targetPath, string ignoreFilter="")
    {
      if (!Directory.Exists(directoryName))
      {
        return false;
      }
      string[] filenames = Directory.GetFiles(directoryName);
      foreach (string filename in filenames)
      {
        // ignoreFilter is a plain string, so a file is skipped when its full path occurs anywhere
        // in it; the empty default skips nothing.
        if (!ignoreFilter.Contains(filename))
        {
          if (!FileToDevice(filename, targetPath))
            return false;
        }
      }
      string[] directorynames = Directory.GetDirectories(directoryName);
      foreach (string dirname in directorynames)
      {
        // Keeps the relative part: for directoryName "src" and dirname "src\snd", the target
        // becomes targetPath + "\snd".
        string newPath = targetPath + dirname.Substring(directoryName.Length);
        if (!DirectoryToDevice(dirname, newPath, ignoreFilter))
        {
          return false;
        }
      }
      return true;
    }

    public virtual bool FileToDevice(string filename, string targetPath)
    {
      return false;
    }

    public virtual bool FileFromDevice(string targetPath, string localFolder, int timeout = 0)
    {
      return false;
    }

    public bool LoadSound(int soundIndex)
    {
      ManualResetEventSlim eventSoundLoadFinished = new ManualResetEventSlim();
      SoundLoadParser soundParser = new SoundLoadParser(eventSoundLoadFinished);
      Parsers.AddParser(soundParser);
      // For index 3 this sends "sound load 3 SOUNDS/s3.wav". The parser was added first so an
      // early reply is not missed, and it is removed whether or not the 10-second wait succeeds.
      string cmd = "sound load " + soundIndex.ToString() + " SOUNDS/s" + soundIndex.ToString() + ".wav";
      this.WriteLine(cmd);
      bool ok = eventSoundLoadFinished.Wait(10000);
      Parsers.RemoveParser(soundParser);
      if(ok)
      {
        return true;
      }
      return false;
    }

    public bool FlashFirmware(byte[] iromBinary, byte[] eromBinary, bool isFactoryFw)
    {
      // Writes both images to a temporary folder and flashes them through the list overload. A
      // version from this assembly is passed only for non-factory firmware.
      string tempPath = Path.GetTempPath() + "NimbusAPP";
      if (!Directory.Exists(tempPath))
      {
        Directory.CreateDirectory(tempPath);
      }
      List<string> filenames = new List<string>();
      string fileName = tempPath + "\\iram.bin";
      FileStream fs = new FileStream(fileName, FileMode.Create);
      fs.Write(iromBinary, 0, iromBinary.Length);
      fs.Close();
      filenames.Add(fileName);

      fileName = tempPath + "\\eram.bin";
      FileStream efs = new FileStream(fileName, FileMode.Create);
      efs.Write(eromBinary, 0, eromBinary.Length);
      efs.Close();
      filenames.Add(fileName);
      NimbusVersion dummyVersion = null;
      if (!isFactoryFw)
      {
        dummyVersion = new NimbusVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString(), "HwSimu");
      };
      bool ret = FlashFirmware(filenames, dummyVersion, isFactoryFw);
      Directory.Delete(tempPath, true);
      return ret;
    }

    public bool FlashFirmware(List<string> files, NimbusVersion versionDefinition, bool isFactoryFw)
    {
      string firmwareFolder;
      // Factory images go to FW1, all others to FW0.
      if (isFactoryFw)
      {
          firmwareFolder = "FW1";
      }
      else
      {
        firmwareFolder = "FW0";
      }
      // The local files are deleted only after the uploads and reboot succeed, so a failed flash
      // leaves them in place.
      List<string> fileNamesToDelete = new List<string>();
      foreach (var item in files)
      {
        fileNamesToDelete.Add(item);
      }
      // Any stops at the first upload that fails, so later files are not sent.
      if (files.Any((string filename) =>
        {
          return !FileToDevice(filename, firmwareFolder);
        }
        ))
      {
        return false;
      }

      this.VersionDefinitionToDevice(versionDefinition);

      // Factory firmware skips the reboot. The base Reboot returns false, so a non-factory flash
      // needs an override to get past this check.
      if(!isFactoryFw && !Reboot())
      {
        TextOutputMethod("ERROR: Rebooting not succesful!");
        return false;
      }
      foreach (string file in fileNamesToDelete)
      {
        File.Delete(file);
      }

      // re-detect - after reboot the device will be in application mode!
      DetectDeviceState(true);
      if (OperationMode == operationModeId.applicationMode)
      {
        return true;
      }
      return false;
    }

    public virtual bool Reboot()
    {
      return false;
    }

    public bool FlashBootloaders(byte[] stage1Loader, byte[] stage2Loader)
    {
      // Same pattern as FlashFirmware: the stage files are written to a temporary folder, passed
      // to the list overload and removed with the folder.
      string tempPath = Path.GetTempPath() + "NimbusBOOT";
      if (!Directory.Exists(tempPath))
      {
        Directory.CreateDirectory(tempPath);
      }
      List<string> filenames = new List<string>();
      string fileName = tempPath + "\\stage1.mot";
      FileStream fs = new FileStream(fileName, FileMode.Create);
      fs.Write(stage1Loader, 0, stage1Loader.Length);
      fs.Close();
      filenames.Add(fileName);

      fileName = tempPath + "\\stage2.mot";
      FileStream efs = new FileStream(fileName, FileMode.Create);
      efs.Write(stage2Loader, 0, stage2Loader.Length);
      efs.Close();
      filenames.Add(fileName);
      bool ret = FlashBootloaders(filenames);
      Directory.Delete(tempPath, true);
      return ret;
    }

    /// <summary>
    /// The base only echoes the text and returns false, because nothing is transmitted.
    /// </summary>
    public virtual bool Write(string s)
    {
      if (TextOutputMethod != null)
      {
        TextOutputMethod(s);
      }
      return false;
    }

    public bool WriteLine(string s)
    {
      return Write(s + System.Environment.NewLine);
    }

    public virtual bool Write(byte[] byteArray)
    {
      if (TextOutputMethod != null)
      {
        // Shows hex pairs joined by dashes; for example, {0x1A, 0x2B} prints "1A-2B".
        TextOutputMethod(BitConverter.ToString(byteArray) + System.Environment.NewLine);
      }
      return false;
    }

    public virtual bool FlashBootloaders(List<string> bootloaderFiles)
    {
      TextOutputMethod("Bootloader flashing not supported on this driver" + System.Environment.NewLine);
      return false;
    }

    public virtual bool SendBootloaderToTarget(string filename)
    {
      TextOutputMethod("Bootloader sending not supported on this driver");
      return false;
    }

    public virtual bool SendFirmwareImageToTarget(List<string> files, int baudrate)
    {
      TextOutputMethod("Firmware sending not supported on this driver");
      return false;
    }

    protected void DetectDeviceState(bool slowDetect, string pwd = "")
    {
      // Limit in seconds: 15 in slow mode, 3 otherwise.
      int timeout;
      if(slowDetect)
      {
        timeout = 15;
      }
      else
      {
        timeout = 3;
      }

      ManualResetEvent eventPollingFinished = new ManualResetEvent(false);
      OperatingModeParser modeParser = new OperatingModeParser(eventPollingFinished);
      Parsers.AddParser(modeParser);
      DateTime startTime = DateTime.Now;
      bool modeDetected = false;
      // Each round writes the probe and waits up to 1.1 s. With the 3-second limit this allows
      // about three probes, with waits ending near 1.1, 2.2 and 3.3 s.
      do
      {
        WriteLine("SB01FE");   // magic command to check the mode
        if (eventPollingFinished.WaitOne(1100))
        {
          modeDetected = true;
          OperationMode = modeParser.DetectedMode;
          switch (OperationMode)
          {
            case operationModeId.applicationMode:
              TextOutputMethod("Device in application mode" + System.Environment.NewLine);
              // In application mode the probe is resent with pwd appended, and then the device
              // clock is set.
              WriteLine("SB01FE " + pwd);   // magic command to get in e1shell
              SetRtc();
              break;
            case operationModeId.bootloaderMode:
              TextOutputMethod("Device in bootloader mode" + System.Environment.NewLine);
              break;
            case operationModeId.monitorProgramMode:
              TextOutputMethod("Device in MonitorProgram mode" + System.Environment.NewLine);
              break;
          }
          break;
        }
      } while ((DateTime.Now - startTime).Seconds < timeout);

      // With no reply the mode falls back to unknownMode. A detected serviceBootMode is stored but
      // prints nothing, since the switch has no case for it.
      if (!modeDetected)
      {
        OperationMode = operationModeId.unknownMode;
        TextOutputMethod("Device in unknown/service boot mode" + System.Environment.NewLine);
     }
      // Reached on every path, because the loop only breaks and never returns.
      Parsers.RemoveParser(modeParser);
    }

    /// <summary>
    /// Passes one byte to the parser container and forwards any non-empty text it returns. The
    /// result is false only when the output delegate throws.
    /// </summary>
    protected bool ParseByte(byte character)
    {
      string txt = Parsers.Parse(character);
      if (!String.IsNullOrEmpty(txt))
      {
        try
        {
          TextOutputMethod(txt + System.Environment.NewLine);
          return true;
        }
        catch (Exception)
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Calls DisconnectionCallbackMethod to inform about disconnection. The port in concern should already have been closed.
    /// </summary>
    protected void Disconnect()
    {
      // Exceptions from the callback are swallowed, so callers such as the Bluetooth read
      // completion are not interrupted.
      try
      {
        if (DisconnectionCallbackMethod != null)
        {
          DisconnectionCallbackMethod(this);
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Empty hook, called with true from Dispose and with false from the finalizer.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {

    }

    protected void VersionDefinitionToDevice(NimbusVersion versionDefinition)
    {
      // Runs only with a version and in application mode. The empty namespace pair stops the
      // serializer from writing xsi and xsd declarations before the file is uploaded to /FW0.
      if (versionDefinition == null || OperationMode != operationModeId.applicationMode)
        return;

      XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
      ns.Add("", "");
      string tempPath = Path.GetTempPath() + "version.xml";
      FileStream fs = new FileStream(tempPath, FileMode.Create);
      XmlSerializer ser = new XmlSerializer(typeof(NimbusVersion));
      ser.Serialize(fs, versionDefinition, ns);
      fs.Close();
      FileToDevice(tempPath, "/FW0");
      File.Delete(tempPath);
    }

    protected void SetRtc()
    {
      if (OperationMode != operationModeId.applicationMode)
        return;

      DateTime now = DateTime.Now;
      // Fields are sent unpadded, so a minute of 5 is sent as "5"; the clock is then marked valid.
      string cmd = "rtc set " + now.Year.ToString() + " " + now.Month.ToString() + " " + now.Day.ToString() + " " + now.Hour.ToString() + " " + now.Minute.ToString() + " " + now.Second.ToString();
      WriteLine(cmd);
      WriteLine("rtc setvalid");
    }

    public virtual bool LoadFirmwareToRAM(byte[] IramLoader, byte[] Eramloader, byte[] IROMcontents, byte[] EROMcontents, DeviceBootedInformDelegate bootNotify)
    {
      // The notification still runs even though nothing is loaded.
      if (bootNotify != null)
      {
        bootNotify();
      }
      TextOutputMethod("Loading firmware to RAM is not supported via this connection!");
      return false;
    }

    protected bool SendRebootCommand()
    {
      // Monitor-program mode uses "reset"; every other mode, unknown included, gets "reboot".
      if (this.OperationMode == operationModeId.monitorProgramMode)
      {
        return this.WriteLine("reset");
      }
      return this.WriteLine("reboot");
    }
  }
}
