using System;
using System.IO;
using System.Text;

namespace Ralbenex.Oracle.Transport {
	/// <summary>
	/// One recognized voice command. Text carries the typed words (Action Text only); X and Y are
	/// the normalized 0..65535 pointer position of the click actions and zero otherwise.
	/// Wire layout: u8 action · i32 x · i32 y · u16 byte count · UTF-8 text (count 0 = no text).
	/// </summary>
	public sealed class VoiceInput {
		/// <summary>
		/// Each character costs one unit of the host's 240-per-second input budget, and a command
		/// over budget ends the session, so one phrase stays well below it.
		/// </summary>
		public const int MaxTextCharacters = 100;
		private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

		public VoiceAction Action { get; set; }
		public string Text { get; set; }
		public int X { get; set; }
		public int Y { get; set; }

		static bool Pointer(VoiceAction action) {
			return action == VoiceAction.Click || action == VoiceAction.DoubleClick || action == VoiceAction.RightClick;
		}

		/// <summary>
		/// Budget units charged by LiveSession: one per desktop event Apply produces.
		/// </summary>
		public int Cost {
			get {
				switch (Action) {
					case VoiceAction.Text: return Text == null ? 1 : Math.Max(1, Text.Length);
					case VoiceAction.Enter: case VoiceAction.Backspace: return 2;
					case VoiceAction.Click: case VoiceAction.RightClick: return 3;
					case VoiceAction.DoubleClick: return 5;
					default: return 1;
				}
			}
		}

		public bool Valid() {
			if (!Enum.IsDefined(typeof(VoiceAction), Action)) return false;
			if (Action == VoiceAction.Text) {
				if (string.IsNullOrEmpty(Text) || Text.Length > MaxTextCharacters || X != 0 || Y != 0) return false;
				foreach (char character in Text) if (!LiveSession.ValidTextCharacter(character)) return false;
				return true;
			}
			if (Text != null) return false;
			return Pointer(Action) ? X >= 0 && X <= 65535 && Y >= 0 && Y <= 65535 : X == 0 && Y == 0;
		}

		public void Write(BinaryWriter writer) {
			if (!Valid()) throw new InvalidDataException("Invalid voice input.");
			writer.Write((byte)Action); writer.Write(X); writer.Write(Y);
			byte[] text = Text == null ? new byte[0] : Utf8.GetBytes(Text);
			writer.Write((ushort)text.Length); writer.Write(text);
		}

		/// <summary>
		/// The text length is bounded before reading, and anything that does not pass Valid throws.
		/// </summary>
		public static VoiceInput Read(BinaryReader reader) {
			var value = new VoiceInput { Action = (VoiceAction)reader.ReadByte(), X = reader.ReadInt32(), Y = reader.ReadInt32() };
			int length = reader.ReadUInt16();
			if (length > MaxTextCharacters * 3) throw new InvalidDataException("Voice text outside bounds.");
			byte[] bytes = reader.ReadBytes(length);
			if (bytes.Length != length) throw new EndOfStreamException();
			try { value.Text = length == 0 ? null : Utf8.GetString(bytes); }
			catch (DecoderFallbackException) { throw new InvalidDataException("Invalid voice text encoding."); }
			if (!value.Valid()) throw new InvalidDataException("Invalid voice input.");
			return value;
		}

		/// <summary>
		/// Replays the command as ordinary desktop input: typed text one character at a time, keys
		/// as press and release, scrolling as one wheel step, clicks at X,Y.
		/// </summary>
		public void Apply(IDesktopAdapter desktop) {
			if (!Valid()) throw new InvalidDataException("Invalid voice input.");
			switch (Action) {
				case VoiceAction.Text: foreach (char character in Text) desktop.Apply(InputAction.TextCharacter, character, 0); break;
				case VoiceAction.Enter: Key(desktop, 13); break;
				case VoiceAction.Backspace: Key(desktop, 8); break;
				case VoiceAction.ScrollUp: desktop.Apply(InputAction.Wheel, 120, 0); break;
				case VoiceAction.ScrollDown: desktop.Apply(InputAction.Wheel, -120, 0); break;
				case VoiceAction.RightClick: desktop.Apply(InputAction.Move, X, Y); desktop.Apply(InputAction.RightDown, X, Y); desktop.Apply(InputAction.RightUp, X, Y); break;
				default:
					desktop.Apply(InputAction.Move, X, Y);
					for (int i = Action == VoiceAction.DoubleClick ? 2 : 1; i > 0; i--) { desktop.Apply(InputAction.LeftDown, X, Y); desktop.Apply(InputAction.LeftUp, X, Y); }
					break;
			}
		}

		static void Key(IDesktopAdapter desktop, int key) {
			desktop.Apply(InputAction.KeyDown, key, 0);
			desktop.Apply(InputAction.KeyUp, key, 0);
		}
	}
}
