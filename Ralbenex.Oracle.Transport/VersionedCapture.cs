/*
 * Checks current() under the lock, captures without holding it, then publishes only if current()
 * still holds under the lock again.
 */
using System;

namespace Ralbenex.Oracle.Transport {
	public static class VersionedCapture {
		public static void Run<T>(object accessGate, Func<bool> current, Func<T> capture, Action<T> publish) {
			if (accessGate == null || current == null || capture == null || publish == null) throw new ArgumentNullException();
			lock (accessGate) {
				if (!current()) return;
			}
			T captured = capture();
			lock (accessGate) {
				if (current()) publish(captured);
			}
		}
	}
}
