using System;
using System.IO;

namespace Ralbenex.Oracle.Transport {
	/// <summary>
	/// A permission checklist as a bit mask: bit i stands for PermissionScope i+2, so Control is 1,
	/// Voice 2, Microphone 4 and Clipboard 8. View is never part of a checklist.
	/// </summary>
	public static class PermissionBatch {
		public const int None = 0;
		public const int Control = 1;
		public const int Voice = 2;
		public const int Microphone = 4;
		public const int Clipboard = 8;
		public const int All = Control | Voice | Microphone | Clipboard;

		public static int Bit(PermissionScope scope) {
			if (scope < PermissionScope.Control || scope > PermissionScope.Clipboard) throw new ArgumentOutOfRangeException("scope");
			return 1 << ((int)scope - 2);
		}

		/// <summary>
		/// A request names at least one item and only known items.
		/// </summary>
		public static int Validate(int mask) {
			if (mask <= None || (mask & ~All) != 0) throw new InvalidDataException("Invalid permission checklist.");
			return mask;
		}

		/// <summary>
		/// Returns selected when it holds only items of allowed; an empty selection is a refusal
		/// and passes. Anything outside allowed throws.
		/// </summary>
		public static int Subset(int allowed, int selected) {
			if (selected < None || (selected & ~(allowed & All)) != 0) throw new InvalidDataException("Permission selection outside the request.");
			return selected;
		}

		/// <summary>
		/// Keeps the granted items that were requested and whose revision did not move while the
		/// checklist was open. revisions and current hold one entry per bit.
		/// </summary>
		public static int Current(int selected, int granted, long[] revisions, long[] current) {
			if (revisions == null || current == null || revisions.Length != 4 || current.Length != 4) throw new ArgumentException("One revision per checklist item is required.");
			int result = granted & selected & All;
			for (int i = 0; i < 4; i++)
				if (revisions[i] != current[i]) result &= ~(1 << i);
			return result;
		}
	}
}
