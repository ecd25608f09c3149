/*
 * Runs one remote-desktop session at a time and keeps the UI-facing state for it, in one of three
 * roles: a native host wrapping HostEngine, a controller whose ControllerClient is driven by a
 * background thread that drains a work queue, or a host for a browser viewer that sends JSON
 * packets. Each session is stamped with the `generation` counter, and any callback that captured
 * an older value does nothing, so late work from a stopped session is dropped. Permission flags
 * mirror what the peer or local session reports, and every visible change ends with `changed`.
 * Local consent prompts block a worker thread on a Decision signal until the UI answers through
 * Decide or DecideChecklist. Browser state is guarded by `browserGate`, and Stop tears down every
 * role.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;

namespace Ralbenex.Oracle.App
{
    // UI-Thread facade over the host and separate viewer/control connections.
    internal sealed class SessionBroker : IDisposable
    {
        /// <summary>
        /// Upper bound for browser chat sequence numbers. It equals 2^53 − 1, the largest integer a
        /// JSON number parsed as a double holds exactly, so counters past it are refused rather
        /// than sent.
        /// </summary>
        const long MaximumBrowserSequence = 9007199254740991L;
        readonly X509Certificate2 identity;
        /// <summary>
        /// Marshals a delegate back to the UI thread. Every callback raised on a connection, timer
        /// or pool thread goes through it before touching the public properties.
        /// </summary>
        readonly Action<Action> ui;
        readonly Action<string> log;
        /// <summary>
        /// Raised after any state change that the UI should redraw; Update, Stop and most grant
        /// changes end with it.
        /// </summary>
        readonly Action changed;
        /// <summary>
        /// Receives each JPEG that the controller loop has bounds-checked, on the UI thread and
        /// only while the session that polled it is still current.
        /// </summary>
        readonly Action<byte[]> frame;
        HostEngine host;
        InvitationLease invitationLease;
        ControllerClient controller;
        CancellationTokenSource cancellation;
        /// <summary>
        /// Controller command queue. Its ordinary tasks run in order on the connection thread,
        /// while pointer moves sit in a separate slot (SetPointer, TakePointer, ClearPointer) where
        /// a newer move replaces an older one.
        /// </summary>
        InteractiveWorkQueue<ControllerClient> commands;
        /// <summary>
        /// Input epoch. Release and a paused frame increment it, and every queued input task
        /// compares it with the value captured when it was queued, so input queued before either
        /// event is never sent.
        /// </summary>
        long inputRevision;
        InputDiagnostic inputDiagnostic;
        DisplayQuality displayQuality = DisplayQuality.Balanced;
        FileTransferPeer files;
        /// <summary>
        /// Display the controller asked for and has not yet seen. While set, FrameAvailable and
        /// FrameFresh are false; a frame reporting that selection clears it.
        /// </summary>
        int? requestedDisplay;
        /// <summary>
        /// 1 while a frame delegate is queued on the UI thread, otherwise 0. Frames polled while it
        /// is 1 are not dispatched, so a slow UI shows the latest frame instead of a backlog.
        /// </summary>
        int framePending;
        /// <summary>
        /// generation is incremented by Begin and Stop and identifies the live session;
        /// clipboardRevision is incremented on every clipboard grant change and on Stop, so a
        /// queued transfer can tell it has gone stale.
        /// </summary>
        long generation, clipboardRevision;
        /// <summary>
        /// One pending local consent prompt. A host or checklist thread waits on Signal; the UI
        /// writes Approved or Selected and then sets Signal. Requested is the permission mask
        /// offered in a checklist, and Selected is the part of it that was approved.
        /// </summary>
        sealed class Decision
        {
            public string Id;
            public bool Approved;
            public int Requested;
            public int Selected;
            public readonly ManualResetEventSlim Signal = new ManualResetEventSlim(false);
        }
        /// <summary>
        /// The prompt the UI is currently showing. It is compared by reference when a prompt
        /// finishes, so an older prompt never clears a newer one.
        /// </summary>
        Decision decision;
        /// <summary>
        /// Last validated pointer position over the remote view, used as the target of spoken
        /// clicks; hasPointer is false until a first valid move.
        /// </summary>
        int pointerX, pointerY; bool hasPointer;
        /// <summary>
        /// lastFrameTicks is the Stopwatch timestamp at which the shown frame was requested, with 0
        /// meaning no frame; it is written with Interlocked because FrameFresh is read from the
        /// connection thread.
        /// </summary>
        bool hasViewFrame; long lastFrameTicks;
        PcmCapture microphoneCapture = new PcmCapture();
        /// <summary>
        /// Clipboard accessors are held in fields so that TransferClipboard reaches the local
        /// clipboard only through them.
        /// </summary>
        Func<string> readLocalClipboard = ClipboardTextAccess.Read;
        Action<string> writeLocalClipboard = text => ClipboardTextAccess.Write(text, Process.GetCurrentProcess().MainWindowHandle);
        /// <summary>
        /// Lock for the browser-host fields, which the UI thread, the watch timer and pool capture
        /// threads all touch. Methods take it with Monitor.Enter(ref entered) so that Exit runs
        /// only if the lock was taken.
        /// </summary>
        readonly object browserGate = new object();
        DesktopAdapter browserDesktop;
        LiveSession browserLive;
        Action<object> browserEmit;
        System.Threading.Timer browserWatch;
        /// <summary>
        /// browserEpoch starts at 1 and rises on pause, resume, display selection and quality
        /// change; frames and inputs carry it, so input aimed at an older view is ignored.
        /// browserConsentTicks and browserLeaseTicks are Stopwatch timestamps checked by
        /// WatchBrowser; browserLastPoll throttles polls.
        /// </summary>
        long browserEpoch = 1, browserConsentTicks, browserLeaseTicks, browserFrameId, browserLastPoll;
        /// <summary>
        /// 1 while a browser capture is running on the thread pool, so overlapping polls are
        /// answered with status only.
        /// </summary>
        int browserCapturing;
        /// <summary>
        /// Once set, the browser is not prompted again for that permission, and checklist requests
        /// have that bit removed, until the session stops.
        /// </summary>
        bool browserControlDenied, browserClipboardDenied;
        string browserDecision, browserRequestId, browserChatPending;
        /// <summary>
        /// Chat counters: the highest sequence received, the last sequence sent, the send timestamp
        /// of the message awaiting a delivery result, and a revision bumped on desktop pause that
        /// makes chat reports queued before a pause get dropped.
        /// </summary>
        long browserChatReceivedSequence, browserChatSentSequence, browserChatSentAt, browserChatPauseRevision;
        bool browserChatNegotiated;
        /// <summary>
        /// Remembers which frame ids were sent in which epoch; browser input must name a frame this
        /// lease still allows.
        /// </summary>
        readonly BrowserFrameLease browserFrames = new BrowserFrameLease();
        SessionChatLimit browserChatIncoming, browserChatOutgoing;
        /// <summary>
        /// Caps browser JSON at 16,384 characters and nesting depth 8, which bounds the cost of a
        /// hostile packet before any field is read.
        /// </summary>
        readonly JavaScriptSerializer browserJson = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 8 };
        /// <summary>
        /// The DisplayProfile.For result is discarded, so the call only checks initialQuality
        /// before anything is stored. Without a test identity, the device identity is loaded or
        /// created under the user's local application data folder; OwnPin is its fingerprint.
        /// </summary>
        public SessionBroker(Action<Action> ui, Action<string> log, Action changed, Action<byte[]> frame, DisplayQuality initialQuality = DisplayQuality.Balanced, X509Certificate2 testIdentity = null)
        {
            DisplayProfile.For(initialQuality);
            displayQuality = initialQuality;
            this.ui = ui;
            this.log = log;
            this.changed = changed;
            this.frame = frame;
            identity = testIdentity ?? Identity.LoadOrCreate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralbenex", "OraclePilot-v2"));
            Status = "No session. No screen or audio is shared.";
        }
        /// <summary>
        /// Sets Status, writes the same text to the log and raises changed. Used for messages the
        /// user should see, not for silent counters.
        /// </summary>
        void Update(string value)
        {
            Status = value;
            log(value);
            changed();
        }
        /// <summary>
        /// inputDiagnostic exists only while controlling, so hosts and idle brokers report the
        /// fixed text.
        /// </summary>
        public string InputStatistics { get { return inputDiagnostic == null ? "No controller input counters." : inputDiagnostic.Summary(); } }
        void CountInput(InputDiagnosticEvent kind)
        {
            // Copied to a local first because Begin can replace the field while a queued task on
            // the connection thread is recording.
            InputDiagnostic diagnostic = inputDiagnostic;
            if (diagnostic != null) diagnostic.Record(kind);
        }
        public FileOffer PendingFile { get; private set; }
        public string FileStatus { get; private set; }
        public bool Unattended { get; private set; }
        public bool FilesAllowed { get; private set; }
        public bool ClipboardAllowed { get; private set; }
        public string AccessProfile { get; private set; }
        public int RefreshMilliseconds { get; private set; }
        public int FrameBytes { get; private set; }
        public bool FileBusy { get { return files != null && files.Busy; } }
        /// <summary>
        /// peer.Changed can fire on a transfer thread, so the handler hops to the UI and drops the
        /// update if the session that attached this peer (current) has ended.
        /// </summary>
        void AttachFiles(FileTransferPeer peer, long current)
        {
            files = peer;
            peer.Changed = delegate { ui(delegate
            {
                if (current != generation || !Active) return;
                PendingFile = peer.Pending; FileStatus = peer.Status; changed();
            }); };
        }
        /// <summary>
        /// Both file calls require an active, viewing session that allows files; refusal is an
        /// exception, not a silent no-op.
        /// </summary>
        public void SendFile(string localPath) { if (!FilesAllowed || !Active || !Viewing || files == null) throw new InvalidOperationException("File transfer is not allowed in this session."); files.Send(localPath); }
        public void ReceiveFile(Guid id, string localPath) { if (!FilesAllowed || !Active || !Viewing || files == null) throw new InvalidOperationException("No active file offer."); files.Decide(id, localPath); }
        public void CancelFile() { if (files != null) files.Cancel(); }

        public SharedDisplay[] SharedDisplays { get; private set; }
        public int DisplaySelection { get; private set; }
        public long DisplayEpoch { get; private set; }
        public string SharedDisplayDescription { get; private set; }
        /// <summary>
        /// Accepts ids from 0 through SharedDisplays.Length. Input is released first, and the frame
        /// flags are cleared, so nothing is sent against the old display until a frame from the new
        /// one arrives and clears requestedDisplay.
        /// </summary>
        public void SelectDisplay(int id)
        {
            if (!Active || !Viewing || Hosting || SharedDisplays == null || id < 0 || id > SharedDisplays.Length)
                throw new InvalidOperationException("Select a host-approved screen during viewing.");
            Release(); requestedDisplay = id; hasViewFrame = false; Interlocked.Exchange(ref lastFrameTicks, 0);
            Queue(delegate(ControllerClient c) { c.SelectDisplay(id); });
            changed();
        }
        /// <summary>
        /// Copied to a local so a concurrent Stop that nulls the field cannot cause a null
        /// dereference here.
        /// </summary>
        public void RenewInvitationLease() { var lease = invitationLease; if (lease != null) lease.Renew(); }
        /// <summary>
        /// A host shows the quality the engine reports once it is set; otherwise, and on
        /// controllers, the locally chosen value is returned.
        /// </summary>
        public int Quality { get { return (int)(Hosting && host != null && host.Quality != default(DisplayQuality) ? host.Quality : displayQuality); } }
        /// <summary>
        /// Validates first, then refuses on hosts. While a controller session is active the change
        /// is queued to the peer; either way it is stored, so the next Connect starts with it.
        /// </summary>
        public void SetDisplayQuality(DisplayQuality value)
        {
            DisplayProfile.For(value);
            if (Hosting) throw new InvalidOperationException("Choose quality on the controller.");
            if (Active) Queue(delegate(ControllerClient c) { c.SetDisplayQuality(value); });
            displayQuality = value;
            changed();
        }
        public bool Clipboard { get; private set; }
        public bool ClipboardBusy { get; private set; }
        public string ClipboardStatus { get; private set; }
        /// <summary>
        /// Repeated calls with the same value change nothing. A real change bumps
        /// clipboardRevision, which makes any transfer already queued abandon its work.
        /// </summary>
        void SetClipboardGrant(bool allowed)
        {
            if (Clipboard == allowed) return;
            Clipboard = allowed;
            Interlocked.Increment(ref clipboardRevision);
            ClipboardStatus = allowed
                ? "Clipboard text approved. Choose Send or Get to transfer plain text."
                : "Clipboard text revoked. No more text is transferred.";
        }
        /// <summary>
        /// Local text is read on the UI thread before queuing, the exchange with the peer runs on
        /// the connection thread, and the local write happens back on the UI thread. ClipboardBusy
        /// blocks a second transfer until the finally delegate clears it, even after a failure.
        /// </summary>
        public void TransferClipboard(bool toHost)
        {
            if (!Active || !Viewing || !Clipboard || Hosting || !ClipboardAllowed || ClipboardBusy || RequestPending != null)
                throw new InvalidOperationException("Clipboard text is not allowed in this session.");
            string text = null;
            try { if (toHost) text = readLocalClipboard(); }
            catch (IOException) { throw new InvalidOperationException("This PC clipboard is unavailable or busy. Try again."); }
            catch (InvalidDataException) { throw new InvalidOperationException("Use 1–1,024 plain-text characters; files and images are not transferred."); }
            // Snapshot of session and grant; any change in either before the worker runs or before
            // the result lands abandons the transfer.
            long current = generation, revision = Interlocked.Read(ref clipboardRevision);
            ClipboardBusy = true; ClipboardStatus = "Transferring plain text…"; changed();
            Queue(delegate(ControllerClient client)
            {
                try
                {
                    // Returning here skips the exchange but still runs the finally block that
                    // clears ClipboardBusy.
                    if (current != Interlocked.Read(ref generation) || revision != Interlocked.Read(ref clipboardRevision) || !client.HasClipboard) return;
                    // The peer's clipboard epoch before the exchange; if it has moved by the time
                    // the UI delegate runs, the result is discarded instead of written.
                    long epoch = client.ClipboardEpoch;
                    if (toHost) client.WriteClipboard(text); else text = client.ReadClipboard();
                    ui(delegate
                    {
                        // Rechecks everything on the UI thread, since the grant, the session or
                        // the peer's clipboard epoch may have changed while the result was queued.
                        if (current != generation || revision != Interlocked.Read(ref clipboardRevision) || !Active || !Clipboard || !client.HasClipboard || client.ClipboardEpoch != epoch) return;
                        try
                        {
                            // Only a read from the host writes locally; a send just reports
                            // success. text is nulled in finally so the transferred string is not
                            // kept by the closure.
                            if (!toHost) writeLocalClipboard(text);
                            ClipboardStatus = toHost ? "Plain text copied to the connected PC. Paste in your target app when ready." : "Plain text copied to this PC's clipboard.";
                        }
                        catch (IOException) { ClipboardStatus = "This PC's clipboard is busy. Nothing was copied locally."; }
                        finally { text = null; changed(); }
                    });
                }
                catch (IOException) { ui(delegate { if (current == generation) { ClipboardStatus = "Clipboard text is unavailable or busy. Keep it within 1,024 characters and try again."; changed(); } }); }
                finally { ui(delegate { if (current == generation) { ClipboardBusy = false; changed(); } }); }
            });
        }
        public bool Voice { get; private set; }
        public bool Microphone { get; private set; }
        public bool MicrophoneSending { get { return microphoneCapture.Running; } }
        public string RequestPending { get; private set; }
        public Action Disconnected { get; set; }
        public Action VoiceRevoked { get; set; }
        public bool DesktopPaused { get; private set; }
        /// <summary>
        /// True only for a viewing controller that has a frame of the currently selected display
        /// and is not paused.
        /// </summary>
        public bool FrameAvailable { get { return !DesktopPaused && Active && !Hosting && Viewing && !requestedDisplay.HasValue && hasViewFrame; } }
        /// <summary>
        /// Fresh means the current frame was requested under 3 seconds ago. Example: with Frequency
        /// 10,000,000 and a difference of 25,000,000 ticks, 2.5 s passes; 0 means no frame and
        /// always fails. Pending permission requests and display changes also make it false.
        /// </summary>
        public bool FrameFresh
        {
            get
            {
                long last = Interlocked.Read(ref lastFrameTicks);
                return Active && !Hosting && Viewing && !requestedDisplay.HasValue && RequestPending == null &&
                    last > 0 && (Stopwatch.GetTimestamp() - last) / (double)Stopwatch.Frequency < 3;
            }
        }
        internal X509Certificate2 AccountIdentity { get { return identity; } }
        public string OwnPin { get { return Identity.Fingerprint(identity); } }
        public bool Active { get; private set; }
        public bool Viewing { get; private set; }
        public bool Control { get; private set; }
        public bool Hosting { get; private set; }
        public bool ViewerFocused { get; set; }
        public string Status { get; private set; }
        public string PendingId { get; private set; }
        public string PendingScope { get; private set; }
        public int PendingMask { get; private set; }
        public string PeerPin { get; private set; }
        public string PeerName { get; private set; }
        /// <summary>
        /// Chat callers pass this back to SendChat, so a message composed during one session is
        /// refused in the next.
        /// </summary>
        public long ChatEpoch { get { return generation; } }
        /// <summary>
        /// Chat source depends on the role: browser chat state, the host engine or the controller
        /// connection. Any role needs an active, viewing, unpaused session.
        /// </summary>
        public bool ChatAvailable { get { return Active && Viewing && !DesktopPaused && (BrowserHosting ? BrowserChatAvailable : Hosting ? host != null && host.ChatAvailable : controller != null && controller.ChatAvailable); } }
        public Action<long, string, bool> ChatMessage { get; set; }
        public Action<long, string> ChatNotice { get; set; }
        /// <summary>
        /// Raised on the UI thread and only if the session, chat availability and the optional
        /// extra check still hold when the delegate runs.
        /// </summary>
        void ReportChat(long current, string text, bool outgoing, Func<bool> stillCurrent = null)
        {
            ui(delegate
            {
                if (current == generation && ChatAvailable && (stillCurrent == null || stillCurrent()) && ChatMessage != null) ChatMessage(current, text, outgoing);
            });
        }
        void UpdateChatAvailability(long current)
        {
            ui(delegate { if (current == generation && Active) changed(); });
        }
        /// <summary>
        /// The epoch and availability are checked first, then the text is validated. Native roles
        /// return false from TryQueueChat when busy, which becomes an exception for the caller.
        /// </summary>
        public void SendChat(long epoch, string text)
        {
            if (epoch != generation || !ChatAvailable) throw new InvalidOperationException("Chat is available during an approved session between supported devices.");
            SessionChat.Validate(text);
            if (BrowserHosting) SendBrowserChat(epoch, text);
            else if (!(Hosting ? host.TryQueueChat(text) : controller.TryQueueChat(text))) throw new InvalidOperationException("Chat is busy. Try again in a moment.");
        }
        /// <summary>
        /// Shared start for every role. It refuses while a session is active and refuses the
        /// device's own pin after normalization, resets all per-session flags and texts, and
        /// increments generation last so callbacks of the previous session are already stale.
        /// </summary>
        void Begin(string pin, string name, bool hosting)
        {
            if (Active) throw new InvalidOperationException("Stop the current session first.");
            // Input counters are kept only when controlling; hosting leaves them null, which
            // CountInput and InputStatistics treat as off.
            inputDiagnostic = hosting ? null : new InputDiagnostic();
            pin = Identity.NormalizePin(pin);
            if (pin == OwnPin) throw new ArgumentException("Select another device.");
            PendingFile = null; SharedDisplays = null; SharedDisplayDescription = null; DisplaySelection = 1; DisplayEpoch = 0; requestedDisplay = null; FileStatus = "File transfer off. Each file needs separate local acceptance.";
            PeerPin = pin; PeerName = name; Hosting = hosting; Active = true;
            ViewerFocused = Clipboard = Microphone = Voice = Control = Viewing = hasViewFrame = hasPointer = false; ClipboardBusy = false;
            ClipboardStatus = "Clipboard text off. Request separate approval before transferring text";
            Interlocked.Exchange(ref lastFrameTicks, 0);
            Interlocked.Increment(ref generation);
        }
        /// <summary>
        /// Starts a native host for one trusted device. The profile and relay URL are checked
        /// before Begin, so a bad request leaves no session state; any failure after Begin runs
        /// Stop and rethrows.
        /// </summary>
        public void StartHost(string endpoint, string key, TrustedDevice device, string[] sharedIds, UnattendedLease unattended = null, string accessProfile = "custom", long invitationExpiresAt = 0)
        {
            AccessProfile = accessProfile;
            DeviceAccessProfile.ValidateRequest(accessProfile);
            // Invited profiles get a lease from invitationExpiresAt; its Current value is later
            // passed to the engine alongside the unattended lease's.
            InvitationLease invitation = DeviceAccessProfile.IsInvited(accessProfile) ? new InvitationLease(invitationExpiresAt) : null;
            // Never send stored key material to an accidentally remote plaintext relay URL.
            RelayStream.ValidateEndpoint(new Uri(endpoint));
            Begin(device.Pin, device.Name, true);
            Unattended = unattended != null;
            // Unattended sessions take file and clipboard rights from the saved lease; attended
            // ones allow them unless the profile is view-only or invited.
            FilesAllowed = unattended != null ? unattended.AllowsFiles : accessProfile != DeviceAccessProfile.ViewOnly && !DeviceAccessProfile.IsInvited(accessProfile);
            ClipboardAllowed = unattended != null ? unattended.AllowsClipboard : accessProfile != DeviceAccessProfile.ViewOnly && !DeviceAccessProfile.IsInvited(accessProfile);
            long current = generation;
            // Remembers view decisions for this profile so SavedDecision can answer later requests
            // without prompting.
            var profileConsent = new DeviceProfileConsent(accessProfile);
            invitationLease = invitation;
            var boundedInvitation = invitationLease;
            try
            {
                // The consent callback runs on an engine thread and blocks it until the user
                // answers, the token is cancelled, or LiveSession.ConsentDecisionMilliseconds
                // passes.
                host = new HostEngine(identity, PeerPin, new DesktopAdapter(sharedIds),
                    delegate(string peer, PermissionScope scope, CancellationToken token)
                    {
                        // Unattended sessions never prompt; the lease decides, and cancellation
                        // still wins.
                        if (unattended != null) return unattended.Allows(peer, scope) && !token.IsCancellationRequested;
                        bool? saved = profileConsent.SavedDecision(scope);
                        if (saved.HasValue) return saved.Value && !token.IsCancellationRequested;
                        // A fresh random id per prompt lets Decide reject answers meant for an
                        // older prompt.
                        var item = new Decision { Id = Guid.NewGuid().ToString("N") };
                        ui(delegate
                        {
                            // If the session changed before the prompt could show, the signal is
                            // set with Approved still false, so the wait ends at once with a
                            // refusal.
                            if (generation != current || !Active) { item.Signal.Set(); return; }
                            decision = item; PendingId = item.Id;
                            // Only a full-access view request carries a checklist of control and
                            // clipboard; other scopes get no mask.
                            PendingMask = scope == PermissionScope.View && accessProfile == DeviceAccessProfile.AttendedFull
                                ? PermissionBatch.Control | PermissionBatch.Clipboard : PermissionBatch.None;
                            PendingScope = scope == PermissionScope.View ? accessProfile == DeviceAccessProfile.AttendedFull ? "full" : "view"
                                : scope == PermissionScope.Control ? "control" : scope == PermissionScope.Voice ? "voice"
                                : scope == PermissionScope.Clipboard ? "clipboard" : "microphone";
                            changed();
                        });
                        // WaitAny returns 0 for the user's answer, 1 for cancellation and
                        // WaitHandle.WaitTimeout on timeout; only 0 with Approved and no
                        // cancellation approves.
                        int position = WaitHandle.WaitAny(new[] { item.Signal.WaitHandle, token.WaitHandle }, LiveSession.ConsentDecisionMilliseconds);
                        bool result = position == 0 && item.Approved && !token.IsCancellationRequested;
                        // Only view decisions are recorded. For full access the control and
                        // clipboard subset chosen in the same prompt is stored with it.
                        if (scope == PermissionScope.View) profileConsent.RecordViewDecision(result, accessProfile == DeviceAccessProfile.AttendedFull ? item.Selected : PermissionBatch.None);
                        // The signal is disposed on the UI thread after the prompt is cleared, and
                        // the prompt is cleared only if it is still this item.
                        ui(delegate { if (decision == item) { decision = null; PendingId = PendingScope = null; changed(); } item.Signal.Dispose(); });
                        return result;
                    }, delegate(string message) { ui(delegate
                    {
                        // Engine messages drive the host-side grants by their fixed prefixes, so
                        // each prefix tested here must match the engine's wording exactly.
                        if (generation != current) return;
                        if (message.StartsWith("LIVE viewing", StringComparison.Ordinal)) Viewing = true;
                        if (message.StartsWith("LIVE keyboard/mouse", StringComparison.Ordinal)) Control = true;
                        if (message.StartsWith("Control revoked", StringComparison.Ordinal)) Control = false;
                        if (message.StartsWith("LIVE clipboard text", StringComparison.Ordinal)) SetClipboardGrant(true);
                        if (message.StartsWith("Clipboard text revoked", StringComparison.Ordinal)) SetClipboardGrant(false);
                        if (message.StartsWith("LIVE voice input", StringComparison.Ordinal)) Voice = true;
                        if (message.StartsWith("Voice input revoked", StringComparison.Ordinal) || message.StartsWith("Voice input denied", StringComparison.Ordinal)) Voice = false;
                        if (message.StartsWith("LIVE microphone", StringComparison.Ordinal)) Microphone = true;
                        if (message.StartsWith("Microphone voice chat revoked", StringComparison.Ordinal) || message.StartsWith("Microphone voice chat denied", StringComparison.Ordinal)) Microphone = false;
                        // Any "Windows verification" message sets the pause flag, true only for
                        // the "in progress" form.
                        if (message.StartsWith("Windows verification", StringComparison.Ordinal)) DesktopPaused = message.StartsWith("Windows verification in progress", StringComparison.Ordinal);
                        Update(message);
                        // Stop runs after Update, so the STOPPED text is logged before Stop
                        // replaces Status.
                        if (message.StartsWith("STOPPED", StringComparison.Ordinal)) Stop();
                    }); },
                    unattended == null ? new PcmSpeaker() : null,
                    FilesAllowed, unattended != null ? (Func<bool>)(() => unattended.Current) : boundedInvitation != null ? (Func<bool>)(() => boundedInvitation.Current) : null,
                    unattended != null && unattended.AllowsClipboard, (unattended != null || accessProfile == DeviceAccessProfile.AttendedFull),
                    unattended == null && !DeviceAccessProfile.IsInvited(accessProfile));
                // Handlers capture current, so events from a disposed engine cannot reach a later
                // session.
                host.ChatAvailabilityChanged = delegate { UpdateChatAvailability(current); };
                host.ChatReceived = delegate(string text) { ReportChat(current, text, false); };
                host.ChatSent = delegate(string text) { ReportChat(current, text, true); };
                // View-only, unattended and invited-view sessions approve nothing; other invited
                // profiles may grant only control and only when it was asked for; all other
                // profiles show the requested mask.
                host.ChecklistConsent = delegate(string peer, int mask, CancellationToken token)
                    {
                        return accessProfile == DeviceAccessProfile.ViewOnly || unattended != null || accessProfile == DeviceAccessProfile.InvitedView ? 0
                            : DeviceAccessProfile.IsInvited(accessProfile) ? (mask & PermissionBatch.Control) == 0 ? 0
                            : AskChecklist(PermissionBatch.Control, current, token) : AskChecklist(mask, current, token);
                    };
                // Host display selection starts at 1 with epoch 1.
                SharedDisplays = host.SharedDisplays; DisplaySelection = 1; DisplayEpoch = 1;
                SharedDisplayDescription = string.Join(", ", Array.ConvertAll(SharedDisplays, delegate(SharedDisplay value) { return value.Label + " (" + value.Width + " × " + value.Height + ")"; }));
                AttachFiles(host.Files, current);
                // Relay starts last, after the handlers and file peer are attached, so no event
                // arrives before they exist.
                host.StartRelay(new Uri(endpoint), key);
                Update(unattended == null ? "Host waiting for the invited device. No capture before verified peer and viewing approval."
                    : "Unattended host waiting for the enrolled controller. Voice and microphone are off; the saved policy controls clipboard and file offers.");
            }
            catch { Stop(); throw; }
        }
        /// <summary>
        /// Shows a checklist prompt and blocks the calling engine thread like the single-scope
        /// prompt. It returns the subset chosen, or 0 on timeout, cancellation or an expired
        /// session.
        /// </summary>
        int AskChecklist(int mask, long current, CancellationToken token)
        {
            var item = new Decision { Id = Guid.NewGuid().ToString("N"), Requested = mask };
            ui(delegate
            {
                if (generation != current || !Active) { item.Signal.Set(); return; }
                decision = item; PendingId = item.Id; PendingScope = "checklist"; PendingMask = mask; changed();
            });
            int position = WaitHandle.WaitAny(new[] { item.Signal.WaitHandle, token.WaitHandle }, LiveSession.ConsentDecisionMilliseconds);
            // Timeouts and cancellation return 0 even if a selection was written, and Approved is
            // not consulted here.
            int result = position == 0 && !token.IsCancellationRequested ? item.Selected : 0;
            ui(delegate { if (decision == item) { decision = null; PendingId = PendingScope = null; PendingMask = 0; changed(); } item.Signal.Dispose(); });
            return result;
        }
        /// <summary>
        /// Browser sessions use their own checklist. A full-access view prompt is answered here
        /// with approval plus the chosen subset; a checklist prompt sets only Selected, trimmed by
        /// PermissionBatch.Subset to what was requested.
        /// </summary>
        public void DecideChecklist(string id, int approved)
        {
            if (BrowserHosting) { BrowserDecideChecklist(id, approved); return; }
            if (Active && Hosting && decision != null && id == decision.Id && PendingScope == "full")
            {
                decision.Selected = PermissionBatch.Subset(PermissionBatch.Control | PermissionBatch.Clipboard, approved);
                decision.Approved = true; decision.Signal.Set(); PendingId = PendingScope = null; PendingMask = 0; changed();
                return;
            }
            if (!Active || !Hosting || decision == null || id != decision.Id || PendingScope != "checklist") throw new InvalidOperationException("This review has expired.");
            decision.Selected = PermissionBatch.Subset(decision.Requested, approved);
            decision.Signal.Set(); PendingId = PendingScope = null; PendingMask = 0; changed();
        }
        /// <summary>
        /// Controller-side batch request. It needs a viewing, attended, non view-only session with
        /// nothing pending, and the clipboard bit is refused when this session does not allow
        /// clipboard.
        /// </summary>
        public void RequestPermissions(int mask)
        {
            PermissionBatch.Validate(mask);
            if (!Active || !Viewing || Hosting || commands == null || RequestPending != null || Unattended || AccessProfile == DeviceAccessProfile.ViewOnly)
                throw new InvalidOperationException("Checklist unavailable for this session.");
            if ((mask & PermissionBatch.Clipboard) != 0 && !ClipboardAllowed)
                throw new InvalidOperationException("Clipboard unavailable for this session.");
            // Input is released and freshness cleared, so no input is sent while the host is
            // answering; RequestPending also blocks Input until the finally below clears it.
            Release(); Interlocked.Exchange(ref lastFrameTicks, 0); long current = generation;
            RequestPending = "checklist"; changed();
            Queue(delegate(ControllerClient c)
            {
                try { c.RequestPermissions(mask); }
                finally { ui(delegate { if (current == generation) { RequestPending = null; changed(); } }); }
            });
        }
        /// <summary>
        /// Browser sessions route to BrowserDecide. The answer is logged before the full-access
        /// check, so an attempted approval is logged even though it throws.
        /// </summary>
        public void Decide(string id, bool allow)
        {
            if (browserDesktop != null) { BrowserDecide(id, allow); return; }
            if (!Active || !Hosting || decision == null || id != decision.Id) throw new InvalidOperationException("This approval is no longer pending.");
            log((PendingScope == "full" ? "Full device access" : PendingScope == "view" ? "Screen viewing" : PendingScope) + (allow ? " approved locally." : " declined locally."));
            // Full access must be approved through DecideChecklist so the checkbox subset is
            // captured; here it can only be declined.
            if (PendingScope == "full" && allow) throw new InvalidOperationException("Review the individual permission checkboxes first.");
            decision.Approved = allow; decision.Signal.Set(); PendingId = PendingScope = null; changed();
        }
        /// <summary>
        /// Starts a controller session. The invitation is validated against this device and the
        /// current time before Begin; the connection then runs on a dedicated background thread,
        /// and this method returns after starting it.
        /// </summary>
        public void Connect(SessionInvitation invitation, bool unattended = false, string accessProfile = "custom", NativeUnattendedAuthorization authorization = null)
        {
            AccessProfile = accessProfile;
            DeviceAccessProfile.ValidateRequest(accessProfile);
            // An unattended connect needs an authorization, because the file, clipboard and
            // control rights below are read from it.
            if (unattended && authorization == null) throw new InvalidDataException("A current trusted-device authorization is required.");
            invitation.Validate(OwnPin, DateTime.UtcNow);
            Begin(invitation.HostPin, "Remote Windows PC", false);
            Unattended = unattended;
            FilesAllowed = unattended ? authorization.AllowFiles : accessProfile != DeviceAccessProfile.ViewOnly && !DeviceAccessProfile.IsInvited(accessProfile);
            ClipboardAllowed = unattended ? authorization.AllowClipboard : accessProfile != DeviceAccessProfile.ViewOnly && !DeviceAccessProfile.IsInvited(accessProfile);
            long current = generation;
            // Each session gets its own token, queue and connection, captured in locals so the
            // thread keeps using its own objects after Stop nulls the fields.
            var token = (cancellation = new CancellationTokenSource()).Token;
            var work = (commands = new InteractiveWorkQueue<ControllerClient>());
            var connection = (controller = new ControllerClient());
            AttachFiles(connection.Files, current);
            connection.ChatAvailabilityChanged = delegate { UpdateChatAvailability(current); };
            connection.ChatReceived = delegate(string text) { ReportChat(current, text, false); };
            connection.ChatSent = delegate(string text) { ReportChat(current, text, true); };
            // Refused chat sends become a notice, but only for the session that sent them.
            connection.ChatSendRejected = delegate { ui(delegate { if (current == generation && Active && ChatNotice != null) ChatNotice(current, "Message could not be sent. Try again when the session is active."); }); };
            // May fire off the UI thread, so generation is read with Interlocked. Losing
            // microphone stops capture; losing voice raises VoiceRevoked.
            connection.PermissionsChanged = delegate
            {
                if (current != Interlocked.Read(ref generation)) return;
                if (!connection.HasMicrophone) microphoneCapture.Stop();
                if (!connection.HasVoice) { var revoked = VoiceRevoked; if (revoked != null) revoked(); }
            };
            // For unattended sessions, progress texts about local approval are reworded to
            // describe the enrolled policy instead.
            connection.Progress = delegate(string value) { ui(delegate { if (current != generation) return; if (Unattended) value = value.Replace("waiting for local host keyboard/mouse approval", "verifying enrolled keyboard/mouse authorization")
                .Replace("keyboard/mouse approved locally", "keyboard/mouse authorized by enrolled host policy").Replace("waiting for separate host clipboard approval", "verifying enrolled clipboard authorization"); Update(value); }); };
            Update("Connecting to the invited device…");
            new Thread(delegate()
            {
                Stopwatch streamStopwatch, pollStopwatch;
                Action<ControllerClient> queuedPointer;
                SessionWorkStage stage = SessionWorkStage.Relay;
                try
                {
                    // The join key is cleared after the relay handshake so the invitation no
                    // longer holds it.
                    connection.ConnectRelay(new Uri(invitation.Endpoint), invitation.JoinKey, identity, invitation.HostPin);
                    invitation.JoinKey = null;
                    stage = SessionWorkStage.DisplayProfile;
                    // Unattended sessions configure trusted viewing in one step; attended
                    // full-access sessions ask for control and clipboard right after setting
                    // quality, and `stage` tracks each step for the failure log.
                    if (unattended) connection.ConfigureTrustedViewer(displayQuality, authorization.AllowControl, authorization.AllowClipboard);
                    else
                    {
                        connection.SetDisplayQuality(displayQuality);
                        if (accessProfile == DeviceAccessProfile.AttendedFull)
                        {
                            stage = SessionWorkStage.ControlAuthorization;
                            connection.RequestPermission(PermissionScope.Control);
                            stage = SessionWorkStage.ClipboardAuthorization;
                            connection.RequestPermission(PermissionScope.Clipboard);
                        }
                    }
                    // Viewing is marked only after the handshake and permission requests finish.
                    ui(delegate
                    {
                        if (current != generation) return;
                        SharedDisplays = connection.SharedDisplays; DisplaySelection = connection.DisplaySelection; DisplayEpoch = connection.DisplayEpoch;
                        Viewing = true;
                        Update(connection.HasControl ? "Live viewing · verified device. Keyboard/mouse approved." : "Live viewing · verified device. Keyboard/mouse off.");
                    });
                    // Restarted whenever input is pending; while it is running and under 650 ms, a
                    // controller with control keeps polling warm.
                    streamStopwatch = new Stopwatch();
                    while (!token.IsCancellationRequested)
                    {
                        pollStopwatch = Stopwatch.StartNew();
                        stage = SessionWorkStage.Commands;
                        // Each pass runs at most 8 queued tasks and stops after 50 ms. Example: if
                        // each task takes 10 ms, 5 run before the time check ends the pass, and
                        // the remainder waits for the next pass, after the frame poll.
                        int drainedInputs = 0; long drainStarted = Stopwatch.GetTimestamp();
                        // Inputs sent during the drain are grouped in one burst; EndInputBurst in
                        // finally closes it even if a task throws.
                        connection.BeginInputBurst();
                        try
                        {
                            Action<ControllerClient> task = null;
                            while (drainedInputs++ < 8 && (Stopwatch.GetTimestamp() - drainStarted) * 1000.0 / Stopwatch.Frequency < 50.0 &&
                                work.TryTake(out task))
                            {
                                if (token.IsCancellationRequested) break;
                                task(connection);
                            }
                            if (!token.IsCancellationRequested)
                            {
                                // The newest pointer move runs after the ordinary tasks, so clicks
                                // queued earlier are sent before the move.
                                stage = SessionWorkStage.Pointer;
                                queuedPointer = work.TakePointer();
                                if (queuedPointer != null) queuedPointer(connection);
                            }
                        }
                        finally { connection.EndInputBurst(); }
                        if (token.IsCancellationRequested) break;
                        if (connection.HasPendingInput) streamStopwatch.Restart();
                        if (current == Interlocked.Read(ref generation) && inputDiagnostic != null)
                            inputDiagnostic.PipelineDepth(connection.MaximumInputInFlight);
                        stage = SessionWorkStage.ReceiveFrame;
                        long requestedAt = Stopwatch.GetTimestamp();
                        // A null frame means the host desktop is paused; the UI then drops every
                        // grant, bumps inputRevision and stops the microphone.
                        byte[] jpeg = connection.Poll();
                        int elapsed = (int)Math.Min(int.MaxValue, (Stopwatch.GetTimestamp() - requestedAt) * 1000.0 / Stopwatch.Frequency);
                        stage = SessionWorkStage.ValidateFrame;
                        if (current == Interlocked.Read(ref generation) && inputDiagnostic != null) inputDiagnostic.PollMilliseconds(elapsed);
                        if (jpeg == null) ui(delegate { if (current == generation && Active) { DesktopPaused = true; hasViewFrame = false; Interlocked.Exchange(ref lastFrameTicks, 0); Interlocked.Increment(ref inputRevision); work.ClearPointer(); ViewerFocused = Microphone = Voice = Control = false; SetClipboardGrant(false); microphoneCapture.Stop(); changed(); } });
                        if (jpeg != null)
                        {
                            // Checked before dispatch, so a frame that fails ends the session
                            // through the catch below instead of reaching `frame`.
                            JpegBounds.Validate(jpeg);
                            // Grants are snapshotted with this frame so the UI applies them
                            // together with the image they came with.
                            bool control = connection.HasControl, voice = connection.HasVoice, microphone = connection.HasMicrophone;
                            bool clipboard = connection.HasClipboard;
                            long displayEpoch = connection.DisplayEpoch; int displaySelection = connection.DisplaySelection;
                            stage = SessionWorkStage.DispatchFrame;
                            // Only one frame delegate is queued at a time; if the UI is still busy
                            // this frame is dropped, and framePending is reset in finally.
                            if (Interlocked.CompareExchange(ref framePending, 1, 0) == 0) ui(delegate
                            {
                                try
                                {
                                    if (current != generation || !Active) return;
                                    DesktopPaused = false;
                                    RefreshMilliseconds = elapsed; FrameBytes = jpeg.Length;
                                    // A frame reporting the requested display ends the display
                                    // change.
                                    DisplayEpoch = displayEpoch; DisplaySelection = displaySelection; if (requestedDisplay == displaySelection) requestedDisplay = null;
                                    // Freshness uses the time the poll began, so slow polls age
                                    // the frame instead of looking new.
                                    hasViewFrame = true; Interlocked.Exchange(ref lastFrameTicks, requestedAt);
                                    Control = control; Voice = voice; Microphone = microphone; SetClipboardGrant(clipboard);
                                    if (!microphone) microphoneCapture.Stop();
                                    frame(jpeg);
                                    changed();
                                }
                                finally { Interlocked.Exchange(ref framePending, 0); }
                            });
                            stage = SessionWorkStage.RefreshWait;
                            bool keepWarm = connection.HasControl && streamStopwatch.IsRunning && streamStopwatch.ElapsedMilliseconds < 650;
                            // The display profile returns the rest of the refresh interval after
                            // the time this pass already used; keepWarm is passed to it.
                            int wait = DisplayProfile.For(displayQuality).RemainingDelay(
                                (int)Math.Min(int.MaxValue, pollStopwatch.ElapsedMilliseconds), keepWarm);
                            // Wakes early when new work is queued and exits when the token is
                            // cancelled. On a paused desktop the loop instead waits 250 ms.
                            if (WaitHandle.WaitAny(new[] { token.WaitHandle, work.Wake }, wait) == 0) break;
                        }
                        else if (token.WaitHandle.WaitOne(250)) break;
                    }
                }
                catch (Exception error)
                {
                    // Host-side stops are logged by code; other errors name the stage that failed.
                    // Neither reconnects.
                    DesktopFailureException failure = error as DesktopFailureException;
                    ui(delegate { if (current == generation) log(failure == null ? "Connection ended during " + SessionFailureDiagnostic.Describe(stage, error) + ". No automatic reconnect." : "Host stopped access: " + failure.Code); });
                }
                finally
                {
                    // The queue and connection always close. Disconnected is raised and the
                    // microphone stopped only if this session is still current, and Stop runs on
                    // the UI thread with the same check.
                    work.Dispose(); connection.Dispose();
                    if (current == Interlocked.Read(ref generation))
                    {
                        microphoneCapture.Stop();
                        Action disconnected = Disconnected; if (disconnected != null) disconnected();
                    }
                    ui(delegate { if (current == generation) Stop(); });
                }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Drops work silently when there is no controller session. A refused add stops the whole
        /// session.
        /// </summary>
        void Queue(Action<ControllerClient> action)
        {
            if (!Active || Hosting || commands == null) return;
            var work = commands;
            if (!work.TryAdd(action)) Stop();
        }
        public void RequestControl() { RequestPermission(PermissionScope.Control); }
        /// <summary>
        /// A view-only profile throws, an unattended session allows only control and, when allowed,
        /// clipboard, and only after those checks does a missing or busy session return silently.
        /// Scopes outside Control through Clipboard in enum order are rejected.
        /// </summary>
        public void RequestPermission(PermissionScope scope)
        {
            if (AccessProfile == DeviceAccessProfile.ViewOnly) throw new InvalidOperationException("This session is viewing only. Reconnect using a full-access profile to request input.");
            if (Unattended && scope != PermissionScope.Control && (scope != PermissionScope.Clipboard || !ClipboardAllowed))
                throw new InvalidOperationException("This permission is outside the saved trusted-device policy.");
            if (!Active || !Viewing || Hosting || RequestPending != null) return;
            if (scope < PermissionScope.Control || scope > PermissionScope.Clipboard) throw new ArgumentException("Unsupported permission.");
            // Microphone and input stop, and the frame is marked stale, before the host is asked.
            microphoneCapture.Stop(); Release(); Interlocked.Exchange(ref lastFrameTicks, 0); long current = Interlocked.Read(ref generation);
            RequestPending = scope.ToString().ToLowerInvariant(); changed();
            Queue(delegate(ControllerClient c)
            {
                try { c.RequestPermission(scope); }
                finally { ui(delegate { if (current == Interlocked.Read(ref generation)) { RequestPending = null; changed(); } }); }
            });
        }
        public void RevokePermission(PermissionScope scope)
        {
            // A clipboard revoke clears the local grant first in every role, bumping the revision
            // so transfers in flight are discarded.
            if (scope == PermissionScope.Clipboard) { Interlocked.Increment(ref clipboardRevision); Clipboard = false; ClipboardStatus = "Clipboard text revoked. No more text is transferred."; }
            if (browserDesktop != null)
            {
                if (scope == PermissionScope.Control) BrowserRevoke();
                if (scope == PermissionScope.Clipboard) BrowserRevokeClipboard();
                return;
            }
            // Native roles pass the revoke to the engine when hosting, or queue it to the peer
            // when controlling; browser sessions handle only control and clipboard.
            if (scope == PermissionScope.Microphone) microphoneCapture.Stop();
            if (Hosting && host != null) host.RevokePermission(scope);
            else Queue(delegate(ControllerClient c) { c.RevokePermission(scope); });
        }
        /// <summary>
        /// Positions that fail move validation are ignored, and the last valid one is kept.
        /// </summary>
        public void VoicePointer(int x, int y)
        {
            if (LiveSession.ValidateInput(InputAction.Move, x, y)) { pointerX = x; pointerY = y; hasPointer = true; }
        }
        /// <summary>
        /// Voice input is silently dropped without a fresh frame and voice grant. Clicks are aimed
        /// at the last tracked pointer and throw if none exists yet.
        /// </summary>
        public void SendVoice(VoiceInput input)
        {
            if (!Active || !Voice || Hosting || !FrameFresh) return;
            if (input.Action == VoiceAction.Click || input.Action == VoiceAction.DoubleClick || input.Action == VoiceAction.RightClick)
            {
                if (!hasPointer) throw new InvalidOperationException("Point at the remote target before saying click.");
                input.X = pointerX; input.Y = pointerY;
            }
            if (!input.Valid()) throw new ArgumentException("That voice input is not supported.");
            // Sent only if the display epoch is unchanged when the task runs, so a click cannot
            // land on a different screen.
            long expected = DisplayEpoch;
            Queue(delegate(ControllerClient c) { if (c.HasVoice && c.DisplayEpoch == expected) c.SendVoice(input); });
        }
        /// <summary>
        /// Replaces the capture object on each start. Each PCM buffer is sent only while this
        /// session holds the microphone grant and is cleared afterwards either way; a device error
        /// stops capture on the UI thread.
        /// </summary>
        public void StartMicrophone()
        {
            if (!Active || !Microphone || Hosting || controller == null || !controller.HasMicrophone) throw new InvalidOperationException("The host must separately approve microphone voice chat first.");
            long current = Interlocked.Read(ref generation);
            microphoneCapture.Dispose();
            microphoneCapture = new PcmCapture();
            microphoneCapture.Start(delegate(byte[] pcm)
            {
                try
                {
                    var c = controller;
                    if (current == Interlocked.Read(ref generation) && c != null && c.HasMicrophone) c.SendAudio(pcm);
                }
                finally { Array.Clear(pcm, 0, pcm.Length); }
            }, delegate
            {
                ui(delegate { if (current == Interlocked.Read(ref generation)) { microphoneCapture.Stop(); log("Microphone capture stopped after an audio device error."); changed(); } });
            });
            changed();
        }
        public void StopMicrophone() { microphoneCapture.Stop(); changed(); }
        /// <summary>
        /// Checks run in order authority, freshness, focus, and only the first failure is counted.
        /// </summary>
        public void Input(InputAction action, int a, int b)
        {
            if (!Active || !Viewing || !Control || Hosting || RequestPending != null || !LiveSession.ValidateInput(action, a, b))
                CountInput(InputDiagnosticEvent.RejectedAuthority);
            else if (!FrameFresh) CountInput(InputDiagnosticEvent.RejectedFreshness);
            else if (!ViewerFocused) CountInput(InputDiagnosticEvent.RejectedFocus);
            else
            {
                // Display epoch and input revision are captured now and compared again on the
                // connection thread.
                long expected = DisplayEpoch, revision = Interlocked.Read(ref inputRevision);
                Action<ControllerClient> send = delegate(ControllerClient c)
                {
                    // inputRevision is bumped by Release and by a paused frame. Anything queued
                    // before that is counted as RejectedRevision and never sent. Every grant is
                    // rechecked here because it may have changed while the task waited.
                    if (revision != Interlocked.Read(ref inputRevision)) CountInput(InputDiagnosticEvent.RejectedRevision);
                    else if (!Active || !Viewing || !Control || RequestPending != null || !c.HasControl) CountInput(InputDiagnosticEvent.RejectedAuthority);
                    else if (!FrameFresh) CountInput(InputDiagnosticEvent.RejectedFreshness);
                    else if (!ViewerFocused) CountInput(InputDiagnosticEvent.RejectedFocus);
                    else if (c.DisplayEpoch != expected) CountInput(InputDiagnosticEvent.RejectedDisplay);
                    else { c.SendInput(action, a, b); CountInput(InputDiagnosticEvent.Sent); }
                };
                CountInput(InputDiagnosticEvent.Queued);
                // Moves go to the single pointer slot, where a newer move replaces one not yet
                // sent; other actions queue in order.
                if (action == InputAction.Move)
                {
                    var work = commands;
                    if (work != null) work.SetPointer(send);
                }
                else Queue(send);
            }
        }
        /// <summary>
        /// Drops focus, makes queued input stale and discards the pending move, then queues a
        /// release so the host lets go of any held keys or buttons.
        /// </summary>
        public void Release()
        {
            if (Active && !Hosting) CountInput(InputDiagnosticEvent.Released);
            ViewerFocused = false; Interlocked.Increment(ref inputRevision);
            var work = commands; if (work != null) work.ClearPointer();
            Queue(delegate(ControllerClient c) { c.Release(); });
        }
        public void Revoke() { RevokePermission(PermissionScope.Control); }
        /// <summary>
        /// Ends any role and resets all state. Browser teardown runs first under its lock; then
        /// generation is bumped so pending callbacks become stale, and the queue, token, connection
        /// and engine are shut down in that order. Safe to call with no session.
        /// </summary>
        public void Stop()
        {
            if (Active && !Hosting && inputDiagnostic != null && log != null) log(inputDiagnostic.Summary());
            StopBrowser();
            Clipboard = ClipboardAllowed = FilesAllowed = false; AccessProfile = null; RefreshMilliseconds = FrameBytes = 0;
            if (files != null) { files.Dispose(); files = null; }
            PendingFile = null; FileStatus = "File transfer off. Incomplete data removed.";
            if (invitationLease != null) { invitationLease.Stop(); invitationLease = null; }
            Interlocked.Increment(ref generation); Interlocked.Exchange(ref lastFrameTicks, 0);
            DesktopPaused = Unattended = Active = Clipboard = Microphone = Voice = Control = Viewing = ViewerFocused = hasViewFrame = false;
            ClipboardBusy = false; ClipboardStatus = "Clipboard text off. No contents are retained by Oracle."; Interlocked.Increment(ref clipboardRevision);
            requestedDisplay = null; SharedDisplays = null; DisplayEpoch = 0; RequestPending = PendingScope = PendingId = null;
            PendingMask = 0;
            microphoneCapture.Stop();
            if (commands != null) commands.Cancel();
            if (cancellation != null) cancellation.Cancel();
            if (controller != null) { controller.Dispose(); controller = null; }
            if (host != null) { host.Dispose(); host = null; }
            commands = null; decision = null; Hosting = false;
            Status = "Session stopped. Display cleared; all access off.";
            changed();
        }
        /// <summary>
        /// Release and the microphone stop happen in every role; only hosts pause the desktop and
        /// clear their grants.
        /// </summary>
        public void PauseForWindowsSession()
        {
            Release();
            microphoneCapture.Stop();
            if (!Active || !Hosting) return;
            if (BrowserHosting) PauseBrowserDesktop(new DesktopFailureException(DesktopFailureCode.ProtectedDesktop, 0));
            else if (host != null) host.PauseForWindowsSession();
            DesktopPaused = true; hasViewFrame = false; Microphone = Voice = Control = false; SetClipboardGrant(false);
            changed();
        }
        /// <summary>
        /// True only while a browser desktop exists for an active host session.
        /// </summary>
        public bool BrowserHosting { get { return browserDesktop != null && Active && Hosting; } }
        /// <summary>
        /// Browser chat needs a request id and no access profile, so invited browser sessions have
        /// no chat.
        /// </summary>
        bool BrowserChatSupported { get { return BrowserHosting && browserRequestId != null && AccessProfile == null; } }
        /// <summary>
        /// Also requires the chat-ready handshake and a lease renewed within the last 30 seconds.
        /// </summary>
        bool BrowserChatAvailable
        {
            get
            {
                return BrowserChatSupported && browserChatNegotiated && Viewing && browserLive != null && browserLive.IsActive && !browserLive.DesktopPaused && Elapsed(browserLeaseTicks) <= 30;
            }
        }

        /// <summary>
        /// Starts hosting for a browser viewer. The profile and a 64-character hex request id are
        /// checked before Begin; setup failures stop and rethrow. No capture happens until the
        /// viewing prompt is approved.
        /// </summary>
        public void StartBrowserHost(string pin, string[] screens, Action<object> emit, string invitationProfile = null, string requestId = null)
        {
            if (invitationProfile != null && !DeviceAccessProfile.IsInvited(invitationProfile)) throw new ArgumentException("Invalid invitation profile.");
            if (requestId != null && !NativeAccountClient.IsHex(requestId, 64)) throw new ArgumentException("Invalid browser request.");
            Begin(pin, "Verified browser session", true);
            AccessProfile = invitationProfile;
            Unattended = false;
            try
            {
                browserDesktop = new DesktopAdapter(screens);
                browserDesktop.SetDisplayQuality(displayQuality);
                browserLive = new LiveSession(pin, TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(30));
                // The session waits for consent from the start, so nothing is shared before the
                // viewer is approved.
                browserLive.AwaitConsent(true);
                browserEmit = emit;
                SharedDisplays = browserDesktop.SharedDisplays;
                SharedDisplayDescription = string.Join(", ", Array.ConvertAll(SharedDisplays, delegate(SharedDisplay value) { return value.Label + " (" + value.Width + " × " + value.Height + ")"; }));
                DisplaySelection = 1;
                DisplayEpoch = browserEpoch = 1;
                browserFrameId = 0;
                browserControlDenied = browserClipboardDenied = false;
                browserFrames.Clear();
                browserLastPoll = 0;
                // The lease is renewed here so the watch timer does not stop the session at once.
                RenewBrowserLease();
                browserRequestId = requestId;
                browserChatIncoming = new SessionChatLimit();
                browserChatOutgoing = new SessionChatLimit();
                long watchGeneration = generation;
                // Checks the session every 500 ms, starting after 500 ms; the captured generation
                // makes a timer from an older session do nothing.
                browserWatch = new System.Threading.Timer(delegate(object ignored)
                {
                    WatchBrowser(watchGeneration);
                }, null, 500, 500);
                Update("Verified browser transport preparing. No display captured before local viewing approval.");
            }
            catch { Stop(); throw; }
        }
        /// <summary>
        /// Stops the session when the live session ends, the account lease is older than 30 s, or a
        /// prompt has waited over 180 s. Otherwise a chat send without a result after 5 s is failed
        /// on the UI thread, rechecked under the lock.
        /// </summary>
        void WatchBrowser(long watchGeneration)
        {
            bool entered = false;
            try
            {
                Monitor.Enter(browserGate, ref entered);
                if (watchGeneration != generation || browserDesktop == null) return;
                string reason = !browserLive.IsActive ? "session-expired" :
                    Elapsed(browserLeaseTicks) > 30 ? "account-lease-expired" :
                    PendingId != null && Elapsed(browserConsentTicks) > 180 ? "approval-expired" : null;
                if (reason != null) ui(delegate
                {
                    if (watchGeneration != generation) return;
                    log("Browser session stopped: " + reason + ".");
                    Stop();
                });
                else if (browserChatPending != null && Elapsed(browserChatSentAt) > 5)
                {
                    long sequence = browserChatSentSequence;
                    ui(delegate
                    {
                        bool chatEntered = false;
                        try
                        {
                            Monitor.Enter(browserGate, ref chatEntered);
                            // Rechecks on the UI thread, since a result may have arrived or a new
                            // message been sent since the timer ran.
                            if (watchGeneration != generation || browserChatPending == null || sequence != browserChatSentSequence || Elapsed(browserChatSentAt) <= 5) return;
                            FinishBrowserChatSend(false);
                        }
                        finally { if (chatEntered) Monitor.Exit(browserGate); }
                    });
                }
            }
            finally { if (entered) Monitor.Exit(browserGate); }
        }
        /// <summary>
        /// Seconds since a Stopwatch timestamp; 0 or less counts as infinitely old. Example:
        /// browserChatSentAt reset to 0 gives double.MaxValue, well over any limit.
        /// </summary>
        static double Elapsed(long value) { return value <= 0 ? double.MaxValue : (Stopwatch.GetTimestamp() - value) / (double)Stopwatch.Frequency; }
        /// <summary>
        /// Called from outside on account heartbeats; a gap over 30 s ends the browser session.
        /// </summary>
        public void RenewBrowserLease() { Interlocked.Exchange(ref browserLeaseTicks, Stopwatch.GetTimestamp()); }
        /// <summary>
        /// Returns true whenever the failure is a protected-desktop pause on a live session, even
        /// if already paused, so callers keep the session; it resets state only on the first
        /// transition.
        /// </summary>
        bool PauseBrowserDesktop(DesktopFailureException failure)
        {
            if (failure == null || !failure.IsProtectedDesktopPause || browserLive == null || !browserLive.IsActive) return false;
            if (browserLive.SetDesktopPaused(true))
            {
                DisplayEpoch = browserEpoch += 1;
                browserFrames.Clear();
                browserDesktop.ReleaseAll();
                // Bumping the pause revision drops chat reports queued before the pause; the
                // pending send is dropped without a notice.
                browserChatPauseRevision++;
                browserChatPending = null;
                browserChatSentAt = 0;
                DesktopPaused = true;
                Microphone = Voice = Control = false;
                SetClipboardGrant(false);
                microphoneCapture.Stop();
                log("Windows verification in progress. Browser display and input paused.");
                changed();
            }
            BrowserStatus();
            return true;
        }
        /// <summary>
        /// Sends the browser its full view of the session: epochs, grants, what may still be
        /// requested and the display list.
        /// </summary>
        void BrowserStatus()
        {
            if (browserEmit == null || browserLive == null) return;
            Dictionary<string, object> status = new Dictionary<string, object>
            {
                { "type", "status" }, { "sessionId", browserLive.Id.ToString("N") }, { "epoch", browserEpoch },
                { "controlEpoch", browserLive.ControlEpoch }, { "viewing", Viewing }, { "desktopPaused", browserLive.DesktopPaused }, { "control", browserLive.HasControl }, { "voice", false }, { "microphone", false },
                { "clipboard", browserLive.ClipboardAllowed }, { "clipboardEpoch", browserLive.ClipboardEpoch },
                { "permissionChecklistSupported", true }, { "permissionChecklistPending", PendingScope == "checklist" },
                { "controlAvailable", !browserControlDenied && !browserLive.DesktopPaused && AccessProfile != DeviceAccessProfile.InvitedView }, { "clipboardSupported", true },
                { "clipboardAvailable", !browserClipboardDenied && !browserLive.DesktopPaused && !DeviceAccessProfile.IsInvited(AccessProfile) }, { "clipboardPending", PendingScope == "clipboard" },
                { "displays", SharedDisplays }, { "selection", DisplaySelection }, { "quality", (int)displayQuality }
            };
            // Chat fields are added only when chat is supported, so other browser sessions never
            // see them.
            if (BrowserChatSupported) { status["chatSupported"] = true; status["chatAvailable"] = BrowserChatAvailable; }
            browserEmit(new { type = "browser-status", packet = status });
        }
        /// <summary>
        /// Marks the chat handshake done once, then tells the UI and the browser.
        /// </summary>
        void BrowserChatReady()
        {
            if (!BrowserChatSupported || browserChatNegotiated) return;
            browserChatNegotiated = true;
            changed();
            BrowserStatus();
        }
        /// <summary>
        /// Accepts only messages for this session whose sequence is above the last received and
        /// within the safe range. Example: after 4, another 4 is ignored and 5 is accepted. The
        /// sequence is recorded before the rate limit, so a message over the limit is neither
        /// acknowledged nor shown.
        /// </summary>
        void ReceiveBrowserChat(Dictionary<string, object> packet)
        {
            if (!BrowserChatAvailable) return;
            object sid, raw;
            long sequence = Number(packet, "sequence");
            if (!(packet.TryGetValue("sessionId", out sid) && string.Equals(sid as string, browserLive.Id.ToString("N"), StringComparison.Ordinal) &&
                sequence > browserChatReceivedSequence && sequence <= MaximumBrowserSequence)) return;
            if (!packet.TryGetValue("text", out raw) || !(raw is string)) throw new ArgumentException("Invalid browser chat text.");
            string text = SessionChat.Validate((string)raw);
            browserChatReceivedSequence = sequence;
            if (!browserChatIncoming.Allow()) return;
            browserLive.Touch();
            browserEmit(new { type = "browser-chat", id = browserRequestId, packet = new { type = "chat-accepted", sessionId = (string)sid, sequence = sequence } });
            ReportBrowserChat(text, false);
        }
        /// <summary>
        /// Allows one message in flight. It is held as pending until BrowserChatSendResult or the
        /// 5-second watch timeout ends it.
        /// </summary>
        void SendBrowserChat(long epoch, string text)
        {
            bool entered = false;
            try
            {
                Monitor.Enter(browserGate, ref entered);
                if (epoch != generation || !BrowserChatAvailable) throw new InvalidOperationException("Chat is available during an approved session between supported devices.");
                if (browserChatPending != null || browserChatSentSequence >= MaximumBrowserSequence || !browserChatOutgoing.Allow()) throw new InvalidOperationException("Chat is busy. Try again in a moment.");
                browserChatPending = text;
                browserChatSentAt = Stopwatch.GetTimestamp();
                browserEmit(new
                {
                    type = "browser-chat",
                    id = browserRequestId,
                    packet = new { type = "chat", sessionId = browserLive.Id.ToString("N"), sequence = ++browserChatSentSequence, text = text }
                });
            }
            finally { if (entered) Monitor.Exit(browserGate); }
        }
        /// <summary>
        /// The result must be at most 160 characters with exactly three keys and match the session
        /// and last sent sequence; mismatches are ignored and malformed results throw.
        /// </summary>
        public void BrowserChatSendResult(string value)
        {
            bool entered = false;
            try
            {
                Monitor.Enter(browserGate, ref entered);
                if (!BrowserChatAvailable || browserChatPending == null) return;
                object sessionId, ok;
                if (value == null || value.Length > 160) throw new ArgumentException("Invalid browser chat delivery result.");
                Dictionary<string, object> p = browserJson.Deserialize<Dictionary<string, object>>(value);
                if (p == null || p.Count != 3 || !p.TryGetValue("sessionId", out sessionId) ||
                    !p.TryGetValue("ok", out ok) || !(ok is bool))
                    throw new ArgumentException("Invalid browser chat delivery result.");
                if (!string.Equals(sessionId as string, browserLive.Id.ToString("N"), StringComparison.Ordinal) || Number(p, "sequence") != browserChatSentSequence) return;
                FinishBrowserChatSend((bool)ok);
            }
            finally { if (entered) Monitor.Exit(browserGate); }
        }
        /// <summary>
        /// Clears the pending message before the availability check, so a send is never left
        /// pending even when nothing is reported.
        /// </summary>
        void FinishBrowserChatSend(bool ok)
        {
            string pending = browserChatPending;
            browserChatPending = null;
            browserChatSentAt = 0;
            if (!BrowserChatAvailable) return;
            if (ok) ReportBrowserChat(pending, true);
            else if (ChatNotice != null) ChatNotice(generation, "Message could not be sent. Try again when the session is active.");
        }
        /// <summary>
        /// Captures the pause revision so a report that reaches the UI after a pause is dropped.
        /// </summary>
        void ReportBrowserChat(string message, bool outgoing)
        {
            long revision = browserChatPauseRevision;
            ReportChat(generation, message, outgoing, delegate { return revision == browserChatPauseRevision; });
        }
        /// <summary>
        /// Invitation limits are applied first: no clipboard for invited sessions and no control
        /// for invited-view. Only one prompt at a time, and a paused desktop or a prior refusal
        /// answers with status instead of prompting.
        /// </summary>
        void BrowserConsent(string scope)
        {
            if (DeviceAccessProfile.IsInvited(AccessProfile) && (scope == "clipboard" || scope == "control" && AccessProfile == DeviceAccessProfile.InvitedView)) { BrowserStatus(); return; }
            ClipboardAllowed = !DeviceAccessProfile.IsInvited(AccessProfile);
            if (PendingId != null || browserDesktop == null) return;
            if (browserLive.DesktopPaused || scope == "control" && browserControlDenied ||
                scope == "clipboard" && browserClipboardDenied) { BrowserStatus(); return; }
            // Input is released and consent awaited before the prompt appears, so nothing is
            // applied while the user decides.
            browserDesktop.ReleaseAll();
            browserLive.AwaitConsent(true);
            browserDecision = scope; browserConsentTicks = Stopwatch.GetTimestamp(); PendingId = Guid.NewGuid().ToString("N"); PendingScope = scope;
            changed(); BrowserStatus();
        }
        /// <summary>
        /// Applies a single-scope browser answer. Declining viewing stops the session; declining
        /// control or clipboard sets its refusal flag while viewing continues.
        /// </summary>
        void BrowserDecide(string id, bool allow)
        {
            bool entered = false;
            try
            {
                Monitor.Enter(browserGate, ref entered);
                if (!BrowserHosting || PendingId != id || browserDecision == null || !browserLive.IsActive) throw new InvalidOperationException("This approval is no longer pending.");
                string scope = browserDecision; browserDecision = null; PendingScope = PendingId = null; browserLive.AwaitConsent(false); browserLive.Touch();
                if (scope == "view")
                {
                    log(allow ? "Browser viewing approved locally." : "Browser session stopped: viewing-declined.");
                    if (!allow) { Stop(); return; }
                    Viewing = true; Update("LIVE viewing · browser session · voice and microphone off.");
                }
                else if (scope == "clipboard")
                {
                    browserLive.SetPermission(PermissionScope.Clipboard, allow); SetClipboardGrant(browserLive.ClipboardAllowed); if (!allow) browserClipboardDenied = true; Update(allow ? "LIVE clipboard text · browser session" : "Clipboard text declined. Viewing remains active.");
                }
                else
                {
                    browserLive.SetControl(allow); Control = browserLive.HasControl; if (!allow) browserControlDenied = true; Update(allow ? "LIVE keyboard/mouse · browser session" : "Keyboard and mouse declined. Viewing remains active.");
                }
                BrowserStatus();
            }
            finally { if (entered) Monitor.Exit(browserGate); }
        }
        /// <summary>
        /// Applies only the bits that were requested and not already refused. Any requested
        /// permission left off becomes refused, so it is not offered again.
        /// </summary>
        void BrowserDecideChecklist(string id, int approved)
        {
            bool entered = false;
            try
            {
                Monitor.Enter(browserGate, ref entered);
                if (!BrowserHosting || PendingId != id || PendingScope != "checklist" || !browserLive.IsActive) throw new InvalidOperationException("This review has expired.");
                PermissionBatch.Subset(PendingMask, approved);
                if (browserControlDenied) approved &= ~PermissionBatch.Control;
                if (browserClipboardDenied) approved &= ~PermissionBatch.Clipboard;
                if ((PendingMask & PermissionBatch.Control) != 0)
                {
                    browserLive.SetControl((approved & PermissionBatch.Control) != 0); Control = browserLive.HasControl;
                    if (!Control) browserControlDenied = true;
                }
                if ((PendingMask & PermissionBatch.Clipboard) != 0)
                {
                    browserLive.SetPermission(PermissionScope.Clipboard, (approved & PermissionBatch.Clipboard) != 0); SetClipboardGrant(browserLive.ClipboardAllowed);
                    if (!Clipboard) browserClipboardDenied = true;
                }
                PendingMask = 0; browserDecision = null; PendingScope = PendingId = null; browserLive.AwaitConsent(false); browserLive.Touch();
                BrowserStatus(); changed();
            }
            finally { if (entered) Monitor.Exit(browserGate); }
        }
        /// <summary>
        /// Revoking control also sets the refusal flag and releases held input.
        /// </summary>
        void BrowserRevoke()
        {
            bool entered = false;
            try
            {
                Monitor.Enter(browserGate, ref entered);
                if (browserDesktop == null) return;
                browserLive.SetControl(false); Control = false; browserControlDenied = true; browserDesktop.ReleaseAll();
                BrowserStatus(); Update("Control revoked. Browser viewing remains active.");
            }
            finally { if (entered) Monitor.Exit(browserGate); }
        }
        /// <summary>
        /// Like BrowserRevoke but for clipboard text; the refusal flag stops further clipboard
        /// prompts.
        /// </summary>
        void BrowserRevokeClipboard()
        {
            bool entered = false;
            try
            {
                Monitor.Enter(browserGate, ref entered);
                if (browserDesktop == null) return;
                browserLive.SetPermission(PermissionScope.Clipboard, false); SetClipboardGrant(false); browserClipboardDenied = true;
                BrowserStatus(); Update("Clipboard text revoked. Browser viewing remains active.");
            }
            finally { if (entered) Monitor.Exit(browserGate); }
        }
        /// <summary>
        /// Serves one clipboard read or write. The session id and a 32-character hex request id
        /// must match, authorization needs no pending prompt and a valid sequence and epoch, and
        /// I/O or validation failures still emit a result with ok false.
        /// </summary>
        void BrowserClipboard(Dictionary<string, object> packet, bool writing)
        {
            object sid, request, raw;
            if (!(packet.TryGetValue("sessionId", out sid) && string.Equals(sid as string, browserLive.Id.ToString("N"), StringComparison.Ordinal) &&
                packet.TryGetValue("requestId", out request) && request is string && NativeAccountClient.IsHex((string)request, 32)))
                throw new ArgumentException("Invalid clipboard request.");
            long epoch = Number(packet, "clipboardEpoch");
            bool ok = PendingId == null && browserLive.AuthorizeClipboard(browserLive.Id, Number(packet, "sequence"), epoch);
            string text = null; bool success = false;
            if (ok) try
            {
                    if (writing)
                    {
                        if (!packet.TryGetValue("text", out raw) || !(raw is string)) throw new ArgumentException("Invalid clipboard text.");
                        browserDesktop.WriteClipboardText(ClipboardText.Validate((string)raw));
                    }
                    else text = ClipboardText.Validate(browserDesktop.ReadClipboardText());
                    success = true;
            }
            catch (IOException) { }
            catch (InvalidDataException) { }
            BrowserStatus(); browserEmit(new { type = "browser-clipboard", packet = new { type = "clipboard-result", requestId = (string)request,
                sessionId = browserLive.Id.ToString("N"), clipboardEpoch = browserLive.ClipboardEpoch, ok = success, text = success && !writing ? text : null } });
        }
        /// <summary>
        /// Reads an integer field; missing keys and non-integer values such as strings or fractions
        /// throw.
        /// </summary>
        static long Number(Dictionary<string, object> p, string key)
        {
            object raw;
            if (!p.TryGetValue(key, out raw) || !(raw is int || raw is long)) throw new ArgumentException("Invalid browser packet.");
            return Convert.ToInt64(raw);
        }
        /// <summary>
        /// Handles one browser JSON packet under the lock. Each type is accepted only with its
        /// exact key count; anything else throws. An expired lease or ended session stops the
        /// session.
        /// </summary>
        public void BrowserPacket(string value)
        {
            bool entered = false;
            try
            {
                Monitor.Enter(browserGate, ref entered);
                if (!BrowserHosting || !browserLive.IsActive || Elapsed(browserLeaseTicks) > 30) { Stop(); return; }
                Dictionary<string, object> p = browserJson.Deserialize<Dictionary<string, object>>(value);
                if (p == null || !p.ContainsKey("type") || !(p["type"] is string)) throw new ArgumentException("Invalid browser message.");
                string type = (string)p["type"];
                // The first ready packet prompts for viewing; repeated ones just resend status.
                if (type == "ready" && p.Count == 1) { if (!Viewing) BrowserConsent("view"); BrowserStatus(); return; }
                if (type == "chat-ready" && p.Count == 2)
                {
                    if (Number(p, "version") == 1) BrowserChatReady();
                    return;
                }
                if (type == "chat" && p.Count == 4) { ReceiveBrowserChat(p); return; }
                if (type == "stop" && p.Count == 1) { log("Browser session stopped: peer-stop."); Stop(); return; }
                if (type == "release" && p.Count == 1) { browserDesktop.ReleaseAll(); return; }
                // Every type below needs approved viewing and renews the live session.
                if (!Viewing) return;
                browserLive.Touch();
                if (browserLive.DesktopPaused && (type == "permissions" || type == "control" || type == "clipboard-request")) { BrowserStatus(); return; }
                int mask;
                if (type == "permissions" && p.Count == 2)
                {
                    // The mask is validated and narrowed: invited-control keeps only control,
                    // other invited profiles keep none, and anything besides control and clipboard
                    // throws.
                    mask = PermissionBatch.Validate(checked((int)Number(p, "mask")));
                    if (DeviceAccessProfile.IsInvited(AccessProfile)) mask &= AccessProfile == DeviceAccessProfile.InvitedControl ? PermissionBatch.Control : PermissionBatch.None;
                    if (mask == PermissionBatch.None) { BrowserStatus(); return; }
                    if ((mask & ~(PermissionBatch.Control | PermissionBatch.Clipboard)) != 0) throw new ArgumentException("Browser audio is unavailable.");
                    if (PendingId != null) return;
                    // Granted and refused permissions are dropped from the request, so the prompt
                    // lists only new ones.
                    if (Control || browserControlDenied) mask &= ~PermissionBatch.Control;
                    if (Clipboard || browserClipboardDenied) mask &= ~PermissionBatch.Clipboard;
                    if (mask == PermissionBatch.None) { BrowserStatus(); return; }
                    browserDesktop.ReleaseAll(); browserLive.AwaitConsent(true); PendingMask = mask;
                    PendingId = Guid.NewGuid().ToString("N"); PendingScope = browserDecision = "checklist";
                    browserConsentTicks = Stopwatch.GetTimestamp(); changed(); BrowserStatus(); return;
                }
                if (type == "control" && p.Count == 1) { if (!Control) BrowserConsent("control"); return; }
                if (type == "revoke" && p.Count == 1) { BrowserRevoke(); return; }
                if (type == "clipboard-permission" && p.Count == 1) { if (!Clipboard) BrowserConsent("clipboard"); return; }
                if (type == "clipboard-revoke" && p.Count == 1) { BrowserRevokeClipboard(); return; }
                if (type == "clipboard-read" && p.Count == 5) { BrowserClipboard(p, false); return; }
                if (type == "clipboard-write" && p.Count == 6) { BrowserClipboard(p, true); return; }
                if (type == "select" && p.Count == 2)
                {
                    // Accepts ids from 0 through the display count; a new epoch and a cleared
                    // frame list invalidate input aimed at the old display.
                    int id = checked((int)Number(p, "id"));
                    if (id < 0 || id > SharedDisplays.Length) throw new ArgumentException("Unknown display.");
                    browserDesktop.SelectDisplay(id); DisplaySelection = id;
                    DisplayEpoch = browserEpoch += 1; browserFrames.Clear(); BrowserStatus(); return;
                }
                if (type == "quality" && p.Count == 2)
                {
                    // The value must fit a byte and pass the display profile check; held input is
                    // released before the quality changes.
                    DisplayQuality requested = (DisplayQuality)checked((byte)Number(p, "quality"));
                    DisplayProfile.For(requested);
                    browserDesktop.ReleaseAll();
                    browserDesktop.SetDisplayQuality(requested); displayQuality = requested;
                    DisplayEpoch = browserEpoch += 1; browserFrames.Clear(); BrowserStatus(); return;
                }
                // One capture at a time and at most one poll per 0.12 s; while a prompt is open,
                // polls just return status.
                if (type == "poll" && p.Count == 1)
                {
                    if (PendingId != null || Elapsed(browserLastPoll) < .12 || Interlocked.CompareExchange(ref browserCapturing, 1, 0) != 0)
                    { BrowserStatus(); return; }
                    browserLastPoll = Stopwatch.GetTimestamp();
                    long current = generation, epoch = browserEpoch; var captureDesktop = browserDesktop; long began = Stopwatch.GetTimestamp();
                    // Rechecked under the lock before a frame is sent, so a stop, prompt, epoch
                    // change or expired lease in between discards it.
                    Func<bool> captureCurrent = delegate
                    {
                        return generation == current && browserDesktop == captureDesktop && BrowserHosting && Viewing && PendingId == null &&
                            browserLive != null && browserLive.IsActive && epoch == browserEpoch && Elapsed(browserLeaseTicks) <= 30;
                    };
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        byte[] bytes = null; string failureCode = null; DesktopFailureException desktopFailure = null; int captureMs = 0;
                        try
                        {
                            // The capture runs on a pool thread with the gate and the currency
                            // check; captureMs is capped at 120,000.
                            VersionedCapture.Run(browserGate, captureCurrent, delegate
                            {
                                long captureStarted = Stopwatch.GetTimestamp();
                                try { return captureDesktop.Capture(); }
                                finally { captureMs = (int)Math.Min(120000, (Stopwatch.GetTimestamp() - captureStarted) * 1000.0 / Stopwatch.Frequency); }
                            }, delegate(byte[] captured) { bytes = captured; });
                        }
                        catch (Exception failure) { desktopFailure = failure as DesktopFailureException; failureCode = desktopFailure == null ? "capture-failed" : desktopFailure.Code.ToString(); }
                        ui(delegate
                        {
                            try
                            {
                                bool frameEntered = false;
                                try
                                {
                                    Monitor.Enter(browserGate, ref frameEntered);
                                    // A protected-desktop failure pauses the session; any other
                                    // failure of this capture stops it.
                                    if (failureCode != null && current == generation && browserDesktop == captureDesktop)
                                    {
                                        if (PauseBrowserDesktop(desktopFailure)) return;
                                        log("Browser session stopped: " + failureCode + ".");
                                        Stop();
                                        return;
                                    }
                                    if (bytes != null && captureCurrent())
                                    {
                                        // The first frame after a pause resumes the desktop,
                                        // starts a new epoch and restores the grants.
                                        if (browserLive.SetDesktopPaused(false))
                                        {
                                            DisplayEpoch = browserEpoch += 1;
                                            browserFrames.Clear(); DesktopPaused = false; Control = browserLive.HasControl; SetClipboardGrant(browserLive.ClipboardAllowed); BrowserStatus(); changed();
                                        }
                                        long frameEpoch = browserEpoch;
                                        // Frame ids rise across epochs; each is recorded so input
                                        // can name it.
                                        long frame = ++browserFrameId;
                                        browserFrames.Record(frame, frameEpoch);
                                        int totalMs = (int)Math.Min(120000, (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency);
                                        browserEmit(new { type = "browser-frame", id = frame, epoch = frameEpoch, jpeg = Convert.ToBase64String(bytes), captureMs = captureMs, hostPathMs = totalMs });
                                    }
                                    else if (current == generation && BrowserHosting && browserLive.IsActive && Elapsed(browserLeaseTicks) <= 30) BrowserStatus();
                                }
                                finally { if (frameEntered) Monitor.Exit(browserGate); }
                            }
                            finally { Interlocked.Exchange(ref browserCapturing, 0); }
                        });
                    });
                    return;
                }
                // Input must match the session, a frame this lease allows, and the current view
                // and control epochs; otherwise it is ignored.
                if (type == "input" && p.Count == 9)
                {
                    object sid; if (!p.TryGetValue("sessionId", out sid) || !string.Equals(sid as string, browserLive.Id.ToString("N"), StringComparison.Ordinal)) return;
                    int x = checked((int)Number(p, "a")), y = checked((int)Number(p, "b"));
                    InputAction action = (InputAction)checked((byte)Number(p, "action"));
                    if (PendingId != null || !browserFrames.Allows(Number(p, "frame"), browserEpoch) ||
                        Number(p, "epoch") != browserEpoch || Number(p, "controlEpoch") != browserLive.ControlEpoch) return;
                    try
                    {
                        // When the pointer check fails after applying input, control is revoked
                        // while viewing continues. A protected-desktop failure pauses; other
                        // failures propagate.
                        if (browserLive.Authorize(browserLive.Id, Number(p, "sequence"), action, x, y) && !VerifiedInput.Apply(browserLive, browserDesktop, action, x, y))
                        {
                            Control = false; BrowserStatus();
                            log("Browser control revoked: PointerPositionMismatch.");
                            Update("Control revoked: pointer position changed unexpectedly. Viewing remains active. Review keyboard and mouse access before continuing.");
                        }
                    }
                    catch (DesktopFailureException paused) { if (!PauseBrowserDesktop(paused)) throw; }
                    return;
                }
                throw new ArgumentException("Unsupported browser message.");
            }
            finally { if (entered) Monitor.Exit(browserGate); }
        }
        /// <summary>
        /// Ends the live session, logs capture timing and clears all browser and chat state. The
        /// emitter is nulled before the browser-stop notice, so nothing is emitted through it
        /// afterwards.
        /// </summary>
        void StopBrowser()
        {
            bool entered = false;
            try
            {
                Monitor.Enter(browserGate, ref entered);
                if (browserDesktop == null) return;
                if (browserLive != null) browserLive.End();
                browserFrames.Clear(); log(browserDesktop.TimingSummary); browserDesktop.Dispose(); browserDesktop = null; browserLive = null; browserDecision = null;
                browserRequestId = browserChatPending = null; browserChatNegotiated = false;
                browserChatReceivedSequence = browserChatSentSequence = browserChatSentAt = browserChatPauseRevision = 0;
                browserChatIncoming = browserChatOutgoing = null;
                if (browserWatch != null) { browserWatch.Dispose(); browserWatch = null; }
                var emitter = browserEmit; browserEmit = null;
                if (emitter != null) emitter(new { type = "browser-stop" });
            }
            finally { if (entered) Monitor.Exit(browserGate); }
        }
        /// <summary>
        /// Stops any session, then disposes the microphone and identity; the broker is not meant to
        /// be reused afterwards.
        /// </summary>
        public void Dispose() { Stop(); microphoneCapture.Dispose(); identity.Dispose(); }
    }
}
