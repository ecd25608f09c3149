/*
 * Runs the account flows end to end against the account server and gateway, so every test relies
 * on the class fixture having linked the host and controller identities first. The fixture's
 * grants are shared by all tests and are unlinked only when the class finishes. Each test gets new
 * SessionBrokers whose UI work is queued on ui and runs only while Pump hands that queue to
 * TestUi.Pump. Account changes are seen by polling Sync until a request or enrollment reaches the
 * wanted state. Tests that open a request cancel it in a finally block, so later tests find no
 * leftover request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ralbenex.Oracle.App;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    /// <summary>
    /// The account jobs as the window's account helpers run them: NativeAccountClient for each of two
    /// devices linked to the stand-in account server (stubs/services, started by .ci/run), and
    /// SessionBroker for the sessions the account hands out over the stand-in gateway.
    /// </summary>
    public sealed class AccountTests : IClassFixture<AccountTests.LinkedPair>, IDisposable
    {
        /// <summary>The test identities, linked once for the class and unlinked after it.</summary>
        public sealed class LinkedPair : IDisposable
        {
            public readonly NativeAccountClient Host = new NativeAccountClient(TestIdentities.Host), Controller = new NativeAccountClient(TestIdentities.Controller);
            public readonly NativeAccountGrant HostGrant, ControllerGrant;
            /// <summary>
            /// The constructor blocks until both links are approved, about 5 seconds each at most;
            /// a timeout here fails every test of the class.
            /// </summary>
            public LinkedPair() { HostGrant = Approved(Host, Host.StartLink("Account test host")); ControllerGrant = Approved(Controller, Controller.StartLink("Account test controller")); }
            public void Dispose()
            {
                // Each unlink swallows its own NativeAccountException, so a grant that is already
                // revoked does not keep the other from being unlinked.
                try { Host.Unlink(HostGrant); } catch (NativeAccountException) { }
                try { Controller.Unlink(ControllerGrant); } catch (NativeAccountException) { }
            }
        }

        private readonly LinkedPair pair;
        /// <summary>
        /// SessionBroker posts its UI work here through ui.Add; nothing runs that work until Pump
        /// is called.
        /// </summary>
        private readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();
        private readonly SessionBroker host, controller;

        public AccountTests(LinkedPair pair)
        {
            this.pair = pair;
            // The other callbacks do nothing; the tests read broker state such as Status,
            // PendingScope, FrameAvailable and Control directly.
            host = new SessionBroker(ui.Add, _ => { }, () => { }, frame => { }, DisplayQuality.Balanced, TestIdentities.Host);
            controller = new SessionBroker(ui.Add, _ => { }, () => { }, frame => { }, DisplayQuality.Balanced, TestIdentities.Controller);
        }

        // Stopped, not disposed: disposing would dispose the shared identities.
        public void Dispose() { controller.Stop(); host.Stop(); }

        /// <summary>The link as the poll runs it: pending until the owner (the stand-in) approves, then the grant.</summary>
        private static NativeAccountGrant Approved(NativeAccountClient client, NativeLinkRequest link)
        {
            // 20 polls 250 ms apart give the approval about 5 seconds; PollLink gives null while
            // the link is still pending.
            for (int i = 0; i < 20; i++)
            {
                var grant = client.PollLink(link);
                if (grant != null) return grant;
                Thread.Sleep(250);
            }
            throw new TimeoutException("The link was not approved.");
        }

        private void Pump(Func<bool> until, string what)
        {
            // The failure text is built only when needed and holds both brokers' Status, so a
            // timeout shows where each side stopped.
            TestUi.Pump(ui, until, () => what + ": " + host.Status + " / " + controller.Status);
        }

        /// <summary>Background polls until the snapshot shows what the caller waits for.</summary>
        private static T Poll<T>(Func<NativeAccountSnapshot> sync, Func<NativeAccountSnapshot, T> pick, string what) where T : class
        {
            // 40 tries at 250 ms allow about 10 seconds. A null from pick means not yet, which is
            // why T must be a reference type.
            for (int i = 0; i < 40; i++)
            {
                T found = pick(sync());
                if (found != null) return found;
                Thread.Sleep(250);
            }
            throw new TimeoutException("The account never showed " + what + ".");
        }

        /// <summary>
        /// The first available display; its id is the screen shared in the sessions and, hashed,
        /// the enrollment layout.
        /// </summary>
        private static string Screen => DesktopAdapter.AvailableDisplays()[0].Id;

        [Fact]
        public void ALinkedDeviceSeesItsAccountUntilItUnlinks()
        {
            using (var identity = Identity.Create())
            {
                var client = new NativeAccountClient(identity);
                var link = client.StartLink("Account test link");
                // A link code is two groups of five characters with I, O, 0 and 1 left out, for
                // example ABCDE-23456.
                Assert.Matches("\\A[A-HJ-NP-Z2-9]{5}-[A-HJ-NP-Z2-9]{5}\\z", link.Code);
                var grant = Approved(client, link);
                Assert.True(grant.Current);

                var snapshot = client.Sync(grant);
                Assert.Equal(grant.Email, snapshot.Email);
                Assert.Contains(snapshot.Devices, d => d.Fingerprint == Identity.Fingerprint(identity) && d.Name == "Account test link");
                // The account also lists the fixture's host, so this link joins an account that
                // already has other devices.
                Assert.Contains(snapshot.Devices, d => d.Fingerprint == TestIdentities.HostPin);
                // An expired grant is only sent for the read-only refresh, which gives the link its new lifetime.
                long expiresAt = grant.ExpiresAt;
                grant.ExpiresAt = NativeAccountClient.Now - 1;
                // Sync treats the grant as expired and is refused with status 401.
                Assert.Equal(401, Assert.Throws<NativeAccountException>(() => client.Sync(grant)).Status);
                Assert.Equal(expiresAt, client.RefreshAccountLink(grant).Unattended.GrantExpiresAt);
                // The real expiry is put back so that Unlink below runs with a current grant.
                grant.ExpiresAt = expiresAt;

                client.Unlink(grant);
                // After Unlink, the same grant is refused with a fixed message that tells the user
                // to link again.
                var refused = Assert.Throws<NativeAccountException>(() => client.Sync(grant));
                Assert.Equal("Account link expired or revoked. Link this device again.", refused.Message);
            }
        }

        [Fact]
        public void DevicesNameEachOtherAndSaveTheirAccessProfile()
        {
            // The nickname is saved trimmed, and the saved value is returned; the controller then
            // sees it as its OwnNickname.
            Assert.Equal("Test controller", pair.Host.SaveDeviceNickname(pair.HostGrant, TestIdentities.ControllerPin, "  Test controller "));
            pair.Host.SaveAccessProfile(pair.HostGrant, TestIdentities.ControllerPin, "attended-full");
            Assert.Equal("Test controller", pair.Controller.Sync(pair.ControllerGrant).OwnNickname);
            var seen = pair.Host.Sync(pair.HostGrant).Devices.Single(d => d.Fingerprint == TestIdentities.ControllerPin);
            Assert.Equal(("Test controller", "attended-full", true), (seen.Nickname, seen.AccessProfile, seen.AccessProfileSaved));

            // A zero-width space inside the name is refused with InvalidDataException, not with a
            // NativeAccountException.
            Assert.Equal("Use a single line of visible text for the device nickname.",
                Assert.Throws<InvalidDataException>(() => pair.Host.SaveDeviceNickname(pair.HostGrant, TestIdentities.ControllerPin, "Test\u200Bcontroller")).Message);
            // A nickname of only whitespace clears it: the call gives null, and the controller's
            // OwnNickname is null again.
            Assert.Null(pair.Host.SaveDeviceNickname(pair.HostGrant, TestIdentities.ControllerPin, " "));
            Assert.Null(pair.Controller.Sync(pair.ControllerGrant).OwnNickname);
        }

        /// <summary>
        /// The controller requests; the host's poll picks it up, opens the room and waits for local
        /// approval; the controller's poll sees it ready and joins. A request to an unknown device ends
        /// with the account's words.
        /// </summary>
        [Fact]
        public void AnAttendedRequestReachesTheOtherDeviceAndConnectsOnApproval()
        {
            // A 64-character fingerprint that is no device of the account makes Request throw.
            Assert.Throws<NativeAccountException>(() => pair.Controller.Request(pair.ControllerGrant, new string('C', 64), "view-only"));

            pair.Host.Sync(pair.HostGrant, true);
            string id = pair.Controller.Request(pair.ControllerGrant, TestIdentities.HostPin, "view-only");
            try
            {
                var incoming = Poll(() => pair.Host.Sync(pair.HostGrant, true), s => s.Requests.FirstOrDefault(r => r.Id == id && r.State == "requested"), "the request");
                Assert.Equal((TestIdentities.ControllerPin, "attended", "view-only"), (incoming.Controller, incoming.Mode, incoming.Profile));
                var room = pair.Host.Host(pair.HostGrant, incoming);
                // An attended room carries no authorization; access depends on the host's own
                // prompt instead.
                Assert.Null(room.Authorization);
                // The host shares only the first screen, with the request's profile and the room's
                // session expiry.
                host.StartHost(room.Endpoint, room.Key, new TrustedDevice { Name = room.PeerName, Pin = room.Peer }, new[] { Screen }, null, incoming.Profile, room.SessionExpiresAt);

                var ready = Poll(() => pair.Controller.Sync(pair.ControllerGrant), s => s.Requests.FirstOrDefault(r => r.Id == id && r.State == "ready"), "the ready request");
                controller.Connect(pair.Controller.Join(pair.ControllerGrant, ready), false, ready.Profile, ready.Authorization);
                // A view-only request makes the host prompt for the view scope; no frame arrives
                // until Decide approves it.
                Pump(() => host.PendingScope == "view", "the viewing prompt");
                host.Decide(host.PendingId, true);
                Pump(() => controller.FrameAvailable, "the first frame");
                // The view-only profile gives the controller no control.
                Assert.False(controller.Control);
            }
            finally { pair.Controller.Cancel(pair.ControllerGrant, id); }
            // Once cancelled, the request no longer appears in the host's list.
            Assert.DoesNotContain(pair.Host.Sync(pair.HostGrant).Requests, r => r.Id == id);
        }

        /// <summary>
        /// The host enrolls the controller, the owner approves, the host activates; the controller then
        /// connects without anyone approving on the host. Pause and resume change the policy on the
        /// account; after a revoke the controller is refused with the app's own words.
        /// </summary>
        [Fact]
        public void TrustedAccessConnectsWithoutApprovalUntilTheHostRevokesIt()
        {
            string layout;
            // The layout is the lowercase hex SHA-256 of the screen id's UTF-8 bytes, 64
            // characters long.
            using (var sha = SHA256.Create()) layout = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Screen))).Replace("-", "").ToLowerInvariant();
            var local = pair.Host.EnrollUnattended(pair.HostGrant, TestIdentities.ControllerPin, new[] { Screen }, layout, true, 60, true, true, true);
            Assert.Equal(pair.Host.UnattendedReviewUrl(local), "https://account.remote-desk.example/?page=devices#unattended=" + local.EnrollmentId);
            // Waits for the account owner's approval of this enrollment, up to the 10 seconds that
            // Poll allows.
            Poll(() => pair.Host.Sync(pair.HostGrant), s => s.Unattended.Enrollments.FirstOrDefault(e => e.Id == local.EnrollmentId && e.State == "approved"), "the owner's approval");
            local.Policy = pair.Host.ActivateUnattended(pair.HostGrant, local);
            // Activation returns the policy that later calls take from local, so the policy and
            // the flag are stored back on it.
            local.Activated = true;
            Assert.True(local.Policy.Enabled);

            // Pause and Resume act on the same policy, and each returns it with the new Enabled
            // state.
            Assert.False(pair.Host.ChangeUnattended(pair.HostGrant, local, "Pause").Enabled);
            Assert.True(pair.Host.ChangeUnattended(pair.HostGrant, local, "Resume").Enabled);

            pair.Host.Sync(pair.HostGrant, false, true);
            // The first flag asks for control, which the host later sees as WantControl.
            var access = pair.Controller.RequestUnattendedAccess(pair.ControllerGrant, TestIdentities.HostPin, true, false, false);
            try
            {
                // Trusted access needs no extra verification step before the request goes out.
                Assert.False(access.VerificationRequired);
                var incoming = Poll(() => pair.Host.Sync(pair.HostGrant, false, true), s => s.Requests.FirstOrDefault(r => r.Id == access.Id && r.State == "requested"), "the trusted request");
                Assert.Equal(("unattended", local.Policy.Id, true), (incoming.Mode, incoming.PolicyId, incoming.WantControl));
                var room = pair.Host.Host(pair.HostGrant, incoming);
                // Validate must not throw for the active policy at the current time.
                room.Authorization.Validate(local.Policy, NativeAccountClient.Now);
                // 600000 ms from now is the longest allowed session.
                Assert.True(room.Authorization.SessionExpiresAt <= NativeAccountClient.Now + 600000, "An unattended session lasts at most 10 minutes.");
                // The lease ties the room's authorization to the policy, and this is what lets the
                // host skip the prompt, so PendingId stays null.
                host.StartHost(room.Endpoint, room.Key, new TrustedDevice { Name = room.PeerName, Pin = room.Peer }, local.Policy.Screens, new UnattendedLease(local.Policy, room.Authorization));

                var ready = Poll(() => pair.Controller.Sync(pair.ControllerGrant), s => s.Requests.FirstOrDefault(r => r.Id == access.Id && r.State == "ready"), "the ready request");
                controller.Connect(pair.Controller.Join(pair.ControllerGrant, ready), true, ready.Profile, ready.Authorization);
                // Control arrives together with the first frame, with no one approving on the
                // host.
                Pump(() => controller.FrameAvailable && controller.Control, "the unattended session with control");
                Assert.Null(host.PendingId);
            }
            finally { pair.Controller.Cancel(pair.ControllerGrant, access.Id); }

            pair.Host.ChangeUnattended(pair.HostGrant, local, "Revoke");
            var refused = Assert.Throws<NativeAccountException>(() => pair.Controller.RequestUnattendedAccess(pair.ControllerGrant, TestIdentities.HostPin, true, false, false));
            // After Revoke, the account refuses new requests with the code host_not_receiving.
            Assert.Equal("host_not_receiving", refused.Code);
            // The revoked policy also disappears from the controller's list.
            Assert.DoesNotContain(pair.Controller.Sync(pair.ControllerGrant).Unattended.Policies, p => p.Host == TestIdentities.HostPin);
        }

        /// <summary>The phone is a device of the account: the viewer asks for its screen, reads it and stops.</summary>
        [Fact]
        public void ThePhoneViewerReadsThePhoneScreenUntilItStops()
        {
            // Needs an available Android device that hosts in a browser; First throws when the
            // account lists none.
            var phone = pair.Controller.Sync(pair.ControllerGrant).Devices.First(d => d.Platform == "android" && d.BrowserHosting && d.Available);
            // The configuration call must only succeed; its result is not used.
            pair.Controller.Viewer(pair.ControllerGrant, "configuration", new Dictionary<string, object>());
            // A host fingerprint that the account does not know is refused.
            Assert.Throws<NativeAccountException>(() => pair.Controller.Viewer(pair.ControllerGrant, "request", new Dictionary<string, object> { { "host", new string('D', 64) } }));
            string id = (string)pair.Controller.Viewer(pair.ControllerGrant, "request", new Dictionary<string, object> { { "host", phone.Fingerprint } })["id"];
            // The request id is 64 hex characters.
            Assert.True(NativeAccountClient.IsHex(id, 64));

            var screen = pair.Controller.Viewer(pair.ControllerGrant, "read", new Dictionary<string, object> { { "id", id } });
            // The image's first four bytes must be the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String((string)screen["image"]).Take(4).ToArray());
            pair.Controller.Viewer(pair.ControllerGrant, "stop", new Dictionary<string, object> { { "id", id } });
            // After stop, reading the same id throws.
            Assert.Throws<NativeAccountException>(() => pair.Controller.Viewer(pair.ControllerGrant, "read", new Dictionary<string, object> { { "id", id } }));
        }
    }
}
