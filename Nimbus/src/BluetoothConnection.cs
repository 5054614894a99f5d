/*
 * Device link over a Bluetooth stream to the serial-port service at a given address. Open runs the
 * connect on a worker thread and waits for it with a time limit. Once connected, a self-restarting
 * chain of asynchronous reads raises BluetoothDataReceivedEvent with each chunk, which feeds
 * OnStreamDataReceived. The base class's parser thread and mode detection then finish the open.
 * Writes go through a short-lived thread with a 5-second limit, and the isDisposed flag set by
 * DisposeThread stops further reads and writes.
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Nimbus
{
  public class BluetoothConnection : SerialConnection
  {
    /// <summary>
    /// Text form of the address, parsed in OpenThread; any exception from parsing ends up as
    /// COULD_NOT_OPEN_PORT.
    /// </summary>
    protected string _bltAddress;
    BluetoothClient bltClient;
    BluetoothEndPoint bltEndPoint;
    Stream bltStream;

    /// <summary>
    /// Raised on the read-callback thread, each time with a new array holding only the bytes of one
    /// read.
    /// </summary>
    public event EventHandler<DataReceivedEventArgs> BluetoothDataReceivedEvent;

    /// <summary>
    /// Protected; callers obtain instances through GetBluetoothConnection.
    /// </summary>
    protected BluetoothConnection(string portName, DeviceConnection.TextOutputDelegate methodForTextOutput,
                               DeviceConnection.DisconnectedDelegate methodForDisconnectionCallback,
                               ParserContainer parsers,
                               string pwd = "",
                               string highestBaudRate = "",
                               bool slowDetect = false,
                               string bltAddress = "") : base(portName, methodForTextOutput, methodForDisconnectionCallback, parsers, pwd, highestBaudRate, slowDetect)
    {
      _bltAddress = bltAddress;
    }

    /// <summary>
    /// Carries the outcome out of the worker thread. It starts as COULD_NOT_OPEN_PORT, so an open
    /// that times out or stops before assigning a value reports that error.
    /// </summary>
    protected class BluetoothOpenThreadResult
    {
      public ConnectionError err = ConnectionError.COULD_NOT_OPEN_PORT;
    };

    public override ConnectionError Open()
    {
      BluetoothOpenThreadResult result = new BluetoothOpenThreadResult();

      // Wrapped in an object array to fit the single object parameter that OpenThread takes.
      object[] argObj = { result };

      Thread openerThread = new Thread(OpenThread);
      openerThread.Start(argObj);

      // The 30 seconds also cover DetectDeviceState, which runs on the worker thread. On timeout
      // the thread is aborted and whatever err holds at that moment is returned.
      if (!openerThread.Join(TimeSpan.FromSeconds(30.0)))
      {
        openerThread.Abort();
      }

      return result.err;
    }

    private void OpenThread(object args)
    {
      try
      {
        BluetoothOpenThreadResult result = (BluetoothOpenThreadResult)(((Array)args).GetValue(0));

        try
        {
          BluetoothAddress addr = InTheHand.Net.BluetoothAddress.Parse(_bltAddress);
          // Targets the standard Serial Port Profile service class on the remote device.
          Guid serviceClass = BluetoothService.SerialPort;
          bltEndPoint = new BluetoothEndPoint(addr, serviceClass);

          bltClient = new BluetoothClient();
          bltClient.Connect(bltEndPoint);

          if (bltClient.Connected)
          {
            bltStream = bltClient.GetStream();

            // One 256-byte buffer is reused by every read, which is why each completed read copies
            // its bytes out before the next BeginRead.
            serialDataBuffer = new byte[256];

            // Create a new ConcurrentQueue<> to hold found Lines
            dataInQueue = new ConcurrentQueue<byte[]>();

            // Create and start our parser _thread
            parserThread = new Thread(ParserThreadFunc);
            parserThread.Priority = ThreadPriority.AboveNormal;
            parserThread.Start();

            //Kickoff a new Read operation
            kickoffRead = delegate
            {
              try
              {
                if (!isDisposed)
                {
                  bltStream.BeginRead(serialDataBuffer, 0, serialDataBuffer.Length,
                                      delegate (IAsyncResult ar)
                                      {
                                        try
                                        {
                                          if (!isDisposed)
                                          {
                                            int actualLength = bltStream.EndRead(ar);
                                            // A zero-length read ends the chain: Disconnect runs
                                            // and no new read is started.
                                            if (actualLength == 0)
                                            {
                                              // The device closed the link: reading ends here.
                                              Disconnect();
                                              return;
                                            }
                                            DataReceivedEventArgs e = new DataReceivedEventArgs();
                                            // Only actualLength bytes are copied; for example, a
                                            // 10-byte read yields a 10-byte array, not the
                                            // 256-byte buffer.
                                            e.received = new byte[actualLength];
                                            Buffer.BlockCopy(serialDataBuffer, 0, e.received, 0, actualLength);

                                            BluetoothDataReceivedEvent?.Invoke(this, e);
                                          }
                                        }
                                        catch (System.IO.IOException)
                                        {
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        // Restarts even after an exception, and only stops once
                                        // isDisposed makes the next call skip BeginRead or the
                                        // link is closed.
                                        kickoffRead();
                                      }, null);
                }
              }
              catch (Exception)
              {
                // If BeginRead itself throws, the chain ends, because no callback will run to
                // restart it.
                return;
              }
            };

            // Subscribed before the first read, so no chunk is raised without this handler
            // attached.
            this.BluetoothDataReceivedEvent += OnStreamDataReceived;

            //kick off first read
            kickoffRead();

            //check what operationMode we have established
            DetectDeviceState(_slowDetect, _pwd);

            // A link that connects in any other mode, such as bootloader or unknown, is reported
            // as CONNECTED_BUT_NOT_RESPONDING.
            if (OperationMode == operationModeId.applicationMode)
            {
              result.err = ConnectionError.NO_ERROR;
            }
            else
            {
              result.err = ConnectionError.CONNECTED_BUT_NOT_RESPONDING;
            }

          }
          else
          {
            // The client is discarded when Connect returns without a connection.
            bltClient.Dispose();
            bltClient = null;
            result.err = ConnectionError.COULD_NOT_OPEN_PORT;
          }
        }
        catch (SocketException exc)
        {
          // InvalidArgument is the only socket error mapped to a system failure; every other
          // socket error becomes COULD_NOT_OPEN_PORT.
          if (exc.SocketErrorCode == SocketError.InvalidArgument)
          {
            result.err = ConnectionError.SYSTEM_FAILURE_WHILE_OPENING_PORT;
          }
          else
          {
            result.err = ConnectionError.COULD_NOT_OPEN_PORT;
          }
        }
        catch (Exception)
        {
          // if port requested does not exist (or other problems) we come here
          result.err = ConnectionError.COULD_NOT_OPEN_PORT;
        }
      }
      // Catch to avoid logging of thread Abort
      catch (ThreadAbortException)
      {
      }
      // catch other exceptions
      catch (Exception)
      {
      }
    }

    public override string Portname { get { return _portName; } }

    public override bool IsPortOpen()
    {
      return false;
    }

    /// <summary>
    /// Factory for the protected constructor; it passes every argument through unchanged.
    /// </summary>
    static public BluetoothConnection GetBluetoothConnection(string portName, DeviceConnection.TextOutputDelegate methodForTextOutput,
                     DeviceConnection.DisconnectedDelegate methodForDisconnectionCallback,
                     ParserContainer parsers,
                     string pwd = "",
                     string highestBaudRate = "",
                     bool slowDetect = false,
                     string bltAddress = "")
    {
      return new BluetoothConnection(portName, methodForTextOutput, methodForDisconnectionCallback, parsers, pwd, highestBaudRate, slowDetect, bltAddress);
    }

    protected override bool StartWriteStringThread(string s)
    {
      // Encoding.ASCII turns any character above 127 into '?'.
      byte[] buf = Encoding.ASCII.GetBytes(s);
      return StartWriteByteArrayThread(buf);
    }

    /// <summary>
    /// Blocks the caller for at most 5 seconds; if the write has not finished by then the thread is
    /// aborted and false is returned, as it is when the write throws.
    /// </summary>
    protected override bool StartWriteByteArrayThread(byte[] byteArray)
    {
      ThreadResult result = new ThreadResult();
      // The order (stream, bytes, result) must match the indexes that WriteByteArrayThread reads.
      Object[] threadArgs = { bltStream, byteArray, result };

      Thread writerThread = new Thread(WriteByteArrayThread);
      writerThread.Start(threadArgs);

      if (!writerThread.Join(TimeSpan.FromSeconds(5.0)))
      {
        writerThread.Abort();
        return false;
      }
      // Success means result.result still equals String.Empty. A failed write stores the exception
      // message there.
      return result.result == String.Empty;
    }

    /// <summary>
    /// Writes to the stream captured when the write started. Once disposed it skips the write and
    /// leaves the result untouched.
    /// </summary>
    void WriteByteArrayThread(object args)
    {
      try
      {
        Array argArray = (Array)args;
        Stream bltStream = (Stream)argArray.GetValue(0);
        byte[] byteArray = (byte[])argArray.GetValue(1);
        if (!isDisposed)
        {
          bltStream.Write(byteArray, 0, byteArray.Length);
        }
      }
      // catch Abort to avoid logging it
      catch (ThreadAbortException)
      {
      }
      catch (Exception e)
      {
        ((ThreadResult)((Array)args).GetValue(2)).result = e.Message;
      }
    }

    /// <summary>
    /// isDisposed is set first, so read callbacks and writes stop issuing stream calls and a second
    /// call does nothing. The handler is detached before the stream and client are closed.
    /// </summary>
    protected override void DisposeThread(object args)
    {
      try
      {
        if (!isDisposed)
        {
          isDisposed = true;

          this.BluetoothDataReceivedEvent -= OnStreamDataReceived;

          if (bltClient != null)
          {
            // free connection
            if (bltStream != null)
            {
              bltStream.ReadTimeout = 500;
              bltStream.WriteTimeout = 500;
              bltStream.Close();
            }
            if (bltClient.Connected)
            {
              bltClient.Close();
            }
            bltClient.Dispose();
          }
        }

      }
      // Catch and discard exceptions
      catch (ThreadAbortException)
      {
      }
      catch (IOException)
      {
      }
      catch (Exception)
      {
      }
    }
  }
}
