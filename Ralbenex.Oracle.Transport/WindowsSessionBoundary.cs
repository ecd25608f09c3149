/*
 * Tracks one Windows session's host state from numbered session events and reports whether an
 * event changed it; events for other sessions, unknown ids and repeats return false.
 */
using System;

namespace Ralbenex.Oracle.Transport {
	public sealed class WindowsSessionBoundary {
		public readonly int SessionId;

		/// <summary>
		/// Starts as Interactive, the enum's zero value, because the constructor never sets it.
		/// </summary>
		public HostWindowsState State { get; private set; }

		public WindowsSessionBoundary(int sessionId) {
			if (sessionId < 0) throw new ArgumentOutOfRangeException("sessionId");
			SessionId = sessionId;
		}

		public bool Observe(int sessionId, int eventId) {
			// SigningOut is final: once it is reached, every later event is ignored.
			if (sessionId != SessionId || State == HostWindowsState.SigningOut) return false;
			HostWindowsState next;
			switch (eventId) {
				case 7:
					next = HostWindowsState.Locked;
					break;
				case 8:
					next = HostWindowsState.Interactive;
					break;
				case 2:
				case 4:
					next = HostWindowsState.Disconnected;
					break;
				case 6:
					next = HostWindowsState.SigningOut;
					break;
				default:
					return false;
			}
			if (State == next) return false;
			State = next;
			return true;
		}

		public bool Interactive {
			get { return State == HostWindowsState.Interactive; }
		}

		public bool LockScreenControlAvailable {
			get { return false; }
		}
	}

	public enum HostWindowsState : int {
		Interactive = 0,
		Locked = 1,
		Disconnected = 2,
		SigningOut = 3,
	}
}
