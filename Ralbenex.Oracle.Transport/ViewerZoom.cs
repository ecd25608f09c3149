/*
 * Lists the allowed viewer zoom levels, where 0 means fit, with labels and stepping.
 */
using System;

namespace Ralbenex.Oracle.Transport {
	public static class ViewerZoom {
		public static int[] Levels {
			// Returns a new array on each call, so a caller changing it cannot change the allowed
			// levels.
			get { return new int[] { 0, 25, 50, 75, 100, 125, 150, 200, 300, 400 }; }
		}

		public static bool Valid(int value) {
			foreach (int level in Levels) {
				if (value == level) return true;
			}
			return false;
		}

		public static void Validate(int value) {
			if (!Valid(value)) throw new ArgumentOutOfRangeException("zoom", "Choose Fit or a supported zoom level up to 400%.");
		}

		public static string Label(int value) {
			Validate(value);
			switch (value) {
				case 0:
					return "Fit display";
				case 100:
					return "100% · actual pixels";
				default:
					return value + "%";
			}
		}

		/// <summary>
		/// Fit steps as if from 100, and the index is clamped to 1–9, so Fit is never returned:
		/// Step(0, 1) gives 125 and Step(25, -1) stays 25.
		/// </summary>
		public static int Step(int current, int direction) {
			Validate(current);
			int[] levels = Levels;
			int index = Array.IndexOf(levels, current == 0 ? 100 : current);
			return levels[Math.Max(1, Math.Min(levels.Length - 1, index + (direction > 0 ? 1 : -1)))];
		}
	}
}
