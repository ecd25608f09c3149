/*
 * Drives SessionBroker as the host of a browser viewer without any page. Test code feeds it JSON
 * packets as the page would relay them, and every message the broker emits toward the page is
 * recorded as a dictionary. Work that the broker posts to its UI thread waits in a queue until
 * Pump runs it on the test thread, so a test waits for an emitted message by pumping. Decide gives
 * the local user's answer to each pending request. The real pointer position, read after input,
 * shows whether moves reached the display.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using Ralbenex.Oracle.App;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    /// <summary>
    /// A remote browser hosted by SessionBroker: the data-channel packets the page relays (BrowserPacket,
    /// BrowserChatSendResult) and what the broker emits back to the page.
    /// </summary>
    public sealed class BrowserTests
    {
        /// <summary>
        /// Receives the broker's UI work; nothing in it runs until Pump takes it.
        /// </summary>
        private readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();
        /// <summary>
        /// Locked wherever it is touched, since the broker may emit from other threads; each
        /// message is round-tripped through JSON so that anonymous objects become dictionaries
        /// readable by key.
        /// </summary>
        private readonly List<Dictionary<string, object>> emitted = new List<Dictionary<string, object>>();
        private readonly List<string> chat = new List<string>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// The first display the adapter reports; it is the only one offered, and its bounds give
        /// the corner the pointer should reach.
        /// </summary>
        private readonly LocalDisplay display = DesktopAdapter.AvailableDisplays()[0];

        /// <summary>
        /// Reads the pointer position that an accepted move produced.
        /// </summary>
        [DllImport("libwin32stand.so")]
        private static extern bool GetCursorPos(out Point point);

        private SessionBroker Start()
        {
            // Only the UI queue and the host identity matter here; the other callbacks do nothing.
            var broker = new SessionBroker(ui.Add, message => { }, () => { }, frame => { }, DisplayQuality.Balanced, TestIdentities.Host);
            broker.ChatMessage = (epoch, text, outgoing) => chat.Add((outgoing ? "out " : "in ") + text);
            // The controller pin and the single display are passed in, and every emitted message
            // is copied into emitted under its lock.
            broker.StartBrowserHost(TestIdentities.ControllerPin, new[] { display.Id },
                message => { lock (emitted) emitted.Add(json.Deserialize<Dictionary<string, object>>(json.Serialize(message))); }, null, new string('a', 64));
            return broker;
        }

        /// <summary>
        /// Newest emitted message of that type, or null if there is none; Packet then reads its
        /// packet field and throws if no such message was emitted.
        /// </summary>
        private Dictionary<string, object> Last(string type) { lock (emitted) return emitted.LastOrDefault(m => (string)m["type"] == type); }
        private Dictionary<string, object> Packet(string type) { return (Dictionary<string, object>)Last(type)["packet"]; }
        private void Send(SessionBroker broker, object packet) { broker.BrowserPacket(json.Serialize(packet)); }

        private void Pump(Func<bool> until)
        {
            TestUi.Pump(ui, until, () => "the browser session");
        }

        [Fact]
        public void BrowserViewerIsApprovedSeesFramesControlsThePointerChatsAndStops()
        {
            var broker = Start();
            try
            {
                // A ready packet opens a pending view request instead of starting viewing at once.
                Send(broker, new { type = "ready" });
                Assert.Equal("view", broker.PendingScope);
                // Before local approval a poll captures nothing.
                Send(broker, new { type = "poll" });
                broker.Decide(broker.PendingId, true);
                Assert.True(broker.Viewing);
                // Approval alone sends no frame; the poll made before it was not kept to be
                // answered later.
                Assert.Null(Last("browser-frame"));
                // Chat version 1 is opened here, which the control status below reports as
                // chatAvailable.
                Send(broker, new { type = "chat-ready", version = 1 });
                Send(broker, new { type = "poll" });
                // Capture runs through the UI queue, so the frame appears only once Pump has run
                // it.
                Pump(() => Last("browser-frame") != null);
                var frame = Last("browser-frame");
                JpegBounds.Validate(Convert.FromBase64String((string)frame["jpeg"]));

                Send(broker, new { type = "control" });
                broker.Decide(broker.PendingId, true);
                var status = Packet("browser-status");
                Assert.True((bool)status["control"] && (bool)status["chatAvailable"]);
                string session = (string)status["sessionId"];
                // Input must name the session, a frame that was sent, that frame's epoch, the
                // control epoch and a sequence number. A move with a = b = 65535 lands on the
                // display's last pixel both ways, so 0 to 65535 spans the display.
                object Input(object cited, int sequence, int a) { return new { type = "input", sessionId = session, frame = cited, epoch = frame["epoch"], controlEpoch = status["controlEpoch"], sequence, action = (int)InputAction.Move, a, b = a }; }
                Send(broker, Input(frame["id"], 1, 65535));
                Point cursor, corner = new Point(display.Bounds.Right - 1, display.Bounds.Bottom - 1);
                Assert.True(GetCursorPos(out cursor) && cursor == corner);
                // Input citing a frame never sent, or replaying a sequence, is dropped.
                Send(broker, Input(99, 2, 0));
                Send(broker, Input(frame["id"], 1, 0));
                Assert.True(GetCursorPos(out cursor) && cursor == corner);

                // Browser to host, once per sequence number; host to browser, shown once the page reports delivery.
                Send(broker, new { type = "chat", sessionId = session, sequence = 1, text = "hello host" });
                // A repeated sequence 1: only the first line is delivered, as the final chat list
                // shows.
                Send(broker, new { type = "chat", sessionId = session, sequence = 1, text = "hello again" });
                // The host's line goes out as a browser-chat packet and reaches ChatMessage only
                // after BrowserChatSendResult confirms it with the same sequence.
                broker.SendChat(broker.ChatEpoch, "hello browser");
                var sent = Packet("browser-chat");
                Assert.Equal("chat", sent["type"]);
                broker.BrowserChatSendResult(json.Serialize(new { sessionId = session, ok = true, sequence = sent["sequence"] }));
                Pump(() => chat.Count == 2);
                Assert.Equal(new[] { "in hello host", "out hello browser" }, chat);

                // A stop packet ends the session, and the last emitted message tells the page so.
                Send(broker, new { type = "stop" });
                Assert.False(broker.Active);
                lock (emitted) Assert.Equal("browser-stop", emitted.Last()["type"]);
            }
            finally { broker.Stop(); }
        }

        [Fact]
        public void PacketsOfAnotherShapeOrAskingForAudioAreRefusedAndDecliningViewingEndsTheSession()
        {
            var broker = Start();
            try
            {
                // Before approval anything but ready, chat, stop and release is ignored; after it, refused.
                Send(broker, new { type = "ready", viewer = 1 });
                Assert.Null(broker.PendingId);
                Send(broker, new { type = "ready" });
                broker.Decide(broker.PendingId, true);
                // After approval the same extra field raises ArgumentException, as does asking for
                // the Voice permission.
                Assert.Throws<ArgumentException>(() => Send(broker, new { type = "poll", viewer = 1 }));
                Assert.Throws<ArgumentException>(() => Send(broker, new { type = "permissions", mask = PermissionBatch.Voice }));
                // Neither refused packet left a request pending.
                Assert.Null(broker.PendingId);
                broker.Stop();

                // A fresh broker, since the first one was stopped.
                broker = Start();
                Send(broker, new { type = "ready" });
                // Declining the first viewing request stops the session outright and tells the
                // page.
                broker.Decide(broker.PendingId, false);
                Assert.False(broker.Active);
                lock (emitted) Assert.Equal("browser-stop", emitted.Last()["type"]);
            }
            finally { broker.Stop(); }
        }
    }
}
