/*
 * Handles commands that the WebView2 page posts to the desktop window, along with the tray,
 * voice-start and update-readiness helpers those commands rely on. OnMessage drops a message
 * unless the interface state, origin and size checks pass. It then deserializes the JSON, runs
 * DesktopBridgePolicy.Validate and dispatches on the "command" text to the session, the settings
 * store, background probe threads or the shell. Settings changes follow one pattern: change the
 * in-memory settings, call store.Save, and restore the old values if saving throws. Any failure is
 * reported back to the page as an "error" message, and only ArgumentException and
 * InvalidOperationException texts reach the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;
using WinForms = System.Windows.Forms;

namespace Ralbenex.Oracle.App
{
    internal sealed partial class DesktopWindow : Form
    {
        /// <summary>
        /// Starts voice input for this PC ("local") or the connected PC ("remote") in dictation or
        /// commands mode. The checks run in a fixed order, so an unattended session is refused
        /// before the target or mode are even looked at. Every refusal is an ArgumentException or
        /// InvalidOperationException, so OnMessage shows its text to the user.
        /// </summary>
        private void StartVoice(string target, string mode, string language)
        {
            if (session.Unattended) throw new InvalidOperationException("Voice input is unavailable during an unattended session.");
            if (target != "local" && target != "remote") throw new ArgumentException("Choose this PC or the connected PC.");
            if (mode != "dictation" && mode != "commands") throw new ArgumentException("Choose dictation or commands.");
            // Remote voice needs an active session in which this PC is the viewer, not the host,
            // and the host has granted voice.
            if (target == "remote" && (!session.Active || session.Hosting || !session.Voice)) throw new InvalidOperationException("The host must separately approve voice input first.");
            if (speechLanguages.Length == 0) throw new InvalidOperationException("Install a Windows speech recognition language before starting voice input.");
            // Any earlier run is torn down before the new target and run number are taken, so two
            // runs never share voiceTarget.
            StopVoice(false);
            EnsureAudioStopKey();
            voiceTarget = target;
            // Each start captures the run number here. A countdown tick returns early if voiceRun
            // no longer matches, and the voice callbacks carry this number so those of a replaced
            // run are ignored.
            var current = Interlocked.Read(ref voiceRun);
            var voice = new VoiceSession { owner = this, current = current, target = target, mode = mode, language = language };
            // The same StartListening delegate is stored on the VoiceSession and kept locally, so
            // the countdown can call it without looking the session up again.
            var begin = voice.begin = new Action(voice.StartListening);
            // Local voice waits 10 seconds, ticking once a second and pushing state so the page
            // can show the remaining time. For example, after nine ticks countdown is 1. The tenth
            // tick brings it to 0, stops and disposes the timer, clears the field and then calls
            // begin. Remote voice starts at once.
            if (target == "local") { countdown = 10; voiceCountdown = new System.Windows.Forms.Timer { Interval = 1000 }; voiceCountdown.Tick += delegate { if (Interlocked.Read(ref voiceRun) != current) return; if (--countdown == 0) { voiceCountdown.Stop(); voiceCountdown.Dispose(); voiceCountdown = null; begin(); } else PushState(); }; voiceCountdown.Start(); PushState(); }
            else begin();
        }

        /// <summary>
        /// Maps the four permission names the page sends to PermissionScope. Any other text throws
        /// InvalidDataException, which OnMessage reports with its generic text rather than this
        /// message.
        /// </summary>
        private static PermissionScope Scope(string value)
        {
            switch (value)
            {
                case "control": return PermissionScope.Control;
                case "voice": return PermissionScope.Voice;
                case "microphone": return PermissionScope.Microphone;
                case "clipboard": return PermissionScope.Clipboard;
                default: throw new InvalidDataException("Unsupported permission.");
            }
        }

        /// <summary>
        /// Reads a string field that must be present, must not be null and must be at most max
        /// characters long. For example, with max 40 a 41-character command throws. An empty string
        /// passes. The exception has no message because OnMessage replaces it with generic text
        /// anyway.
        /// </summary>
        private static string ReadText(Dictionary<string, object> data, string key, int max = 4096)
        {
            object value;
            if (!data.TryGetValue(key, out value) || !(value is string) || ((string)value).Length > max)
                throw new InvalidDataException();
            return (string)value;
        }

        /// <summary>
        /// Accepts only a real JSON boolean, so the string "true" or the number 1 throws
        /// InvalidDataException.
        /// </summary>
        private static bool Flag(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || !(value is bool))
                throw new InvalidDataException();
            return (bool)value;
        }

        /// <summary>
        /// Accepts only a value that JavaScriptSerializer produced as an int. A value that arrives
        /// as any other type, such as a fraction or a string, throws InvalidDataException.
        /// </summary>
        private static int Number(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || !(value is int))
                throw new InvalidDataException();
            return (int)value;
        }

        /// <summary>
        /// Guards device, display, gateway and invitation changes. It throws while a session is
        /// active, an invitation is being created (busy), an account request or connection is
        /// pending, or a browser viewer is open.
        /// </summary>
        private void RequireIdle()
        {
            if (session.Active || busy || accountRequestId != null || accountConnecting || browserViewer != null)
                throw new InvalidOperationException("Stop the session before changing devices or gateway settings.");
        }

        /// <summary>
        /// Messages are dropped silently, with no error posted back, when the interface is
        /// unavailable or queued for recovery, when it is recovering without a recovery navigation
        /// id, when the message or the page is not from Origin, or when the JSON is longer than
        /// 32768 characters.
        /// </summary>
        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (interfaceState == InterfaceState.Unavailable ||
                interfaceState == InterfaceState.RecoveryQueued ||
                (interfaceState == InterfaceState.Recovering && !recoveryNavigationId.HasValue) ||
                e.Source != Origin ||
                web.CoreWebView2 == null ||
                web.CoreWebView2.Source != Origin ||
                e.WebMessageAsJson.Length > 32768)
                return;
            try
            {
                var data = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                // Policy validation runs on the whole dictionary before any field is read, so a
                // message it rejects never reaches the dispatch.
                DesktopBridgePolicy.Validate(data);
                var command = ReadText(data, "command", 40);
                // Until the page has reported ready, every command other than "ready" is ignored
                // without a reply.
                if (!ready && command != "ready") return;
                switch (command)
                {
                    case "browserEvent":
                        BrowserBridge(data);
                        break;
                    case "enrollUnattended":
                        EnrollUnattendedHost(ReadText(data, "pin", 64));
                        break;
                    case "reviewUnattended":
                        OpenUnattendedReview();
                        break;
                    case "resumeUnattended":
                        ResumeUnattendedHost();
                        break;
                    case "revokeUnattended":
                        RevokeUnattendedHost();
                        break;
                    case "connectUnattended":
                        RequestUnattendedConnection(ReadText(data, "pin", 64), Flag(data, "control"), false);
                        break;
                    case "linkAccount":
                        StartAccountLink();
                        break;
                    case "refreshAccount":
                        RefreshAccount();
                        break;
                    case "saveDeviceAccessProfile":
                        SaveDeviceAccessProfile(ReadText(data, "pin", 64), ReadText(data, "profile", 32));
                        break;
                    case "setDeviceNickname":
                        SaveDeviceNickname(ReadText(data, "pin", 64), ReadText(data, "nickname", 48));
                        break;
                    case "sendSessionChat":
                        // The epoch is read before the inner try, so a bad epoch value goes to the
                        // outer handler as a general error. Chat failures are instead posted as a
                        // session-chat-notice that carries the epoch, so the page can attach the
                        // notice to that chat.
                        var chatEpoch = Convert.ToInt64(data["epoch"]);
                        try { session.SendChat(chatEpoch, ReadText(data, "text", 1024)); }
                        catch (InvalidOperationException exception) { Post(new { type = "session-chat-notice", epoch = chatEpoch, text = exception.Message }); }
                        catch (InvalidDataException) { Post(new { type = "session-chat-notice", epoch = chatEpoch, text = "Enter up to 1,024 characters of plain text." }); }
                        break;
                    case "connectAccountDevice":
                        RequestAccountConnection(ReadText(data, "pin", 64));
                        break;
                    case "browserViewerRequest":
                        BrowserViewerRequest(data);
                        break;
                    case "closeBrowserViewer":
                        CloseBrowserViewer(ReadText(data, "token", 32));
                        break;
                    case "resumeAccountRequests":
                        ResumeAccountRequests();
                        break;
                    case "unlinkAccount":
                        UnlinkAccount();
                        break;
                    case "refreshDisplays":
                        RequireIdle();
                        RefreshDisplays();
                        PushState();
                        break;
                    case "setSharedDisplays":
                        RequireIdle();
                        // Every requested id must match one of localDisplays. For example,
                        // ["A","B"] when only A exists throws before anything is saved.
                        var requested = DesktopBridgePolicy.DisplayIds(data["ids"]);
                        if (requested.Any(delegate(string value) { return !localDisplays.Any(delegate(LocalDisplay candidate) { return candidate.Id == value; }); }))
                            throw new InvalidDataException("Unknown local screen.");
                        var previousScreens = settings.SharedDisplayIds;
                        // Settings get their own copy of the array. sharedDisplayIds is assigned
                        // only after the save succeeds, so a failed save leaves both the settings
                        // and the live selection as they were.
                        settings.SharedDisplayIds = (string[])requested.Clone();
                        try { store.Save(settings); }
                        catch { settings.SharedDisplayIds = previousScreens; throw; }
                        sharedDisplayIds = requested;
                        PushState();
                        break;
                    case "selectDisplay":
                        session.SelectDisplay(Number(data, "id"));
                        break;
                    case "checkIntegrations":
                        // integrationChecking stops a second probe from starting while one is
                        // running. The flag is not cleared here.
                        if (!integrationChecking)
                        {
                            integrationChecking = true;
                            ThreadStart probe = delegate
                            {
                                var available = false;
                                // Any exception from the probe counts as unavailable, and
                                // ReportHealth is run through Ui rather than on the probe thread.
                                try { available = IntegrationProbe.Check(); } catch { }
                                Ui(new IntegrationCheckContext { owner = this, ok = available }.ReportHealth);
                            };
                            var thread = new Thread(probe) { IsBackground = true };
                            thread.Start();
                        }
                        break;
                    case "openPortal":
                        // The portal pages open through the shell in the default browser. Nothing
                        // is returned to the page except errors.
                        Process.Start(new ProcessStartInfo("https://portal.example/?page=devices") { UseShellExecute = true });
                        break;
                    case "openSharePortal":
                        // Sharing needs a linked account, and this PC's own pin is passed in the
                        // URL fragment.
                        if (!AccountLinked) throw new InvalidOperationException("Link this PC before sharing access.");
                        Process.Start(new ProcessStartInfo("https://portal.example/?page=devices#share=" + session.OwnPin) { UseShellExecute = true });
                        break;
                    case "openJoinPortal":
                        Process.Start(new ProcessStartInfo("https://portal.example/?page=devices#join=1") { UseShellExecute = true });
                        break;
                    case "openFeedback":
                        Process.Start(new ProcessStartInfo("https://portal.example/?page=feedback") { UseShellExecute = true });
                        break;
                    case "openAdministration":
                        Process.Start(new ProcessStartInfo("https://portal.example/?page=admin") { UseShellExecute = true });
                        break;
                    case "checkUpdates":
                        CheckUpdates();
                        break;
                    case "downloadUpdate":
                        DownloadUpdate();
                        break;
                    case "installUpdate":
                        InstallUpdate(false);
                        break;
                    case "saveUpdatePreferences":
                        SaveUpdatePreferences(Flag(data, "checks"), Number(data, "mode"));
                        break;
                    case "setCloseToTray":
                        SetCloseToTray(Flag(data, "enabled"));
                        break;
                    case "exitApplication":
                        ExitApplication();
                        break;
                    case "sendFile":
                        // A file can be chosen while no session is active, but not while a
                        // transfer is running or while an active session disallows files.
                        if (session.FileBusy || session.Active && !session.FilesAllowed)
                            throw new InvalidOperationException("Finish the current transfer or stop trusted access before choosing a file.");
                        // The session is released before the modal picker takes focus.
                        session.Release();
                        using (var picker = new OpenFileDialog { Title = "Choose a local file; nothing is sent yet", Multiselect = false, CheckFileExists = true })
                            if (picker.ShowDialog(this) == WinForms.DialogResult.OK)
                                preparedFile = LocalFileSelection.Choose(picker.FileName);
                        PushState();
                        break;
                    case "clearPreparedFile":
                        preparedFile = null;
                        PushState();
                        break;
                    case "sendPreparedFile":
                        if (!session.Active || !session.Viewing || !session.FilesAllowed || session.FileBusy)
                            throw new InvalidOperationException("Connect with approved attended viewing before sending a file.");
                        if (preparedFile == null) throw new InvalidOperationException("Choose a local file first.");
                        session.Release();
                        // ConfirmUnchanged is checked at send time. On any failure the prepared
                        // file is dropped and the state pushed before rethrowing, so the user must
                        // choose the file again.
                        try { session.SendFile(preparedFile.ConfirmUnchanged()); }
                        catch { preparedFile = null; PushState(); throw; }
                        preparedFile = null;
                        PushState();
                        break;
                    case "receiveFile":
                        if (!session.Active || !session.Viewing)
                            throw new InvalidOperationException("No active file offer.");
                        var requestedId = ReadText(data, "id", 32);
                        Guid offerId;
                        // The id must be a GUID in "N" form, which is 32 hex digits with no
                        // hyphens, matching the maximum length of 32 read just above.
                        if (!Guid.TryParseExact(requestedId, "N", out offerId))
                            throw new InvalidDataException("Invalid file offer.");
                        var offer = session.PendingFile;
                        // Only the offer that is pending right now can be answered. A reply to an
                        // older or replaced offer throws "File offer expired".
                        if (offer == null || offer.Id != offerId)
                            throw new InvalidOperationException("File offer expired.");
                        session.Release();
                        // Declining, and also cancelling the save dialog, both answer the offer
                        // with a null path.
                        if (!Flag(data, "accept"))
                            session.ReceiveFile(offerId, null);
                        else
                            using (var picker = new SaveFileDialog
                            {
                                Title = "Accept this file from the verified device",
                                FileName = offer.Name,
                                OverwritePrompt = true,
                                CheckPathExists = true,
                                AddExtension = false
                            })
                            {
                                if (picker.ShowDialog(this) == WinForms.DialogResult.OK)
                                    session.ReceiveFile(offerId, picker.FileName);
                                else
                                    session.ReceiveFile(offerId, null);
                            }
                        break;
                    case "cancelFile":
                        session.CancelFile();
                        break;
                    case "clipboardSend":
                        session.TransferClipboard(true);
                        break;
                    case "clipboardReceive":
                        session.TransferClipboard(false);
                        break;
                    case "ready":
                        // During recovery, ready completes the recovery. On the first ready it
                        // finishes setup. A repeated ready after setup does nothing.
                        if (interfaceState == InterfaceState.Recovering)
                        {
                            recoveryReadyMessage = true;
                            CompleteInterfaceRecovery();
                        }
                        else if (!ready)
                            FinishInterfaceReady();
                        break;
                    case "stop":
                        EndSession();
                        break;
                    case "disconnect":
                        DisconnectSession();
                        break;
                    case "setViewerAppearance":
                        var appearance = ReadText(data, "appearance", 8);
                        var palette = ReadText(data, "palette", 16);
                        // Create runs before any field or control changes, so if it throws for bad
                        // values the current appearance stays in place.
                        var effective = ViewerAppearance.Create(appearance, palette);
                        viewerAppearance = appearance;
                        viewerPalette = palette;
                        panic.BackColor = effective.Toolbar;
                        liveStatus.ForeColor = effective.Text;
                        if (viewer != null) viewer.ApplyAppearance(appearance, palette);
                        break;
                    case "setViewerFullscreen":
                        SetViewerFullscreen(Flag(data, "enabled"));
                        break;
                    case "release":
                        session.Release();
                        break;
                    case "focus":
                        // The page's claim of focus counts only if the WebView really holds focus.
                        // Losing focus releases the session.
                        session.ViewerFocused = web.ContainsFocus && Flag(data, "focused");
                        if (!session.ViewerFocused) session.Release();
                        break;
                    case "setViewerZoom":
                        SetViewerZoom(Number(data, "percent"));
                        break;
                    case "setDisplayQuality":
                        SetDisplayQuality((DisplayQuality)(byte)Number(data, "quality"));
                        break;
                    case "input":
                        // Input is forwarded only while the WebView holds focus. Otherwise it is
                        // dropped without an error.
                        if (web.ContainsFocus)
                            session.Input((InputAction)(byte)Number(data, "action"), Number(data, "a"), Number(data, "b"));
                        break;
                    case "requestPermissions":
                        session.RequestPermissions(PermissionBatch.Validate(Number(data, "mask")));
                        break;
                    case "decideChecklist":
                        session.DecideChecklist(ReadText(data, "id", 32), Number(data, "mask"));
                        break;
                    case "requestPermission":
                        session.RequestPermission(Scope(ReadText(data, "scope", 20)));
                        break;
                    case "revokePermission":
                        var scope = Scope(ReadText(data, "scope", 20));
                        // Revoking voice stops local voice first, without the flag that voiceStop
                        // passes, and then revokes the scope in the session.
                        if (scope == PermissionScope.Voice) StopVoice(false);
                        session.RevokePermission(scope);
                        PushState();
                        break;
                    case "voicePointer":
                        session.VoicePointer(Number(data, "a"), Number(data, "b"));
                        break;
                    case "voiceStart":
                        // A missing consent throws InvalidDataException, so the page sees the
                        // generic error text rather than this message.
                        if (!Flag(data, "consent")) throw new InvalidDataException("Microphone consent required.");
                        StartVoice(ReadText(data, "target", 10), ReadText(data, "mode", 20), ReadText(data, "language", 100));
                        break;
                    case "voiceStop":
                        StopVoice(true);
                        break;
                    case "microphoneStart":
                        if (!Flag(data, "consent")) throw new InvalidDataException("Microphone consent required.");
                        EnsureAudioStopKey();
                        try { session.StartMicrophone(); }
                        catch { UpdateAudioNotice(); throw; }
                        PushState();
                        break;
                    case "microphoneStop":
                        session.StopMicrophone();
                        PushState();
                        break;
                    case "requestControl":
                        session.RequestControl();
                        break;
                    case "revoke":
                        session.Revoke();
                        PushState();
                        break;
                    case "decide":
                        session.Decide(ReadText(data, "id", 40), Flag(data, "allow"));
                        PushState();
                        break;
                    case "addDevice":
                        RequireIdle();
                        // Trust is saved only when the page confirms that the user compared the
                        // full fingerprint.
                        if (!Flag(data, "verified")) throw new ArgumentException("Compare the complete fingerprint before saving trust.");
                        var device = new TrustedDevice { Name = ReadText(data, "name", 64).Trim(), Pin = Identity.NormalizePin(ReadText(data, "pin", 100)) };
                        // The pin is normalized before it is compared. A device is rejected if it
                        // is this PC's own pin, already saved, or the 33rd entry when 32 are
                        // already stored.
                        if (device.Pin == session.OwnPin || settings.Devices.Count >= 32 || settings.Devices.Exists(delegate(TrustedDevice candidate) { return candidate.Pin == device.Pin; }))
                            throw new ArgumentException("That identity is already enrolled, belongs to this PC, or the device limit was reached.");
                        settings.Devices.Add(device);
                        try { store.Save(settings); }
                        catch { settings.Devices.Remove(device); throw; }
                        Log("Trusted device saved. No access started.");
                        PushState();
                        Post(new { type = "complete", operation = "enroll" });
                        break;
                    case "forgetDevice":
                        RequireIdle();
                        var pin = Identity.NormalizePin(ReadText(data, "pin", 100));
                        var record = settings.Devices.Find(delegate(TrustedDevice candidate) { return candidate.Pin == pin; });
                        if (record == null) throw new ArgumentException("Device not found.");
                        settings.Devices.Remove(record);
                        try { store.Save(settings); }
                        catch { settings.Devices.Add(record); throw; }
                        Log("Saved device trust removed.");
                        PushState();
                        break;
                    case "saveGateway":
                        RequireIdle();
                        var endpoint = ReadText(data, "endpoint", 512).Trim();
                        var credential = ReadText(data, "credential", 64).Trim();
                        var address = new Uri(endpoint);
                        RelayStream.ValidateEndpoint(address);
                        // ValidateEndpoint runs first, then the path must be exactly "/oracle", so
                        // "/oracle/" or "/Oracle" is refused.
                        if (address.AbsolutePath != "/oracle") throw new ArgumentException("Use the gateway address ending in /oracle.");
                        // An empty credential keeps the current in-memory ownerKey only when
                        // KeepCredential allows it for this gateway and the keepExisting flag.
                        // Otherwise it stays empty, which skips the validity check and is saved as
                        // is.
                        if (credential.Length == 0 && DesktopBridgePolicy.KeepCredential(settings.Gateway, address.AbsoluteUri, Flag(data, "keepExisting")))
                            credential = ownerKey;
                        if (!string.IsNullOrEmpty(credential) && !SessionInvitation.ValidKey(credential))
                            throw new ArgumentException("Enter a valid gateway owner credential.");
                        var oldGateway = settings.Gateway;
                        var oldOwnerCredential = settings.OwnerCredential;
                        settings.Gateway = address.AbsoluteUri;
                        // Without "remember", the stored credential is cleared, but ownerKey below
                        // still holds it for this run.
                        settings.OwnerCredential = Flag(data, "remember") ? credential : null;
                        try { store.Save(settings); }
                        catch { settings.Gateway = oldGateway; settings.OwnerCredential = oldOwnerCredential; throw; }
                        // ownerKey changes only after the save succeeds, so a failed save leaves
                        // the old gateway, stored credential and in-memory key together.
                        ownerKey = credential;
                        Log("Gateway settings saved. No session started.");
                        PushState();
                        Post(new { type = "complete", operation = "gateway" });
                        break;
                    case "checkGateway":
                        // Checking a gateway does not call RequireIdle and changes no settings.
                        // The probe runs on a background thread that reports back through its
                        // context.
                        var checkedAddress = new Uri(ReadText(data, "endpoint", 512));
                        RelayStream.ValidateEndpoint(checkedAddress);
                        var probeCheck = new Thread(new GatewayCheckContext { address = checkedAddress, owner = this }.RunProbe);
                        probeCheck.IsBackground = true; probeCheck.Start();
                        break;
                    case "createInvitation":
                        RequireIdle();
                        var hostPin = Identity.NormalizePin(ReadText(data, "pin", 100));
                        var selected = settings.Devices.Find(delegate(TrustedDevice candidate) { return candidate.Pin == hostPin; });
                        if (selected == null || !SessionInvitation.ValidKey(ownerKey))
                            throw new ArgumentException("Select a trusted device and configure the host's gateway owner credential first.");
                        // An invitation needs at least one shared screen, and the worker gets a
                        // cloned array so later changes to the selection do not affect it.
                        if (sharedDisplayIds.Length < 1)
                            throw new InvalidOperationException("Select the local screens to share first.");
                        var requestedScreens = (string[])sharedDisplayIds.Clone();
                        // busy makes RequireIdle refuse other changes until FinishInvitation
                        // clears it on the UI thread.
                        busy = true;
                        PushState();
                        // The gateway address and key are read on the UI thread before the worker
                        // starts, so the worker uses one consistent pair even if settings change.
                        var invitationAddress = settings.Gateway;
                        var invitationKey = ownerKey;
                        var work = new Thread(new InvitationContext { pin = hostPin, device = selected, requestedScreens = requestedScreens, address = invitationAddress, key = invitationKey, owner = this }.CreateInvitation);
                        work.IsBackground = true; work.Start();
                        break;
                    case "reviewInvitation":
                        RequireIdle();
                        // The invitation text is parsed against this PC's pin and the current UTC
                        // time, and the result is kept in pendingJoin until join or the next
                        // review.
                        pendingJoin = SessionInvitation.Parse(ReadText(data, "invitation", 4096), session.OwnPin, DateTime.UtcNow);
                        Post(new { type = "review", hostPin = pendingJoin.HostPin, endpoint = pendingJoin.Endpoint, expires = pendingJoin.ExpiresUtc.ToString("o") });
                        break;
                    case "join":
                        RequireIdle();
                        // The host pin sent back must exactly equal the reviewed one, along with
                        // the verified flag.
                        if (pendingJoin == null || !Flag(data, "verified") || ReadText(data, "hostPin", 64) != pendingJoin.HostPin)
                            throw new ArgumentException("Verify the complete host identity before connecting.");
                        var joined = pendingJoin;
                        // pendingJoin is cleared before Connect, so a reviewed invitation can be
                        // used for one join attempt even if Connect throws.
                        pendingJoin = null;
                        session.Connect(joined, false, "custom", null);
                        PushState();
                        break;
                    default:
                        throw new InvalidDataException("Unknown app command.");
                }
            }
            catch (Exception exception)
            {
                // ArgumentException and InvalidOperationException messages are shown as written,
                // so their texts are phrased for users. Other exceptions, including
                // InvalidDataException and parsing errors, get the fixed text.
                Post(new { type = "error", message = exception is ArgumentException || exception is InvalidOperationException
                    ? exception.Message
                    : "This request could not be completed. Check its details or use a fresh invitation." });
            }
        }

        /// <summary>
        /// True only while a tray exists and is hidden, the window is not visible, and there is no
        /// session, account request, voice listening, voice countdown or microphone sending.
        /// </summary>
        private bool TrayIdle
        {
            get
            {
                return tray != null && tray.Hidden && !Visible && !session.Active && accountRequestId == null && !accountConnecting && !voiceListening && countdown == 0 && !session.MicrophoneSending;
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Nothing runs before the page is ready. When the window becomes visible, the page
            // also gets fresh state.
            if (tray == null || !ready) return;
            UpdateTrayIdle();
            if (Visible) PushState();
        }

        private void UpdateTrayIdle()
        {
            // Runs TrayIdleStateMachine through an AsyncVoidMethodBuilder with state -1. Start
            // runs its first step on this thread, and no task is returned, so callers cannot wait
            // for it.
            var machine = new TrayIdleStateMachine { builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create(), window = this, state = -1 };
            machine.builder.Start(ref machine);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // When the tray handles the close, base.OnFormClosing is skipped, so FormClosing
            // handlers are not raised for that close.
            if (tray != null && tray.HandleClosing(e)) return;
            base.OnFormClosing(e);
        }

        internal void RestoreMainWindow()
        {
            if (tray != null) tray.Restore();
            else Show();
        }

        private void ExitApplication()
        {
            if (tray != null) tray.Exit();
            else Close();
        }

        /// <summary>
        /// Returns whether closing to the tray may go ahead. It returns true if the notice was
        /// already seen, and false if the user cancels. If the "seen" flag cannot be saved, it
        /// reverts the flag, logs the problem and returns false, so the window stays open.
        /// </summary>
        private bool ExplainTrayClose()
        {
            if (settings.TrayNoticeSeen) return true;
            const string message = "Closing this window keeps Oracle running in the system tray beside the Windows clock.\n\n"
                + "Use Open Ralbenex Oracle to return, Block all access to stop and pause incoming access, or Exit Ralbenex Oracle to quit completely. "
                + "Existing sessions may continue; hiding does not grant new access.\n\n"
                + "Change this behavior in Settings > General > Window behavior. Oracle will not start automatically with Windows.";
            if (WinForms.MessageBox.Show(this, message, "Keep Oracle in the system tray?", WinForms.MessageBoxButtons.OKCancel, WinForms.MessageBoxIcon.Information) != WinForms.DialogResult.OK)
                return false;
            settings.TrayNoticeSeen = true;
            try { store.Save(settings); }
            catch { settings.TrayNoticeSeen = false; Log("The tray preference could not be saved. The window remains open."); PushState(); return false; }
            return true;
        }

        private void SetCloseToTray(bool enabled)
        {
            var previous = settings.CloseToTray;
            settings.CloseToTray = enabled;
            // The setting is restored in memory if saving fails, and the error reaches the page
            // through OnMessage.
            try { store.Save(settings); }
            catch { settings.CloseToTray = previous; throw; }
            Log(enabled ? "Closing the window keeps Oracle in the system tray." : "Closing the window exits Oracle and ends its sessions.");
            PushState();
        }

        private void PrepareTrayHide()
        {
            // Before hiding, the browser viewer is stopped, the session released and the viewer
            // window closed. If the tray presence then fails to update, the session is ended
            // before rethrowing.
            StopBrowserViewer();
            session.Release();
            if (viewer != null) viewer.Close();
            try { UpdateTrayPresence(); }
            catch { EndSession(); throw; }
        }

        private void UpdateTrayPresence()
        {
            if (tray == null) return;
            // Picks the tray status in priority order. An active session comes first: as host it
            // shows paused, sharing or awaiting approval, otherwise remote. Then a pending account
            // request, then a linked account that is accepting requests or receiving unattended,
            // then no session.
            var state = session.Active ? session.Hosting
                    ? session.DesktopPaused ? "Windows protected · sharing paused"
                    : session.Viewing ? "Hosting · remote access active" : "Hosting · awaiting approval" : "Remote session active"
                : accountRequestId != null || accountConnecting ? "Connection request pending"
                : AccountLinked && (accountAccepting || UnattendedReceiving) ? "Ready for permitted requests"
                : "No active session";
            var fileNotice = session.PendingFile == null ? null : session.PendingFile.Id.ToString("N");
            // The tray is notified once for each new offer id. Clearing or repeating the same
            // offer does not notify again.
            if (fileNotice != trayFileNotice)
            {
                trayFileNotice = fileNotice;
                if (fileNotice != null) tray.NotifyRequest();
            }
            // The second argument marks the tray as busy whenever a session, account request,
            // voice run, countdown or microphone is in progress.
            tray.Update(state, session.Active || accountRequestId != null || accountConnecting || voiceListening || countdown > 0 || session.MicrophoneSending);
            if (session.Active && session.Hosting)
            {
                // The presence window exists only while hosting. It is created again if it was
                // disposed, and disposed once hosting ends.
                if (sessionPresence == null || sessionPresence.IsDisposed)
                {
                    sessionPresence = new SessionPresenceWindow(RestoreMainWindow, EndSession);
                }
                sessionPresence.ApplyAppearance(ViewerAppearance.Create(viewerAppearance, viewerPalette));
                sessionPresence.UpdateStatus(session.DesktopPaused ? "Windows locked or protected · display and input paused"
                    : session.Viewing ? session.Control ? "This PC is shared · keyboard/mouse on" : "This PC is shared · viewing only"
                    : "Verified connection · awaiting local approval");
                // Shown once its status is in, so it is placed in the corner at its full width.
                if (!sessionPresence.Visible) sessionPresence.Show();
            }
            else if (sessionPresence != null)
            {
                sessionPresence.Dispose();
                sessionPresence = null;
            }
            UpdateTrayIdle();
        }

        private string CurrentVersion { get { return typeof(Program).Assembly.GetName().Version.ToString(3); } }
        /// <summary>
        /// Milliseconds since the Unix epoch, compared with the catalog's ExpiresAt.
        /// </summary>
        private static long UpdateNow { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
        /// <summary>
        /// A setting that was never saved counts as automatic checks on.
        /// </summary>
        private bool AutomaticChecks { get { return settings.AutomaticUpdateChecks ?? true; } }
        /// <summary>
        /// Automatic install needs automatic checks and an update mode of 2.
        /// </summary>
        private bool AutomaticInstall { get { return AutomaticChecks && settings.UpdateMode == 2; } }

        private bool UpdateIdle
        {
            get
            {
                // Updates wait until nothing is in progress. An account busy state is tolerated
                // only while it is syncing, and any open modal form or a non-interactive desktop
                // also blocks updates.
                return !session.Active && browserViewer == null && !busy && (!accountBusy || accountSyncing) && accountLink == null &&
                    accountRequestId == null && !accountConnecting && !voiceListening && countdown == 0 && !session.MicrophoneSending &&
                    !updateInstalling && !accountClosing && !Application.OpenForms.Cast<Form>().Any(delegate(Form form) { return form.Modal; }) &&
                    WindowsSessionMonitor.OnInteractiveDesktop();
            }
        }

        private bool UpdateCatalogCurrent
        {
            get
            {
                return updateCatalog != null && updateCatalog.ExpiresAt > UpdateNow;
            }
        }

        private bool InstalledForUpdates
        {
            get
            {
                // Updates apply only when running from the per-user Programs\RalbenexOracle path
                // under local application data, compared case-insensitively after resolving the
                // full path.
                var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RalbenexOracle", "Ralbenex.Oracle.exe");
                return string.Equals(Path.GetFullPath(Application.ExecutablePath), expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        private string UpdateCache
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralbenex", "OracleUpdates");
            }
        }

        private bool CanOpenUpdate(OracleRelease release, string file)
        {
            // The release must be the very object held in availableUpdate and the file the current
            // updateFile, so a release from a replaced catalog fails. A publisher-signed release
            // must also pass ReleaseCatalog.CanInstall against the current version.
            return release != null && ReferenceEquals(release, availableUpdate) && file != null && file == updateFile && UpdateCatalogCurrent && InstalledForUpdates && UpdateIdle &&
                (!release.PublisherSigned || ReleaseCatalog.CanInstall(release, CurrentVersion, true, true));
        }
    }
}
