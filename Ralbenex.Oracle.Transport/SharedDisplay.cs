/*
 * Describes a shareable display and reads or writes a list of them in one layout: a count byte,
 * then per display an id byte, a length-prefixed label and two 32-bit sizes. Both directions
 * validate every entry and require ids to run 1, 2, 3 in list order.
 */
using System.IO;

namespace Ralbenex.Oracle.Transport {
	public sealed class SharedDisplay {
		public byte Id;
		public string Label;
		public int Width;
		public int Height;

		/// <summary>
		/// Ids 1–16, labels 1–80 characters with no control characters, and width and height
		/// 1–16384.
		/// </summary>
		public void Validate() {
			if (Id < 1 || Id > 16 || string.IsNullOrEmpty(Label) || Label.Length > 80 || Width < 1 || Width > 16384 || Height < 1 || Height > 16384) throw new InvalidDataException("Invalid shared display.");
			foreach (char character in Label) {
				if (char.IsControl(character)) throw new InvalidDataException("Invalid display label.");
			}
		}

		/// <summary>
		/// The count is checked before any byte is written; entries are then validated one at a
		/// time as they are written.
		/// </summary>
		public static void WriteList(BinaryWriter writer, SharedDisplay[] displays) {
			if (displays == null || displays.Length < 1 || displays.Length > 16) throw new InvalidDataException();
			writer.Write((byte)displays.Length);
			for (int index = 0; index < displays.Length; index++) {
				SharedDisplay display = displays[index];
				display.Validate();
				if (display.Id != index + 1) throw new InvalidDataException();
				writer.Write(display.Id);
				writer.Write(display.Label);
				writer.Write(display.Width);
				writer.Write(display.Height);
			}
		}

		public static SharedDisplay[] ReadList(BinaryReader reader) {
			int count = reader.ReadByte();
			if (count < 1 || count > 16) throw new InvalidDataException();
			SharedDisplay[] displays = new SharedDisplay[count];
			for (int index = 0; index < count; index++) {
				SharedDisplay display = new SharedDisplay { Id = reader.ReadByte(), Label = reader.ReadString(), Width = reader.ReadInt32(), Height = reader.ReadInt32() };
				display.Validate();
				if (display.Id != index + 1) throw new InvalidDataException();
				displays[index] = display;
			}
			return displays;
		}
	}
}
