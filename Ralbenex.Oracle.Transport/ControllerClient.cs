/*
 * Runs the controller side of a remote desktop session. It opens one TCP or relay stream, wraps it
 * in mutual TLS, and authenticates with a Hello exchange. After that, requests and replies
 * alternate, and nearly every host reply carries a 60-byte status block that ReadStatus parses
 * into permission flags and epochs. Poll is the main loop call: it sends one queued file packet,
 * polls with an optional chat poll, drains burst input acknowledgements, and returns frame image
 * bytes or null while the desktop is paused. Writes are serialized by writeGate, chat state by
 * chatGate and connect/dispose by connectionGate, but reads are unlocked, so replies must be
 * consumed in the order their requests were written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Ralbenex.Oracle.Transport {
    /// <summary>
    /// Each instance serves one session: only one successful Connect or ConnectRelay is allowed,
    /// and a disposed instance rejects both.
    /// </summary>
    public sealed class ControllerClient : IDisposable {
        /// <summary>
        /// Limits the Input packets whose Status replies are still unread in burst mode. At 16
        /// outstanding, SendInput throws until a Poll or other exchange drains them.
        /// </summary>
        public const int MaxInputBurst = 16;
        public Action ChatAvailabilityChanged { get; set; }
        public Action<string> ChatReceived { get; set; }
        public Action<string> ChatSent { get; set; }
        public Action ChatSendRejected { get; set; }
        /// <summary>
        /// Guards chatAvailable and chatOutbox. Every chat event handler is read and invoked only
        /// after this lock is released.
        /// </summary>
        private readonly object chatGate = new object();
        private readonly SessionChatOutbox chatOutbox = new SessionChatOutbox();
        private readonly Stopwatch chatClock = Stopwatch.StartNew();
        /// <summary>
        /// issuedChatPoll numbers each chat poll with a rising value that the host's reply must
        /// echo. nextChatPollAt is the chatClock millisecond before which no new chat poll is sent.
        /// </summary>
        private long issuedChatPoll, nextChatPollAt;
        private bool chatAvailable;
        private volatile bool disposed;
        public bool ChatAvailable { get { lock (chatGate) return !disposed && chatAvailable; } }
        /// <summary>
        /// Returns false when disposed, when chat is unavailable, or when the outbox refuses the
        /// text.
        /// </summary>
        public bool TryQueueChat(string text) { lock (chatGate) return !disposed && chatAvailable && chatOutbox.TryQueue(text); }
        /// <summary>
        /// Disposal forces availability to false. Queued text is cleared whenever chat is
        /// unavailable, so it is discarded rather than held until chat returns. The event fires
        /// only when the stored value actually flips.
        /// </summary>
        private void SetChatAvailability(bool available) {
            lock (chatGate) {
                available &= !disposed; if (!available) chatOutbox.Clear();
                if (chatAvailable == available) return; chatAvailable = available;
            }
            var handler = ChatAvailabilityChanged; if (handler != null) handler();
        }
        /// <summary>
        /// Adds a chat poll at most once per 250 ms, and only for sessions SessionChat.Advertises
        /// accepts. For example, polls at 0, 100 and 300 ms carry chat at 0 and 300 only. request
        /// stays 0 when no chat poll is sent, and PollAfterInput then expects no ChatReply.
        /// </summary>
        private void SendPollWithChat(out long request, out string outgoing) {
            request = 0; outgoing = null; var now = chatClock.ElapsedMilliseconds;
            if (SessionChat.Advertises(SessionId) && now >= nextChatPollAt) {
                nextChatPollAt = now + 250; request = ++issuedChatPoll;
                // Takes at most one outbox entry per chat poll and hands it to the caller, so
                // ReadChatReply can later report it as sent or rejected. Nothing is taken while
                // chat is unavailable.
                lock (chatGate) outgoing = chatAvailable ? chatOutbox.Take() : null;
            }
            lock (writeGate) {
                if (request == 0) { Wire.Send(tls, MessageType.Poll, new byte[0]); return; }
                // Copies the out parameters into locals because C# lambdas cannot capture out
                // parameters.
                long current = request; string text = outgoing;
                var data = Wire.Encode(writer => { writer.Write(SessionId.ToByteArray()); writer.Write(current); SessionChat.WriteText(writer, text); });
                // Both packets are built in one buffer and reach the TLS stream in a single write
                // and flush, so PollAfterInput reads the ChatReply before the poll's own answer.
                // The finally zeroes the encoded chat payload.
                try { using (var combined = new MemoryStream(data.Length + 10)) { Wire.Send(combined, MessageType.ChatPoll, data); Wire.Send(combined, MessageType.Poll, new byte[0]); combined.WriteTo(tls); tls.Flush(); } }
                finally { Array.Clear(data, 0, data.Length); }
            }
        }
        /// <summary>
        /// Rejects a reply that names another session or a different request number, so a stale or
        /// reordered reply cannot be applied. Any result byte above Limited is also rejected.
        /// </summary>
        private void ReadChatReply(Packet packet, long request, string outgoing) {
            if (packet.Type != MessageType.ChatReply) throw new InvalidDataException("Invalid chat reply.");
            SessionChatResult result = SessionChatResult.Unavailable; string incoming = null;
            try { Wire.Decode(packet.Data, reader => {
                if (new Guid(reader.ReadBytes(16)) != SessionId || reader.ReadInt64() != request) throw new InvalidDataException("Chat reply has the wrong session or order.");
                result = (SessionChatResult)reader.ReadByte(); if (result > SessionChatResult.Limited) throw new InvalidDataException("Invalid chat reply result.");
                // An Unavailable result may never carry text. Only Accepted or Limited replies
                // can deliver a message.
                incoming = SessionChat.ReadText(reader); if (result == SessionChatResult.Unavailable && incoming != null) throw new InvalidDataException("Unavailable chat carried a message.");
            }); } finally { Array.Clear(packet.Data, 0, packet.Data.Length); }
            // Any result other than Unavailable keeps chat on. Incoming text is delivered only if
            // chat is still available after this update.
            SetChatAvailability(result != SessionChatResult.Unavailable);
            var receivedHandler = ChatReceived; if (incoming != null && receivedHandler != null && ChatAvailable) receivedHandler(incoming);
            // There is nothing to report when no text went out or the client was disposed
            // meanwhile.
            if (outgoing == null || disposed) return;
            // Only Accepted counts as sent. Limited and Unavailable both raise ChatSendRejected
            // for the text that went out.
            if (result == SessionChatResult.Accepted) { var sentHandler = ChatSent; if (sentHandler != null) sentHandler(outgoing); }
            else { var rejectedHandler = ChatSendRejected; if (rejectedHandler != null) rejectedHandler(); }
        }

        public Action PermissionsChanged { get; set; }
        /// <summary>
        /// The first status block sets this, and later status blocks must repeat the same value.
        /// </summary>
        public Guid SessionId { get; private set; }
        public bool HasControl { get; private set; }
        public bool DesktopPaused { get; private set; }
        public bool HasClipboard { get; private set; }
        public long ClipboardEpoch { get; private set; }

        public bool HasVoice {
            get { return voiceAllowed; }
            private set { voiceAllowed = value; }
        }
        public bool HasMicrophone {
            get { return microphoneAllowed; }
            private set { microphoneAllowed = value; }
        }

        public SharedDisplay[] SharedDisplays { get; private set; }
        public int DisplaySelection { get; private set; }
        /// <summary>
        /// The epochs are revision numbers from the host's status. Clipboard, voice, audio and
        /// input packets carry the epoch last read, tying each packet to the grant state the client
        /// saw.
        /// </summary>
        public long DisplayEpoch { get; private set; }
        public long ControlEpoch { get; private set; }
        public long VoiceEpoch { get; private set; }
        public long MicrophoneEpoch { get; private set; }

        public string ConnectionStage { get; private set; }
        public Action<string> Progress { get; set; }
        private void Stage(string value) { ConnectionStage = value; var handler = Progress; if (handler != null) handler(value); }

        // Cancellation intentionally shuts the socket down to release both
        // blocking reads and writes. Once shutdown starts, this object must be
        // discarded; disposal then unblocks any caller still waiting for the
        // socket and prevents a stale controller from reconnecting later.
        private readonly object connectionGate = new object();
        private readonly object writeGate = new object();
        private TcpClient client;
        private RelayStream relay;
        private SslStream tls;
        /// <summary>
        /// SendAudio rereads HasMicrophone inside writeGate. The volatile field makes a clear made
        /// on another thread visible to that recheck.
        /// </summary>
        private volatile bool voiceAllowed, microphoneAllowed;
        /// <summary>
        /// Incremented for every clipboard, voice, audio and input packet. Authenticate resets it
        /// to 0.
        /// </summary>
        private long sequence;
        private bool inputBurst;
        /// <summary>
        /// Counts the Status replies still owed for Input packets written in burst mode.
        /// DrainInputResponses must read them before any other reply.
        /// </summary>
        private int pendingInputResponses;

        /// <summary>
        /// Accepts only addresses HostEngine.PrivateAddress approves. The socket is created under
        /// connectionGate so a concurrent Dispose can see and close it. The connect attempt waits
        /// at most 5000 ms.
        /// </summary>
        public void Connect(IPAddress address, int port, X509Certificate2 identity, string pin) {
            if (!HostEngine.PrivateAddress(address)) throw new ArgumentException("This milestone supports private IPv4 LAN/VPN addresses only.");
            lock (connectionGate) {
                if (disposed) throw new ObjectDisposedException("ControllerClient");
                if (client != null || relay != null) throw new InvalidOperationException("Use a fresh controller for each session.");
                client = new TcpClient { NoDelay = true };
            }
            Stage("TCP connection");
            IAsyncResult pending = client.BeginConnect(address, port, null, null);
            using (pending.AsyncWaitHandle) {
                // The timed-out client stays assigned, so this instance still cannot be reused for
                // another connection.
                if (!pending.AsyncWaitHandle.WaitOne(5000)) { client.Close(); throw new IOException("Connection timed out."); }
                client.EndConnect(pending);
            }
            Authenticate(client.GetStream(), identity, pin);
        }

        /// <summary>
        /// Uses the same single-use guard as Connect, but pairs a RelayStream through endpoint and
        /// token and runs TLS over that relay.
        /// </summary>
        public void ConnectRelay(Uri endpoint, string token, X509Certificate2 identity, string pin) {
            lock (connectionGate) {
                if (disposed) throw new ObjectDisposedException("ControllerClient");
                if (client != null || relay != null) throw new InvalidOperationException("Use a fresh controller for each session.");
                relay = new RelayStream();
            }
            Stage("relay pairing");
            relay.Connect(endpoint, token, false);
            Authenticate(relay, identity, pin);
        }

        /// <summary>
        /// Opens TLS with the identity and pin, then sends a Hello whose payload is the int 5 as 4
        /// bytes. The read timeout is 190 s while the host decides on viewing, and drops to 15 s
        /// afterwards. The Hello reply holds a 60-byte status block followed by the shared display
        /// list.
        /// </summary>
        private void Authenticate(Stream stream, X509Certificate2 identity, string pin) {
            Stage("mutual TLS verification");
            tls = Identity.OpenTls(stream, identity, pin, false);
            tls.ReadTimeout = 190000;
            Stage("verified TLS; waiting for host viewing authorization");
            Wire.Send(tls, MessageType.Hello, BitConverter.GetBytes(5));
            Packet response = ReadResponse(); if (response.Type != MessageType.Hello) throw new InvalidDataException();
            Wire.Decode(response.Data, reader => { var status = reader.ReadBytes(60); if (status.Length != 60) throw new InvalidDataException(); ReadStatus(status); SharedDisplays = SharedDisplay.ReadList(reader); });
            DisplaySelection = 1;
            sequence = 0; tls.ReadTimeout = 15000;
            Stage("viewing granted");
        }

        /// <summary>
        /// Status layout is a 16-byte session id, booleans for control, voice and microphone, then
        /// 64-bit epochs for control, voice, microphone and display, then the clipboard boolean and
        /// clipboard epoch: 16+3+32+1+8 = 60 bytes. Fields are assigned as they are read, so a
        /// throw on a bad epoch leaves earlier fields changed. PermissionsChanged fires only after
        /// a full parse.
        /// </summary>
        private void ReadStatus(byte[] data) {
            Wire.Decode(data, r => {
                byte[] identity = r.ReadBytes(16);
                if (identity.Length != 16) throw new InvalidDataException();
                Guid sessionIdentity = new Guid(identity);
                // A status naming a different session is rejected once an id is known.
                if (SessionId != Guid.Empty && SessionId != sessionIdentity) throw new InvalidDataException("Session substitution rejected.");
                SessionId = sessionIdentity;
                HasControl = r.ReadBoolean();
                HasVoice = r.ReadBoolean();
                HasMicrophone = r.ReadBoolean();
                ControlEpoch = r.ReadInt64();
                VoiceEpoch = r.ReadInt64();
                MicrophoneEpoch = r.ReadInt64();
                DisplayEpoch = r.ReadInt64();
                HasClipboard = r.ReadBoolean();
                ClipboardEpoch = r.ReadInt64();
                if (ClipboardEpoch < 0) throw new InvalidDataException("Invalid clipboard revision.");
                if (DisplayEpoch < 1) throw new InvalidDataException("Invalid display revision.");
            });
            var change = PermissionsChanged; if (change != null) change();
        }

        /// <summary>
        /// Highest count of outstanding burst acknowledgements ever reached. It is only raised,
        /// never reset.
        /// </summary>
        public int MaximumInputInFlight { get; private set; }

        /// <summary>
        /// Permitted only after authentication, before disposal, outside a burst and with no
        /// acknowledgements outstanding.
        /// </summary>
        public void BeginInputBurst() {
            if (tls == null || disposed || inputBurst || pendingInputResponses != 0) throw new InvalidOperationException("Input burst is unavailable.");
            inputBurst = true;
        }

        /// <summary>
        /// Only clears the flag. Outstanding acknowledgements stay counted until the next exchange
        /// or poll drains them.
        /// </summary>
        public void EndInputBurst() { inputBurst = false; }

        public bool HasPendingInput { get { return pendingInputResponses != 0; } }

        /// <summary>
        /// Reads one Status per outstanding burst Input packet, in send order, and applies each. On
        /// any failure the count is zeroed and all four permission flags are cleared before
        /// rethrowing.
        /// </summary>
        private void DrainInputResponses() {
            try {
                while (pendingInputResponses > 0) {
                    Packet response = ReadResponse();
                    if (response.Type != MessageType.Status) throw new InvalidDataException("Invalid input acknowledgement.");
                    pendingInputResponses--;
                    ReadStatus(response.Data);
                }
            } catch {
                pendingInputResponses = 0;
                HasClipboard = HasMicrophone = HasVoice = HasControl = false;
                throw;
            }
        }

        /// <summary>
        /// Draining first makes the next reply read belong to this request. Only the send is under
        /// writeGate. Any failure clears the permission flags.
        /// </summary>
        private Packet Exchange(MessageType type, byte[] data) {
            try {
                DrainInputResponses();
                lock (writeGate) Wire.Send(tls, type, data);
                return ReadResponse();
            } catch {
                HasClipboard = HasMicrophone = HasVoice = HasControl = false;
                throw;
            }
        }

        /// <summary>
        /// Same as Exchange, except the payload is encoded from the writer callback inside
        /// writeGate.
        /// </summary>
        private Packet ExchangeGenerated(MessageType type, Action<BinaryWriter> write) {
            try {
                DrainInputResponses();
                lock (writeGate) Wire.Send(tls, type, Wire.Encode(write));
                return ReadResponse();
            } catch {
                HasClipboard = HasMicrophone = HasVoice = HasControl = false;
                throw;
            }
        }

        /// <summary>
        /// A DesktopFailure packet can arrive in place of any expected reply. It clears the
        /// permission flags and surfaces as the decoded DesktopFailureException.
        /// </summary>
        private Packet ReadResponse() {
            Packet response = Wire.Read(tls);
            if (response.Type == MessageType.DesktopFailure) {
                HasClipboard = HasMicrophone = HasVoice = HasControl = false;
                throw DesktopFailureException.Decode(response.Data);
            }
            return response;
        }

        /// <summary>
        /// Raises the timeout to 190 s while waiting for local approval. The finally restores the
        /// earlier timeout but swallows disposal and IO errors from a torn-down stream, so the
        /// original exception propagates.
        /// </summary>
        public void RequestControl() {
            int originalTimeout = tls.ReadTimeout;
            tls.ReadTimeout = 190000;
            Stage("waiting for local host keyboard/mouse approval");
            try {
                Packet response = Exchange(MessageType.RequestControl, new byte[0]);
                if (response.Type != MessageType.Status) throw new InvalidDataException();
                ReadStatus(response.Data);
                Stage(HasControl ? "keyboard/mouse approved locally" : "viewing only; control not approved");
            } finally { try { tls.ReadTimeout = originalTimeout; } catch (ObjectDisposedException) { } catch (IOException) { } }
        }

        /// <summary>
        /// The mask is checked by PermissionBatch, sent as a single byte, and uses the same
        /// long-timeout pattern as RequestControl.
        /// </summary>
        public void RequestPermissions(int mask) {
            PermissionBatch.Validate(mask);
            int originalTimeout = tls.ReadTimeout;
            tls.ReadTimeout = 190000;
            Stage("waiting for host permission checklist review");
            try {
                Packet response = Exchange(MessageType.RequestPermissions, new[] { (byte)mask });
                if (response.Type != MessageType.Status) throw new InvalidDataException();
                ReadStatus(response.Data);
                Stage("permission checklist reviewed");
            } finally { try { tls.ReadTimeout = originalTimeout; } catch (ObjectDisposedException) { } catch (IOException) { } }
        }

        /// <summary>
        /// Control is routed to RequestControl. Voice, Microphone and Clipboard each map to their
        /// own request message, and every other scope throws.
        /// </summary>
        public void RequestPermission(PermissionScope scope) {
            if (scope == PermissionScope.Control) { RequestControl(); return; }
            if (scope != PermissionScope.Voice && scope != PermissionScope.Microphone && scope != PermissionScope.Clipboard) throw new ArgumentOutOfRangeException("scope");
            int originalTimeout = tls.ReadTimeout;
            tls.ReadTimeout = 190000;
            Stage(scope == PermissionScope.Clipboard ? "waiting for separate host clipboard approval" : (scope == PermissionScope.Voice ? "waiting for separate host voice input approval" : "waiting for separate host microphone voice chat approval"));
            try {
                MessageType type = scope == PermissionScope.Clipboard ? MessageType.RequestClipboard : (scope == PermissionScope.Voice ? MessageType.RequestVoice : MessageType.RequestMicrophone);
                Packet response = Exchange(type, new byte[0]);
                if (response.Type != MessageType.Status) throw new InvalidDataException();
                ReadStatus(response.Data);
            } finally { try { tls.ReadTimeout = originalTimeout; } catch (ObjectDisposedException) { } catch (IOException) { } }
        }

        /// <summary>
        /// The range check relies on Control through Clipboard being contiguous enum values. The
        /// scope is sent as one byte.
        /// </summary>
        public void RevokePermission(PermissionScope scope) {
            if (scope < PermissionScope.Control || scope > PermissionScope.Clipboard) throw new ArgumentOutOfRangeException("scope");
            Packet response = Exchange(MessageType.RevokeScope, new[] { (byte)scope });
            if (response.Type != MessageType.Status) throw new InvalidDataException();
            ReadStatus(response.Data);
        }

        /// <summary>
        /// Sends the session id, the next sequence and the clipboard epoch captured before sending,
        /// with text appended for writes. After the leading status is applied, a missing grant or a
        /// changed epoch throws, so a revoked or renewed grant yields no data. A ClipboardReply
        /// must be exactly 61 bytes with a result byte of 0 to 2, and only 0 succeeds; for example,
        /// a trailing byte of 1 throws IOException.
        /// </summary>
        private Packet ClipboardExchange(MessageType type, string text) {
            if (!HasClipboard) throw new InvalidOperationException("Approve clipboard text separately first.");
            long expected = ClipboardEpoch;
            var response = ExchangeGenerated(type, w => { w.Write(SessionId.ToByteArray()); w.Write(++sequence); w.Write(expected); if (type == MessageType.ClipboardWrite) ClipboardText.Write(w, text); });
            if (response.Type != MessageType.ClipboardText && response.Type != MessageType.ClipboardReply) throw new InvalidDataException("Unexpected clipboard response.");
            if (response.Data.Length < 60 + 1) throw new InvalidDataException("Invalid clipboard response.");
            byte[] status = new byte[60]; Buffer.BlockCopy(response.Data, 0, status, 0, status.Length);
            ReadStatus(status);
            if (!HasClipboard || ClipboardEpoch != expected) throw new IOException("Clipboard permission ended. Nothing was copied locally.");
            if (response.Type == MessageType.ClipboardReply) { if (response.Data.Length != 61 || response.Data[60] > 2) throw new InvalidDataException("Invalid clipboard result."); if (response.Data[60] != 0) throw new IOException("Clipboard text is unavailable, too large or busy. Try again."); }
            return response;
        }

        public void WriteClipboard(string text) { ClipboardText.Validate(text); var reply = ClipboardExchange(MessageType.ClipboardWrite, text); if (reply.Type != MessageType.ClipboardReply) throw new InvalidDataException(); }
        /// <summary>
        /// The text payload is everything after the 60-byte status. It is decoded from a copy that
        /// is zeroed afterwards.
        /// </summary>
        public string ReadClipboard() { var reply = ClipboardExchange(MessageType.ClipboardRead, null); if (reply.Type != MessageType.ClipboardText) throw new InvalidDataException(); string text = null; byte[] clipboard = new byte[reply.Data.Length - 60]; Buffer.BlockCopy(reply.Data, 60, clipboard, 0, clipboard.Length); try { Wire.Decode(clipboard, r => text = ClipboardText.Read(r)); return text; } finally { Array.Clear(clipboard, 0, clipboard.Length); } }

        /// <summary>
        /// The payload carries both VoiceEpoch and DisplayEpoch. The reply status is applied.
        /// </summary>
        public void SendVoice(VoiceInput voice) {
            if (!HasVoice || voice == null || !voice.Valid()) throw new InvalidOperationException("Voice input is not permitted.");
            var response = ExchangeGenerated(MessageType.Voice, w => { w.Write(SessionId.ToByteArray()); w.Write(++sequence); w.Write(VoiceEpoch); w.Write(DisplayEpoch); voice.Write(w); });
            if (response.Type != MessageType.Status) throw new InvalidDataException();
            ReadStatus(response.Data);
        }

        /// <summary>
        /// pcm must be 2 to 3200 bytes long and an even length. No reply is read for audio, so
        /// these packets never add to the replies Poll or Exchange must consume.
        /// </summary>
        public void SendAudio(byte[] pcm) {
            if (!HasMicrophone || pcm == null || pcm.Length < 2 || pcm.Length > 3200 || pcm.Length % 2 != 0) throw new InvalidOperationException("Microphone forwarding is not permitted.");
            lock (writeGate) {
                if (!HasMicrophone) throw new InvalidOperationException("Microphone forwarding is not permitted.");
                Wire.Send(tls, MessageType.Audio, Wire.Encode(w => { w.Write(SessionId.ToByteArray()); w.Write(++sequence); w.Write(MicrophoneEpoch); w.Write(pcm); }));
            }
        }

        public void Release() {
            Packet response = Exchange(MessageType.Release, new byte[0]);
            if (response.Type != MessageType.Status) throw new InvalidDataException();
            ReadStatus(response.Data);
        }

        /// <summary>
        /// The id goes out as a single byte. DisplaySelection changes only after the host's status
        /// has been parsed without error.
        /// </summary>
        public void SelectDisplay(int id) {
            if (SharedDisplays == null || id < 0 || id > SharedDisplays.Length) throw new InvalidDataException("The host did not share this display.");
            Packet response = Exchange(MessageType.SelectDisplay, new[] { (byte)id });
            if (response.Type != MessageType.Status) throw new InvalidDataException();
            ReadStatus(response.Data);
            DisplaySelection = id;
        }

        /// <summary>
        /// DisplayProfile.For is called with its result discarded, before anything is sent.
        /// </summary>
        public void SetDisplayQuality(DisplayQuality quality) {
            DisplayProfile.For(quality);
            Packet response = Exchange(MessageType.DisplayQuality, new[] { (byte)quality });
            if (response.Type != MessageType.Status) throw new InvalidDataException();
            ReadStatus(response.Data);
        }

        /// <summary>
        /// Writes DisplayQuality plus the optional RequestControl and RequestClipboard in one
        /// flushed batch, then reads one Status per packet in send order; both flags true means
        /// three replies. The read timeout is not raised here. Any failure clears the permission
        /// flags.
        /// </summary>
        public void ConfigureTrustedViewer(DisplayQuality quality, bool requestControl, bool requestClipboard) {
            DisplayProfile.For(quality);
            if (tls == null || disposed || inputBurst || pendingInputResponses != 0) throw new InvalidOperationException("Trusted viewer setup is unavailable.");
            Stage("configuring the enrolled display and access");
            try {
                using (var batch = new MemoryStream(16)) {
                    Wire.Send(batch, MessageType.DisplayQuality, new[] { (byte)quality });
                    var empty = new byte[0];
                    if (requestControl) Wire.Send(batch, MessageType.RequestControl, empty);
                    if (requestClipboard) Wire.Send(batch, MessageType.RequestClipboard, empty);
                    lock (writeGate) { batch.WriteTo(tls); tls.Flush(); }
                }
                int expected = 1 + (requestControl ? 1 : 0) + (requestClipboard ? 1 : 0);
                for (int response = 0; response < expected; response++) {
                    Packet status = ReadResponse();
                    if (status.Type != MessageType.Status) throw new InvalidDataException("Invalid trusted viewer setup response.");
                    ReadStatus(status.Data);
                }
            } catch { HasClipboard = HasMicrophone = HasVoice = HasControl = false; throw; }
        }

        /// <summary>
        /// Poll sends at most one outgoing file packet per call and hands incoming file packets to
        /// this peer. Dispose disposes it.
        /// </summary>
        public readonly FileTransferPeer Files = new FileTransferPeer();

        /// <summary>
        /// A queued file packet is sent and acknowledged before polling. A file packet (FileOffer
        /// through FileCancel) arriving in place of the poll answer is passed to Files, and a plain
        /// Poll is sent again without chat.
        /// </summary>
        public byte[] Poll() {
            Packet file = Files.Next();
            if (file != null) { Packet fileResponse = Exchange(file.Type, file.Data); if (fileResponse.Type != MessageType.Status) throw new InvalidDataException(); ReadStatus(fileResponse.Data); }
            Packet response = PollAfterInput();
            if (response.Type >= MessageType.FileOffer && response.Type <= MessageType.FileCancel) {
                Files.Receive(response); response = Exchange(MessageType.Poll, new byte[0]); }
            // A bare Status means the desktop is paused. It must grant no permissions, chat is
            // turned off, and null is returned instead of an image.
            if (response.Type == MessageType.Status) {
                ReadStatus(response.Data);
                if (HasControl || HasVoice || HasMicrophone || HasClipboard) throw new InvalidDataException("Unsafe paused-desktop status.");
                DesktopPaused = true; SetChatAvailability(false); return null;
            }
            // A frame needs at least 61 bytes: the first 60 are status and the remainder is
            // returned as the image. For example, a 1060-byte frame yields a 1000-byte image.
            DesktopPaused = false; if (response.Type != MessageType.Frame || response.Data.Length < 61) throw new InvalidDataException("Invalid screen frame.");
            byte[] status = new byte[60]; Buffer.BlockCopy(response.Data, 0, status, 0, 60); ReadStatus(status);
            byte[] image = new byte[response.Data.Length - 60]; Buffer.BlockCopy(response.Data, 60, image, 0, image.Length);
            return image;
        }

        /// <summary>
        /// Read order mirrors write order: burst acknowledgements written before this poll come
        /// first, then the ChatReply if a chat poll went out, then the poll's answer. Any failure
        /// turns chat off and clears the permission flags.
        /// </summary>
        private Packet PollAfterInput() {
            try {
                long request; string outgoing; SendPollWithChat(out request, out outgoing); DrainInputResponses();
                if (request != 0) ReadChatReply(ReadResponse(), request, outgoing);
                return ReadResponse();
            } catch {
                SetChatAvailability(false); HasClipboard = HasMicrophone = HasVoice = HasControl = false; throw;
            }
        }

        /// <summary>
        /// Outside a burst, outstanding acknowledgements are drained and the call waits for a
        /// Status. Inside a burst, the packet is written without reading and counted. With 16
        /// outstanding, a 17th throws until the next poll drains them. The payload binds
        /// ControlEpoch and DisplayEpoch.
        /// </summary>
        public void SendInput(InputAction action, int a, int b) {
            if (!inputBurst) DrainInputResponses();
            if (!HasControl || !LiveSession.ValidateInput(action, a, b)) throw new InvalidOperationException("Input is not permitted.");
            Action<BinaryWriter> generate = w => { w.Write(SessionId.ToByteArray()); w.Write(++sequence); w.Write(ControlEpoch); w.Write(DisplayEpoch); w.Write((byte)action); w.Write(a); w.Write(b); };
            if (inputBurst) {
                if (pendingInputResponses >= MaxInputBurst) throw new InvalidOperationException("Input burst is full. Poll before sending more input.");
                try { lock (writeGate) Wire.Send(tls, MessageType.Input, Wire.Encode(generate)); pendingInputResponses++; MaximumInputInFlight = Math.Max(MaximumInputInFlight, pendingInputResponses); }
                catch { HasClipboard = HasMicrophone = HasVoice = HasControl = false; throw; }
                return;
            }
            var response = ExchangeGenerated(MessageType.Input, generate);
            if (response.Type != MessageType.Status) throw new InvalidDataException();
            ReadStatus(response.Data);
        }

        /// <summary>
        /// A second call returns at once. Files, the permission flags and the socket or relay are
        /// handled under connectionGate. Chat is switched off after that lock is released, so
        /// ChatAvailabilityChanged runs outside it.
        /// </summary>
        public void Dispose() {
            lock (connectionGate) { if (disposed) return; disposed = true; Files.Dispose(); HasClipboard = HasMicrophone = HasVoice = HasControl = false; if (client != null) client.Close(); if (relay != null) relay.Dispose(); }
            SetChatAvailability(false);
        }
    }
}
