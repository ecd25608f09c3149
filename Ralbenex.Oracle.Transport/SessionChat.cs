/*
 * Validates, encodes and rate-limits short chat messages. Validate runs on both the write and read
 * paths, so text written by WriteText or returned by ReadText has passed it. SessionChatOutbox
 * holds up to eight messages and asks a SessionChatLimit, which allows four per one-second window,
 * before queuing each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Ralbenex.Oracle.Transport {
	public static class SessionChat {
		public const int MaxCharacters = 1024;
		public const int MaxBytes = 4096;
		internal const int RequestOverhead = 26;
		internal const int ReplyOverhead = 27;
		internal const int MessagesPerSecond = 4;
		/// <summary>
		/// Throws on invalid input, so an unpaired surrogate fails instead of being replaced.
		/// </summary>
		private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

		public static string Validate(string text) {
			if (string.IsNullOrWhiteSpace(text) || text.Length > MaxCharacters) throw new InvalidDataException("Enter 1–1,024 characters of chat text.");
			foreach (char character in text) {
				// Rejects control characters other than newline, carriage return and tab, and the
				// Unicode bidirectional marks, embeddings, overrides and isolates.
				bool allowed = (!char.IsControl(character) || character == '\n' || character == '\r' || character == '\t')
					&& character != '\u061C' && character != '\u200E' && character != '\u200F'
					&& (character < '\u202A' || character > '\u202E')
					&& (character < '\u2066' || character > '\u2069');
				if (!allowed) throw new InvalidDataException("Chat text contains unsupported formatting characters.");
			}
			try {
				if (Utf8.GetByteCount(text) > MaxBytes) throw new InvalidDataException("Chat text exceeds its byte limit.");
			} catch (EncoderFallbackException) {
				throw new InvalidDataException("Chat text must be valid Unicode.");
			}
			return text;
		}

		/// <summary>
		/// Keeps the low nibble of byte 7 and sets its high nibble to 8, e.g. 0x4B becomes 0x8B;
		/// Advertises checks that nibble and the top two bits of byte 8.
		/// </summary>
		internal static Guid NewAdvertisedId() {
			byte[] bytes = Guid.NewGuid().ToByteArray();
			bytes[7] = (byte)(bytes[7] & 15 | 128);
			return new Guid(bytes);
		}

		internal static bool Advertises(Guid id) {
			byte[] bytes = id.ToByteArray();
			return (bytes[7] & 240) == 128 && (bytes[8] & 192) == 128;
		}

		internal static void WriteText(BinaryWriter writer, string text) {
			if (text == null) {
				writer.Write((ushort)0);
				return;
			}
			byte[] bytes = Utf8.GetBytes(Validate(text));
			try {
				writer.Write((ushort)bytes.Length);
				writer.Write(bytes);
			} finally {
				Array.Clear(bytes, 0, bytes.Length);
			}
		}

		/// <summary>
		/// Zero length reads as null, matching how WriteText writes null; lengths over MaxBytes are
		/// refused before reading, a short read throws, and the decoded text is checked again by
		/// Validate.
		/// </summary>
		internal static string ReadText(BinaryReader reader) {
			int length = reader.ReadUInt16();
			if (length == 0) return null;
			if (length > MaxBytes) throw new InvalidDataException("Chat text exceeds its byte limit.");
			byte[] bytes = reader.ReadBytes(length);
			try {
				if (bytes.Length != length) throw new EndOfStreamException();
				return Validate(Utf8.GetString(bytes));
			} catch (DecoderFallbackException) {
				throw new InvalidDataException("Chat text must be valid Unicode.");
			} finally {
				Array.Clear(bytes, 0, bytes.Length);
			}
		}
	}

	internal sealed class SessionChatOutbox {
		private const int QueueLimit = 8;
		private readonly Queue<string> pending = new Queue<string>();
		private readonly SessionChatLimit rate = new SessionChatLimit();

		/// <summary>
		/// Invalid text throws; false means the queue is full or the rate limit refused, and the
		/// limit is only charged when the queue has room.
		/// </summary>
		public bool TryQueue(string text) {
			SessionChat.Validate(text);
			if (pending.Count >= QueueLimit || !rate.Allow()) return false;
			pending.Enqueue(text);
			return true;
		}

		public string Take() {
			return pending.Count == 0 ? null : pending.Dequeue();
		}

		public void Clear() {
			pending.Clear();
		}
	}

	public sealed class SessionChatLimit {
		private readonly Stopwatch clock = Stopwatch.StartNew();
		private long windowStart;
		private int count;

		/// <summary>
		/// Fixed window: calls at 0, 100, 200 and 300 ms pass, one at 400 ms fails, and a call 1000
		/// ms after the window start opens a new window.
		/// </summary>
		public bool Allow() {
			long now = clock.ElapsedMilliseconds;
			if (now - windowStart >= 1000L) {
				windowStart = now;
				count = 0;
			}
			if (count >= SessionChat.MessagesPerSecond) return false;
			count++;
			return true;
		}
	}

	internal enum SessionChatResult : byte {
		Unavailable = 0,
		Accepted = 1,
		Limited = 2,
	}
}
