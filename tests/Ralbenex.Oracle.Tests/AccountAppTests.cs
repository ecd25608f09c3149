/*
 * Checks UnattendedLease by itself, with no server. Each lease pairs a policy with an
 * authorization for the same policy id, host, controller and revision 3. The tests ask what the
 * lease allows and how later policy refreshes change that.
 */
using System;
using Ralbenex.Oracle.App;
using Ralbenex.Oracle.Transport;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    public sealed class AccountAppTests
    {
        private static readonly string Host = new string('A', 64), Controller = new string('B', 64), PolicyId = new string('c', 64);

        /// <summary>
        /// Revision 3 matches the authorization that Lease builds, and the policy expires an hour
        /// after NativeAccountClient.Now.
        /// </summary>
        private static NativeUnattendedPolicy Policy(int revision = 3, bool enabled = true) =>
            new NativeUnattendedPolicy { Id = PolicyId, Host = Host, Controller = Controller, Revision = revision, Enabled = enabled, ExpiresAt = NativeAccountClient.Now + 3600000 };

        /// <summary>
        /// sessionMs is added to Now, so -1 gives a session that has already ended.
        /// </summary>
        private static UnattendedLease Lease(bool control, bool clipboard, long sessionMs = 600000) =>
            new UnattendedLease(Policy(), new NativeUnattendedAuthorization { PolicyId = PolicyId, Host = Host, Controller = Controller, Revision = 3,
                AllowControl = control, AllowClipboard = clipboard, SessionExpiresAt = NativeAccountClient.Now + sessionMs });

        [Fact]
        public void UnattendedLeaseAllowsOnlyTheAuthorizedControllerAndScopes()
        {
            var lease = Lease(control: true, clipboard: false);
            Assert.True(lease.Allows(Controller, PermissionScope.View));
            Assert.True(lease.Allows(Controller, PermissionScope.Control));
            Assert.False(lease.Allows(Controller, PermissionScope.Clipboard));
            Assert.False(lease.Allows(Controller, PermissionScope.Voice));
            Assert.False(lease.Allows(Controller, PermissionScope.Microphone));
            // The host's fingerprint is not the authorized controller, so even View is refused.
            Assert.False(lease.Allows(Host, PermissionScope.View));
            Assert.False(Lease(control: true, clipboard: true, sessionMs: -1).Allows(Controller, PermissionScope.View));
        }

        [Fact]
        public void UnattendedLeaseStopsForGoodOnAChangedPolicyOrStop()
        {
            var lease = Lease(control: true, clipboard: true);
            lease.Refresh(Policy());
            Assert.True(lease.Current);
            lease.Refresh(Policy(revision: 4));
            Assert.False(lease.Current);
            // Going back to revision 3 does not restore the lease: once dropped, it stays dropped.
            lease.Refresh(Policy());
            Assert.False(lease.Current);

            var disabled = Lease(control: false, clipboard: false);
            // A disabled policy refuses View even at the matching revision.
            disabled.Refresh(Policy(enabled: false));
            Assert.False(disabled.Allows(Controller, PermissionScope.View));

            var stopped = Lease(control: false, clipboard: false);
            stopped.Stop();
            Assert.False(stopped.Current);
        }
    }
}
