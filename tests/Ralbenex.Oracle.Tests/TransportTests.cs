using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ralbenex.Oracle.Transport;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    /// <summary>
    /// A relay room on loopback speaking the protocol documented in RelayStream.cs: Bearer key per
    /// role, "paired" once both are in, then every frame forwarded to the other side. Mono's
    /// HttpListener has no WebSocket support, so the upgrade and the frames are handled here.
    /// </summary>
    internal sealed class LoopbackRelay : IDisposable
    {
        public static readonly string HostKey = new string('a', 64), ControllerKey = new string('b', 64);
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Dictionary<string, Stream> roles = new Dictionary<string, Stream>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        public readonly Uri Endpoint;

        public LoopbackRelay()
        {
            listener.Start();
            Endpoint = new Uri("ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/oracle/r/" + new string('0', 32));
            new Thread(() => { try { while (true) { var client = listener.AcceptTcpClient(); lock (clients) clients.Add(client); new Thread(() => Join(client)) { IsBackground = true }.Start(); } } catch (SocketException) { } }) { IsBackground = true }.Start();
        }

        private void Join(TcpClient client)
        {
            Stream stream = client.GetStream();
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var line = new StringBuilder();
            for (int b; (b = stream.ReadByte()) >= 0; )
            {
                if (b != '\n') { if (b != '\r') line.Append((char)b); continue; }
                if (line.Length == 0) break;
                string text = line.ToString(); int colon = text.IndexOf(':');
                if (colon > 0) headers[text.Substring(0, colon).Trim()] = text.Substring(colon + 1).Trim();
                line.Clear();
            }
            string role, key, auth;
            headers.TryGetValue("X-Oracle-Relay-Role", out role); headers.TryGetValue("Sec-WebSocket-Key", out key); headers.TryGetValue("Authorization", out auth);
            if (key == null || auth != "Bearer " + (role == "host" ? HostKey : role == "controller" ? ControllerKey : "-"))
            { Send(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"); client.Close(); return; }
            string accept;
            using (var sha = System.Security.Cryptography.SHA1.Create()) accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Send(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            Stream host, controller;
            lock (roles) { roles[role] = stream; if (roles.Count < 2) return; host = roles["host"]; controller = roles["controller"]; }
            foreach (var side in new[] { host, controller }) WriteFrame(side, 0x81, Encoding.ASCII.GetBytes("paired"));
            new Thread(() => Pump(host, controller)) { IsBackground = true }.Start();
            Pump(controller, host);
        }

        private static void Send(Stream stream, string text) { byte[] bytes = Encoding.ASCII.GetBytes(text); stream.Write(bytes, 0, bytes.Length); }

        /// <summary>
        /// Reads one masked client frame and writes it unmasked to the other side; a close frame
        /// is forwarded and ends the direction.
        /// </summary>
        private static void Pump(Stream from, Stream to)
        {
            try
            {
                var reader = new BinaryReader(from);
                while (true)
                {
                    byte first = reader.ReadByte(), second = reader.ReadByte();
                    long length = second & 127;
                    if (length == 126) length = reader.ReadByte() << 8 | reader.ReadByte();
                    else if (length == 127) { length = 0; for (int i = 0; i < 8; i++) length = length << 8 | reader.ReadByte(); }
                    byte[] mask = (second & 128) != 0 ? reader.ReadBytes(4) : new byte[4];
                    byte[] payload = reader.ReadBytes((int)length);
                    for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                    WriteFrame(to, first, payload);
                    if ((first & 15) == 8) return;
                }
            }
            catch (Exception) { try { to.Dispose(); } catch (Exception) { } }
        }

        private static void WriteFrame(Stream to, byte first, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte(first);
            if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
            else if (payload.Length < 65536) { frame.WriteByte(126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
            else { frame.WriteByte(127); for (int i = 7; i >= 0; i--) frame.WriteByte((byte)((long)payload.Length >> (8 * i))); }
            frame.Write(payload, 0, payload.Length);
            lock (to) frame.WriteTo(to);
        }

        public void Dispose() { listener.Stop(); lock (clients) foreach (var client in clients) client.Close(); }
    }

    /// <summary>
    /// Hands out at most one byte per Read, so framing must loop until a message is whole.
    /// </summary>
    internal sealed class TrickleStream : MemoryStream
    {
        public TrickleStream(byte[] data) : base(data) { }
        public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 1)); }
    }

    public sealed class TransportTests
    {
        private static byte[] Frame(byte type, int length, params byte[] payload)
        {
            return new[] { type }.Concat(BitConverter.GetBytes(length)).Concat(payload).ToArray();
        }

        [Fact]
        public void WireFramesAreTypeLengthPayloadAndReadWhole()
        {
            var stream = new MemoryStream();
            Wire.Send(stream, MessageType.Hello, BitConverter.GetBytes(5));
            Wire.Send(stream, MessageType.Poll, new byte[0]);
            Assert.Equal(new byte[] { 1, 4, 0, 0, 0, 5, 0, 0, 0, 2, 0, 0, 0, 0 }, stream.ToArray());

            var trickle = new TrickleStream(stream.ToArray());
            var hello = Wire.Read(trickle);
            Assert.Equal(MessageType.Hello, hello.Type);
            Assert.Equal(BitConverter.GetBytes(5), hello.Data);
            Assert.Empty(Wire.Read(trickle).Data);
            Assert.Throws<EndOfStreamException>(() => Wire.Read(trickle));
        }

        [Fact]
        public void WireRefusesUnknownTypesOutOfBoundLengthsTruncationAndTrailingBytes()
        {
            Assert.Throws<InvalidDataException>(() => Wire.Read(new MemoryStream(Frame(0, 0))));
            Assert.Throws<InvalidDataException>(() => Wire.Read(new MemoryStream(Frame(30, 0))));
            Assert.Throws<InvalidDataException>(() => Wire.Read(new MemoryStream(Frame(3, -1))));
            Assert.Throws<InvalidDataException>(() => Wire.Read(new MemoryStream(Frame(3, Wire.MaxPayload + 1))));
            Assert.Throws<EndOfStreamException>(() => Wire.Read(new MemoryStream(Frame(3, 4, 1, 2))));

            // DesktopFailureException.Decode goes through Wire.Decode, which must consume everything.
            Assert.Throws<InvalidDataException>(() => Wire.Decode(new byte[9], r => r.ReadInt64()));
            Assert.Throws<EndOfStreamException>(() => Wire.Decode(new byte[4], r => r.ReadInt64()));
            Assert.Throws<InvalidDataException>(() => Wire.RequireEmpty(new Packet { Type = MessageType.Poll, Data = new byte[1] }));
        }

        [Theory]
        [InlineData("wss://gateway.example/oracle", true)]
        [InlineData("wss://gateway.example:8443/oracle/r/0123456789abcdef0123456789abcdef", true)]
        [InlineData("ws://127.0.0.1:9000/oracle", true)]
        [InlineData("ws://localhost/oracle", true)]
        [InlineData("ws://gateway.example/oracle", false)]
        [InlineData("ws://192.168.1.5/oracle", false)]
        [InlineData("https://gateway.example/oracle", false)]
        [InlineData("wss://user:secret@gateway.example/oracle", false)]
        [InlineData("wss://gateway.example/oracle?room=1", false)]
        [InlineData("wss://gateway.example/oracle#room", false)]
        public void RelayEndpointsAreWssOrLoopbackWsWithoutExtras(string endpoint, bool accepted)
        {
            var error = Record.Exception(() => RelayStream.ValidateEndpoint(new Uri(endpoint)));
            if (accepted) Assert.Null(error); else Assert.IsType<ArgumentException>(error);
        }

        [Fact]
        public void RelayEndpointsAreAbsoluteAndAtMost512Characters()
        {
            Assert.Throws<ArgumentException>(() => RelayStream.ValidateEndpoint(new Uri("/oracle", UriKind.Relative)));
            Assert.Throws<ArgumentException>(() => RelayStream.ValidateEndpoint(new Uri("wss://gateway.example/" + new string('a', 491))));
            // GatewayRoom builds its rooms API address only from a valid endpoint.
            Assert.Throws<ArgumentException>(() => GatewayRoom.Create(new Uri("ws://gateway.example/oracle"), new string('a', 64)));
        }

        [Fact]
        public void SavedFullAccessConsentKeepsOnlyTheSelectedChecklistItems()
        {
            var consent = new DeviceProfileConsent(DeviceAccessProfile.AttendedFull);
            consent.RecordViewDecision(true, PermissionBatch.Control);
            Assert.True(consent.SavedDecision(PermissionScope.Control));
            Assert.False(consent.SavedDecision(PermissionScope.Clipboard));
            // Full access covers control and clipboard only, so voice is outside the request.
            Assert.Throws<InvalidDataException>(() => consent.RecordViewDecision(true, PermissionBatch.Voice));
            Assert.Throws<InvalidDataException>(() => PermissionBatch.Validate(PermissionBatch.None));
            Assert.Throws<InvalidDataException>(() => PermissionBatch.Validate(16));
        }

        [Fact]
        public void VoiceCommandsRoundTripAndReplayAsDesktopInput()
        {
            var click = new VoiceInput { Action = VoiceAction.DoubleClick, X = 10, Y = 20 };
            VoiceInput read = null;
            Wire.Decode(Wire.Encode(click.Write), r => read = VoiceInput.Read(r));
            var desktop = new RecordingDesktop();
            read.Apply(desktop);
            Assert.Equal(new[] { "Move 10,20", "LeftDown 10,20", "LeftUp 10,20", "LeftDown 10,20", "LeftUp 10,20" }, desktop.Events);
            Assert.Equal(desktop.Events.Count, read.Cost);

            Assert.False(new VoiceInput { Action = VoiceAction.Text, Text = "tab\there" }.Valid());
            Assert.False(new VoiceInput { Action = VoiceAction.RightClick, X = 65536 }.Valid());
            Assert.False(new VoiceInput { Action = (VoiceAction)9 }.Valid());
            // The host refuses a command that would not pass Valid.
            byte[] invalid = Wire.Encode(w => { w.Write((byte)VoiceAction.Enter); w.Write(0); w.Write(0); w.Write((ushort)1); w.Write((byte)'x'); });
            Assert.Throws<InvalidDataException>(() => Wire.Decode(invalid, r => VoiceInput.Read(r)));
        }

        [Fact]
        public void RelaySessionPairsHostAndControllerThroughTheRoom()
        {
            var desktop = new RecordingDesktop();
            using (var relay = new LoopbackRelay())
            using (var host = new HostEngine(TestIdentities.Host, TestIdentities.ControllerPin, desktop, (pin, scope, token) => true, message => { }, null))
            using (var client = new ControllerClient())
            {
                host.StartRelay(relay.Endpoint, LoopbackRelay.HostKey);
                client.ConnectRelay(relay.Endpoint, LoopbackRelay.ControllerKey, TestIdentities.Controller, TestIdentities.HostPin);
                Assert.Equal(desktop.Image, client.Poll());
            }
        }

        [Fact]
        public void RelayRefusesAWrongKeyAndDisposeEndsAWaitForThePeer()
        {
            using (var relay = new LoopbackRelay())
            {
                using (var wrong = new RelayStream())
                    Assert.Throws<IOException>(() => wrong.Connect(relay.Endpoint, LoopbackRelay.ControllerKey, true));

                var waiting = new RelayStream();
                var connect = Task.Run(() => waiting.Connect(relay.Endpoint, LoopbackRelay.HostKey, true));
                Assert.False(connect.Wait(300));
                waiting.Dispose();
                Assert.True(connect.ContinueWith(t => { }).Wait(5000));
                Assert.IsType<IOException>(connect.Exception.InnerException);
            }
        }

        private static readonly string HostPin = new string('A', 64), ControllerPin = new string('B', 64);

        private static NativeUnattendedPolicy Policy()
        {
            return new NativeUnattendedPolicy { Id = new string('1', 64), OwnerUid = "owner", Host = HostPin, Controller = ControllerPin, HostName = "Host", ControllerName = "Desk",
                Revision = 2, Screens = new[] { "1", "2" }, Layout = new string('c', 64), AllowControl = true, ExpiresAt = NativeAccountClient.Now + 3600000, Enabled = true };
        }

        [Fact]
        public void UnattendedAdmissionMustMatchTheSavedPolicyAndGrantNoMore()
        {
            long now = NativeAccountClient.Now;
            Func<NativeUnattendedAuthorization> admission = () => new NativeUnattendedAuthorization { PolicyId = new string('1', 64), OwnerUid = "owner", Host = HostPin, Controller = ControllerPin,
                Revision = 2, Screens = new[] { "1", "2" }, Layout = new string('c', 64), AllowControl = true, PolicyExpiresAt = now + 3600000, AuthorizationId = new string('d', 64),
                AuthenticatedAt = now - 1000, SessionExpiresAt = now + 600000 };
            admission().Validate(Policy(), now);

            var wider = admission(); wider.AllowClipboard = true;
            var revised = admission(); revised.Revision = 3;
            var otherScreens = admission(); otherScreens.Screens = new[] { "2", "1" };
            var ended = admission(); ended.SessionExpiresAt = now - 1;
            foreach (var refused in new[] { wider, revised, otherScreens, ended })
                Assert.Throws<InvalidDataException>(() => refused.Validate(Policy(), now));
            var paused = Policy(); paused.Enabled = false;
            Assert.Throws<InvalidDataException>(() => admission().Validate(paused, now));
        }

        [Fact]
        public void SavedTrustedHostPolicyRoundTripsThroughItsJsonAndStaysBoundToThisHost()
        {
            var local = new NativeUnattendedLocal { Version = 1, Policy = Policy(), EnrollmentId = new string('e', 64), EnrollmentExpiresAt = NativeAccountClient.Now + 300000,
                Nonce = new string('f', 64), AllowActivation = true, LastAuthorizationId = new string('d', 64) };
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var saved = serializer.Deserialize<NativeUnattendedLocal>(serializer.Serialize(local));
            saved.Validate(HostPin);
            Assert.Equal(new string('d', 64), saved.LastAuthorizationId);
            Assert.True(saved.Policy.SameScope(local.Policy));
            Assert.Equal("pending", saved.ApprovalState(NativeAccountClient.Now, null));
            Assert.True(saved.CanFinishApprovedPolicy(Policy(), NativeAccountClient.Now));
            Assert.Throws<InvalidDataException>(() => saved.Validate(ControllerPin));
        }

        [Fact]
        public void DeviceIdentityIsStoredOnceAndLoadedAgain()
        {
            using (var loaded = Identity.LoadOrCreate(TestIdentities.HostDirectory))
            {
                Assert.True(loaded.HasPrivateKey);
                Assert.Equal(TestIdentities.HostPin, Identity.Fingerprint(loaded));
                Assert.True(Identity.AcceptPeer(loaded, TestIdentities.HostPin));
            }
        }
    }
}
