using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ralbenex.Oracle.App;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    /// <summary>
    /// The invitation jobs as the window runs them on two session brokers (host and controller):
    /// through rooms of the stand-in gateway (stubs/services, started by .ci/run).
    /// </summary>
    public sealed class InvitationTests : IDisposable
    {
        private readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();
        private readonly List<string> hostLog = new List<string>(), controllerLog = new List<string>(), chat = new List<string>();
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "oracle-invitation-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly SessionBroker host, controller;
        private byte[] lastFrame;

        public InvitationTests()
        {
            // The brokers are stopped, not disposed: disposing would dispose the shared identities.
            host = new SessionBroker(ui.Add, hostLog.Add, () => { }, frame => { }, DisplayQuality.Balanced, TestIdentities.Host);
            controller = new SessionBroker(ui.Add, controllerLog.Add, () => { }, frame => lastFrame = frame, DisplayQuality.Balanced, TestIdentities.Controller);
            host.ChatMessage = (epoch, text, outgoing) => chat.Add("host " + (outgoing ? "sent " : "got ") + text);
            controller.ChatMessage = (epoch, text, outgoing) => chat.Add("controller " + (outgoing ? "sent " : "got ") + text);
        }

        public void Dispose() { controller.Stop(); host.Stop(); Directory.Delete(folder, true); }

        private void Pump(Func<bool> until, string what)
        {
            TestUi.Pump(ui, until, () => what + ": " + host.Status + " / " + controller.Status);
        }

        private static void Set<T>(SessionBroker broker, string field, T value)
        {
            typeof(SessionBroker).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(broker, value);
        }

        /// <summary>The host starts on its side of the room; the controller joins with the invitation text, as reviewed.</summary>
        private void Join(GatewayRoom room)
        {
            host.StartHost(room.Endpoint, room.HostKey, new TrustedDevice { Name = "Controller", Pin = TestIdentities.ControllerPin }, new[] { DesktopAdapter.AvailableDisplays()[0].Id });
            string text = TestGateway.Invitation(room).Encode();
            controller.Connect(SessionInvitation.Parse(text, controller.OwnPin, DateTime.UtcNow));
            Pump(() => host.PendingScope == "view", "the viewing prompt");
        }

        private void Grant(string scope, int mask = 0)
        {
            Pump(() => host.PendingScope == scope, "the " + scope + " prompt");
            if (scope == "checklist") host.DecideChecklist(host.PendingId, mask); else host.Decide(host.PendingId, true);
        }

        /// <summary>
        /// The gateway is checked and a room is made with the owner credential the stand-in issued; the
        /// controller sees nothing before the host's local approval and sends no input before control
        /// is granted; it then sees frames, sends input, picks a screen and quality, gets clipboard text
        /// both ways after a checklist, sends a file each way and chats, until the host revokes and it leaves.
        /// </summary>
        [Fact]
        public void AnInvitationThroughTheStandInGatewayCarriesTheWholeSession()
        {
            GatewayProbe.Check(TestGateway.Address);
            Join(TestGateway.Room());
            Assert.True(lastFrame == null && !controller.FrameAvailable);
            host.Decide(host.PendingId, true);
            Pump(() => controller.FrameAvailable, "the first frame");
            JpegBounds.Validate(lastFrame);
            Assert.True(host.Viewing && controller.Viewing && !controller.Control);
            // Input without a control grant is dropped before it reaches the host.
            controller.ViewerFocused = true;
            controller.Input(InputAction.Move, 100, 100);
            Assert.Contains("RejectedAuthority=1,", controller.InputStatistics);

            controller.RequestControl();
            Grant("control");
            Pump(() => controller.Control && controller.FrameFresh, "control");
            controller.ViewerFocused = true;
            controller.Input(InputAction.Move, 1000, 2000);
            Pump(() => controller.InputStatistics.Contains("Sent=1,"), "the input");
            controller.SelectDisplay(1);
            controller.SetDisplayQuality(DisplayQuality.High);
            Pump(() => controller.FrameAvailable && host.Quality == (int)DisplayQuality.High, "the chosen screen and quality");
            Assert.True(host.Control, host.Status);

            controller.RequestPermissions(PermissionBatch.Clipboard);
            Grant("checklist", PermissionBatch.Clipboard);
            Pump(() => controller.Clipboard && controller.RequestPending == null, "the clipboard grant");
            // Text outside the clipboard rule is refused with the rule's words, and the session goes on.
            ClipboardTextAccess.Write(new string('x', 1025), IntPtr.Zero);
            Assert.Equal("Use 1–1,024 plain-text characters; files and images are not transferred.", Assert.Throws<InvalidOperationException>(() => controller.TransferClipboard(true)).Message);
            string received = null;
            Set<Func<string>>(controller, "readLocalClipboard", () => "From the controller");
            Set<Action<string>>(controller, "writeLocalClipboard", text => received = text);
            controller.TransferClipboard(true);
            Pump(() => !controller.ClipboardBusy, "clipboard text to the host");
            Assert.StartsWith("Plain text copied to the connected PC", controller.ClipboardStatus);
            controller.TransferClipboard(false);
            Pump(() => !controller.ClipboardBusy, "clipboard text from the host");
            Assert.Equal("From the controller", received);

            string sent = Path.Combine(folder, "notes.txt"), saved = Path.Combine(folder, "saved.txt");
            File.WriteAllBytes(sent, Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray());
            controller.SendFile(sent);
            Pump(() => host.PendingFile != null, "the file offer");
            host.ReceiveFile(host.PendingFile.Id, saved);
            Pump(() => !controller.FileBusy && !host.FileBusy && File.Exists(saved), "the file");
            Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(saved));
            host.SendFile(saved);
            Pump(() => controller.PendingFile != null, "the host's file offer");
            controller.ReceiveFile(controller.PendingFile.Id, sent + ".back");
            Pump(() => !controller.FileBusy && !host.FileBusy && File.Exists(sent + ".back"), "the host's file");
            Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(sent + ".back"));

            Pump(() => controller.ChatAvailable && host.ChatAvailable, "chat");
            controller.SendChat(controller.ChatEpoch, "Hello host");
            Pump(() => chat.Contains("host got Hello host"), "the chat line");
            host.SendChat(host.ChatEpoch, "Hello controller");
            Pump(() => chat.Contains("controller got Hello controller"), "the answer");

            host.RevokePermission(PermissionScope.Control);
            Pump(() => !controller.Control, "the revoke");
            controller.Stop();
            Pump(() => !host.Active, "the host to stop");
        }

        /// <summary>
        /// An invitation for another device or past its time is refused before anything connects; a
        /// host that declines viewing ends the session on both sides with the app's own words.
        /// </summary>
        [Fact]
        public void AWrongOrExpiredInvitationAndARefusedConsentEndTheJoin()
        {
            var invitation = new SessionInvitation { Version = 1, Endpoint = "wss://gateway.example/oracle/r/" + new string('0', 32), HostPin = TestIdentities.HostPin, RecipientPin = TestIdentities.ControllerPin, JoinKey = new string('b', 64), ExpiresUtc = DateTime.UtcNow.AddMinutes(4) };
            string text = invitation.Encode();
            Assert.Equal("This invitation is for a different device.", Assert.Throws<InvalidDataException>(() => SessionInvitation.Parse(text, TestIdentities.HostPin, DateTime.UtcNow)).Message);
            Assert.StartsWith("Invitation expired", Assert.Throws<InvalidDataException>(() => SessionInvitation.Parse(text, TestIdentities.ControllerPin, DateTime.UtcNow.AddMinutes(5))).Message);
            // Reviewed in time but joined after it expired.
            invitation.ExpiresUtc = DateTime.UtcNow.AddSeconds(1);
            var reviewed = SessionInvitation.Parse(invitation.Encode(), TestIdentities.ControllerPin, DateTime.UtcNow);
            System.Threading.Thread.Sleep(1100);
            Assert.StartsWith("Invitation expired", Assert.Throws<InvalidDataException>(() => controller.Connect(reviewed)).Message);
            Assert.False(controller.Active);

            Join(TestGateway.Room());
            host.Decide(host.PendingId, false);
            Pump(() => !host.Active && !controller.Active, "both sides to stop");
            Assert.Contains("Screen viewing declined locally.", hostLog);
            Assert.Contains(controllerLog, line => line.StartsWith("Connection ended during Relay", StringComparison.Ordinal));
            Assert.Equal("Session stopped. Display cleared; all access off.", controller.Status);
        }
    }
}
