/*
 * Runs the desktop window's account actions and provides two windows that show session presence.
 * Each context object calls one account-client method, records either the result or the exception,
 * and then hands back to the UI thread through Window.Ui. On the UI thread it clears a busy flag
 * and discards the outcome if the window is closing or a captured epoch or reference no longer
 * matches. TrayWindowLifetime turns a user's close into hiding the window to the tray.
 * SessionPresenceWindow is a small topmost panel with open and block buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Ralbenex.Oracle.App
{
    internal sealed partial class DesktopWindow : Form
    {
        private sealed partial class UnattendedChangeContext
        {
            /// <summary>
            /// Applies the unattended change and then shares the result with the window. If the
            /// operation is "Revoke", the saved store is cleared. Otherwise the returned policy is
            /// stored, but only after its screen layout checks out. Any exception while applying
            /// pauses unattended access locally rather than leaving a half-saved state.
            /// </summary>
            public void Run()
            {
                NativeUnattendedPolicy result = null; Exception error = null;
                try { result = Window.accountClient.ChangeUnattended(grant, local, operation); }
                catch (Exception ex) { error = ex; }
                Window.Ui(delegate
                {
                    Window.accountBusy = false;
                    // The reference check drops a reply meant for an older enrollment. If
                    // unattendedLocal was replaced while the request was in flight, applying this
                    // result would overwrite the newer state.
                    if (Window.accountClosing || !object.ReferenceEquals(Window.unattendedLocal, local) || policyEpoch != Window.unattendedEpoch) return;
                    if (error != null) Window.AccountError(error, false);
                    else
                    {
                        try
                        {
                            if (operation == "Revoke") { Window.unattendedStore.Clear(); Window.unattendedLocal = null; Window.unattendedStatus = "Trusted access is disabled."; }
                            else
                            {
                                // A mismatch throws, so the catch below pauses access and reports
                                // the error. In that case the new policy is never enabled in the
                                // store.
                                if (ScreenLayout(result.Screens) != result.Layout) throw new InvalidOperationException("Screen layout changed. Enroll this host again.");
                                local.Policy = result; local.Paused = false; Window.unattendedStore.Enable(local); Window.unattendedStatus = "Saved trusted access is allowed.";
                            }
                            Window.PushState(); Window.PollAccount();
                        }
                        catch (Exception ex) { Window.PauseUnattendedLocally(); Window.AccountError(ex, false); }
                    }
                });
            }
        }
        /// <summary>
        /// Requests access to a saved device identified by peer. MatchesPolicy accepts a policy
        /// only when its host is that peer and its controller is this session's own pin.
        /// </summary>
        private sealed class UnattendedAccessRequest
        {
            public long epoch; public NativeAccountGrant grant; public DesktopWindow Window; public string peer; public bool control; public bool full;
            public bool MatchesPolicy(NativeUnattendedPolicy p) { return p.Host == peer && p.Controller == Window.session.OwnPin; }
            public bool MatchesDevice(NativeAccountDevice device) { return device.Fingerprint == peer; }
            public void Run()
            {
                NativeAccountClient.UnattendedConnection result = null; Exception error = null;
                // The full flag is passed for both of the last two arguments.
                try { result = Window.accountClient.RequestUnattendedAccess(grant, peer, control, full, full); }
                catch (Exception ex) { error = ex; }
                Window.Ui(delegate
                {
                    Window.accountBusy = false;
                    // A stale reply may still have created a request on the server, so a non-null
                    // result is cancelled by id rather than left open. On error there is no id to
                    // cancel.
                    if (Window.accountClosing || epoch != Window.accountConnectionEpoch)
                    {
                        if (result != null) Window.CancelAccountRequest(grant, result.Id);
                        return;
                    }
                    if (error != null)
                    {
                        Window.AccountError(error, false); return;
                    }
                    // The connection tracker must accept this epoch and id pair. A refused reply
                    // is cancelled on the server so it does not linger.
                    if (!Window.accountConnections.AcceptReply(epoch, result.Id))
                    {
                        Window.CancelAccountRequest(grant, result.Id); return;
                    }
                    Window.accountStatus = result.VerificationRequired ? "Complete identity verification in the portal." : "Saved device authorized. Connecting…";
                    // When verification is required, the portal's device page opens in the default
                    // browser through the shell, with the request id in its fragment.
                    if (result.VerificationRequired) Process.Start(new ProcessStartInfo("https://portal.example/?page=devices#access=" + result.Id) { UseShellExecute = true });
                    Window.PushState(); Window.PollAccount();
                });
            }
        }
        /// <summary>
        /// Fetches a browser offer for an incoming session request. It then starts the browser host
        /// session and posts a "browser-start" message carrying the offer and ICE servers to the
        /// page.
        /// </summary>
        private sealed class BrowserAccountHostContext
        {
            public long epoch; public NativeAccountGrant grant; public string[] screens; public DesktopWindow Window; public NativeSessionRequest request;
            public void Run()
            {
                NativeBrowserOffer offer = null; Exception error = null;
                try { offer = Window.accountClient.BrowserHost(grant, request.Id); }
                catch (Exception ex) { error = ex; }
                Window.Ui(delegate
                {
                    Window.accountBusy = false;
                    // The request id is known before the call. That lets a stale reply cancel the
                    // server request even when the call itself failed, unlike the unattended
                    // context.
                    if (Window.accountClosing || epoch != Window.accountConnectionEpoch || Window.accountRequestId != request.Id)
                    {
                        Window.CancelBrowserRequest(grant, request.Id); return;
                    }
                    if (error != null)
                    {
                        Window.AccountError(error, false); return;
                    }
                    try
                    {
                        // If the tracker refuses to start, nothing is recorded and browserOffer
                        // keeps its previous value.
                        if (!Window.accountConnections.Start(epoch, request.Id)) return;
                        // browserOffer is set first because BrowserAnswerRequest later compares
                        // against this exact reference to decide whether its reply still applies.
                        Window.browserOffer = offer;
                        Window.session.StartBrowserHost(offer.Controller, screens, Window.Post, offer.InvitationProfile, offer.Id);
                        Window.Post(new { type = "browser-start", id = offer.Id, offer = offer.Offer, iceServers = offer.IceServers });
                        Window.accountStatus = "Verified browser session. Screen viewing requires local approval.";
                        Window.PushState();
                    }
                    catch (Exception ex) { Window.AccountError(ex, false); }
                });
            }
        }
        /// <summary>
        /// Sends the browser's answer for a specific offer. If the epoch moved or a different offer
        /// is now current, the reply is ignored. A successful answer renews the browser lease.
        /// </summary>
        private sealed class BrowserAnswerRequest
        {
            public string value; public NativeBrowserOffer offer; public NativeAccountGrant grant; public long epoch; public DesktopWindow Window;
            public void Run()
            {
                Exception error = null;
                try { Window.accountClient.BrowserAnswer(grant, offer, value); }
                catch (Exception e) { error = e; }
                Window.Ui(delegate
                {
                    Window.browserAnswerBusy = false;
                    if (epoch != Window.accountConnectionEpoch || !object.ReferenceEquals(Window.browserOffer, offer)) return;
                    if (error != null) Window.AccountError(error, false);
                    else Window.session.RenewBrowserLease();
                });
            }
        }
        private sealed class BrowserRequestCancelContext
        {
            public DesktopWindow Window; public NativeAccountGrant grant; public string id;
            /// <summary>
            /// Fire-and-forget stop. Nothing waits on it, so failures are swallowed.
            /// </summary>
            public void Run() { try { Window.accountClient.BrowserStop(grant, id); } catch { } }
        }
        /// <summary>
        /// Runs one viewer action and replies to the page with request id. Any failure, including
        /// an invalid session id, becomes a null result in that reply.
        /// </summary>
        private sealed class BrowserViewerOperation
        {
            public BrowserViewerContext viewer; public int id; public string action; public Dictionary<string, object> payload; public DesktopWindow Window;
            public void Run()
            {
                Dictionary<string, object> result = null;
                try
                {
                    result = Window.accountClient.Viewer(viewer.Grant, action, payload);
                    if (action == "request")
                    {
                        object raw; string sessionId = result.TryGetValue("id", out raw) ? raw as string : null;
                        // A "request" must return a 64-character hex session id. Anything else is
                        // treated as a failure.
                        if (!NativeAccountClient.IsHex(sessionId, 64)) throw new InvalidDataException("Invalid viewer session.");
                        // Reading Closed and setting SessionId under the viewer lock keeps a
                        // concurrent close from missing the new id. If the viewer closed first,
                        // the session just created on the server is cancelled at once.
                        bool closed; lock (viewer) { closed = viewer.Closed; if (!closed) viewer.SessionId = sessionId; }
                        if (closed) Window.CancelBrowserViewer(viewer.Grant, sessionId);
                    }
                    if (action == "stop") lock (viewer) viewer.SessionId = null;
                }
                catch { result = null; }
                // The reply is sent only if this viewer is still the window's current one. Busy is
                // cleared either way.
                Window.Ui(delegate { viewer.Busy = false; if (object.ReferenceEquals(Window.browserViewer, viewer)) Window.ReplyBrowserViewer(viewer, id, result); });
            }
        }
        private sealed class BrowserViewerCancelContext
        {
            public DesktopWindow Window; public NativeAccountGrant grant; public string id;
            /// <summary>
            /// Cancels a viewer session by sending "stop" with its id. Errors are ignored because
            /// no caller waits on the outcome.
            /// </summary>
            public void Run() { try { Window.accountClient.Viewer(grant, "stop", new Dictionary<string, object> { { "id", id } }); } catch { } }
        }
    }

    /// <summary>
    /// Owns the tray icon and its menu for a form. It hides the window instead of closing it when
    /// enabled, and removes the icon once the form has closed.
    /// </summary>
    internal sealed class TrayWindowLifetime : IDisposable
    {
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly ToolStripMenuItem status = new ToolStripMenuItem("No active session") { Enabled = false };
        private readonly ToolStripMenuItem stopItem = new ToolStripMenuItem("Block all access");
        private readonly Form window;
        private readonly Func<bool> enabled;
        private readonly Func<bool> explain;
        private readonly Action beforeHide;
        private readonly Action stop;
        private readonly NotifyIcon icon;
        private bool exiting;
        private bool disposed;
        private bool hidden;
        private FormWindowState restoredState = FormWindowState.Normal;

        public bool Hidden { get { return hidden; } private set { hidden = value; } }

        public TrayWindowLifetime(Form window, Icon image, Func<bool> enabled, Func<bool> explain, Action beforeHide, Action stop)
        {
            this.window = window;
            this.enabled = enabled;
            this.explain = explain;
            this.beforeHide = beforeHide;
            this.stop = stop;

            ToolStripMenuItem open = new ToolStripMenuItem("Open Ralbenex Oracle");
            open.Click += delegate { Restore(); };
            stopItem.Click += delegate { this.stop(); };
            ToolStripMenuItem exit = new ToolStripMenuItem("Exit Ralbenex Oracle");
            exit.Click += delegate { Exit(); };
            // Menu order is open, disabled status line, separator, block, exit. Update changes the
            // status line's text and whether block is enabled.
            menu.Items.Add(open); menu.Items.Add(status); menu.Items.Add(new ToolStripSeparator()); menu.Items.Add(stopItem); menu.Items.Add(exit);

            icon = new NotifyIcon { Icon = image, Text = "Ralbenex Oracle · No active session", ContextMenuStrip = menu, Visible = true };
            icon.DoubleClick += delegate { Restore(); };
            icon.BalloonTipClicked += delegate { Restore(); };
            // Disposing on FormClosed removes the icon from the tray once the window really
            // closes.
            window.FormClosed += delegate { Dispose(); };
        }

        /// <summary>
        /// Returns true when it took over the close by cancelling it; false lets the caller
        /// continue closing. Only user-initiated closes are intercepted, and only while enabled and
        /// with a visible icon. If explain returns false, the close is cancelled but the window
        /// stays shown.
        /// </summary>
        public bool HandleClosing(FormClosingEventArgs e)
        {
            if (disposed || exiting || e.CloseReason != CloseReason.UserClosing || !enabled()) return false;
            if (!icon.Visible || icon.Icon == null) return false;
            e.Cancel = true;
            if (!explain()) return true;
            beforeHide();
            // Remembers the state to come back to. Minimized maps to Normal so Restore brings the
            // window back visible, while Maximized stays Maximized.
            restoredState = window.WindowState == FormWindowState.Minimized ? FormWindowState.Normal : window.WindowState;
            Hidden = true;
            window.Hide();
            return true;
        }

        public void Restore()
        {
            if (disposed || window.IsDisposed) return;
            Hidden = false;
            if (window.WindowState == FormWindowState.Minimized) window.WindowState = restoredState;
            window.Show(); window.BringToFront(); window.Activate();
        }

        public void Update(string text, bool canStop)
        {
            if (disposed) return;
            status.Text = text;
            stopItem.Enabled = canStop;
            string tip = "Ralbenex Oracle · " + text;
            // NotifyIcon.Text accepts at most 63 characters. The prefix "Ralbenex Oracle · " is 18
            // characters, so any status beyond 45 characters is cut.
            icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        public void NotifyRequest()
        {
            if (disposed) return;
            Restore();
            // Restores the window before showing the balloon. Clicking the balloon also calls
            // Restore through BalloonTipClicked.
            icon.ShowBalloonTip(5000, "Ralbenex Oracle", "A device is requesting access. Review it in Oracle; no new permission is granted automatically.", ToolTipIcon.Info);
        }

        public void Exit()
        {
            if (disposed) return;
            // With exiting set, HandleClosing returns false, so this close goes through and
            // FormClosed disposes the icon.
            exiting = true;
            window.Close();
        }

        public void Dispose()
        {
            if (disposed) return;
            // Disposal is idempotent. The icon is hidden before disposal so it leaves the tray at
            // once.
            disposed = true; icon.Visible = false; icon.Dispose(); menu.Dispose();
        }
    }

    /// <summary>
    /// Topmost tool window without a taskbar entry. ShowWithoutActivation keeps it from taking
    /// focus when it appears.
    /// </summary>
    internal sealed class SessionPresenceWindow : Form
    {
        private const string BlockText = "Block all access";
        private readonly Label status;
        protected override bool ShowWithoutActivation { get { return true; } }

        public SessionPresenceWindow(Action open, Action stop)
        {
            status = new Label { AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = Color.White, Margin = new Padding(0, 6, 12, 0) };
            Text = "Oracle · remote access"; TopMost = true; ShowInTaskbar = false; ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(22, 29, 38); Font = new Font("Segoe UI", 9F); AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink; StartPosition = FormStartPosition.Manual;

            FlowLayoutPanel panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(12) };
            panel.Controls.Add(status);
            Button openButton = new Button { Text = "Open Oracle", AutoSize = true };
            openButton.Click += delegate { open(); }; panel.Controls.Add(openButton);
            Button block = new Button { Text = BlockText, AutoSize = true, BackColor = Color.FromArgb(176, 51, 45), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            block.Click += delegate { stop(); }; panel.Controls.Add(block);
            Controls.Add(panel);
            Shown += delegate {
                Rectangle area = Screen.FromControl(this).WorkingArea;
                // Places the window 20 pixels in from the working area's top-right corner.
                // Math.Max keeps its left edge inside the area when the window is wider than the
                // space left.
                Location = new Point(Math.Max(area.Left, area.Right - Width - 20), area.Top + 20);
            };
        }

        public void ApplyAppearance(ViewerAppearance appearance)
        {
            BackColor = appearance.Toolbar; status.ForeColor = appearance.Text;
            // Controls[0] is the flow panel added in the constructor. The block button is
            // recognised by its BlockText caption to get the danger color, so renaming it changes
            // its styling.
            foreach (Control control in Controls[0].Controls)
            {
                Button button = control as Button;
                if (button != null) { button.BackColor = appearance.Button; button.ForeColor = button.Text == BlockText ? appearance.Danger : appearance.Text; }
            }
        }

        public void UpdateStatus(string text)
        {
            status.Text = text;
        }
    }
}
