// Stand-in for the 32feet.NET Bluetooth stack (InTheHand.Net.Personal), which no package serves for net48.
// Only the members Nimbus and the tray call. An RFCOMM "connection" is a TCP connection to 127.0.0.1 on the
// port that a pipette stand-in in Bluetooth mode writes into "<ADDRESS>.rfcomm" in the current folder.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong _value;

        private BluetoothAddress(ulong value)
        {
            _value = value;
        }

        /// <summary>Parses 12 hex digits, with or without ':' or '-' separators.</summary>
        public static BluetoothAddress Parse(string address)
        {
            string digits = address.Replace(":", "").Replace("-", "");
            if (digits.Length != 12)
            {
                throw new FormatException("Not a Bluetooth address: " + address);
            }
            return new BluetoothAddress(ulong.Parse(digits, NumberStyles.HexNumber));
        }

        public override string ToString()
        {
            return _value.ToString("X12");
        }
    }

    public class BluetoothEndPoint : EndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; }

        public Guid Service { get; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public sealed class BluetoothRadio
    {
        /// <summary>This machine's loopback "radio" is always there.</summary>
        public static BluetoothRadio PrimaryRadio { get; } = new BluetoothRadio();
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient : IDisposable
    {
        private TcpClient _tcp;

        public bool Connected => _tcp != null && _tcp.Connected;

        /// <summary>
        /// Connects to the port published in "&lt;ADDRESS&gt;.rfcomm"; SocketException when nobody serves it, or
        /// (InvalidArgument, as a failing radio stack gives) while a file "radio.failed" is in the current folder.
        /// </summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            if (File.Exists("radio.failed"))
            {
                throw new SocketException((int)SocketError.InvalidArgument);
            }
            string file = remoteEP.Address + ".rfcomm";
            if (!File.Exists(file))
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            _tcp = new TcpClient();
            _tcp.Connect(IPAddress.Loopback, int.Parse(File.ReadAllText(file).Trim()));
        }

        public NetworkStream GetStream()
        {
            return _tcp.GetStream();
        }

        public void Close()
        {
            _tcp?.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
