using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ralbenex.Oracle.Transport;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    public sealed class TransportTests
    {
        private static byte[] Frame(byte type, int length, params byte[] payload)
        {
            return new[] { type }.Concat(BitConverter.GetBytes(length)).Concat(payload).ToArray();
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

        [Fact]
        public void RelayEndpointsAreAbsoluteWssOrLoopbackWsWithoutExtrasAndAtMost512Characters()
        {
            RelayStream.ValidateEndpoint(new Uri("wss://gateway.example/oracle"));
            RelayStream.ValidateEndpoint(new Uri("ws://127.0.0.1:9000/oracle"));
            foreach (var refused in new[] { new Uri("/oracle", UriKind.Relative), new Uri("wss://gateway.example/" + new string('a', 491)), new Uri("wss://user:secret@gateway.example/oracle"),
                new Uri("wss://gateway.example/oracle?room=1"), new Uri("ws://gateway.example/oracle") })
                Assert.Throws<ArgumentException>(() => RelayStream.ValidateEndpoint(refused));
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
        public void VoiceInputOutsideItsRulesIsRefusedAndTheHostRefusesToReadIt()
        {
            Assert.False(new VoiceInput { Action = VoiceAction.Text, Text = "tab\there" }.Valid());
            Assert.False(new VoiceInput { Action = VoiceAction.RightClick, X = 65536 }.Valid());
            Assert.False(new VoiceInput { Action = (VoiceAction)9 }.Valid());
            // The host refuses a command that would not pass Valid.
            byte[] invalid = Wire.Encode(w => { w.Write((byte)VoiceAction.Enter); w.Write(0); w.Write(0); w.Write((ushort)1); w.Write((byte)'x'); });
            Assert.Throws<InvalidDataException>(() => Wire.Decode(invalid, r => VoiceInput.Read(r)));
        }

        /// <summary>A host waiting in a room of the stand-in gateway for its peer stops waiting when disposed.</summary>
        [Fact]
        public void DisposeEndsARelayWaitForThePeer()
        {
            var room = TestGateway.Room();
            var waiting = new RelayStream();
            var connect = Task.Run(() => waiting.Connect(new Uri(room.Endpoint), room.HostKey, true));
            Assert.False(connect.Wait(300));
            waiting.Dispose();
            Assert.True(connect.ContinueWith(t => { }).Wait(5000));
            Assert.IsType<IOException>(connect.Exception.InnerException);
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
    }
}
