/*
 * Stops all access, then notifies; if either step throws, terminate runs instead, and a failed
 * stop skips notify.
 */
using System;

namespace Ralbenex.Oracle.Transport {
	public static class UiFailurePolicy {
		public static void FailClosed(Action stopAllAccess, Action notify, Action terminate) {
			if (stopAllAccess == null || notify == null || terminate == null) throw new ArgumentNullException();
			try {
				stopAllAccess();
				notify();
			} catch {
				terminate();
			}
		}
	}
}
