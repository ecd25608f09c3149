using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ralbenex.Oracle.Transport;

namespace Ralbenex.Oracle.App {
    /// <summary>
    /// The authority of one unattended session on this host: the saved policy and the account's
    /// authorization for this one admission. The host engine reads it from its own threads, so
    /// reads take no lock and Stop is final. It stays current only while account syncs refresh it
    /// (at most 30 s apart) with the same enabled policy revision, and never past the policy or
    /// session expiry.
    /// </summary>
    internal sealed class UnattendedLease {
        private readonly NativeUnattendedAuthorization authorization;
        private NativeUnattendedPolicy policy;
        private long refreshedAt;
        private int stopped;

        public UnattendedLease(NativeUnattendedPolicy policy, NativeUnattendedAuthorization authorization) {
            if (policy == null || authorization == null || authorization.PolicyId != policy.Id || authorization.Revision != policy.Revision)
                throw new InvalidDataException("Unattended authorization does not match the saved policy.");
            this.policy = policy; this.authorization = authorization; refreshedAt = Monotonic;
        }

        /// <summary>
        /// Milliseconds from Stopwatch keep the refresh window independent of wall-clock changes.
        /// </summary>
        private static long Monotonic { get { return checked((long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency)); } }

        public bool AllowsFiles { get { return authorization.AllowFiles; } }
        public bool AllowsClipboard { get { return authorization.AllowClipboard; } }

        public bool Current {
            get {
                var saved = Volatile.Read(ref policy);
                long now = NativeAccountClient.Now, idle = Monotonic - Interlocked.Read(ref refreshedAt);
                return Volatile.Read(ref stopped) == 0 && saved.Enabled && now < saved.ExpiresAt && now < authorization.SessionExpiresAt && idle >= 0 && idle < 30000;
            }
        }

        /// <summary>
        /// Only the authorized controller is allowed: viewing, plus control and clipboard when the
        /// authorization grants them. Voice and microphone are never allowed.
        /// </summary>
        public bool Allows(string peer, PermissionScope scope) {
            if (!Current || !string.Equals(peer, authorization.Controller, StringComparison.Ordinal)) return false;
            return scope == PermissionScope.View || (scope == PermissionScope.Control && authorization.AllowControl) ||
                (scope == PermissionScope.Clipboard && authorization.AllowClipboard);
        }

        /// <summary>
        /// A lapsed lease, or a policy that is no longer the enabled authorized revision, stops the
        /// lease instead of reviving it.
        /// </summary>
        public void Refresh(NativeUnattendedPolicy current) {
            if (!Current || current == null || current.Id != authorization.PolicyId || current.Revision != authorization.Revision || !current.Enabled) { Stop(); return; }
            Volatile.Write(ref policy, current);
            Interlocked.Exchange(ref refreshedAt, Monotonic);
        }

        public void Stop() { Interlocked.Exchange(ref stopped, 1); }
    }
}
