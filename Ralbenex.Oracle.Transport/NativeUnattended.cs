using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace Ralbenex.Oracle.Transport {
	/// <summary>
	/// Offer of a browser controller for this host, as checked by NativeAccountClient.BrowserHost.
	/// </summary>
	public sealed class NativeBrowserOffer {
		public string Id, Host, Controller, Offer, OfferHash, InvitationProfile;
		public long ExpiresAt;
		public IList IceServers;
	}

	/// <summary>
	/// A saved trusted-access policy. It is stored as JSON inside NativeUnattendedLocal, so every
	/// member is a public settable property. Times are Unix milliseconds.
	/// </summary>
	public sealed class NativeUnattendedPolicy {
		public string Id { get; set; }
		public string OwnerUid { get; set; }
		public string Host { get; set; }
		public string Controller { get; set; }
		public string HostName { get; set; }
		public string ControllerName { get; set; }
		public int Revision { get; set; }
		public string[] Screens { get; set; }
		public string Layout { get; set; }
		public bool AllowControl { get; set; }
		public bool AllowClipboard { get; set; }
		public bool AllowFiles { get; set; }
		public bool AutomaticConnections { get; set; }
		public long ExpiresAt { get; set; }
		public bool Enabled { get; set; }

		/// <summary>
		/// Ids and the layout are 64 lower-case hex, both pins canonical and different, revisions
		/// start at 1, and the screens follow the display selection rules.
		/// </summary>
		public void Validate() {
			if (!NativeAccountClient.IsHex(Id, 64) || !NativeAccountClient.IsHex(Layout, 64) || string.IsNullOrEmpty(OwnerUid) || OwnerUid.Length > 128 ||
				!CanonicalPin(Host) || !CanonicalPin(Controller) || Host == Controller || Revision < 1 || ExpiresAt <= 0 ||
				HostName == null || HostName.Length > 64 || ControllerName == null || ControllerName.Length > 64)
				throw new InvalidDataException("Invalid unattended policy.");
			DesktopBridgePolicy.DisplayIds(Screens);
		}

		static bool CanonicalPin(string pin) {
			try { return pin != null && Identity.NormalizePin(pin) == pin; } catch (ArgumentException) { return false; }
		}

		/// <summary>
		/// Same policy and the same granted scope: owner, devices, screens in order, layout and
		/// every permission. Revision, expiry, names and Enabled may differ.
		/// </summary>
		public bool SameScope(NativeUnattendedPolicy other) {
			return other != null && other.Id == Id && other.OwnerUid == OwnerUid && other.Host == Host && other.Controller == Controller &&
				other.Layout == Layout && other.Screens != null && Screens != null && other.Screens.SequenceEqual(Screens, StringComparer.Ordinal) &&
				other.AllowControl == AllowControl && other.AllowClipboard == AllowClipboard && other.AllowFiles == AllowFiles &&
				other.AutomaticConnections == AutomaticConnections;
		}
	}

	public sealed class NativeUnattendedEnrollment {
		public string Id { get; set; }
		public string State { get; set; }
		public int Revision { get; set; }
		public long ExpiresAt { get; set; }
	}

	public sealed class NativeUnattendedSnapshot {
		public NativeUnattendedPolicy[] Policies { get; set; }
		public NativeUnattendedEnrollment[] Enrollments { get; set; }
		public long GrantExpiresAt { get; set; }
	}

	/// <summary>
	/// The account's authority for one unattended session, bound to one policy revision.
	/// </summary>
	public sealed class NativeUnattendedAuthorization {
		public string PolicyId { get; set; }
		public string OwnerUid { get; set; }
		public string Host { get; set; }
		public string Controller { get; set; }
		public int Revision { get; set; }
		public string[] Screens { get; set; }
		public string Layout { get; set; }
		public bool AllowControl { get; set; }
		public bool AllowClipboard { get; set; }
		public bool AllowFiles { get; set; }
		public long PolicyExpiresAt { get; set; }
		public string AuthorizationId { get; set; }
		public long AuthenticatedAt { get; set; }
		public long SessionExpiresAt { get; set; }

		/// <summary>
		/// The authorization must name the saved policy exactly (id, revision, owner, devices,
		/// screens, layout), grant nothing the policy does not, and still be current: the policy
		/// enabled and unexpired, the session unexpired and ending no later than the policy.
		/// </summary>
		public void Validate(NativeUnattendedPolicy policy, long now) {
			if (policy == null || !policy.Enabled || PolicyId != policy.Id || Revision != policy.Revision || OwnerUid != policy.OwnerUid ||
				Host != policy.Host || Controller != policy.Controller || Layout != policy.Layout || Screens == null || policy.Screens == null ||
				!Screens.SequenceEqual(policy.Screens, StringComparer.Ordinal) ||
				(AllowControl && !policy.AllowControl) || (AllowClipboard && !policy.AllowClipboard) || (AllowFiles && !policy.AllowFiles) ||
				!NativeAccountClient.IsHex(AuthorizationId, 64) || PolicyExpiresAt <= now || policy.ExpiresAt <= now ||
				AuthenticatedAt <= 0 || AuthenticatedAt >= SessionExpiresAt || SessionExpiresAt <= now || SessionExpiresAt > PolicyExpiresAt)
				throw new InvalidDataException("Unattended authorization does not match the saved policy.");
		}
	}

	/// <summary>
	/// This host's own copy of its trusted-access enrollment, persisted by NativeUnattendedStore as
	/// JSON, so every member is a public settable property.
	/// </summary>
	public sealed class NativeUnattendedLocal {
		public int Version { get; set; }
		public NativeUnattendedPolicy Policy { get; set; }
		public string EnrollmentId { get; set; }
		public long EnrollmentExpiresAt { get; set; }
		public string Nonce { get; set; }
		public bool Activated { get; set; }
		public bool Paused { get; set; }
		public bool AllowActivation { get; set; }
		/// <summary>
		/// The last unattended admission used on this host, so one authorization admits once.
		/// </summary>
		public string LastAuthorizationId { get; set; }

		public void Validate(string ownPin) {
			if (Version != 1 || Policy == null || !NativeAccountClient.IsHex(EnrollmentId, 64) || !NativeAccountClient.IsHex(Nonce, 64) ||
				EnrollmentExpiresAt <= 0 || (LastAuthorizationId != null && !NativeAccountClient.IsHex(LastAuthorizationId, 64)))
				throw new InvalidDataException("Invalid saved host policy.");
			Policy.Validate();
			if (Policy.Host != Identity.NormalizePin(ownPin)) throw new InvalidDataException("Saved host policy belongs to another device.");
		}

		/// <summary>
		/// "active" once activated, "paused" when a local pause withdrew activation, "expired"
		/// after the owner's approval window, "unavailable" when the account no longer lists the
		/// enrollment (reviewCurrent false), otherwise "pending" (null reviewCurrent: not known yet).
		/// </summary>
		public string ApprovalState(long now, bool? reviewCurrent) {
			if (Activated) return "active";
			if (!AllowActivation) return "paused";
			if (EnrollmentExpiresAt <= now) return "expired";
			return reviewCurrent == false ? "unavailable" : "pending";
		}

		/// <summary>
		/// True when the account already holds this enrollment's policy enabled, unexpired and in
		/// the same scope, so activation can finish locally.
		/// </summary>
		public bool CanFinishApprovedPolicy(NativeUnattendedPolicy current, long now) {
			return !Activated && AllowActivation && current != null && Policy != null && current.Enabled && current.ExpiresAt > now &&
				current.Revision >= Policy.Revision && Policy.SameScope(current);
		}
	}
}
