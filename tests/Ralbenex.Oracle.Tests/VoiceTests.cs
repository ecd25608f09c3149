using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Ralbenex.Oracle.App;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    /// <summary>
    /// Voice input and microphone chat from the controller's session broker to a host engine
    /// through a room of the stand-in gateway: what the host applies to its desktop and plays on its speaker.
    /// </summary>
    public sealed class VoiceTests
    {
        private readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();
        private readonly FrameDesktop desktop = new FrameDesktop();
        private readonly RecordingSpeaker speaker = new RecordingSpeaker();
        private readonly Dictionary<PermissionScope, bool> answers = new Dictionary<PermissionScope, bool>();

        /// <summary>A desktop that hands out one real JPEG frame and records the input it is given.</summary>
        private sealed class FrameDesktop : IDesktopAdapter, IQualityDesktopAdapter
        {
            private readonly byte[] image = ScreenJpeg.Encode(new Bitmap(32, 32), 80, 65536);
            public readonly List<string> Events = new List<string>();
            public byte[] Capture() { return image; }
            public void Apply(InputAction action, int a, int b) { lock (Events) Events.Add(action + " " + a + "," + b); }
            public void ReleaseAll() { }
            public void SetDisplayQuality(DisplayQuality quality) { }
            public void Dispose() { }
        }

        private sealed class RecordingSpeaker : IPcmSpeaker
        {
            public int Bytes;
            public bool Available { get { return true; } }
            public void Write(byte[] pcm) { lock (this) Bytes += pcm.Length; }
            public void Stop() { }
            public void Dispose() { }
        }

        /// <summary>
        /// Runs the queued UI work on this thread (the broker's UI thread) until the condition holds.
        /// </summary>
        private void Pump(Func<bool> until)
        {
            TestUi.Pump(ui, until, () => "the session");
        }

        /// <summary>The host answers each permission prompt from answers (view is always allowed).</summary>
        private void Session(Action<HostEngine, SessionBroker> run)
        {
            var room = TestGateway.Room();
            using (var host = new HostEngine(TestIdentities.Host, TestIdentities.ControllerPin, desktop,
                (pin, scope, token) => { lock (answers) return scope == PermissionScope.View || answers.ContainsKey(scope) && answers[scope]; },
                message => { }, speaker, true, null, false, false, true))
            {
                // The broker is stopped, not disposed: disposing would dispose the shared identity.
                var controller = new SessionBroker(ui.Add, message => { }, () => { }, frame => { }, DisplayQuality.Balanced, TestIdentities.Controller);
                try
                {
                    host.StartRelay(new Uri(room.Endpoint), room.HostKey);
                    controller.Connect(TestGateway.Invitation(room));
                    Pump(() => controller.FrameAvailable);
                    run(host, controller);
                }
                finally { controller.Stop(); }
            }
        }

        private void Grant(SessionBroker controller, PermissionScope scope, bool allow, Func<bool> granted)
        {
            lock (answers) answers[scope] = allow;
            controller.RequestPermission(scope);
            Pump(() => controller.RequestPending == null && controller.FrameFresh && granted() == allow);
        }

        [Fact]
        public void SpokenClickLandsAtTheVoicePointerAndDictationTypesOnTheHost()
        {
            Session((host, controller) =>
            {
                Grant(controller, PermissionScope.Voice, true, () => controller.Voice);
                // Without a voice pointer a spoken click is refused before it is sent.
                var error = Record.Exception(() => controller.SendVoice(new VoiceInput { Action = VoiceAction.Click }));
                Assert.Equal("Point at the remote target before saying click.", error.Message);
                controller.VoicePointer(30000, 40000);
                controller.SendVoice(new VoiceInput { Action = VoiceAction.Click });
                controller.SendVoice(new VoiceInput { Action = VoiceAction.Text, Text = "hi" });
                Pump(() => { lock (desktop.Events) return desktop.Events.Count >= 5; });
                Assert.Equal(new[] { "Move 30000,40000", "LeftDown 30000,40000", "LeftUp 30000,40000", "TextCharacter 104,0", "TextCharacter 105,0" }, desktop.Events);
            });
        }

        [Fact]
        public void MicrophoneChatReachesTheHostSpeakerOnlyAfterTheHostGrantsIt()
        {
            Session((host, controller) =>
            {
                Grant(controller, PermissionScope.Microphone, false, () => controller.Microphone);
                var error = Record.Exception(() => controller.StartMicrophone());
                Assert.Equal("The host must separately approve microphone voice chat first.", error.Message);
                Assert.Equal(0, speaker.Bytes);

                Grant(controller, PermissionScope.Microphone, true, () => controller.Microphone);
                controller.StartMicrophone();
                Assert.True(controller.MicrophoneSending);
                // The stand-in microphone fills a 3200-byte buffer every 100 ms.
                Pump(() => { lock (speaker) return speaker.Bytes >= 6400; });
                controller.StopMicrophone();
                Assert.False(controller.MicrophoneSending);
            });
        }

        [Fact]
        public void HostRevokingVoiceOrMicrophoneStopsThemOnTheController()
        {
            Session((host, controller) =>
            {
                Grant(controller, PermissionScope.Voice, true, () => controller.Voice);
                Grant(controller, PermissionScope.Microphone, true, () => controller.Microphone);
                int revoked = 0;
                controller.VoiceRevoked = () => revoked++;
                controller.StartMicrophone();
                host.RevokePermission(PermissionScope.Microphone);
                Pump(() => !controller.MicrophoneSending && !controller.Microphone);
                host.RevokePermission(PermissionScope.Voice);
                Pump(() => revoked > 0 && !controller.Voice);
            });
        }
    }
}
