/*
 * Runs the tray program's cloud jobs end to end through TrayRunFixture: pipettes are plugged in as
 * processes with their own store folders, signed in by control lines, and checked through the
 * dialogs they show, the files in their store, their logs and the messages published for their
 * device id. Registration and linking go through PlugNew, SignIn and Relink; most command tests
 * reuse one linked pipette that Shared keeps in the fixture, and Replug takes it offline and back
 * to queue commands, change its store or give it other arguments. Progress is found by counting
 * published messages and trace lines before an action and waiting for new ones past that count, so
 * each wait sees only what the action caused. Tests that unlink the shared pipette or plug it with
 * other arguments link or plug it back before they end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Brimerel.E1.TrayApplication;
using E1SWUpdater;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Tray
{
    /// <summary>
    /// Every test class in "tray run" shares one TrayRunFixture instance, and xUnit runs those
    /// tests one at a time.
    /// </summary>
    [CollectionDefinition("tray run")]
    public class TrayRunCollection : ICollectionFixture<TrayRunFixture>
    {
    }

    /// <summary>
    /// The tray program's cloud jobs, run against stubs/cloud with stand-in pipettes: registration, cloud connection,
    /// linking and the remote commands.
    /// </summary>
    [Collection("tray run")]
    public class CloudJobsTests
    {
        /// <summary>
        /// Running count for NewSerial, incremented with Interlocked and never reset within the
        /// process.
        /// </summary>
        private static int _count;
        private readonly TrayRunFixture _run;

        public CloudJobsTests(TrayRunFixture run)
        {
            _run = run;
        }

        /// <summary>
        /// Formats a ProxyError as the code found in failure reasons: "PR-" and its number padded
        /// to three digits, so a value of 7 gives PR-007.
        /// </summary>
        private static string Error(ProxyError error)
        {
            return "PR-" + ((int)error).ToString("d3");
        }

        private void Succeeded(JObject result)
        {
            // The failure message carries the result and the tray's trace, to show why the command
            // failed.
            Assert.True((string)result["status"] == "SUCCESS", result.ToString() + "\n" + _run.Trace);
        }

        private static string NewSerial()
        {
            // "PT", the last three digits of the process id and the running count: process 12345
            // on its third call gives PT345003. The serial stays 8 characters until the count
            // passes 999.
            return "PT" + (Process.GetCurrentProcess().Id % 1000).ToString("d3") + Interlocked.Increment(ref _count).ToString("d3");
        }

        private string NewStore()
        {
            // A fresh folder under the run folder, named by a 32-digit GUID; the full path is
            // returned.
            return Directory.CreateDirectory(Path.Combine(_run.RunDir, "store-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static string DeviceId(string store)
        {
            // The device id is read as the text from the eleventh character up to the first "</",
            // so it relies on the file starting with a 10-character opening tag.
            string xml = File.ReadAllText(Path.Combine(store, "deviceid.xml"));
            return xml.Substring(10, xml.IndexOf("</") - 10);
        }

        /// <summary>Once the tray waits for a sign-in from the pipette named <paramref name="name"/> (a state entered
        /// after trace line <paramref name="from"/>), signs in on it and returns the first new dialog shown whose text
        /// starts with one of <paramref name="dialogs"/>; signs in again, as a user would, when the tray comes back to
        /// waiting for it without one (its cloud connection took longer than it allows, as under load). Only one
        /// sign-in at a time: a second one while the tray registers finds its worker busy, the pipette's reader waits
        /// for it, and the registration's file transfer for the reader.</summary>
        private string SignIn(Pipette pipette, string name, int from, params string[] dialogs)
        {
            // Counts entries into either waiting state since trace line from; attempt n waits for
            // the count to pass n, that is for the tray's (n + 1)th time waiting for this pipette.
            Func<int> waiting = () => _run.TraceLines(name + " entry IsmProxyUninitialized", from) + _run.TraceLines(name + " entry IsmProxyUnlinked", from);
            // Dialogs shown earlier are skipped, so an old dialog with a matching prefix is not
            // returned.
            int shown = pipette.Dialogs.Count;
            string dialog = null;
            for (int attempt = 0; attempt < 3 && dialog == null; attempt++)
            {
                _run.Wait(() => waiting() > attempt, 60, name + " waits for no sign-in");
                pipette.Control("event signin");
                // Ends either on a new dialog with one of the given prefixes, or when the waiting
                // count passes attempt + 1, meaning the tray gave up on this sign-in and the loop
                // signs in again. For example, with no dialog and a second waiting entry, attempt
                // 1 sends a new sign-in.
                _run.Wait(() => (dialog = pipette.Dialogs.Skip(shown).FirstOrDefault(d => dialogs.Any(d.StartsWith))) != null || waiting() > attempt + 1,
                    60, "no dialog after sign-in: " + string.Join(" / ", pipette.Dialogs));
            }
            // Three sign-ins without a matching dialog fail the test with the tray's trace.
            Assert.True(dialog != null, "no dialog after three sign-ins\n" + _run.Trace);
            return dialog;
        }

        private string WaitDialog(Pipette pipette, string start, int skip = 0, int seconds = 30)
        {
            string dialog = null;
            // skip leaves out dialogs shown before the action, so only a new one can match.
            _run.Wait(() => (dialog = pipette.Dialogs.Skip(skip).FirstOrDefault(d => d.StartsWith(start))) != null, seconds, "no dialog " + start);
            return dialog;
        }

        /// <summary>Waits until the pipette takes live commands: the shadow cleared right after a shadow get that
        /// found no queued command. The tray subscribes to live commands right after that publish; the broker
        /// shows no sign of the subscription, so a moment is left for it.</summary>
        private void WaitOnline(LinkedPipette pipette, int skip)
        {
            _run.Wait(() =>
            {
                // Only shadow and command topics after skip; the status and metadata messages
                // between them are left out.
                var topics = _run.Published(pipette.DeviceId).Skip(skip).Select(p => p.Item2)
                    .Where(t => t.Contains("/shadow/") || t.Contains("/command/")).ToList();
                // The last two are a shadow get followed by a shadow update, the pair the tray
                // publishes just before it subscribes to live commands.
                return topics.Count >= 2 && topics[topics.Count - 1].EndsWith("/shadow/update") && topics[topics.Count - 2].EndsWith("/shadow/get");
            }, 60, "not online");
            Thread.Sleep(1000);
        }

        /// <summary>The tray subscribes to the user linked with the code only once the pipette reported the code's dialog
        /// open (it polls for that every 100 ms); a user typing the code takes longer than the moment left here.</summary>
        private void WaitLinkUserSubscribed(int from)
        {
            _run.Wait(() => _run.TraceHas("dialog:100 open", from), 30, "linking code dialog not open");
            Thread.Sleep(1000);
        }

        /// <summary>Plugs in a new pipette with a store of its own.</summary>
        private LinkedPipette PlugNew()
        {
            // Name starts as the serial; Replug may change it to the serial number written in
            // serial.xml.
            var pipette = new LinkedPipette { Serial = NewSerial(), Store = NewStore() };
            pipette.Name = pipette.Serial;
            pipette.Pipette = _run.Plug($"--serial {pipette.Serial} --store {pipette.Store}");
            return pipette;
        }

        /// <summary>Signs in on a pipette that waits for it and links a new user with the code shown.</summary>
        private void Relink(LinkedPipette pipette, int from)
        {
            // The code is the text after the last '|' of the linking code dialog.
            string code = SignIn(pipette.Pipette, pipette.Name, from, "100 ").Split('|').Last();
            // Read only after sign-in, since registration writes deviceid.xml into the store.
            pipette.DeviceId = DeviceId(pipette.Store);
            WaitLinkUserSubscribed(from);
            // Counted before Link, so WaitOnline only looks at messages caused by the linking.
            int skip = _run.Published(pipette.DeviceId).Count;
            // Link returns the principal id the cloud gives the new user.
            pipette.PrincipalId = _run.Link(pipette.DeviceId, code);
            WaitOnline(pipette, skip);
        }

        /// <summary>The linked pipette the command tests share (registered and linked on first use).</summary>
        private LinkedPipette Shared
        {
            get
            {
                if (_run.Shared == null)
                {
                    // Trace count taken before the pipette is plugged, so SignIn sees the new
                    // pipette's first waiting state.
                    int from = _run.TraceCount;
                    LinkedPipette shared = PlugNew();
                    // Stored before Relink, so later tests reuse this pipette even if linking it
                    // fails here, rather than plugging another.
                    _run.Shared = shared;
                    Relink(shared, from);
                }
                return _run.Shared;
            }
        }

        /// <summary>Unplugs the pipette (the cloud sees it offline), runs <paramref name="whileAway"/> and plugs it in
        /// again with <paramref name="arguments"/>; returns the count of its publishes before it came back.</summary>
        private int Replug(LinkedPipette pipette, string arguments = "", Action whileAway = null, bool waitOnline = true)
        {
            // Count taken while the pipette is still plugged, so the offline status below is
            // looked for among new messages only.
            int skip = _run.Published(pipette.DeviceId).Count;
            _run.Unplug(pipette.Pipette);
            // Waits for a status whose value starts with 0, such as the "011" an unplugged pipette
            // publishes.
            _run.WaitPublished(pipette.DeviceId, "/status", skip, 30, s => s.Contains("\"0"));
            whileAway?.Invoke();
            string serialXml = Path.Combine(pipette.Store, "serial.xml");
            // The first quoted value in serial.xml: <serial value="AB12345" /> gives AB12345, the
            // name the tray uses after a serial number change.
            pipette.Name = File.Exists(serialXml) ? File.ReadAllText(serialXml).Split('"')[1] : pipette.Serial;
            // Counted again after whileAway, so messages published while the pipette was away are
            // not part of the returned count.
            skip = _run.Published(pipette.DeviceId).Count;
            pipette.Pipette = _run.Plug($"--serial {pipette.Serial} --store {pipette.Store} {arguments}");
            // Callers pass false when the pipette must be signed in before it goes online, as for
            // a user with no link.
            if (waitOnline)
            {
                WaitOnline(pipette, skip);
            }
            return skip;
        }

        [Fact]
        public void SignInRegistersThePipetteWritesItsCertificateAndConnectsAndARefusedRegistrationShowsCouldNotConnect()
        {
            string serial = NewSerial();
            string store = NewStore();
            Pipette first = _run.Plug($"--serial {serial} --store {store}");
            SignIn(first, serial, 0, "100 Brimerel Fisher Cloud: Linking code:|");
            // Unplugged first, so the checks below read a store no process writes to.
            _run.Unplug(first);
            string deviceId = DeviceId(store);
            var published = _run.Published(deviceId);
            // The CPU id sent in the metadata as serialNumber is the password of device.pfx.
            string cpuId = (string)JObject.Parse(published.First(p => p.Item2.EndsWith("/metadata")).Item3)["metadata"]["serialNumber"];
            var certificate = new X509Certificate2(File.ReadAllBytes(Path.Combine(store, "device.pfx")), cpuId);
            Assert.True(certificate.HasPrivateKey);
            Assert.Equal("CN=" + deviceId, certificate.Subject);
            // The first message for the device is its shadow update with the firmware version.
            Assert.Equal("$aws/things/" + deviceId + "/shadow/update", published[0].Item2);
            Assert.Contains("\"fwVersion\":\"1.30.0.100\"", published[0].Item3);
            Assert.Contains(published, p => p.Item2 == "tfc/e1/" + deviceId + "/linkcode/get");

            // The same pipette with its files gone (deviceid.xml, device.pfx): the cloud refuses it a second time.
            string emptyStore = NewStore();
            // Counted before plugging, so SignIn waits for the waiting state of this second
            // pipette and not the first.
            int from = _run.TraceCount;
            using (Pipette pipette = _run.Plug($"--serial {serial} --store {emptyStore}"))
            {
                // Both prefixes are accepted, so a linking code dialog is returned and fails the
                // comparison instead of timing out.
                Assert.Equal("102 Brimerel Fisher Cloud: Could not connect to Brimerel Fisher Cloud.", SignIn(pipette, serial, from, "100 ", "102 "));
                _run.Unplug(pipette);
            }
            // A refused registration leaves no certificate in the store.
            Assert.False(File.Exists(Path.Combine(emptyStore, "device.pfx")));
        }

        [Fact]
        public void RegisteredPipetteConnectsWithItsCertificatePublishesVersionMetadataAndStatusAndGoesOfflineWhenUnplugged()
        {
            LinkedPipette pipette = Shared;
            // Messages before skip belong to the unplug; the checks after skip cover the pipette
            // coming back.
            int skip = Replug(pipette);
            var published = _run.Published(pipette.DeviceId);
            // Unplugged: offline, over USB, user 1.
            Assert.Equal("{\"status\":\"011\"}", published.Take(skip).Last(p => p.Item2.EndsWith("/status")).Item3);
            var topics = published.Skip(skip).Select(p => p.Item2.Substring(p.Item2.LastIndexOf('/') + 1)).ToList();
            // After plugging in, the pipette publishes its shadow update, metadata and status in
            // this order, before anything else.
            Assert.Equal(new[] { "update", "metadata", "status" }, topics.Take(3));
            Assert.Contains("\"fwVersion\":\"1.30.0.100\"", published[skip].Item3);
            Assert.Contains("\"principalId\":\"" + pipette.PrincipalId + "\"", published[skip + 1].Item3);
            Assert.Equal("{\"status\":\"111\"}", published[skip + 2].Item3);
            // The pipette's log shows the tray loaded the certificate from the pipette itself.
            Assert.Contains("<< fsys load device.pfx", File.ReadAllText(pipette.Pipette.Log));
        }

        [Fact]
        public void LinkingWritesTheUserCertificateAndAcksCancelAcksAnErrorAndAPrincipalOnAnotherSlotAsksToUnlinkIt()
        {
            // Counted before the pipette is plugged, as in Shared.
            int from = _run.TraceCount;
            LinkedPipette pipette = PlugNew();
            try
            {
                string code = SignIn(pipette.Pipette, pipette.Name, from, "100 ").Split('|').Last();
                pipette.DeviceId = DeviceId(pipette.Store);
                // Counted again, so Relink waits for the waiting state the tray enters after the
                // cancel, not the one before it.
                from = _run.TraceCount;
                // The pipette answers the linking code dialog with cancel; the tray acks the link
                // request under that code with an error.
                pipette.Pipette.Control("answer cancel");
                Assert.StartsWith("{\"status\":\"ERROR\",\"failureReason\":\"" + Error(ProxyError.CancelledByTheUser) + ": ",
                    _run.WaitPublished(pipette.DeviceId, "/linkuser/" + code + "/ack"));

                Relink(pipette, from);
                // Linking writes the principal id into the user1 folder of the store.
                string userPid = File.ReadAllText(Path.Combine(pipette.Store, "user1", "userpid.xml"));
                Assert.Equal("<principalId>" + pipette.PrincipalId + "</principalId>", userPid);
                // The user certificate uses the same password as the device certificate, the CPU
                // id from the metadata.
                var user = new X509Certificate2(File.ReadAllBytes(Path.Combine(pipette.Store, "user1", "user.pfx")),
                    (string)JObject.Parse(_run.WaitPublished(pipette.DeviceId, "/metadata"))["metadata"]["serialNumber"]);
                Assert.Equal("CN=user-" + pipette.PrincipalId, user.Subject);
                Assert.Contains(_run.Published(pipette.DeviceId), p => p.Item2.EndsWith("/ack") && p.Item3 == "{\"status\":\"SUCCESS\"}");

                // User 2 signs in on the same pipette and links the same cloud user again.
                from = _run.TraceCount;
                // While away, the current user is set to 2; no online wait, since user 2 has no
                // link and must sign in first.
                Replug(pipette, "", () => File.WriteAllText(Path.Combine(pipette.Store, "curruser.xml"), "<curruser value=\"2\"/>"), false);
                code = SignIn(pipette.Pipette, pipette.Name, from, "100 ").Split('|').Last();
                int shown = pipette.Pipette.Dialogs.Count;
                WaitLinkUserSubscribed(from);
                // Linking the principal already held by user 1 gives dialog 114, asking to unlink
                // "User 1" first.
                _run.Link(pipette.DeviceId, code, pipette.PrincipalId);
                Assert.EndsWith("Please unlink &quot;User 1&quot; before retrying.", WaitDialog(pipette.Pipette, "114 ", shown));
                Assert.StartsWith("{\"status\":\"ERROR\",\"failureReason\":\"" + Error(ProxyError.PrincipalIdInUse) + ": ",
                    _run.WaitPublished(pipette.DeviceId, "/linkuser/" + code + "/ack"));
                // The refused link writes nothing for user 2.
                Assert.False(File.Exists(Path.Combine(pipette.Store, "user2", "userpid.xml")));
            }
            finally
            {
                // This pipette is not the shared one, so it is unplugged whatever the outcome.
                _run.Unplug(pipette.Pipette);
            }
        }

        [Fact]
        public void ProgramIsDownloadedToThePipetteListedUploadedBackAndDeleted()
        {
            LinkedPipette pipette = Shared;
            // A name with a non-ASCII letter, to check it survives the download, the list, the
            // upload and the delete.
            byte[] program = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>\n<program><name value=\"Serial dilution ä\"/><type value=\"pipetting\"/></program>\n");
            // The cloud serves this file under the relative URL files/dilution.e1.
            File.WriteAllBytes(Path.Combine(_run.Cloud.Folder, "files", "dilution.e1"), program);
            int skip = _run.Published(pipette.DeviceId).Count;
            int shown = pipette.Pipette.Dialogs.Count;

            string id = _run.Command(pipette.DeviceId, "FILE_TRANSFER_TO_E1", new { name = "Serial dilution ä", secureUrl = "files/dilution.e1" });
            Assert.Equal("{\"status\":\"SUCCESS\"}", _run.WaitResult(pipette.DeviceId, id, skip).ToString(Newtonsoft.Json.Formatting.None));
            // The text after ": " of each new dialog: the download start, then its completion.
            Assert.Equal(new[] { "Downloading|Serial dilution ä", "Downloading|Serial dilution ä|completed" },
                pipette.Pipette.Dialogs.Skip(shown).Select(d => d.Substring(d.IndexOf(": ") + 2)));
            // The file name on the pipette is chosen by the tray, so the stored file is found by
            // its content.
            string stored = Directory.GetFiles(Path.Combine(pipette.Store, "PROG")).Single(f => File.ReadAllBytes(f).SequenceEqual(program));
            string path = "PROG/" + Path.GetFileName(stored);

            id = _run.Command(pipette.DeviceId, "GET_FILE_LIST_FROM_E1");
            JObject list = _run.WaitResult(pipette.DeviceId, id, skip);
            Assert.Equal("SUCCESS", (string)list["status"]);
            // The listed file path is the PROG path found above, with a forward slash.
            Assert.Contains(list["result"]["programs"], p => (string)p["name"] == "Serial dilution ä" && (string)p["filePath"] == path);

            id = _run.Command(pipette.DeviceId, "FILE_TRANSFER_TO_CLOUD", new { name = "Serial dilution ä", type = "pipetting", quickUse = "false" });
            JObject upload = _run.WaitResult(pipette.DeviceId, id, skip);
            Assert.Equal("SUCCESS", (string)upload["status"]);
            string asset = (string)upload["result"]["assetId"];
            // The uploaded file is stored as the asset id, an underscore and the program name,
            // with the same bytes as the downloaded program.
            Assert.Equal(program, File.ReadAllBytes(Path.Combine(_run.Cloud.Folder, "uploads", asset + "_Serial dilution ä.e1")));
            // The pipette announces the finished upload on a topic with its device id, principal
            // id and the asset id.
            Assert.Contains(_run.Published(pipette.DeviceId), p => p.Item2 == $"tfc/e1/{pipette.DeviceId}/file/uploadcompleted/{pipette.PrincipalId}/{asset}");

            // Firmware newer than 1.28.x.188: the name goes in a delprog file.
            id = _run.Command(pipette.DeviceId, "DELETE_FILE_ON_E1", new { name = "Serial dilution ä" });
            Succeeded(_run.WaitResult(pipette.DeviceId, id, skip));
            Assert.False(File.Exists(stored));
            // The log shows the delprog file saved in place of a delete command.
            Assert.Contains("<< fsys save ramfile/delprog/delprog.xml", File.ReadAllText(pipette.Pipette.Log));
        }

        [Fact]
        public void ForbiddenDownloadAndUnknownProgramGiveTheirErrorAcks()
        {
            LinkedPipette pipette = Shared;
            int skip = _run.Published(pipette.DeviceId).Count;
            // No file named gone.e1 is written by these tests, and the download gives the
            // forbidden error.
            string id = _run.Command(pipette.DeviceId, "FILE_TRANSFER_TO_E1", new { name = "Gone", secureUrl = "files/gone.e1" });
            Assert.Equal(Error(ProxyError.DownloadForbiddenErrorProgramTransfer), (string)_run.WaitResult(pipette.DeviceId, id, skip)["failureReason"]);
            // No program with this name is on the pipette, so the upload gives ProgramNotFound.
            id = _run.Command(pipette.DeviceId, "FILE_TRANSFER_TO_CLOUD", new { name = "Nowhere", type = "pipetting", quickUse = "false" });
            Assert.Equal(Error(ProxyError.ProgramNotFound), (string)_run.WaitResult(pipette.DeviceId, id, skip)["failureReason"]);
        }

        [Fact]
        public void UnknownCommandIsRefusedItsRepeatGetsTheStoredResultAndSyncRequestRepublishesMetadata()
        {
            LinkedPipette pipette = Shared;
            int skip = _run.Published(pipette.DeviceId).Count;
            // An unknown command name gets an UnsupportedRemoteCommand error ack.
            string id = _run.Command(pipette.DeviceId, "CALIBRATE");
            Assert.Equal(Error(ProxyError.UnsupportedRemoteCommand), (string)_run.WaitResult(pipette.DeviceId, id, skip)["failureReason"]);

            int again = _run.Published(pipette.DeviceId).Count;
            // The fourth argument reuses the first command's id; the ack is the stored error even
            // though the command name now is a known one.
            _run.Command(pipette.DeviceId, "GET_FILE_LIST_FROM_E1", null, id);
            Assert.Equal(Error(ProxyError.UnsupportedRemoteCommand), (string)_run.WaitResult(pipette.DeviceId, id, again)["failureReason"]);

            int sync = _run.Published(pipette.DeviceId).Count;
            // A sync request for metadata makes the tray publish the metadata again, with the
            // linked principal id.
            pipette.Pipette.Control("event syncreq: metadata");
            Assert.Contains("\"principalId\":\"" + pipette.PrincipalId + "\"", _run.WaitPublished(pipette.DeviceId, "/metadata", sync, 10));
        }
    

        [Fact]
        public void CommandsQueuedWhileThePipetteWasAwayAreRefusedAsOldExceptSerialNumberAndUnlinkThenLiveCommandsAreTaken()
        {
            LinkedPipette pipette = Shared;
            string id = null;
            // A command queued while the pipette was unplugged is refused as old once it returns.
            int skip = Replug(pipette, "", () => id = _run.Command(pipette.DeviceId, "DELETE_FILE_ON_E1", new { name = "Any" }));
            Assert.Equal(Error(ProxyError.OldRemoteCommand), (string)_run.WaitResult(pipette.DeviceId, id, skip)["failureReason"]);

            string away = Path.Combine(pipette.Store, "user3", "userpid.xml");
            // An unlinkUser queued while away is still carried out: its user folder file is
            // removed.
            skip = Replug(pipette, "", () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(away));
                File.WriteAllText(away, "<principalId>p-away</principalId>");
                id = _run.Command(pipette.DeviceId, "unlinkUser", new { principalId = "p-away" });
            });
            Succeeded(_run.WaitResult(pipette.DeviceId, id, skip));
            Assert.False(File.Exists(away));

            // A serial number update queued while away is also carried out.
            skip = Replug(pipette, "", () => id = _run.Command(pipette.DeviceId, "E1_UPDATE_SERIAL_NUM", new { serialNumber = "AB12345" }));
            Succeeded(_run.WaitResult(pipette.DeviceId, id, skip));
            Assert.Equal("<serial value=\"AB12345\" />", File.ReadAllText(Path.Combine(pipette.Store, "serial.xml")));

            // Once online again, a live command succeeds.
            id = _run.Command(pipette.DeviceId, "GET_FILE_LIST_FROM_E1");
            Succeeded(_run.WaitResult(pipette.DeviceId, id, skip));
        }

        [Fact]
        public void UnlinkingAnotherUserKeepsThePipetteLinkedSerialNumberIsUpdatedOrRefusedAndUnlinkingItsUserUnlinksIt()
        {
            LinkedPipette pipette = Shared;
            string other = Path.Combine(pipette.Store, "user2", "userpid.xml");
            // While away, a second user linked to another principal is written into the store.
            Replug(pipette, "", () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(other));
                File.WriteAllText(other, "<principalId>p-other</principalId>");
            });
            int skip = _run.Published(pipette.DeviceId).Count;
            int shown = pipette.Pipette.Dialogs.Count;
            string id = _run.Command(pipette.DeviceId, "unlinkUser", new { principalId = "p-other" });
            Succeeded(_run.WaitResult(pipette.DeviceId, id, skip));
            // Unlinking user 2 shows dialog 109 naming that user.
            Assert.Equal("109 Brimerel Fisher Cloud: &quot;User 2&quot; unlinked from the cloud.", pipette.Pipette.Dialogs[shown]);
            Assert.False(File.Exists(other));

            // Still linked: the next commands run.
            skip = _run.Published(pipette.DeviceId).Count;
            id = _run.Command(pipette.DeviceId, "E1_UPDATE_SERIAL_NUM", new { serialNumber = "CD54321" });
            Succeeded(_run.WaitResult(pipette.DeviceId, id, skip));
            Assert.Equal("<serial value=\"CD54321\" />", File.ReadAllText(Path.Combine(pipette.Store, "serial.xml")));
            Assert.Contains("\"secSerialNumber\":\"CD54321\"", _run.WaitPublished(pipette.DeviceId, "/metadata", skip));
            // The lower-case form is refused with InvalidSerialNumber, and serial.xml keeps the
            // last accepted value.
            id = _run.Command(pipette.DeviceId, "E1_UPDATE_SERIAL_NUM", new { serialNumber = "cd54321" });
            Assert.Equal(Error(ProxyError.InvalidSerialNumber), (string)_run.WaitResult(pipette.DeviceId, id, skip)["failureReason"]);
            Assert.Equal("<serial value=\"CD54321\" />", File.ReadAllText(Path.Combine(pipette.Store, "serial.xml")));

            // Counted before the unlink, so Relink waits for the waiting state the tray enters
            // after it.
            int from = _run.TraceCount;
            skip = _run.Published(pipette.DeviceId).Count;
            id = _run.Command(pipette.DeviceId, "unlinkUser", new { principalId = pipette.PrincipalId });
            Succeeded(_run.WaitResult(pipette.DeviceId, id, skip));
            // Unlinking the pipette's own user makes it publish the status "011".
            Assert.Equal("{\"status\":\"011\"}", _run.WaitPublished(pipette.DeviceId, "/status", skip));
            Assert.False(File.Exists(Path.Combine(pipette.Store, "user1", "userpid.xml")));
            // Linked again so later tests can use the shared pipette.
            Relink(pipette, from);
        }

        [Fact]
        public void OldFirmwareDeletesAProgramByCommand()
        {
            LinkedPipette pipette = Shared;
            // Plugged with an older firmware version, which takes the delete command path instead
            // of a delprog file.
            Replug(pipette, "--fw 1.28.0.188.001.005");
            try
            {
                File.WriteAllText(Path.Combine(_run.Cloud.Folder, "files", "old.e1"), "<program><name value=\"Old one\"/></program>");
                int skip = _run.Published(pipette.DeviceId).Count;
                string id = _run.Command(pipette.DeviceId, "FILE_TRANSFER_TO_E1", new { name = "Old one", secureUrl = "files/old.e1" });
                Succeeded(_run.WaitResult(pipette.DeviceId, id, skip));
                id = _run.Command(pipette.DeviceId, "DELETE_FILE_ON_E1", new { name = "Old one" });
                Succeeded(_run.WaitResult(pipette.DeviceId, id, skip));
                // The log shows the delprog command with the quoted program name.
                Assert.Contains("<< tfc delprog \"Old one\"", File.ReadAllText(pipette.Pipette.Log));
                Assert.Empty(Directory.GetFiles(Path.Combine(pipette.Store, "PROG")).Where(f => File.ReadAllText(f).Contains("Old one")));
            }
            finally
            {
                // Plugged back with default arguments, so later tests see the default firmware
                // again.
                Replug(pipette);
            }
        }
    
        /// <summary>An update package as the maker builds one, with E1Updater's own EncryptFile and AddFileToZip: part
        /// &lt;id&gt;.e1c per file, encrypted where E1Updater.Files says so. Release 1.31.&lt;programmer&gt;, firmware 1.05,
        /// model 1 version 7; <paramref name="iram"/> is the size of FW0/iram.bin.</summary>
        private string Package(string name, int programmer, int iram)
        {
            // A folder of its own for each package, so parts of two packages never mix.
            string dir = Directory.CreateDirectory(Path.Combine(_run.RunDir, "package-" + Guid.NewGuid().ToString("N"))).FullName;
            // The package goes into the cloud's files folder, where the relative URL returned
            // below points.
            string package = Path.Combine(_run.Cloud.Folder, "files", name);
            // One part for each FileIds value below COUNT_OF, added to the zip in id order.
            for (int id = 0; id < (int)E1Updater.FileIds.COUNT_OF; id++)
            {
                string plain = Path.Combine(dir, id + ".txt");
                string part = Path.Combine(dir, id + ".e1c");
                var fileId = (E1Updater.FileIds)id;
                // Release, firmware version and model files get the contents the update checks;
                // FW0IRAM gets iram 'i' characters, so 0 gives an empty file, and every other part
                // holds only its name as an XML element.
                File.WriteAllText(plain, fileId == E1Updater.FileIds.RELEASE ? $"<release>\n\t<version value=\"1.31.{programmer}\" />\n</release>\n"
                    : fileId == E1Updater.FileIds.FW0VERSION ? "<version>\n<firmware>1.05.0</firmware>\n</version>\n"
                    : fileId == E1Updater.FileIds.MODEL1 ? "<model>\n<version value=\"7\" />\n</model>\n"
                    : fileId == E1Updater.FileIds.FW0IRAM ? new string('i', iram) : "<" + fileId + "/>\n");
                // Parts flagged in E1Updater.Files are encrypted with EncryptFile; the others are
                // copied unchanged.
                if (E1Updater.Files[id].Encrypt)
                {
                    E1Updater.EncryptFile(plain, part, E1Updater.AVain);
                }
                else
                {
                    File.Copy(plain, part);
                }
                // Each part is added to the same zip, named by the package file.
                E1Updater.AddFileToZip(package, part);
            }
            return "files/" + name;
        }

        [Fact]
        public void FirmwareUpdateWritesThePackageRebootsAndVerifiesTheVersionFailsWhenTheNewOneDoesNotBootAndIsRefusedOverBluetooth()
        {
            LinkedPipette pipette = Shared;
            // Its FW0/iram.bin empty, the pipette boots its old firmware again.
            int skip = _run.Published(pipette.DeviceId).Count;
            int shown = pipette.Pipette.Dialogs.Count;
            // The empty FW0/iram.bin package: the update gives VerificationError, with a limit of
            // 180 on the wait.
            string id = _run.Command(pipette.DeviceId, "UPDATE_DEVICE_FIRMWARE", new { version = "1.31.3.105.001.007", downloadUrl = Package("mf-3.bin", 3, 0) });
            Assert.Equal(Error(ProxyError.VerificationError), (string)_run.WaitResult(pipette.DeviceId, id, skip, 180)["failureReason"]);
            // The failed update's last dialog names the version that did not install.
            Assert.Equal("113 Brimerel Fisher Cloud: Failed to update E1-ClipTip to version|1.31.3.105.001.007", pipette.Pipette.Dialogs.Last());

            skip = _run.Published(pipette.DeviceId).Count;
            shown = pipette.Pipette.Dialogs.Count;
            // The same update with a 5000-byte FW0/iram.bin succeeds.
            id = _run.Command(pipette.DeviceId, "UPDATE_DEVICE_FIRMWARE", new { version = "1.31.2.105.001.007", downloadUrl = Package("mf-2.bin", 2, 5000) });
            Succeeded(_run.WaitResult(pipette.DeviceId, id, skip, 180));
            var dialogs = pipette.Pipette.Dialogs.Skip(shown).Select(d => d.Substring(d.IndexOf(": ") + 2)).ToList();
            Assert.Equal("Updating to|1.31.2.105.001.007||Progress:|Waiting for a turn...", dialogs[0]);
            // One of the progress dialogs shows part 5 of 44.
            Assert.Contains("Updating to|1.31.2.105.001.007||Progress:|5/44", dialogs);
            Assert.Equal("Rebooting...", dialogs[dialogs.Count - 2]);
            Assert.Equal("E1-ClipTip successfully updated to version|1.31.2.105.001.007", dialogs.Last());
            var saved = File.ReadAllLines(pipette.Pipette.Log).Where(l => l.Contains("<< fsys save ") || l.EndsWith("<< reboot"))
                .Select(l => l.Substring(l.IndexOf("<< ") + 3)).Where(l => !l.Contains("ramfile/dialog")).ToList();
            // The last save before the reboot is /release.xml.
            Assert.StartsWith("fsys save /release.xml ", saved[saved.IndexOf("reboot") - 1]);
            // FW0/iram.bin is saved with its 5000 bytes.
            Assert.Contains(saved, l => l.Contains("FW0/iram.bin 5000"));
            // The shadow of the failed update above (the old version) may come after skip was taken.
            _run.WaitPublished(pipette.DeviceId, "/shadow/update", skip, 10, p => p.Contains("\"fwVersion\":\"1.31.2.105.001.007\""));

            // Over Bluetooth an update is refused.
            Replug(pipette, "--bluetooth 00AB" + Process.GetCurrentProcess().Id.ToString("X8"));
            try
            {
                skip = _run.Published(pipette.DeviceId).Count;
                // The package from the successful update above is reused; over Bluetooth the
                // command is refused with BluetoothNotAllowed.
                id = _run.Command(pipette.DeviceId, "UPDATE_DEVICE_FIRMWARE", new { version = "1.31.2.105.001.007", downloadUrl = "files/mf-2.bin" });
                Assert.Equal(Error(ProxyError.BluetoothNotAllowed), (string)_run.WaitResult(pipette.DeviceId, id, skip)["failureReason"]);
            }
            finally
            {
                // Plugged back over USB for the tests that follow.
                Replug(pipette);
            }
        }
    }
}
