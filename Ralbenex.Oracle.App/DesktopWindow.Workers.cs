/*
 * Background workers and their UI-side completions for the desktop window's update and account
 * features. Each worker object captures the inputs for one operation and runs a blocking call: an
 * update download, installer verification, or an accountClient request. It stores the result or
 * the caught exception in a completion object and hands that completion to Window.Ui or
 * BeginInvoke. The completion clears the window's busy flag first. It then drops the result if the
 * window is closing or if the grant, epoch, request id or selected release no longer matches the
 * window's current value. Results that survive update window fields and end with PushState, often
 * followed by PollAccount.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;

namespace Ralbenex.Oracle.App
{
    internal sealed partial class DesktopWindow : Form
    {
        private sealed partial class DownloadWork
        {
            /// <summary>
            /// Runs the blocking download and swallows any exception, so file stays null, which
            /// Complete reads as a failed download. The completion is queued whether or not the
            /// download threw, so updateBusy is cleared on failure too.
            /// </summary>
            public void Download()
            {
                var completion = new DownloadCompletion();
                completion.Downloader = this;
                completion.file = null;
                try { completion.file = UpdateDelivery.Download(selected, cache); } catch { }
                Window.Ui(new Action(completion.Complete));
            }

            /// <summary>
            /// Carries the downloaded path back to the window; file is null when the download
            /// threw.
            /// </summary>
            internal sealed class DownloadCompletion
            {
                public DownloadWork Downloader;
                public string file;

                public void Complete()
                {
                    // Cleared ahead of the closing check, so each completion releases the busy
                    // flag even when its result is then discarded.
                    Downloader.Window.updateBusy = false;
                    if (Downloader.Window.accountClosing) return;
                    // This is a reference comparison. If availableUpdate was replaced while the
                    // download ran, the file belongs to an older release and is treated like a
                    // failure. The retry is pushed 600000 UpdateNow units ahead: with UpdateNow at
                    // 1,000,000, the next automatic download waits until 1,600,000.
                    if (file == null || !ReferenceEquals(Downloader.Window.availableUpdate, Downloader.selected)) {
                        Downloader.Window.nextAutomaticDownload = UpdateNow + 600000;
                        Downloader.Window.updateStatus = "Update download failed. The installed app is unchanged.";
                        Downloader.Window.PushState();
                    } else {
                        // Only a completed download for the still-current release is recorded, and
                        // the automatic update flow then continues from it.
                        Downloader.Window.updateFile = file;
                        Downloader.Window.updateStatus = DownloadedStatus(Downloader.selected);
                        Downloader.Window.PushState();
                        Downloader.Window.ContinueAutomaticUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Carries one release, its downloaded file, and whether the install was triggered
        /// automatically. OpenInstaller verifies the file and posts StartInstaller through
        /// BeginInvoke.
        /// </summary>
        private sealed class InstallWork
        {
            public OracleRelease selected;
            public string file;
            public DesktopWindow Window;
            public bool automatic;

            public void OpenInstaller()
            {
                var starter = new InstallerStarter();
                starter.Launcher = this;
                starter.locked = null;
                // A verification exception leaves locked null, which StartInstaller reports as
                // failed verification. A returned stream is handed to StartInstaller, which
                // disposes it.
                try { starter.locked = UpdateDelivery.OpenVerifiedInstaller(file, selected, selected.PublisherSigned); } catch { }
                // BeginInvoke throws InvalidOperationException when the window's handle is gone.
                // StartInstaller then never runs, so the verified stream is disposed here instead
                // of being left open.
                try { Window.BeginInvoke(new Action(starter.StartInstaller)); }
                catch (InvalidOperationException) { if (starter.locked != null) starter.locked.Dispose(); }
            }

            internal sealed class InstallerStarter
            {
                public InstallWork Launcher;
                public FileStream locked;

                /// <summary>
                /// The using block disposes the verified stream on every return path, including the
                /// null case, so the file stays open only while the checks below run.
                /// </summary>
                public void StartInstaller()
                {
                    using (locked)
                    {
                        // A closing window returns before any state changes, including updateBusy.
                        if (Launcher.Window.accountClosing) return;
                        Launcher.Window.updateBusy = false;
                        // Failed verification drops the cached file path and sets
                        // automaticInstallFailed. It also pushes the next automatic download
                        // 600000 UpdateNow units out.
                        if (locked == null) {
                            Launcher.Window.updateFile = null;
                            Launcher.Window.automaticInstallFailed = true;
                            Launcher.Window.nextAutomaticDownload = UpdateNow + 600000;
                            Launcher.Window.updateStatus = "Installer verification failed. Nothing was started. Check for updates to try again.";
                            Launcher.Window.PushState();
                            return;
                        }
                        // These conditions are rechecked here because they may have changed since
                        // OpenInstaller was queued. The release and file must still be openable,
                        // and an automatic install also needs AutomaticInstall to still be on.
                        if (!Launcher.Window.CanOpenUpdate(Launcher.selected, Launcher.file) || (Launcher.automatic && !Launcher.Window.AutomaticInstall)) {
                            Launcher.Window.updateStatus = "Installation deferred. Recheck updates after the app is idle.";
                            Launcher.Window.PushState();
                            return;
                        }
                        // Publisher-signed releases go through StartSignedUpdate instead of the
                        // plain shell launch below.
                        if (Launcher.selected.PublisherSigned) {
                            Launcher.Window.StartSignedUpdate(Launcher.selected, Launcher.file, Launcher.automatic);
                            return;
                        }
                        // updateBusy is raised for the launch and lowered in finally whether or
                        // not setup opened.
                        Launcher.Window.updateBusy = true;
                        try {
                            try {
                                // With UseShellExecute, Process.Start can return null when no new
                                // process object is produced. That case is turned into an
                                // exception so it shares the failure status. Disposing the Process
                                // object only releases the handle and leaves setup running.
                                using (var process = Process.Start(new ProcessStartInfo(Launcher.file) { UseShellExecute = true }))
                                {
                                    if (process == null) throw new InvalidOperationException("Windows did not open setup.");
                                }
                                Launcher.Window.updateStatus = "Windows setup opened. Follow its prompts to update Oracle.";
                            } catch { Launcher.Window.updateStatus = "Windows did not open setup. Oracle is still running."; }
                        }
                        finally { Launcher.Window.updateBusy = false; }
                        Launcher.Window.PushState();
                    }
                }
            }
        }

        /// <summary>
        /// State for one signed-installer handoff: three wait handles, a WinForms timer that polls
        /// for readiness, a stopwatch that bounds the wait, and the window-closing subscription.
        /// Both CheckReady and window closing can end the handoff.
        /// </summary>
        private sealed class SignedUpdateWork
        {
            public EventWaitHandle readyEvent;
            public EventWaitHandle proceedEvent;
            public EventWaitHandle cancelEvent;
            public System.Windows.Forms.Timer handoffTimer;
            public Stopwatch timeout;
            public bool completed;
            public FormClosingEventHandler onClose;
            public Action<bool> finish;
            public DesktopWindow Window;
            public OracleRelease selected;
            public string file;
            public bool automatic;

            /// <summary>
            /// The completed flag makes a second call a no-op, so a close arriving after a timer
            /// decision, or the reverse, cannot Set or dispose the handles twice. The timer and
            /// closing handler are detached first so neither fires again. The finally block
            /// disposes all three handles even if Set throws.
            /// </summary>
            public void Finish(bool proceed)
            {
                if (completed) return;
                completed = true;
                handoffTimer.Dispose();
                Window.FormClosing -= onClose;
                try { (proceed ? proceedEvent : cancelEvent).Set(); }
                finally { readyEvent.Dispose(); proceedEvent.Dispose(); cancelEvent.Dispose(); }
            }

            /// <summary>
            /// Closing the window before readiness is decided cancels the handoff through the
            /// finish delegate.
            /// </summary>
            public void OnWindowClosing(object _, FormClosingEventArgs __)
            {
                finish(false);
            }

            /// <summary>
            /// Timer tick: WaitOne(0) samples readyEvent without blocking. An unsignaled event
            /// returns and waits for the next tick until the stopwatch reaches 30 seconds. After
            /// that, the handoff is decided as not ready.
            /// </summary>
            public void CheckReady(object _, EventArgs __)
            {
                bool ready = readyEvent.WaitOne(0);
                if (!ready && timeout.Elapsed < TimeSpan.FromSeconds(30)) return;
                Window.updateBusy = false;
                // Proceeding needs the ready signal plus the same openability and
                // automatic-install checks used for unsigned installers. For example, an automatic
                // update that is ready but whose AutomaticInstall has since been turned off is
                // cancelled with the deferred message.
                bool start = ready && Window.CanOpenUpdate(selected, file) && (!automatic || Window.AutomaticInstall);
                // updateInstalling is set and the proceed decision is passed to finish before
                // ExitApplication is called.
                if (start) { Window.updateInstalling = true; finish(true); Window.ExitApplication(); }
                else {
                    finish(false);
                    // Only a timeout marks the automatic install as failed; a deferral that did
                    // receive the ready signal does not.
                    if (!ready) Window.automaticInstallFailed = true;
                    Window.updateStatus = ready ? "Installation deferred. Oracle is still running."
                        : "Windows setup did not confirm startup. Oracle is still running.";
                    Window.PushState();
                }
            }
        }

        /// <summary>
        /// Predicates comparing a device fingerprint to pin for LINQ filters, using string
        /// equality, so a null pin matches only rows whose fingerprint is also null.
        /// </summary>
        private sealed class AccountStateFilter
        {
            public string pin;
            public bool IsPinned(NativeAccountDevice d) { return d.Fingerprint == pin; }
            public bool IsNotPinned(NativeAccountDevice d) { return d.Fingerprint != pin; }
        }

        /// <summary>
        /// UI-side result of a link request. On success it stores the pending link, sets the
        /// account timer interval to 3000 ms, and may open the verification page.
        /// </summary>
        private sealed class AccountLinkRequestCompletion
        {
            public NativeLinkRequest result;
            public Exception error;
            public DesktopWindow Window;

            public void Complete()
            {
                Window.accountBusy = false;
                if (Window.accountClosing) return;
                if (error != null) Window.AccountError(error, false);
                else {
                    Window.accountLink = result; Window.accountTimer.Interval = 3000; Window.accountStatus = "Approve the device link in the Oracle portal, then return to this app."; Window.PushState();
                    Uri verification;
                    // The URL is opened in the shell only when it parses as an absolute https URI.
                    // Otherwise the link state is still stored, but nothing is opened.
                    if (Uri.TryCreate(result.VerificationUrl, UriKind.Absolute, out verification) && verification.Scheme == Uri.UriSchemeHttps)
                        Process.Start(new ProcessStartInfo(result.VerificationUrl) { UseShellExecute = true });
                }
            }
        }

        /// <summary>
        /// Holds the grant and accepting flag for one account sync. LinkPollStarter also reaches
        /// the window through this object.
        /// </summary>
        private sealed class AccountPollWork
        {
            public NativeAccountGrant grant;
            public bool accepting;
            public DesktopWindow Window;

            public void SyncAccount()
            {
                var completion = new AccountSyncCompletion();
                completion.Starter = this;
                completion.result = null; completion.error = null;
                // The third argument is true only when no browser viewer is open, unattended
                // receiving is on, and the Windows session boundary reports an interactive
                // session.
                try { completion.result = Window.accountClient.Sync(grant, accepting, Window.browserViewer == null && Window.UnattendedReceiving && WindowsSessionMonitor.Boundary.Interactive); }
                catch (Exception ex) { completion.error = ex; }
                Window.Ui(new Action(completion.Complete));
            }

            internal sealed class AccountSyncCompletion
            {
                public AccountPollWork Starter;
                public NativeAccountSnapshot result;
                public Exception error;

                public void Complete()
                {
                    var window = Starter.Window;
                    // Both flags are cleared before the stale checks, so an abandoned sync still
                    // frees the window for the next one.
                    window.accountBusy = window.accountSyncing = false;
                    // A result for a grant that was replaced during the call is dropped; reference
                    // inequality is the test.
                    if (window.accountClosing || Starter.grant != window.accountGrant) return;
                    if (error != null) { window.AccountError(error, true); return; }
                    window.accountSnapshot = result; window.ApplyUnattendedSnapshot();
                    // accountBusy was just cleared, so if it is true here, ApplyUnattendedSnapshot
                    // started other account work, and the deferred connection request stays
                    // queued.
                    var deferred = window.accountBusy ? null : window.accountConnections.TakeDeferredRequest();
                    // A deferred request takes the place of the linked status text. If starting it
                    // throws, the error goes to AccountError with false, not the true used for
                    // sync errors.
                    if (deferred != null) { try { window.RequestAccountConnection(deferred); } catch (Exception ex) { window.AccountError(ex, false); } }
                    else { window.accountStatus = "Linked to " + result.Email + (window.accountAccepting ? " · Access requests allowed" : " · Access requests blocked"); window.ProcessAccountSnapshot(); window.PushState(); }
                }
            }
        }

        /// <summary>
        /// Polls a pending link request, carrying that request and the AccountPollWork that
        /// supplies the window.
        /// </summary>
        private sealed class LinkPollStarter
        {
            public AccountPollWork SyncWork;
            public NativeLinkRequest pending;

            public void PollLink()
            {
                var completion = new LinkPollCompletion();
                completion.Poller = this;
                completion.SyncStarter = SyncWork;
                completion.result = null; completion.error = null;
                try { completion.result = SyncWork.Window.accountClient.PollLink(pending); }
                catch (Exception ex) { completion.error = ex; }
                SyncWork.Window.Ui(new Action(completion.Complete));
            }

            internal sealed class LinkPollCompletion
            {
                public LinkPollStarter Poller;
                public AccountPollWork SyncStarter;
                public NativeAccountGrant result;
                public Exception error;

                public void Complete()
                {
                    var window = SyncStarter.Window;
                    window.accountBusy = false;
                    // Comparing by reference against accountLink discards the poll if a different
                    // link was started, or the link was cleared, while the poll ran.
                    if (window.accountClosing || window.accountLink != Poller.pending) return;
                    if (error != null) window.AccountError(error, false);
                    else if (result != null) {
                        try {
                            // The grant is saved to the store first, so a failed Save reaches the
                            // catch with the in-memory link state unchanged. On success the
                            // pending link is cleared, the old snapshot is dropped, and the
                            // restriction and refresh-attempt flags are reset for the new grant.
                            window.accountStore.Save(result); window.accountGrant = result; window.accountRestricted = false; window.accountRefreshAttempted = false; window.accountLink = null; window.accountSnapshot = null; window.accountTimer.Interval = 3000;
                            // Only an explicit false for AccessRequestsAllowed stops incoming
                            // connections; any other value resumes them.
                            if (window.settings.AccessRequestsAllowed == false) window.accountConnections.Stop(); else window.accountConnections.Resume();
                            // PollAccount fetches the first snapshot for the new grant right away.
                            window.accountStatus = "Linked to " + result.Email; window.PushState(); window.PollAccount();
                        } catch (Exception ex) { window.AccountError(ex, false); }
                    }
                }
            }
        }

        /// <summary>
        /// Saves one peer device's access profile under the grant captured at start.
        /// </summary>
        private sealed class AccessProfileSaver
        {
            public NativeAccountGrant grant;
            public DesktopWindow Window;
            public string peer;
            public string profile;

            public void SaveProfile()
            {
                var completion = new AccessProfileCompletion();
                completion.Saver = this;
                completion.error = null;
                try { Window.accountClient.SaveAccessProfile(grant, peer, profile); }
                catch (Exception ex) { completion.error = ex; }
                Window.Ui(new Action(completion.Complete));
            }

            internal sealed class AccessProfileCompletion
            {
                public AccessProfileSaver Saver;
                public Exception error;

                public void Complete()
                {
                    var window = Saver.Window;
                    window.accountBusy = false;
                    // Dropped if the window is closing or the grant changed while the save ran.
                    if (window.accountClosing || window.accountGrant != Saver.grant) return;
                    if (error != null) window.AccountError(error, false);
                    else {
                        // The saved profile is written into the matching snapshot row right away,
                        // before PollAccount brings the server copy. With no snapshot or no
                        // matching row, only the status changes.
                        var selected = window.accountSnapshot == null ? null : window.accountSnapshot.Devices.FirstOrDefault(MatchesPeer);
                        if (selected != null) { selected.AccessProfile = Saver.profile; selected.AccessProfileSaved = true; }
                        window.accountStatus = "Device access profile saved."; window.PollAccount(); window.PushState();
                    }
                }

                public bool MatchesPeer(NativeAccountDevice d) { return d.Fingerprint == Saver.peer; }
            }
        }

        /// <summary>
        /// Saves a nickname either for this device, when own is set, or for the peer identified by
        /// pin.
        /// </summary>
        private sealed class NicknameSaver
        {
            public bool own;
            public string nickname;
            public NativeAccountGrant grant;
            public DesktopWindow Window;
            public string pin;

            public bool IsEditablePeer(NativeAccountDevice d) { return d.Fingerprint == pin && d.CanEditNickname; }

            public void SaveNickname()
            {
                var completion = new NicknameCompletion();
                completion.Saver = this;
                completion.saved = null; completion.success = false;
                // Any exception is swallowed, so success stays false and the completion reports ok
                // = false with no error detail.
                try { completion.saved = Window.accountClient.SaveDeviceNickname(grant, pin, nickname); completion.success = true; }
                catch { }
                Window.Ui(new Action(completion.Complete));
            }

            internal sealed class NicknameCompletion
            {
                public NicknameSaver Saver;
                public string saved;
                public bool success;

                public void Complete()
                {
                    var window = Saver.Window;
                    // Clears accountNicknameBusy, a separate flag from accountBusy, so this
                    // completion leaves other account work's busy state alone.
                    window.accountNicknameBusy = false;
                    if (window.accountClosing) return;
                    // exact requires a successful call, the same grant, a linked account, and a
                    // snapshot to update. Otherwise nothing is applied locally, and the message
                    // carries ok = false and a null nickname.
                    bool exact = success && window.accountGrant == Saver.grant && window.AccountLinked && window.accountSnapshot != null;
                    if (exact && Saver.own) window.accountSnapshot.OwnNickname = saved;
                    else if (exact) { var selected = window.accountSnapshot.Devices.FirstOrDefault(IsEditableRow); if (selected != null) selected.Nickname = saved; }
                    // Posted on every path that gets past the closing check, so each save gets a
                    // reply keyed by its pin.
                    window.Post(new { type = "device-nickname-result", ok = exact, pin = Saver.pin, nickname = exact ? saved : null });
                    // PollAccount runs whether or not the save was exact, bringing the snapshot
                    // back in line with the server.
                    window.PushState(); window.PollAccount();
                }

                public bool IsEditableRow(NativeAccountDevice row) { return row.Fingerprint == Saver.pin && row.CanEditNickname; }
            }
        }

        /// <summary>
        /// Sends an access request to a peer under the connection epoch captured at start, so the
        /// completion can tell whether a newer connection attempt replaced it.
        /// </summary>
        private sealed class AccountRequestSender
        {
            public string profile;
            public long epoch;
            public NativeAccountGrant grant;
            public DesktopWindow Window;
            public string peer;

            /// <summary>
            /// Also rejects the row carrying this device's own pin.
            /// </summary>
            public bool MatchesRemotePeer(NativeAccountDevice d) { return d.Fingerprint == peer && d.Fingerprint != Window.session.OwnPin; }
            public bool MatchesPeer(NativeAccountDevice d) { return d.Fingerprint == peer; }

            public void RequestAccess()
            {
                var completion = new AccountRequestCompletion();
                completion.Sender = this;
                completion.id = null; completion.error = null;
                try { completion.id = Window.accountClient.Request(grant, peer, profile); }
                catch (Exception ex) { completion.error = ex; }
                Window.Ui(new Action(completion.Complete));
            }

            internal sealed class AccountRequestCompletion
            {
                public AccountRequestSender Sender;
                public string id;
                public Exception error;

                public void Complete()
                {
                    var window = Sender.Window;
                    window.accountBusy = false;
                    // If the window is closing or the epoch moved on, any id the server already
                    // issued is cancelled, so the request does not stay open on the server.
                    if (window.accountClosing || Sender.epoch != window.accountConnectionEpoch) { if (id != null) window.CancelAccountRequest(Sender.grant, id); return; }
                    if (error != null) window.AccountError(error, false);
                    else if (!window.accountConnections.AcceptReply(Sender.epoch, id)) {
                        window.CancelAccountRequest(Sender.grant, id);
                    } else {
                        window.accountStatus = "Waiting for the host device. Viewing will require host approval."; window.PushState(); window.PollAccount();
                    }
                }
            }
        }

        /// <summary>
        /// Matches the remote side of a session request: the controller when this device is
        /// hosting, otherwise the host.
        /// </summary>
        private sealed class SessionPeerFilter
        {
            public NativeSessionRequest current;
            public DesktopWindow Window;

            public bool MatchesRoute(NativeAccountDevice d) { return d.Fingerprint == (Window.session.Hosting ? current.Controller : current.Host); }
        }

        /// <summary>
        /// Requests host transport details for an incoming session request, carrying the screens to
        /// share and the epoch it was started under.
        /// </summary>
        private sealed class AccountHostWork
        {
            public string[] screens;
            public long epoch;
            public NativeAccountGrant grant;
            public DesktopWindow Window;
            public NativeSessionRequest request;

            public void HostSession()
            {
                var completion = new HostSessionCompletion();
                completion.Starter = this;
                completion.result = null; completion.error = null;
                try { completion.result = Window.accountClient.Host(grant, request); }
                catch (Exception ex) { completion.error = ex; }
                Window.Ui(new Action(completion.Complete));
            }

            internal sealed class HostSessionCompletion
            {
                public AccountHostWork Starter;
                public NativeHostTransport result;
                public Exception error;

                public void Complete()
                {
                    var window = Starter.Window;
                    window.accountBusy = false;
                    // A closing window, a newer epoch, or a different current request id cancels
                    // this request on the server instead of hosting it.
                    if (window.accountClosing || Starter.epoch != window.accountConnectionEpoch || window.accountRequestId != Starter.request.Id)
                        window.CancelAccountRequest(Starter.grant, Starter.request.Id);
                    else if (error != null) window.AccountError(error, false);
                    else {
                        // The outer finally clears result.Key on every way out of this branch,
                        // including the early return and an exception from StartHost.
                        try {
                            try {
                                // Start claims the connection for this epoch and request; a
                                // refusal cancels the request on the server.
                                if (!window.accountConnections.Start(Starter.epoch, Starter.request.Id)) {
                                    window.CancelAccountRequest(Starter.grant, Starter.request.Id);
                                    return;
                                }
                                // A null lease selects the status saying local viewing approval is
                                // awaited; a non-null lease selects the unattended text. A missing
                                // request profile falls back to custom.
                                UnattendedLease lease = window.PrepareUnattendedHost(Starter.request, result);
                                window.session.StartHost(result.Endpoint, result.Key, new TrustedDevice { Name = result.PeerName, Pin = result.Peer },
                                    Starter.screens, lease, Starter.request.Profile ?? "custom", result.SessionExpiresAt);
                                window.accountStatus = lease == null
                                    ? "Verified account device connected. Waiting for local viewing approval."
                                    : "Unattended session authorized by the owner. Voice and microphone are off.";
                                window.PushState();
                            } catch (Exception ex) { window.AccountError(ex, false); }
                        } finally { result.Key = null; }
                    }
                }
            }
        }

        /// <summary>
        /// Joins a session as controller for a request, under the captured epoch.
        /// </summary>
        private sealed class AccountControllerWork
        {
            public long epoch;
            public NativeAccountGrant grant;
            public DesktopWindow Window;
            public NativeSessionRequest request;

            public void JoinSession()
            {
                var completion = new JoinSessionCompletion();
                completion.Joiner = this;
                completion.result = null; completion.error = null;
                try { completion.result = Window.accountClient.Join(grant, request); }
                catch (Exception ex) { completion.error = ex; }
                Window.Ui(new Action(completion.Complete));
            }

            internal sealed class JoinSessionCompletion
            {
                public AccountControllerWork Joiner;
                public SessionInvitation result;
                public Exception error;

                public void Complete()
                {
                    var window = Joiner.Window;
                    window.accountBusy = false;
                    // A stale completion only clears the join key; unlike the host side, it makes
                    // no cancel call.
                    if (window.accountClosing || Joiner.epoch != window.accountConnectionEpoch || window.accountRequestId != Joiner.request.Id) {
                        if (result != null) result.JoinKey = null;
                    } else if (error != null) window.AccountError(error, false);
                    else {
                        try {
                            // If the tracker refuses this epoch and request, the join key is
                            // cleared and no connection is made.
                            if (!window.accountConnections.Start(Joiner.epoch, Joiner.request.Id)) {
                                result.JoinKey = null;
                                return;
                            }
                            // Only the mode string unattended selects the unattended connect flag
                            // and status text. Any other mode gets the waiting-for-host-approval
                            // text.
                            window.session.Connect(result, Joiner.request.Mode == "unattended", Joiner.request.Profile ?? "custom", Joiner.request.Authorization);
                            window.accountStatus = Joiner.request.Mode == "unattended"
                                ? "Connecting with the verified unattended authorization."
                                : "Connecting to the account-linked device. Waiting for host approval.";
                            window.PushState();
                        } catch (Exception ex) { window.AccountError(ex, false); }
                    }
                }
            }
        }

        /// <summary>
        /// Server cancel with no completion: failures are ignored and nothing on the UI changes.
        /// </summary>
        private sealed class AccountCancelStarter
        {
            public DesktopWindow Window;
            public NativeAccountGrant grant;
            public string id;

            public void Cancel()
            {
                try { Window.accountClient.Cancel(grant, id); } catch { }
            }
        }

        /// <summary>
        /// Refreshes the saved device link for a grant and checks the returned expiry before
        /// handing it to the UI.
        /// </summary>
        private sealed class LinkRefreshStarter
        {
            public NativeAccountGrant grant;
            public DesktopWindow Window;

            public void RefreshLink()
            {
                var completion = new LinkRefreshCompletion();
                completion.Refresher = this;
                completion.result = null; completion.error = null;
                try {
                    completion.result = Window.accountClient.RefreshAccountLink(grant);
                    // The expiry must be after Now and no more than 2678400000 later. With Now =
                    // 1,000,000,000, an expiry of 1,000,000,000 or 3,678,400,001 is rejected,
                    // while 1,500,000,000 passes. The thrown InvalidOperationException is not a
                    // NativeAccountException, so Complete treats it as non-retryable.
                    if (completion.result.Unattended == null || completion.result.Unattended.GrantExpiresAt <= NativeAccountClient.Now ||
                        completion.result.Unattended.GrantExpiresAt > NativeAccountClient.Now + 2678400000L)
                        throw new InvalidOperationException("Saved device link expired.");
                } catch (Exception ex) { completion.error = ex; }
                Window.Ui(new Action(completion.Complete));
            }

            internal sealed class LinkRefreshCompletion
            {
                public LinkRefreshStarter Refresher;
                public NativeAccountSnapshot result;
                public Exception error;

                public void Complete()
                {
                    var window = Refresher.Window;
                    window.accountBusy = false;
                    if (window.accountClosing || window.accountGrant != Refresher.grant) return;
                    if (error != null) {
                        var failure = error as NativeAccountException;
                        // Retryable failures are a NativeAccountException with status 0, 429, any
                        // status of 500 or above, or the native_proof_expired code. Any other
                        // error sets the retry time to 0 and asks for the PC to be verified again.
                        // A retry is scheduled 15000 Now units ahead.
                        bool retry = failure != null && (failure.Status == 0 || failure.Status == 429 || failure.Status >= 500 || failure.Code == "native_proof_expired");
                        window.accountRefreshRetryAt = retry ? NativeAccountClient.Now + 15000 : 0;
                        window.accountStatus = retry ? "Oracle could not check this saved device link. Retrying." : "Device verification expired or was revoked. Verify this PC to continue.";
                        window.PushState();
                    } else {
                        // The old expiry is kept so the grant object, which is changed in place
                        // before Save persists it, can be rolled back if saving fails.
                        long previous = Refresher.grant.ExpiresAt;
                        try {
                            Refresher.grant.ExpiresAt = result.Unattended.GrantExpiresAt;
                            window.accountStore.Save(Refresher.grant);
                            window.accountRestricted = false; window.accountRefreshAttempted = false;
                            window.accountSnapshot = result;
                            window.accountStatus = "Saved device link verified.";
                            window.PushState(); window.PollAccount();
                        } catch (Exception) {
                            Refresher.grant.ExpiresAt = previous;
                            window.accountRefreshRetryAt = NativeAccountClient.Now + 15000;
                            window.accountStatus = "Oracle could not save the refreshed device link. Retrying.";
                            window.PushState();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlinks the device on the server; local link state is cleared only after that call
        /// succeeds.
        /// </summary>
        private sealed class AccountUnlinkStarter
        {
            public NativeAccountGrant grant;
            public DesktopWindow Window;

            public void Unlink()
            {
                var completion = new AccountUnlinkCompletion();
                completion.Remover = this;
                completion.error = null;
                try { Window.accountClient.Unlink(grant); }
                catch (Exception ex) { completion.error = ex; }
                Window.Ui(new Action(completion.Complete));
            }

            internal sealed class AccountUnlinkCompletion
            {
                public AccountUnlinkStarter Remover;
                public Exception error;

                public void Complete()
                {
                    var window = Remover.Window;
                    window.accountBusy = false;
                    // On a server error nothing local is cleared, so the grant and stored link
                    // remain.
                    if (error != null) window.AccountError(error, false);
                    else {
                        // Active connections are stopped before the store is cleared and the
                        // in-memory grant and snapshot dropped.
                        window.StopAccountConnection(false);
                        window.accountStore.Clear();
                        window.accountGrant = null; window.accountSnapshot = null;
                        window.accountStatus = "Device unlinked. No remote access is active.";
                        window.PushState();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a key from an enrolled screen id and that display's current bounds, so a moved or
        /// resized display yields a different key.
        /// </summary>
        private sealed class LocalDisplayResolver
        {
            public LocalDisplay[] displays;

            public string BuildScreenKey(string id)
            {
                var matcher = new DisplayIdMatcher();
                matcher.Resolver = this;
                matcher.id = id;
                // SingleOrDefault gives null when no display has the id, which is reported as a
                // changed layout. Two displays sharing the id make SingleOrDefault throw
                // InvalidOperationException.
                var display = displays.SingleOrDefault(matcher.MatchesId);
                if (display == null) throw new InvalidOperationException("The enrolled screen layout changed.");
                // Invariant culture keeps the numbers independent of the user's locale. Example:
                // id A at X -1920, Y 0, size 1920 by 1080 gives A:-1920,0,1920,1080.
                return matcher.id + ":" + display.Bounds.X.ToString(CultureInfo.InvariantCulture) + "," +
                    display.Bounds.Y.ToString(CultureInfo.InvariantCulture) + "," +
                    display.Bounds.Width.ToString(CultureInfo.InvariantCulture) + "," +
                    display.Bounds.Height.ToString(CultureInfo.InvariantCulture);
            }

            internal sealed class DisplayIdMatcher
            {
                public LocalDisplayResolver Resolver;
                public string id;

                public bool MatchesId(LocalDisplay x) { return x.Id == id; }
            }
        }

        /// <summary>
        /// Matches an unattended policy whose host is the given device and whose controller is this
        /// device's own pin.
        /// </summary>
        private sealed class TrustedConnectionContext
        {
            public DesktopWindow Window;
            public NativeAccountDevice device;

            public bool MatchesPolicy(NativeUnattendedPolicy p) { return p.Host == device.Fingerprint && p.Controller == Window.session.OwnPin; }
        }

        /// <summary>
        /// Shared reference through which the confirm handlers reach the dialog form.
        /// </summary>
        private sealed class DialogHolder
        {
            public Form form;
        }

        private sealed class ConfirmDialogHandlers
        {
            public DialogHolder Holder;
            public CheckBox confirm;
            public Button okay;

            /// <summary>
            /// Keeps the OK button enabled only while the confirmation box is checked.
            /// </summary>
            public void SyncOkayEnabled(object _, EventArgs __) { okay.Enabled = confirm.Checked; }

            /// <summary>
            /// Rechecks the box on accept, so the dialog result is set to OK only if confirmation
            /// is checked at that moment.
            /// </summary>
            public void AcceptIfConfirmed(object _, EventArgs __)
            {
                if (confirm.Checked) Holder.form.DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Inputs for enrolling unattended access to one peer: screens, layout, a control flag, a
        /// minute count, and the unattended epoch captured at start.
        /// </summary>
        private sealed class EnrollmentContext
        {
            public string[] screens;
            public string layout;
            public bool control;
            public int minutes;
            public long policyEpoch;
            public NativeAccountGrant grant;
            public DesktopWindow Window;
            public string peer;

            /// <summary>
            /// Enrollable peers exclude this device itself, shared devices, and devices whose
            /// platform is android.
            /// </summary>
            public bool IsEnrollable(NativeAccountDevice d)
            {
                return d.Fingerprint == peer && peer != Window.session.OwnPin && !d.Shared && d.Platform != "android";
            }

            public void EnrollUnattended()
            {
                var completion = new UnattendedEnrollCompletion();
                completion.Starter = this;
                completion.result = null; completion.error = null;
                // The control flag fills three separate argument positions, and the last argument
                // is fixed to true.
                try { completion.result = Window.accountClient.EnrollUnattended(grant, peer, screens, layout, control, minutes, control, control, true); }
                catch (Exception ex) { completion.error = ex; }
                Window.Ui(new Action(completion.Complete));
            }

            internal sealed class UnattendedEnrollCompletion
            {
                public EnrollmentContext Starter;
                public NativeUnattendedLocal result;
                public Exception error;

                public void Complete()
                {
                    var window = Starter.Window;
                    window.accountBusy = false;
                    // Dropped if the window is closing, the grant changed, or unattendedEpoch no
                    // longer equals the epoch captured at start.
                    if (window.accountClosing || Starter.grant != window.accountGrant || Starter.policyEpoch != window.unattendedEpoch) return;
                    if (error != null) window.AccountError(error, false);
                    else try {
                        // The store is enabled first, so if it throws, the in-memory fields keep
                        // their old values and the error is shown. Any previous review record is
                        // cleared before the review is opened.
                        window.unattendedStore.Enable(result); window.unattendedLocal = result; window.unattendedReviewCurrent = null;
                        window.unattendedStatus = "Complete owner authenticator verification in the portal.";
                        window.OpenUnattendedReview(); window.PushState();
                    } catch (Exception ex) { window.AccountError(ex, false); }
                }
            }
        }

        /// <summary>
        /// Activates a stored unattended enrollment; now is a captured timestamp that
        /// MatchesEnrollment compares expiry against.
        /// </summary>
        private sealed class UnattendedActivationStarter
        {
            public NativeUnattendedLocal local;
            public long now;
            public long policyEpoch;
            public NativeAccountGrant grant;
            public DesktopWindow Window;

            public bool MatchesPolicyId(NativeUnattendedPolicy p) { return p.Id == local.Policy.Id; }

            /// <summary>
            /// Requires the same id, the policy's current revision, and an expiry strictly after
            /// now; an entry expiring exactly at now is rejected.
            /// </summary>
            public bool MatchesEnrollment(NativeUnattendedEnrollment e)
            {
                return e.Id == local.EnrollmentId && e.Revision == local.Policy.Revision && e.ExpiresAt > now;
            }

            public void ActivateUnattended()
            {
                var completion = new UnattendedActivationCompletion();
                completion.Starter = this;
                completion.result = null; completion.error = null;
                try { completion.result = Window.accountClient.ActivateUnattended(grant, local); }
                catch (Exception ex) { completion.error = ex; }
                Window.Ui(new Action(completion.Complete));
            }

            internal sealed class UnattendedActivationCompletion
            {
                public UnattendedActivationStarter Starter;
                public NativeUnattendedPolicy result;
                public Exception error;

                public void Complete()
                {
                    var window = Starter.Window;
                    // Both busy flags are cleared up front, so a discarded result still unblocks
                    // activation and other account work.
                    window.unattendedActivationBusy = false;
                    window.accountBusy = false;
                    // Besides the closing, grant and epoch checks, the local enrollment must be
                    // the same object reference; a replaced enrollment discards this result.
                    if (window.accountClosing || window.unattendedLocal != Starter.local || Starter.grant != window.accountGrant || Starter.policyEpoch != window.unattendedEpoch) return;
                    if (error != null) window.AccountError(error, false);
                    else { window.FinishUnattendedActivation(Starter.local, result); window.PushState(); }
                }
            }
        }

        private sealed partial class UnattendedChangeContext
        {
            /// <summary>
            /// Captured inputs for one unattended change: the unattended epoch and local enrollment
            /// at start, the grant, the window, and an operation string.
            /// </summary>
            public long policyEpoch;
            public NativeUnattendedLocal local;
            public NativeAccountGrant grant;
            public DesktopWindow Window;
            public string operation;
        }
    }
}
