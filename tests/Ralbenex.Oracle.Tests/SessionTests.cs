/*
 * Fixtures and end-to-end tests of the direct session between HostEngine and ControllerClient over
 * loopback TLS, where each side pins the other's certificate fingerprint. Both device keys are
 * generated once in background tasks so the slow work overlaps, and are reused by every test. Each
 * SessionTests instance gets its own temporary folder for file transfer, a desktop that hands out
 * one fixed image and records input, and a consent callback that always grants and records each
 * scope asked for. Assertions then read what reached the desktop and which consents were asked, in
 * order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Ralbenex.Oracle.Transport;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    /// <summary>
    /// Two device identities, made once and side by side for all tests (a 3072-bit key takes
    /// seconds on Mono). The host's is stored in a temporary profile folder, as the app stores it.
    /// </summary>
    internal static class TestIdentities
    {
        /// <summary>
        /// The host key is stored in this folder through LoadOrCreate, as the app stores it, while
        /// the controller's key is kept only in memory.
        /// </summary>
        public static readonly string HostDirectory = Path.Combine(Path.GetTempPath(), "oracle-identity-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both keys start generating in parallel when the class is first touched; the properties
        /// below block on Result only when a key is needed.
        /// </summary>
        private static readonly Task<X509Certificate2> host = Task.Run(() => Identity.LoadOrCreate(HostDirectory));
        private static readonly Task<X509Certificate2> controller = Task.Run(() => Identity.Create());
        static TestIdentities()
        {
            // The runner unloads the test domain without a process exit event, so both are covered.
            EventHandler remove = (sender, e) => { if (Directory.Exists(HostDirectory)) Directory.Delete(HostDirectory, true); };
            // Deleting from both handlers is harmless, since each first checks that the folder
            // still exists.
            AppDomain.CurrentDomain.DomainUnload += remove; AppDomain.CurrentDomain.ProcessExit += remove;
        }
        public static X509Certificate2 Host { get { return host.Result; } }
        public static X509Certificate2 Controller { get { return controller.Result; } }
        /// <summary>
        /// Pins are the SHA-256 fingerprints from Identity.Fingerprint, worked out again on every
        /// read.
        /// </summary>
        public static string HostPin { get { return Identity.Fingerprint(Host); } }
        public static string ControllerPin { get { return Identity.Fingerprint(Controller); } }
    }

    /// <summary>
    /// Rooms on the stand-in gateway (stubs/services, started by .ci/run), made with the owner
    /// credential it issued, and the invitation the controller joins one with.
    /// </summary>
    internal static class TestGateway
    {
        public static readonly Uri Address = new Uri("wss://gateway.remote-desk.example/oracle");
        public static GatewayRoom Room()
        {
            // The state folder comes from ORACLE_SERVICES_STATE, with a fixed default; the owner
            // credential in owner.key is trimmed of surrounding whitespace such as a trailing
            // newline.
            string state = Environment.GetEnvironmentVariable("ORACLE_SERVICES_STATE") ?? "/var/tmp/ralbenex-oracle-services";
            return GatewayRoom.Create(Address, File.ReadAllText(Path.Combine(state, "owner.key")).Trim());
        }
        public static SessionInvitation Invitation(GatewayRoom room)
        {
            // The invitation binds the room to both pins, the host to be reached and the
            // controller allowed to join, together with the room's controller key and expiry.
            return new SessionInvitation { Version = 1, Endpoint = room.Endpoint, HostPin = TestIdentities.HostPin, RecipientPin = TestIdentities.ControllerPin, JoinKey = room.ControllerKey, ExpiresUtc = room.ExpiresUtc };
        }
    }

    /// <summary>
    /// The brokers' UI thread in the tests: runs the queued UI work on the calling thread until
    /// the condition holds.
    /// </summary>
    internal static class TestUi
    {
        public static void Pump(BlockingCollection<Action> ui, Func<bool> until, Func<string> what)
        {
            // The limit is 30 seconds from the call; the condition is checked before each wait, so
            // one already true returns without running any queued work.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!until())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what() + ".");
                Action work;
                // Waits up to 50 ms for one queued action and runs it on this thread, so the
                // broker's UI work runs one action at a time, in queue order.
                if (ui.TryTake(out work, 50)) work();
            }
        }
    }

    /// <summary>
    /// A desktop that hands out one fixed image and records the input it is given.
    /// </summary>
    internal sealed class RecordingDesktop : IDesktopAdapter
    {
        /// <summary>
        /// Starts with FF D8 and ends with FF D9, the JPEG start and end markers, around three
        /// filler bytes; polled frames are compared to it byte for byte.
        /// </summary>
        public readonly byte[] Image = { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
        public readonly List<string> Events = new List<string>();
        public byte[] Capture() { return Image; }
        /// <summary>
        /// Locked since input may arrive on the host's connection thread; each event is recorded as
        /// "Action a,b".
        /// </summary>
        public void Apply(InputAction action, int a, int b) { lock (Events) Events.Add(action + " " + a + "," + b); }
        public void ReleaseAll() { }
        public void Dispose() { }
    }

    public sealed class SessionTests : IDisposable
    {
        /// <summary>
        /// One folder per test instance, deleted again in Dispose.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "oracle-session-" + Guid.NewGuid().ToString("N"));
        private readonly List<PermissionScope> consents = new List<PermissionScope>();
        private readonly RecordingDesktop desktop = new RecordingDesktop();

        public SessionTests() { Directory.CreateDirectory(directory); }
        public void Dispose() { Directory.Delete(directory, true); }

        /// <summary>
        /// The consent callback grants every request and records its scope in order; the remaining
        /// arguments fix the host's other settings for these tests.
        /// </summary>
        private HostEngine NewHost(string peerPin)
        {
            return new HostEngine(TestIdentities.Host, peerPin, desktop,
                (pin, scope, token) => { lock (consents) consents.Add(scope); return true; }, message => { }, null,
                true, null, false, false, true);
        }

        [Fact]
        public void AttendedSessionOverPinnedTlsCarriesFrameInputVoiceChatAndFile()
        {
            using (var host = NewHost(TestIdentities.ControllerPin))
            using (var client = new ControllerClient())
            {
                var hostChat = new List<string>();
                var controllerChat = new List<string>();
                host.ChatReceived = text => hostChat.Add(text);
                client.ChatReceived = text => controllerChat.Add(text);
                // Port 0 lets the system pick a free port, which Start returns for Connect to use.
                client.Connect(IPAddress.Loopback, host.Start(IPAddress.Loopback, 0), TestIdentities.Controller, TestIdentities.HostPin);

                // Hello is answered only after local viewing consent, with the host's display list.
                Assert.Equal(new[] { PermissionScope.View }, consents.ToArray());
                Assert.Equal("Primary display", client.SharedDisplays.Single().Label);
                // The first poll returns the desktop's image unchanged.
                Assert.Equal(desktop.Image, client.Poll());

                client.RequestControl();
                Assert.True(client.HasControl);
                // Move is passed to the desktop with its raw coordinates.
                client.SendInput(InputAction.Move, 1000, 2000);
                client.RequestPermission(PermissionScope.Voice);
                // Voice text is typed one character at a time: "o" and "k" arrive as TextCharacter
                // 111 and 107, their character codes.
                client.SendVoice(new VoiceInput { Action = VoiceAction.Text, Text = "ok" });
                Assert.Equal(new[] { "Move 1000,2000", "TextCharacter 111,0", "TextCharacter 107,0" }, desktop.Events);
                // View, control and voice each needed their own consent, asked in the order they
                // were requested.
                Assert.Equal(new[] { PermissionScope.View, PermissionScope.Control, PermissionScope.Voice }, consents.ToArray());

                // The first poll opened chat; the next one after 250 ms carries a line each way.
                Assert.True(client.TryQueueChat("hello host"));
                Assert.True(host.TryQueueChat("hello controller"));
                // Waits past the 250 ms gap so that the next poll is due to carry chat both ways.
                Thread.Sleep(300);
                client.Poll();
                Assert.Equal(new[] { "hello host" }, hostChat);
                Assert.Equal(new[] { "hello controller" }, controllerChat);

                // 70,000 bytes travel as two chunks, each acknowledged, then verified by SHA-256.
                byte[] content = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
                string source = Path.Combine(directory, "report.bin"), target = Path.Combine(directory, "received.bin");
                File.WriteAllBytes(source, content);
                // Send only offers the file; the host sees it as Pending after the poll that
                // carries the offer, and nothing is written until Decide names the target.
                client.Files.Send(source);
                client.Poll();
                host.Files.Decide(host.Files.Pending.Id, target);
                // Each poll moves the transfer forward; up to 12 polls are allowed for both
                // chunks, their acknowledgements and the check.
                for (int i = 0; i < 12 && !File.Exists(target); i++) client.Poll();
                Assert.Equal(content, File.ReadAllBytes(target));
            }
        }

        [Fact]
        public void PeersRefuseACertificateThatDoesNotMatchThePin()
        {
            // The controller expects another host pin.
            using (var host = NewHost(TestIdentities.ControllerPin))
            using (var client = new ControllerClient())
            {
                int port = host.Start(IPAddress.Loopback, 0);
                // The controller expects the controller's own pin as the host's, so the host's
                // certificate cannot match; either exception type is accepted.
                var error = Record.Exception(() => client.Connect(IPAddress.Loopback, port, TestIdentities.Controller, TestIdentities.ControllerPin));
                Assert.True(error is AuthenticationException || error is IOException, error?.ToString());
            }
            // The host pins another controller.
            using (var host = NewHost(TestIdentities.HostPin))
            using (var client = new ControllerClient())
            {
                int port = host.Start(IPAddress.Loopback, 0);
                var error = Record.Exception(() => client.Connect(IPAddress.Loopback, port, TestIdentities.Controller, TestIdentities.HostPin));
                Assert.True(error is AuthenticationException || error is IOException, error?.ToString());
            }
            // No consent was asked in either case, so a pin mismatch stops the session before any
            // request reaches the local user.
            Assert.Empty(consents);
        }

        [Fact]
        public void AwaitedConsentOutlastsTheIdleLimitButCannotReviveASessionPastIt()
        {
            var session = new LiveSession(new string('A', 64), TimeSpan.FromMinutes(1), TimeSpan.FromMilliseconds(100));
            session.AwaitConsent(true);
            // 250 ms, longer than the 100 ms span given, passes while consent is awaited, and the
            // session stays active.
            Thread.Sleep(250);
            Assert.True(session.IsActive);
            // Ending the wait leaves the session active at first; only a further 250 ms without
            // activity ends it.
            session.AwaitConsent(false);
            Assert.True(session.IsActive);
            Thread.Sleep(250);
            Assert.False(session.IsActive);
            // Once inactive, awaiting consent again does not bring the session back.
            session.AwaitConsent(true);
            Assert.False(session.IsActive);
            session.AwaitConsent(false);
            Assert.False(session.IsActive);
        }

        [Fact]
        public void ChecklistGrantsOnlyItemsNotRevokedWhileThePromptWasOpen()
        {
            using (var host = NewHost(TestIdentities.ControllerPin))
            using (var client = new ControllerClient())
            {
                int offered = -1;
                // The prompt revokes voice while it is open and returns everything offered, so
                // only what was not revoked meanwhile should be granted.
                host.ChecklistConsent = (pin, allowed, token) => { offered = allowed; host.RevokePermission(PermissionScope.Voice); return allowed; };
                client.Connect(IPAddress.Loopback, host.Start(IPAddress.Loopback, 0), TestIdentities.Controller, TestIdentities.HostPin);
                client.RequestPermissions(PermissionBatch.Control | PermissionBatch.Voice | PermissionBatch.Microphone);

                // The microphone is not offered without a speaker; voice was revoked during the prompt.
                Assert.Equal(PermissionBatch.Control | PermissionBatch.Voice, offered);
                // Control, offered and not revoked, is granted; voice is refused even though the
                // prompt returned it.
                Assert.True(client.HasControl);
                Assert.False(client.HasVoice);
                Assert.False(client.HasMicrophone);
            }
        }
    }
}
