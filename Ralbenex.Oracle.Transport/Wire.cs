using System;
using System.IO;

namespace Ralbenex.Oracle.Transport {
	/// <summary>
	/// One framed message. Data is never null once read from the wire.
	/// </summary>
	public sealed class Packet {
		public MessageType Type;
		public byte[] Data;
	}

	/// <summary>
	/// Message framing shared by HostEngine and ControllerClient: a 5-byte header (byte type,
	/// Int32 little-endian payload length) followed by the payload. For example Poll is
	/// 02 00 00 00 00.
	/// </summary>
	public static class Wire {
		public const int HeaderBytes = 5;
		/// <summary>
		/// The largest payload either side accepts. A frame is the 60-byte status plus one JPEG,
		/// so a screen image must stay under MaxPayload - 60 bytes.
		/// </summary>
		public const int MaxPayload = 8 * 1024 * 1024;

		/// <summary>
		/// Header and payload go out in one write, followed by a flush, so a message is never split
		/// between writes of other threads. The copy is wiped afterwards.
		/// </summary>
		public static void Send(Stream stream, MessageType type, byte[] data) {
			if (data == null) data = new byte[0];
			if (data.Length > MaxPayload) throw new InvalidDataException("Message exceeds its size limit.");
			byte[] frame = new byte[HeaderBytes + data.Length];
			try {
				frame[0] = (byte)type;
				frame[1] = (byte)data.Length; frame[2] = (byte)(data.Length >> 8); frame[3] = (byte)(data.Length >> 16); frame[4] = (byte)(data.Length >> 24);
				Buffer.BlockCopy(data, 0, frame, HeaderBytes, data.Length);
				stream.Write(frame, 0, frame.Length);
				stream.Flush();
			} finally { Array.Clear(frame, 0, frame.Length); }
		}

		/// <summary>
		/// Reads until the whole message has arrived. The length is bounded before allocating, and
		/// a type with no MessageType member is refused. A stream that ends early, even between
		/// messages, throws EndOfStreamException.
		/// </summary>
		public static Packet Read(Stream stream) {
			byte[] header = ReadExactly(stream, HeaderBytes);
			MessageType type = (MessageType)header[0];
			if (!Enum.IsDefined(typeof(MessageType), type)) throw new InvalidDataException("Unknown message type.");
			int length = header[1] | header[2] << 8 | header[3] << 16 | header[4] << 24;
			if (length < 0 || length > MaxPayload) throw new InvalidDataException("Message length outside bounds.");
			return new Packet { Type = type, Data = ReadExactly(stream, length) };
		}

		static byte[] ReadExactly(Stream stream, int count) {
			byte[] buffer = new byte[count];
			for (int offset = 0; offset < count; ) {
				int read = stream.Read(buffer, offset, count - offset);
				if (read <= 0) throw new EndOfStreamException();
				offset += read;
			}
			return buffer;
		}

		public static byte[] Encode(Action<BinaryWriter> write) {
			using (var memory = new MemoryStream())
			using (var writer = new BinaryWriter(memory)) {
				write(writer);
				writer.Flush();
				return memory.ToArray();
			}
		}

		/// <summary>
		/// The reader must consume the payload exactly: bytes left over are refused, and reading
		/// past the end throws EndOfStreamException.
		/// </summary>
		public static void Decode(byte[] data, Action<BinaryReader> read) {
			if (data == null) throw new InvalidDataException("Missing payload.");
			using (var memory = new MemoryStream(data, false))
			using (var reader = new BinaryReader(memory)) {
				read(reader);
				if (memory.Position != memory.Length) throw new InvalidDataException("Unexpected trailing bytes.");
			}
		}

		public static void RequireEmpty(Packet packet) {
			if (packet.Data == null || packet.Data.Length != 0) throw new InvalidDataException("Unexpected payload.");
		}
	}
}
