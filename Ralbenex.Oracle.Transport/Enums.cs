/*
 * Defines the numeric codes the transport shares: message types, input and voice actions,
 * permission scopes, display quality, diagnostic events and failure codes. Every member has an
 * explicit value, so reordering members keeps their numbers.
 */
namespace Ralbenex.Oracle.Transport {
	public enum DesktopFailureCode : int {
		PhysicalContextUnavailable = 1,
		DesktopUnavailable = 2,
		ProtectedDesktop = 3,
		DisplayChanged = 4,
		PhysicalDisplayUnavailable = 5,
		PointerMoveRejected = 6,
		PointerReadRejected = 7,
		PointerPositionMismatch = 8,
		NativeInputRejected = 9,
	}

	/// <summary>
	/// No member is zero, so an unset value of this type matches no named quality.
	/// </summary>
	public enum DisplayQuality : byte {
		DataSaver = 1,
		Balanced = 2,
		High = 3,
	}

	/// <summary>
	/// VerifiedInput treats the values Move through RightUp as pointer actions, so a member added
	/// inside that range joins that handling.
	/// </summary>
	public enum InputAction : byte {
		Move = 1,
		LeftDown = 2,
		LeftUp = 3,
		RightDown = 4,
		RightUp = 5,
		KeyDown = 6,
		KeyUp = 7,
		Wheel = 8,
		TextCharacter = 9,
	}

	public enum InputDiagnosticEvent : int {
		Queued = 0,
		Sent = 1,
		RejectedAuthority = 2,
		RejectedFreshness = 3,
		RejectedFocus = 4,
		RejectedRevision = 5,
		RejectedDisplay = 6,
		Released = 7,
	}

	public enum MessageType : byte {
		Hello = 1,
		Poll = 2,
		Frame = 3,
		RequestControl = 4,
		Status = 5,
		Input = 6,
		Release = 7,
		Stop = 8,
		DesktopFailure = 9,
		RequestVoice = 10,
		RequestMicrophone = 11,
		Voice = 12,
		Audio = 13,
		RevokeScope = 14,
		DisplayQuality = 15,
		FileOffer = 16,
		FileReply = 17,
		FileChunk = 18,
		FileFinish = 19,
		FileCancel = 20,
		SelectDisplay = 21,
		RequestClipboard = 22,
		ClipboardRead = 23,
		ClipboardWrite = 24,
		ClipboardText = 25,
		ClipboardReply = 26,
		RequestPermissions = 27,
		ChatPoll = 28,
		ChatReply = 29,
	}

	/// <summary>
	/// None is the zero value, so an unset failure field reads as no failure.
	/// </summary>
	public enum NativeAccountTransportFailure : int {
		None = 0,
		Timeout = 1,
		NameResolution = 2,
		Connect = 3,
		ConnectionClosed = 4,
		Send = 5,
		Receive = 6,
		Tls = 7,
		Cancelled = 8,
		Other = 9,
	}

	public enum PermissionScope : byte {
		View = 1,
		Control = 2,
		Voice = 3,
		Microphone = 4,
		Clipboard = 5,
	}

	public enum VoiceAction : byte {
		Text = 1,
		Enter = 2,
		Backspace = 3,
		ScrollUp = 4,
		ScrollDown = 5,
		Click = 6,
		DoubleClick = 7,
		RightClick = 8,
	}
}
