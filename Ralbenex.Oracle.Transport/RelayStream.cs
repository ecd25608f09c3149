using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ralbenex.Oracle.Transport {
	/// <summary>
	/// A byte stream between a host and a controller through the gateway's relay room
	/// (wss://gateway/oracle/r/&lt;32 hex&gt;). The bytes are the peers' own mutual TLS, so the
	/// gateway only forwards.
	/// Relay protocol (the gateway implements the same):
	/// 1. WebSocket upgrade GET &lt;endpoint&gt; with "Authorization: Bearer &lt;token&gt;" (the room's
	///    hostKey or controllerKey) and "X-Oracle-Relay-Role: host" or "controller". The gateway
	///    answers 401/403 for a wrong token or role, 404 for an unknown or expired room and 409 when
	///    that role is already connected.
	/// 2. When both roles are connected the gateway sends the text message "paired" to each. Connect
	///    returns on it; until then it blocks, and a closed socket or expired room fails it.
	/// 3. After that only binary messages: each Write is one message, forwarded verbatim and in
	///    order. Read hands out a message's bytes across calls and returns 0 at an orderly close.
	/// 4. When either side closes, the gateway closes the other.
	/// Failures surface as IOException. Dispose unblocks a pending Connect, Read or Write.
	/// </summary>
	public sealed class RelayStream : Stream {
		public const string PairedMessage = "paired";
		public const int MaxEndpointLength = 512;
		private const int HandshakeMilliseconds = 15000;
		private readonly object gate = new object();
		private readonly object writeGate = new object();
		private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
		private ClientWebSocket socket;
		private volatile bool paired, closed, disposed;

		public RelayStream() { ReadTimeout = Timeout.Infinite; WriteTimeout = Timeout.Infinite; }

		/// <summary>
		/// Absolute, at most 512 characters, no user info, query or fragment; wss to any host, ws
		/// only to this computer, so key material never travels to a remote plaintext relay. Paths
		/// are checked by the callers.
		/// </summary>
		public static void ValidateEndpoint(Uri endpoint) {
			if (endpoint == null || !endpoint.IsAbsoluteUri || endpoint.OriginalString.Length > MaxEndpointLength || string.IsNullOrEmpty(endpoint.Host) ||
				endpoint.UserInfo.Length != 0 || endpoint.OriginalString.IndexOfAny(new[] { '?', '#' }) >= 0)
				throw new ArgumentException("Enter a relay address such as wss://gateway.example/oracle.");
			if (endpoint.Scheme != "wss" && !(endpoint.Scheme == "ws" && endpoint.IsLoopback))
				throw new ArgumentException("The relay address must use wss:// (ws:// only on this computer).");
		}

		/// <summary>
		/// Joins the relay room and blocks until the other peer is there. One connection per
		/// instance.
		/// </summary>
		public void Connect(Uri endpoint, string token, bool host) {
			ValidateEndpoint(endpoint);
			if (!SessionInvitation.ValidKey(token)) throw new ArgumentException("Invalid relay credential.");
			ClientWebSocket current;
			lock (gate) {
				if (disposed) throw new ObjectDisposedException("RelayStream");
				if (socket != null) throw new InvalidOperationException("Use a fresh relay for each session.");
				current = socket = new ClientWebSocket();
			}
			try {
				current.Options.SetRequestHeader("Authorization", "Bearer " + token);
				current.Options.SetRequestHeader("X-Oracle-Relay-Role", host ? "host" : "controller");
				Wait(current.ConnectAsync(endpoint, cancellation.Token), HandshakeMilliseconds, "connection");
				byte[] buffer = new byte[64]; int length = 0;
				while (true) {
					var result = Wait(current.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), cancellation.Token), Timeout.Infinite, "pairing");
					if (result.MessageType == WebSocketMessageType.Close) throw new IOException("The relay room closed before the peer joined.");
					length += result.Count;
					if (result.MessageType != WebSocketMessageType.Text || (!result.EndOfMessage && length == buffer.Length)) throw new IOException("Unexpected relay pairing message.");
					if (result.EndOfMessage) break;
				}
				if (Encoding.UTF8.GetString(buffer, 0, length) != PairedMessage) throw new IOException("Unexpected relay pairing message.");
				paired = true;
			} catch (Exception error) {
				throw Failure(error, "pairing");
			}
		}

		T Wait<T>(Task<T> task, int timeout, string operation) { Wait((Task)task, timeout, operation); return task.Result; }

		void Wait(Task task, int timeout, string operation) {
			try {
				if (!task.Wait(timeout)) { Abort(); throw new IOException("Relay " + operation + " timed out."); }
			} catch (AggregateException error) { throw Failure(error.InnerException ?? error, operation); }
		}

		Exception Failure(Exception error, string operation) {
			if (error is IOException) return error;
			if (disposed) return new IOException("Relay closed.", error);
			return new IOException("Relay " + operation + " failed: " + error.Message, error);
		}

		ClientWebSocket Paired() {
			if (disposed) throw new ObjectDisposedException("RelayStream");
			if (!paired) throw new InvalidOperationException("The relay is not paired.");
			return socket;
		}

		public override int Read(byte[] buffer, int offset, int count) {
			if (buffer == null || offset < 0 || count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException("count");
			ClientWebSocket current = Paired();
			if (count == 0 || closed) return 0;
			try {
				while (true) {
					var result = Wait(current.ReceiveAsync(new ArraySegment<byte>(buffer, offset, count), CancellationToken.None), ReadTimeout, "read");
					if (result.MessageType == WebSocketMessageType.Close) { closed = true; return 0; }
					if (result.MessageType != WebSocketMessageType.Binary) { Abort(); throw new IOException("Unexpected relay message."); }
					if (result.Count > 0) return result.Count;
				}
			} catch (Exception error) { throw Failure(error, "read"); }
		}

		public override void Write(byte[] buffer, int offset, int count) {
			if (buffer == null || offset < 0 || count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException("count");
			ClientWebSocket current = Paired();
			if (count == 0) return;
			try { lock (writeGate) Wait(current.SendAsync(new ArraySegment<byte>(buffer, offset, count), WebSocketMessageType.Binary, true, CancellationToken.None), WriteTimeout, "write"); }
			catch (Exception error) { throw Failure(error, "write"); }
		}

		public override void Flush() { }
		public override bool CanRead { get { return !disposed; } }
		public override bool CanWrite { get { return !disposed; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanTimeout { get { return true; } }
		public override int ReadTimeout { get; set; }
		public override int WriteTimeout { get; set; }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }

		void Abort() {
			ClientWebSocket current;
			lock (gate) current = socket;
			try { if (current != null) current.Abort(); } catch (Exception) { }
		}

		/// <summary>
		/// Sends a close when the socket is open (waiting at most one second for it to go out),
		/// then aborts, which fails any operation still pending.
		/// </summary>
		protected override void Dispose(bool disposing) {
			ClientWebSocket current;
			lock (gate) { if (disposed) return; disposed = true; current = socket; }
			try {
				cancellation.Cancel();
				if (current != null) {
					try { if (current.State == WebSocketState.Open || current.State == WebSocketState.CloseReceived) current.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000); }
					catch (Exception) { }
					try { current.Abort(); current.Dispose(); } catch (Exception) { }
				}
			} finally { base.Dispose(disposing); }
		}
	}
}
