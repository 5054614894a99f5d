/*
 * Runs stubs/cloud under python3 on two loopback ports chosen by FreePort, with its data in a new
 * temporary folder, and waits for it to print a line that starts with "cloud ready". Register and
 * DeviceCertificate drive CloudManager and Certificate against that server, so tests get a device
 * ID and a client certificate. Dispose stops the process and then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Brimerel.E1.CloudWrapper;
using Newtonsoft.Json;

namespace Tests.CloudWrapper
{
    /// <summary>
    /// Starts stubs/cloud (with its mosquitto) on free localhost ports in a temporary folder, and stops it.
    /// </summary>
    public sealed class CloudFixture : IDisposable
    {
        private readonly Process _cloud;

        public CloudFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder to the first folder holding BrimerelE1.slnx;
            // past the file system root, GetDirectoryName yields null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "BrimerelE1.slnx")))
            {
                root = Path.GetDirectoryName(root);
            }
            Root = root;
            Folder = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            HttpPort = FreePort();
            MqttPort = FreePort();
            _cloud = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"{Path.Combine(root, "stubs", "cloud", "cloud.py")} serve --http-port {HttpPort} --mqtt-port {MqttPort} --dir {Folder}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Only the first output line is read. A wait longer than 60 seconds, or a null line
            // from output that closed early, counts as a failed start.
            Task<string> ready = _cloud.StandardOutput.ReadLineAsync();
            if (!ready.Wait(60000) || ready.Result == null || !ready.Result.StartsWith("cloud ready"))
            {
                throw new Exception("stubs/cloud did not start");
            }
        }

        /// <summary>The checkout's root folder.</summary>
        public string Root { get; }

        public string Folder { get; }

        public int HttpPort { get; }

        public int MqttPort { get; }

        public string Url(string path) => $"http://localhost:{HttpPort}/{path}";

        /// <summary>Registers a device through CloudManager as the tray does; returns the response.</summary>
        public string Register(string serialNumber)
        {
            // The device also becomes the JSON body; the token is built from its type and model,
            // the bytes of "claim" and Statics.t.
            CloudDevice device = new CloudDevice { Model = "12", SerialNumber = serialNumber, Type = Statics.TFC_MODEL_TYPE };
            CloudManager cloudManager = new CloudManager(Url("device-connect"), "us");
            cloudManager.CloudDevice = device;
            cloudManager.PostJson = JsonConvert.SerializeObject(device);
            string token = Certificate.GetAuthorizationToken(device.Type, device.Model, Encoding.UTF8.GetBytes("claim"), Statics.t);
            return cloudManager.GetDeviceInitializeResponse(token);
        }

        /// <summary>The certificate of a registered device.</summary>
        public X509Certificate2 DeviceCertificate(string response)
        {
            // The certificate and key parts of one registration response are passed to
            // Certificate.Create as UTF-8 bytes.
            return Certificate.Create(
                Encoding.UTF8.GetBytes(CloudManager.ParseDeviceInitializationResponse(response, DeviceInitializationResponseParts.Certificate)),
                Encoding.UTF8.GetBytes(CloudManager.ParseDeviceInitializationResponse(response, DeviceInitializationResponseParts.Key)));
        }

        public void Dispose()
        {
            // The kill command is awaited and then the process itself, so the folder is deleted
            // only after cloud.py has exited.
            Process.Start("kill", _cloud.Id.ToString()).WaitForExit();
            _cloud.WaitForExit();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused loopback port; the listener stops at
        /// once so cloud.py can bind that port.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
