using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Ralbenex.Oracle.App;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    /// <summary>
    /// The Windows session state and the data folder are the process's: these tests run on their own.
    /// </summary>
    [CollectionDefinition("Windows session", DisableParallelization = true)]
    public sealed class WindowsSessionCollection { }

    /// <summary>
    /// The main window with its tray icon, presence panel and answer to Windows session changes,
    /// made in this process on the test thread, in a data folder of its own with the host identity.
    /// </summary>
    [Collection("Windows session")]
    public sealed class TrayTests : IDisposable
    {
        private readonly string data = Path.Combine(Path.GetTempPath(), "oracle-tray-" + Guid.NewGuid().ToString("N"));
        private readonly string previousData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly DesktopWindow window;

        public TrayTests()
        {
            // The window keeps its settings, identity and web view under the local application data folder.
            var identity = Directory.CreateDirectory(Path.Combine(data, "Ralbenex", "OraclePilot-v2")).FullName;
            GC.KeepAlive(TestIdentities.Host);
            foreach (var file in Directory.GetFiles(TestIdentities.HostDirectory)) File.Copy(file, Path.Combine(identity, Path.GetFileName(file)));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            window = new DesktopWindow();
        }

        public void Dispose()
        {
            // A lock left behind would pause every later host in this process.
            if (!WindowsSessionMonitor.Boundary.Interactive) SessionChange(8);
            if (!window.IsDisposed) Get<TrayWindowLifetime>(window, "tray").Exit();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousData);
            // The browser of a shown window leaves helper processes writing its profile for a moment.
            if (Directory.Exists(Path.Combine(data, "Ralbenex", "OracleApplication", "WebView"))) Thread.Sleep(1500);
            for (int attempt = 0; Directory.Exists(data); attempt++)
                try { Directory.Delete(data, true); } catch (IOException) { if (attempt == 20) throw; Thread.Sleep(250); }
        }

        private static T Get<T>(object owner, string name)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var field = owner.GetType().GetField(name, flags);
            return (T)(field != null ? field.GetValue(owner) : owner.GetType().GetProperty(name, flags).GetValue(owner));
        }

        /// <summary>WM_WTSSESSION_CHANGE for this process's session, through the window procedure.</summary>
        private void SessionChange(int kind)
        {
            var message = Message.Create(window.Handle, 0x02B1, (IntPtr)kind, (IntPtr)WindowsSessionMonitor.Boundary.SessionId);
            typeof(DesktopWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { message });
        }

        private static void Pump(Func<bool> until, Func<string> what = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!until())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + (what == null ? "the window" : what()) + ".");
                Application.DoEvents(); Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The window hosts a controller through a room of the stand-in gateway, which sees the screen
        /// after local approval.
        /// </summary>
        private SessionBroker Host()
        {
            var host = Get<SessionBroker>(window, "session");
            // The window's own dispatcher, which drops work posted after the window has closed.
            var ui = (Action<Action>)Delegate.CreateDelegate(typeof(Action<Action>), window, typeof(DesktopWindow).GetMethod("Ui", BindingFlags.NonPublic | BindingFlags.Instance));
            var controller = new SessionBroker(ui, message => { }, () => { }, frame => { }, DisplayQuality.Balanced, TestIdentities.Controller);
            var room = TestGateway.Room();
            host.StartHost(room.Endpoint, room.HostKey, new TrustedDevice { Name = "Controller", Pin = TestIdentities.ControllerPin }, new[] { DesktopAdapter.AvailableDisplays()[0].Id });
            controller.Connect(TestGateway.Invitation(room));
            Pump(() => host.PendingScope == "view", () => "consent: " + host.Status + " / " + controller.Status);
            host.Decide(host.PendingId, true);
            Pump(() => controller.FrameAvailable);
            return controller;
        }

        /// <summary>Shows the window and gives the DevTools address of its page once the page is ready.</summary>
        private string ShowPage()
        {
            // Should the browser not start, the window's modal notice is closed so the test fails instead of waiting.
            using (new System.Threading.Timer(state => window.BeginInvoke(new Action(() => { foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToArray()) form.Close(); })), null, 40000, Timeout.Infinite))
            {
                window.Show();
                Pump(() => Get<bool>(window, "ready"), () => "the page");
            }
            return AppTests.Page(data, () => true, milliseconds => { Application.DoEvents(); Thread.Sleep(milliseconds); });
        }

        /// <summary>Local dictation started from the page lists each heard phrase there, with its kind.</summary>
        [Fact]
        public void LocalDictationListsEachHeardPhraseOnThePage()
        {
            var phrases = Path.Combine(data, "phrases.txt");
            File.WriteAllLines(phrases, new[] { "good morning", "see you" });
            Environment.SetEnvironmentVariable("ORACLE_SPEECH_PHRASES", phrases);
            var page = ShowPage();
            AppTests.Evaluate(page, "chrome.webview.postMessage({ command: 'voiceStart', target: 'local', mode: 'dictation', language: 'en-US', consent: true })");
            string listed = "";
            // Local voice starts after its ten-second countdown.
            Pump(() => (listed = (string)AppTests.Evaluate(page, "({ text: [...document.querySelectorAll('#voicePhrases li')].map(li => li.textContent).join('|') })")["text"]).Contains("see you"), () => "the heard phrases: " + listed);
            Assert.Equal("dictation: see you|dictation: good morning", listed);
        }

        /// <summary>
        /// A press in the page gives the web view the focus (page input counts only then), a notice
        /// shown without activation does not keep it, and hiding to the tray moves the page off screen.
        /// </summary>
        [Fact]
        public void APressInThePageFocusesTheWebViewANoticeDoesNotKeepItAndTheTrayHidesThePage()
        {
            Get<DeviceSettings>(window, "settings").TrayNoticeSeen = true;
            var web = Get<WebView2>(window, "web");
            ShowPage();
            var core = web.CoreWebView2;
            var devTools = Get<DevToolsConnection>(core, "devTools");
            var other = new Form { ShowInTaskbar = false };
            other.Show(); other.Focus();
            Assert.False(web.ContainsFocus);
            foreach (var type in new[] { "mousePressed", "mouseReleased" })
                devTools.Call("Input.dispatchMouseEvent", new { type, x = 5, y = 5, button = "left", clickCount = 1 }, Get<string>(core, "page"));
            Pump(() => web.ContainsFocus, () => "the web view to take the focus");
            other.Close();

            var notice = new AudioPrivacyWindow(() => { });
            notice.Show();
            Pump(() => web.ContainsFocus, () => "the focus back from the notice");
            notice.CloseSilently();

            window.Close();
            var bounds = new { windowId = int.Parse(Get<string>(core, "windowId")) };
            Pump(() => core.IsSuspended && Equals(((Dictionary<string, object>)devTools.Call("Browser.getWindowBounds", bounds)["bounds"])["left"], -32000), () => "the page off screen");
        }

        [Fact]
        public void ClosingHidesToTheTrayAndSuspendsThePageTheTrayMenuOpensAndExits()
        {
            // The one-time explanation was accepted on an earlier close.
            Get<DeviceSettings>(window, "settings").TrayNoticeSeen = true;
            var tray = Get<TrayWindowLifetime>(window, "tray");
            var items = Get<ContextMenuStrip>(tray, "menu").Items.Cast<ToolStripItem>().ToArray();
            var web = Get<WebView2>(window, "web");
            ShowPage();

            window.Close();
            Assert.True(!window.IsDisposed && !window.Visible && tray.Hidden);
            Pump(() => web.CoreWebView2.IsSuspended, () => "the hidden page to be suspended");

            items.Single(item => item.Text == "Open Ralbenex Oracle").PerformClick();
            Assert.True(window.Visible && !tray.Hidden);
            Pump(() => !web.CoreWebView2.IsSuspended && web.Visible, () => "the page to resume");

            items.Single(item => item.Text == "Exit Ralbenex Oracle").PerformClick();
            Assert.True(window.IsDisposed);
        }

        [Fact]
        public void WithCloseToTrayOffTheChoiceOutlastsARestartAndClosingExits()
        {
            typeof(DesktopWindow).GetMethod("SetCloseToTray", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { false });
            Get<TrayWindowLifetime>(window, "tray").Exit();
            Assert.True(window.IsDisposed);

            var restarted = new DesktopWindow();
            Assert.False(Get<DeviceSettings>(restarted, "settings").CloseToTray);
            restarted.Close();
            Assert.True(restarted.IsDisposed);
        }

        [Fact]
        public void ALockPausesTheHostedSessionAndAnUnlockResumesIt()
        {
            var host = Get<SessionBroker>(window, "session");
            var controller = Host();
            try
            {
                SessionChange(7);
                Assert.True(host.Active && host.DesktopPaused);
                Assert.Equal("Windows locked or protected · display and input paused", Get<Label>(Get<SessionPresenceWindow>(window, "sessionPresence"), "status").Text);
                Pump(() => controller.DesktopPaused, () => "the pause: " + host.Status + " / " + controller.Status);
                Assert.True(host.Active && controller.Active);

                SessionChange(8);
                Pump(() => controller.FrameAvailable && !host.DesktopPaused, () => "the resume: " + host.Status + " / " + controller.Status);
            }
            finally { controller.Stop(); host.Stop(); }
        }

        [Fact]
        public void WhileHostingAPresencePanelShowsTheAccessAndItsBlockButtonEndsIt()
        {
            var host = Get<SessionBroker>(window, "session");
            var controller = Host();
            try
            {
                var presence = Get<SessionPresenceWindow>(window, "sessionPresence");
                Assert.True(presence.Visible && presence.TopMost);
                Assert.Equal("This PC is shared · viewing only", Get<Label>(presence, "status").Text);
                var tray = Get<TrayWindowLifetime>(window, "tray");
                Assert.True(Get<ToolStripMenuItem>(tray, "status").Text == "Hosting · remote access active" && Get<ToolStripMenuItem>(tray, "stopItem").Enabled);

                presence.Controls[0].Controls.OfType<Button>().Single(button => button.Text == "Block all access").PerformClick();
                Assert.True(!host.Active && presence.IsDisposed && Get<SessionPresenceWindow>(window, "sessionPresence") == null);
                Assert.False(Get<DeviceSettings>(window, "settings").AccessRequestsAllowed);
                Pump(() => !controller.Active);
            }
            finally { controller.Stop(); host.Stop(); }
        }
    }
}
