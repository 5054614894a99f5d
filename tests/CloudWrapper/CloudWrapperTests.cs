/*
 * Tests CloudManager, Certificate and MqttManager against one CloudFixture that all tests of the
 * class share. Registration gives a device ID and certificate. The MQTT tests connect with that
 * certificate, subscribe to the device's link code topic, publish to its get-link-code topic and
 * read replies from a BlockingQueue filled by the MessagePublishReceived handler. The tests that
 * register use distinct serial numbers, so their topics do not overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Brimerel.E1.CloudWrapper;
using Xunit;

namespace Tests.CloudWrapper
{
    public class CloudWrapperTests : IClassFixture<CloudFixture>
    {
        private readonly CloudFixture _cloud;

        public CloudWrapperTests(CloudFixture cloud)
        {
            _cloud = cloud;
        }

        [Fact]
        public void RegisteredDeviceCertificateRoundTripsAsPfx()
        {
            string response = _cloud.Register("AB_12_CD");
            Assert.DoesNotContain("error", response);
            Assert.StartsWith(Statics.TFC_MODEL_TYPE + "-", CloudManager.ParseDeviceInitializationResponse(response, DeviceInitializationResponseParts.DeviceId));

            // Export and import use the same password, so the import succeeds only if the export
            // kept the private key.
            byte[] pfx = _cloud.DeviceCertificate(response).Export(X509ContentType.Pfx, "AB 12 CD");
            X509Certificate2Collection collection = new X509Certificate2Collection();
            collection.Import(pfx, "AB 12 CD", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            Assert.True(collection[0].HasPrivateKey);
        }

        [Fact]
        public void RegistrationWithAnotherDevicesTokenFails()
        {
            CloudManager cloudManager = new CloudManager(_cloud.Url("device-connect"), "us");
            cloudManager.PostJson = "{\"model\":\"12\",\"serialNumber\":\"X\",\"type\":\"e1\"}";
            // The token is built for model 13 from one zero byte, while the body names model 12.
            // The refused request must yield an empty string; an exception would fail the test.
            Assert.Equal(string.Empty, cloudManager.GetDeviceInitializeResponse(Certificate.GetAuthorizationToken("e1", "13", new byte[1], Statics.t)));
        }

        [Fact]
        public void MqttLinkCodeRoundTripStopsAfterUnsubscribe()
        {
            string response = _cloud.Register("EF_34");
            string deviceId = CloudManager.ParseDeviceInitializationResponse(response, DeviceInitializationResponseParts.DeviceId);
            MqttManager mqtt = new MqttManager("test_" + Guid.NewGuid(), "localhost", _cloud.MqttPort);
            BlockingQueue received = new BlockingQueue();
            mqtt.MessagePublishReceived += (sender, e) => received.Add(e.Topic + " " + Encoding.UTF8.GetString(e.Message));
            // Both templates take the model type and the device ID, so these topics belong to the
            // device registered here.
            string linkCodeTopic = string.Format(MqttTopicTemplates.LINKCODE, Statics.TFC_MODEL_TYPE, deviceId);
            string getLinkCodeTopic = string.Format(MqttTopicTemplates.GET_LINKCODE, Statics.TFC_MODEL_TYPE, deviceId);

            Assert.True(mqtt.InitConnection(_cloud.DeviceCertificate(response)));
            Assert.True(mqtt.SubscribeToTopic(linkCodeTopic));
            Assert.True(mqtt.PublishToTopic(getLinkCodeTopic, ""));
            // The handler queues the topic, a space and then the payload. The pattern is anchored
            // only at the end, so the topic must end in linkcode and the payload must carry a
            // six-digit code; the wait is up to 10 seconds.
            Assert.Matches("linkcode {\"linkCode\": \"[0-9]{6}\"}$", received.Take(10000));

            Assert.True(mqtt.UnsubscribeFromTopic(linkCodeTopic));
            Assert.True(mqtt.PublishToTopic(getLinkCodeTopic, ""));
            // After unsubscribing, the same request must bring nothing within 2 seconds; Take
            // returns null when it times out.
            Assert.Null(received.Take(2000));
        }

        [Fact]
        public void MqttRoundTripGoesThroughWhileTheThreadPoolIsBusy()
        {
            string response = _cloud.Register("GH_56");
            string deviceId = CloudManager.ParseDeviceInitializationResponse(response, DeviceInitializationResponseParts.DeviceId);
            MqttManager mqtt = new MqttManager("test_" + Guid.NewGuid(), "localhost", _cloud.MqttPort);
            BlockingQueue received = new BlockingQueue();
            mqtt.MessagePublishReceived += (sender, e) => received.Add(e.Topic + " " + Encoding.UTF8.GetString(e.Message));
            Assert.True(mqtt.InitConnection(_cloud.DeviceCertificate(response)));
            Assert.True(mqtt.SubscribeToTopic(string.Format(MqttTopicTemplates.LINKCODE, Statics.TFC_MODEL_TYPE, deviceId)));

            // The tray's tasks wait on its locks on pool threads; a publish must not wait for one of them.
            ThreadPool.GetMinThreads(out int workers, out int ports);
            using (ManualResetEvent release = new ManualResetEvent(false))
            {
                try
                {
                    // Queues the minimum worker count plus 20 items that all block on release, so
                    // no idle pool worker is left at the minimum. The publish and its reply must
                    // still arrive within 5 seconds.
                    for (int i = 0; i < workers + 20; i++)
                    {
                        ThreadPool.QueueUserWorkItem(_ => release.WaitOne());
                    }
                    bool published = false;
                    // The publish runs on its own thread so that Join can time out instead of
                    // hanging the test.
                    Thread publisher = new Thread(() => published = mqtt.PublishToTopic(string.Format(MqttTopicTemplates.GET_LINKCODE, Statics.TFC_MODEL_TYPE, deviceId), ""));
                    publisher.Start();
                    Assert.True(publisher.Join(5000) && published);
                    Assert.Matches("linkcode {\"linkCode\": \"[0-9]{6}\"}$", received.Take(5000));
                }
                finally
                {
                    // Set runs in finally, so every blocked item is freed even when an assert
                    // throws, and the pool is not left full for later tests.
                    release.Set();
                }
            }
        }

        [Fact]
        public void MqttConnectionWithUnknownCertificateFails()
        {
            string folder = Path.Combine(_cloud.Folder, "rogue");
            Directory.CreateDirectory(folder);
            // openssl writes a self-signed certificate and an unencrypted key into a folder under
            // the fixture's folder, which Dispose deletes; the cloud never issued this
            // certificate.
            Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=rogue -keyout key.pem -out cert.pem")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardError = true,
            }).WaitForExit();
            X509Certificate2 rogue = Certificate.Create(File.ReadAllBytes(Path.Combine(folder, "cert.pem")), File.ReadAllBytes(Path.Combine(folder, "key.pem")));

            MqttManager mqtt = new MqttManager("rogue", "localhost", _cloud.MqttPort);
            Assert.False(mqtt.InitConnection(rogue));
            // After the failed connect, publishing must report false rather than throw.
            Assert.False(mqtt.PublishToTopic("tfc/e1/rogue/status", "{}"));
        }

        [Fact]
        public void MqttEndpointDetailsNameTheBroker()
        {
            // The broker-endpoint reply must resolve to localhost and the fixture's MQTT port as a
            // host and port tuple.
            Tuple<string, int> endpoint = new CloudManager(_cloud.Url("device-connect"), "us").GetMqttEndpointDetails(_cloud.Url("broker-endpoint"));
            Assert.Equal(Tuple.Create("localhost", _cloud.MqttPort), endpoint);
        }

        /// <summary>
        /// Handler threads add messages while the test thread waits with a timeout; Take gives null
        /// instead of blocking forever.
        /// </summary>
        private sealed class BlockingQueue
        {
            private readonly System.Collections.Concurrent.BlockingCollection<string> _items = new System.Collections.Concurrent.BlockingCollection<string>();

            public void Add(string item) => _items.Add(item);

            public string Take(int milliseconds) => _items.TryTake(out string item, milliseconds) ? item : null;
        }
    }
}
