/*
 * Builds a short failure label from the stage and exception type names, never messages, e.g.
 * ReceiveFrame with an IOException wrapping a SocketException gives "ReceiveFrame: IOException /
 * SocketException".
 */
using System;

namespace Ralbenex.Oracle.Transport {
	public static class SessionFailureDiagnostic {
		private static readonly string[] KnownKinds = new string[] {
			"IOException", "EndOfStreamException", "InvalidDataException", "AuthenticationException",
			"ObjectDisposedException", "TimeoutException", "OperationCanceledException", "WebSocketException",
			"SocketException", "InvalidOperationException", "ArgumentException"
		};

		/// <summary>
		/// Matches the simple type name only, so any unlisted type, including a subclass of a
		/// listed one, reads as UnexpectedFailure, and null reads as None.
		/// </summary>
		private static string Kind(Exception error) {
			if (error == null) return "None";
			string name = error.GetType().Name;
			return Array.IndexOf(KnownKinds, name) < 0 ? "UnexpectedFailure" : name;
		}

		public static string Describe(SessionWorkStage stage, Exception error) {
			string stageName = Enum.IsDefined(typeof(SessionWorkStage), stage) ? stage.ToString() : "UnknownStage";
			string inner = error != null && error.InnerException != null ? " / " + Kind(error.InnerException) : "";
			return stageName + ": " + Kind(error) + inner;
		}
	}

	public enum SessionWorkStage : int {
		Relay = 0,
		DisplayProfile = 1,
		ControlAuthorization = 2,
		ClipboardAuthorization = 3,
		Commands = 4,
		Pointer = 5,
		ReceiveFrame = 6,
		ValidateFrame = 7,
		DispatchFrame = 8,
		RefreshWait = 9,
	}
}
