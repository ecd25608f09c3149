/*
 * Handles two areas for the desktop window: downloading and installing application updates, and
 * the linked-account flow through which this PC hosts or controls remote sessions. Windows session
 * changes also pause or stop access. Each UI-thread entry point checks shared busy flags, sets a
 * status string, calls PushState, and then hands network or file work to a background thread
 * through a small work object or lambda. Results come back on the UI thread through Ui(...) or the
 * work object. Two Windows Forms timers drive the flow: a 15-second update tick and an account
 * poll whose interval changes between 1, 1.5 and 3 seconds. UpdateState, AccountState and
 * WindowsSessionState build the anonymous objects that describe this state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;

namespace Ralbenex.Oracle.App;

sealed partial class DesktopWindow
{
    /// <summary>
    /// Builds the update part of the state. Its flags are derived so the page cannot offer a
    /// conflicting action: canDownload needs no running work, an available update, no file yet and
    /// a current catalog. busy merges a check or download in progress with an install in progress.
    /// releases is an empty array when no catalog has loaded yet.
    /// </summary>
    object UpdateState()
    {
        return new
        {
            currentVersion = CurrentVersion,
            status = updateStatus,
            busy = updateBusy || updateInstalling,
            mode = settings.UpdateMode,
            automaticChecks = AutomaticChecks,
            available = availableUpdate?.Version,
            availablePublisherSigned = availableUpdate?.PublisherSigned == true,
            downloaded = updateFile is not null,
            canDownload = !updateBusy && !updateInstalling &&
                availableUpdate is not null && updateFile is null && UpdateCatalogCurrent,
            canInstall = !updateBusy && CanOpenUpdate(availableUpdate, updateFile),
            releases = updateCatalog?.Releases.Select(r => new
            {
                version = r.Version,
                title = r.Title,
                notes = r.Notes,
                publishedAt = r.PublishedAt,
                publisherSigned = r.PublisherSigned,
            }).ToArray() ?? []
        };
    }

    void InitializeUpdates()
    {
        // A 15000 ms interval means automatic checks and automatic download or install steps
        // advance at most once every 15 seconds.
        updateTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        // Each tick does exactly one thing. When the scheduled check time has come it starts a
        // catalog check; otherwise it tries to move an already known update forward. CheckUpdates
        // and ContinueAutomaticUpdate each return early when work is already running, so
        // overlapping ticks are harmless.
        updateTimer.Tick += (_, _) => { if (AutomaticChecks && UpdateNow >= nextUpdateCheck) CheckUpdates(); else ContinueAutomaticUpdate(); };
        updateTimer.Start();
        // Stopping and disposing on FormClosing keeps the timer from firing against a closing
        // window.
        FormClosing += (_, _) => { updateTimer.Stop(); updateTimer.Dispose(); };
    }

    void SaveUpdatePreferences(bool checks, int mode)
    {
        // Modes 0, 1 and 2 are the only accepted values; ContinueAutomaticUpdate treats mode 1 or
        // higher as automatic download.
        if (mode is < 0 or > 2) throw new ArgumentException("Choose a supported update mode.");
        // The previous values are kept so a failed save can restore them. The in-memory settings
        // then always match what was last written successfully.
        var previousChecks = settings.AutomaticUpdateChecks;
        var previousMode = settings.UpdateMode;
        settings.AutomaticUpdateChecks = checks;
        settings.UpdateMode = mode;
        try { store.Save(settings); }
        catch { settings.AutomaticUpdateChecks = previousChecks; settings.UpdateMode = previousMode; throw; }
        // A changed preference clears the install-failure latch and the download wait time, so the
        // new choice gets a fresh automatic attempt instead of inheriting an earlier failure.
        if (previousChecks != checks || previousMode != mode)
        {
            automaticInstallFailed = false;
            nextAutomaticDownload = 0;
        }
        PushState();
        // With checks enabled, a current catalog moves straight on to download or install, and a
        // stale one is refreshed first.
        if (checks) { if (UpdateCatalogCurrent) ContinueAutomaticUpdate(); else CheckUpdates(); }
    }

    void CheckUpdates()
    {
        // Reentrancy guard. A second check while one is running, during a download or install, or
        // while the window is closing does nothing.
        if (updateBusy || updateInstalling || accountClosing) return;
        updateBusy = true;
        updateStatus = "Checking the Oracle release catalog…";
        PushState();
        // The sequence is read on the UI thread. The worker changes no update fields itself; its
        // verified catalog, or none, is applied back on the UI thread.
        var sequence = settings.UpdateCatalogSequence;
        // The worker receives only the sequence value and the window reference. It is a background
        // thread, so it does not keep the process alive on exit.
        new System.Threading.Thread(new CatalogCheckWork { sequence = sequence, owner = this }.CheckForUpdates) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The wording depends on whether the release is publisher-signed. Only signed releases can be
    /// installed automatically; see ContinueAutomaticUpdate and InstallUpdate.
    /// </summary>
    static string DownloadedStatus(OracleRelease release) => release.PublisherSigned
        ? "Download verified. Install when there is no active session."
        : "Preview downloaded and verified. Open the installer to complete Windows setup yourself.";

    void ContinueAutomaticUpdate()
    {
        // All preconditions for an automatic step. Checks must be enabled, the catalog current, no
        // work running, an update known and the app idle.
        if (!AutomaticChecks || !UpdateCatalogCurrent || updateBusy || availableUpdate is null || !UpdateIdle) return;
        // Download and install happen on separate ticks. A missing file is downloaded first once
        // nextAutomaticDownload has passed, and a later tick can install the finished file. An
        // install is tried only for a publisher-signed release that has not already failed
        // automatically.
        if (settings.UpdateMode >= 1 && updateFile is null && UpdateNow >= nextAutomaticDownload)
        {
            DownloadUpdate();
        }
        else if (AutomaticInstall && !automaticInstallFailed && availableUpdate.PublisherSigned && CanOpenUpdate(availableUpdate, updateFile))
            InstallUpdate(automatic: true);
    }

    void DownloadUpdate()
    {
        // Refuses to start while anything else is running, while closing, without a current
        // catalog, or when a file is already downloaded. The same conditions make canDownload
        // false in UpdateState.
        if (updateBusy || updateInstalling || accountClosing || availableUpdate is null || !UpdateCatalogCurrent || updateFile is not null) return;
        updateBusy = true; updateStatus = "Downloading and verifying the update…"; PushState();
        // The selected release and cache location are read here, on the UI thread, before the
        // worker starts, so the worker uses these values and not the fields as they later change.
        var selected = availableUpdate; var cache = UpdateCache;
        new System.Threading.Thread(new DownloadWork { selected = selected, cache = cache, Window = this }.Download) { IsBackground = true }.Start();
    }

    void InstallUpdate(bool automatic = false)
    {
        // Because && binds tighter than ||, the extra AutomaticInstall and publisher-signed
        // requirement applies only when automatic is true. A manual install needs only an idle
        // updater and an openable file.
        if (updateBusy || !CanOpenUpdate(availableUpdate, updateFile)
            || automatic && (!AutomaticInstall || availableUpdate?.PublisherSigned != true))
        {
            // Automatic attempts fail silently so a timer tick never raises. A manual request
            // throws so the caller can report the reason.
            if (automatic) return;
            throw new InvalidOperationException("A current, verified download and an idle app are required to install an update.");
        }
        updateBusy = true; updateStatus = "Verifying the downloaded installer…"; PushState();
        // Release and path are read on the UI thread and passed to the worker instead of letting
        // it read the fields later.
        var selected = availableUpdate!; var file = updateFile!;
        // The file is verified again right before launch and stays locked until setup starts. A
        // failed verification forgets it.
        new System.Threading.Thread(new InstallWork { selected = selected, file = file, Window = this, automatic = automatic }.OpenInstaller) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The handoff runs on three named manual-reset events in the per-session Local\ namespace. A
    /// fresh token keeps two installs from sharing names, and setup receives this process id and
    /// the token. The app polls Ready every 250 ms for at most 30 seconds.
    /// </summary>
    void StartSignedUpdate(OracleRelease selected, string file, bool automatic)
    {
        // Stays set for the whole handoff, so no check, download or other install can start while
        // setup is being coordinated.
        updateBusy = true;
        // Declared before the try so the catch can dispose whichever events were already created
        // when a later step throws.
        System.Threading.EventWaitHandle? readyEvent = null, proceedEvent = null, cancelEvent = null;
        try
        {
            // The "N" format gives 32 hex digits without hyphens, so the token can sit in an event
            // name and a command-line argument without escaping.
            var token = Guid.NewGuid().ToString("N");
            var prefix = "Local\\RalbenexOracle.Update." + token;
            // Each event starts unsignaled and, as a manual-reset event, stays signaled once set
            // until it is reset, so a signal cannot be missed between polls.
            readyEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, prefix + ".Ready");
            proceedEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, prefix + ".Proceed");
            cancelEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, prefix + ".Cancel");
            // Setup receives the arguments as, for example, "--update-current-user 4321 " followed
            // by the token, where 4321 is this process id.
            var startInfo = new ProcessStartInfo(file,
                "--update-current-user " + Process.GetCurrentProcess().Id + " " + token)
            { UseShellExecute = true };
            // A null return from Process.Start is turned into an exception so it takes the same
            // failure path. The using only releases this process's handle to setup; it does not
            // end setup.
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows did not open setup.");
        }
        catch
        {
            // On failure the events are released and automaticInstallFailed is set.
            // ContinueAutomaticUpdate then stops retrying the install automatically until the
            // update preferences change.
            readyEvent?.Dispose(); proceedEvent?.Dispose(); cancelEvent?.Dispose();
            updateBusy = false; automaticInstallFailed = true;
            updateStatus = "Windows did not open setup. Oracle is still running."; PushState();
            return;
        }
        // Reached only after setup was started; from here the handoff object owns the three
        // events.
        updateStatus = "Waiting for Windows setup to confirm it is ready…"; PushState();
        // From here on SignedUpdateWork runs the handoff: on Ready it signals Proceed and exits,
        // otherwise it signals Cancel. Closing the form during the handoff cancels it.
        var handoff = new SignedUpdateWork { readyEvent = readyEvent!, proceedEvent = proceedEvent!, cancelEvent = cancelEvent!, Window = this, selected = selected, file = file, automatic = automatic };
        // The polling timer and stopwatch live on the handoff object, so each install attempt has
        // its own clock.
        handoff.handoffTimer = new System.Windows.Forms.Timer { Interval = 250 };
        handoff.timeout = Stopwatch.StartNew(); handoff.completed = false;
        // The close handler is stored on the handoff as the same delegate instance that is added
        // to FormClosing.
        handoff.finish = handoff.Finish; handoff.onClose = handoff.OnWindowClosing;
        FormClosing += handoff.onClose;
        handoff.handoffTimer.Tick += handoff.CheckReady;
        // The timer starts only after every handoff field is set, so the first CheckReady tick
        // sees a complete object.
        handoff.handoffTimer.Start();
    }

    void InitializeWindowsSession()
    {
        // Register reports whether notifications were set up, and the result is kept for the
        // unregister step and for WindowsSessionState.
        sessionNotifications = WindowsSessionMonitor.Register(Handle);
        // The host may live in the tray long after setup. Detach before a stale
        // recreated Form can be reused as a notification destination.
        FormClosed += (_, _) =>
        {
            // Unregisters only when registration succeeded.
            if (sessionNotifications) WindowsSessionMonitor.Unregister(Handle);
        };
    }

    void WindowsSessionChanged(int id, int kind)
    {
        // Observe filters the notification. When it returns false the event changes nothing and
        // the session keeps running.
        if (!WindowsSessionMonitor.Boundary.Observe(id, kind)) return;
        // Any Windows session change releases held input, stops voice and the microphone, and
        // drops the last captured frame. The boundary therefore always resets live media before
        // deciding what else to stop.
        session.Release();
        StopVoice(notify: false);
        session.StopMicrophone();
        latestFrame = null;
        // The browser viewer and the local viewer are closed on a non-interactive session. The
        // local viewer is closed on every observed change.
        if (!WindowsSessionMonitor.Boundary.Interactive) StopBrowserViewer();
        if (viewer is not null) { viewer.Close(); viewer = null; }
        // Signing out ends everything: the account connection is stopped without keeping
        // availability, and the session itself stops. A lock or disconnect only pauses the
        // session.
        if (WindowsSessionMonitor.Boundary.State == HostWindowsState.SigningOut)
        {
            StopAccountConnection(keepAvailability: false);
            session.Stop();
        }
        else if (!WindowsSessionMonitor.Boundary.Interactive)
        {
            // An unattended host survives so Windows can later display sign-in.
            session.PauseForWindowsSession();
        }
        // The message depends on Interactive, so a returning session logs that a new authorized
        // display is still needed.
        Log(WindowsSessionMonitor.Boundary.Interactive
            ? "Windows session returned. Existing access still requires a fresh authorized display."
            : "Windows session is locked or disconnected. Display and input are paused; audio is off.");
        PushState();
    }

    /// <summary>
    /// Reports the current Windows session state. Sign-in-screen control is always reported as
    /// unavailable, with a fixed status text.
    /// </summary>
    object WindowsSessionState()
    {
        var boundary = WindowsSessionMonitor.Boundary;
        return new
        {
            state = boundary.State.ToString(),
            notificationsAvailable = sessionNotifications,
            lockScreenControlAvailable = false,
            componentStatus = "A signed privileged Windows host component is required for sign-in-screen control. It is not installed in this preview.",
        };
    }

    /// <summary>
    /// These properties delegate to accountConnections, so the account code reads one shared
    /// connection state rather than separate fields.
    /// </summary>
    bool accountAccepting => accountConnections.Receiving;
    bool accountStarted => accountConnections.Started;
    /// <summary>
    /// A deferred peer counts as connecting, so a request queued behind a sync already blocks
    /// automatic acceptance and new requests.
    /// </summary>
    bool accountConnecting => accountConnections.Requesting || accountConnections.DeferredPeer is not null;
    string? accountRequestId => accountConnections.RequestId;
    long accountConnectionEpoch => accountConnections.Epoch;

    void InitializeAccount()
    {
        // Local authorization controls whether this PC may be reused for others' access.
        if (settings.AccessRequestsAllowed == false) accountConnections.Stop();
        // The client and store are bound to this PC's identity and pin, so a saved link belongs to
        // one device.
        accountClient = new NativeAccountClient(session.AccountIdentity);
        accountStore = new NativeAccountStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralbenex", "OracleApplication"), session.OwnPin);
        // An unreadable saved link leaves accountGrant null and asks the user to link again. A
        // loaded but expired grant shows a checking status, which PollAccount then acts on.
        try { accountGrant = accountStore.Load(); if (accountGrant is not null) accountStatus = accountGrant.Current ? "Linked to " + accountGrant.Email : "Checking saved device authorization."; }
        catch { accountStatus = "Saved account link could not be loaded. Link this device again."; }
        InitializeUnattended();
        // Polls the account every 3 seconds by default. Linking and pending requests shorten this
        // interval elsewhere.
        accountTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        accountTimer.Tick += (_, _) => PollAccount();
        accountTimer.Start();
        FormClosing += (_, _) =>
        {
            // accountClosing is set first, so PollAccount, CheckUpdates, DownloadUpdate and
            // ProcessAccountSnapshot refuse new work while the window closes.
            accountClosing = true;
            accountTimer.Stop(); accountTimer.Dispose(); StopAccountConnection(keepAvailability: false);
            accountGrant = null; accountLink = null; accountSnapshot = null;
        };
    }

    /// <summary>
    /// True only with a saved, unexpired grant and no restriction. A refresh in progress sets
    /// accountRestricted, so the PC counts as unlinked until it succeeds.
    /// </summary>
    bool AccountLinked => accountGrant is not null && accountGrant.Current && !accountRestricted;

    /// <summary>
    /// Builds the account part of the state. The device snapshot is hidden unless the PC is linked,
    /// this PC's own entry is found by its pin, and the devices list excludes it. checkingSavedLink
    /// stays true for an expired grant until a refresh is attempted, while one runs, and while a
    /// retry is scheduled.
    /// </summary>
    object AccountState()
    {
        var pin = session.OwnPin;
        var snapshot = AccountLinked ? accountSnapshot : null;
        var own = snapshot?.Devices.FirstOrDefault(d => d.Fingerprint == pin);
        return new
        {
            linked = AccountLinked,
            saved = accountGrant is not null,
            email = AccountLinked ? accountGrant!.Email : null,
            status = accountStatus,
            checkingSavedLink = accountGrant is not null && !accountGrant.Current &&
                (!accountRefreshAttempted || accountBusy || accountRefreshRetryAt > 0),
            busy = accountBusy,
            connectionBusy = accountBusy && !accountSyncing,
            accepting = accountAccepting,
            pendingSession = accountRequestId is not null || accountConnecting || browserViewer is not null,
            browserViewer = browserViewer is not null,
            linkCode = accountLink?.Code,
            linkExpiresAt = accountLink?.ExpiresAt ?? 0,
            linkExpires = AccountLinked ? accountGrant!.ExpiresAt : 0,
            unattended = UnattendedState(),
            nickname = snapshot?.OwnNickname,
            originalName = own?.Name ?? Environment.MachineName,
            canEditNickname = snapshot?.CanEditOwnNickname == true,
            nicknameSaving = accountNicknameBusy,
            devices = snapshot?.Devices.Where(d => d.Fingerprint != pin).Select(d => new
            {
                name = d.Name, nickname = d.Nickname, canEditNickname = d.CanEditNickname,
                pin = d.Fingerprint, lastSeen = d.LastSeen, busyUntil = d.BusyUntil,
                linkExpiresAt = d.LinkExpiresAt, available = d.Available,
                unattendedAccepting = d.UnattendedAccepting, shared = d.Shared, accessProfile = d.AccessProfile,
                accessProfileSaved = d.AccessProfileSaved, platform = d.Platform,
                browserHosting = d.BrowserHosting,
            }).ToArray() ?? [],
        };
    }

    /// <summary>
    /// Central handler for account failures. ownLinkCheck marks calls that were verifying this PC's
    /// own link, which decides whether link-removal codes also restrict the device.
    /// </summary>
    void AccountError(Exception error, bool ownLinkCheck = false)
    {
        // A non-account exception leaves account null and is treated as the service being
        // unavailable.
        var account = error as NativeAccountException;
        // A failed heartbeat means Windows cannot prove the live service can see
        // this connection. Fail closed rather than leaving a connected-looking
        // session after network, proxy or service loss.
        if (session.Active || accountRequestId is not null || accountConnecting || browserViewer is not null)
            Log("Account access check stopped the session: " +
                (account is null ? "service-unavailable" : account.Status != 0 ? "HTTP " + account.Status.ToString(System.Globalization.CultureInfo.InvariantCulture) : "transport " + account.TransportFailure) + ".");
        // A 410 while a link code is pending drops the code and returns the poll to 3 seconds.
        if (accountLink is not null && account?.Status == 410) { accountLink = null; accountTimer!.Interval = 3000; }
        var removedLocalLink = account is not null && (account.Code is "native_link_required" or
            "native_account_restricted" or "authenticator_required");
        // Link-removal codes restrict the device only when the failing call was its own link
        // check; elsewhere only the message is shown.
        var requestRemoved = removedLocalLink && ownLinkCheck;
        accountStatus = account is null ? "Account service unavailable. Try refreshing the connection."
            : requestRemoved ? "This connection could not verify a device link. Oracle will check this PC's saved link."
            : error.Message;
        // Any live, requested or browser session is ended on every error, and the status says so.
        if (session.Active || accountRequestId is not null || accountConnecting || browserViewer is not null) { EndAccountSession(); accountStatus += " Device access stopped."; }
        if (requestRemoved)
        {
            // A stale browser cannot authorize another full-priority unattended
            // launch. Explicit service loss or local revocation closes the trust UI.
            accountSnapshot = null;
            accountConnections.Stop();
            accountRestricted = true;
            unattendedPolicyCurrent = false;
        }
        PushState();
    }
    /// <summary>
    /// The link code is polled by the timer at 1 second, starting right after the code is shown.
    /// </summary>
    void StartAccountLink()
    {
        // Fails before any state changes when the app is not idle, busy or already linked.
        RequireIdle();
        if (accountBusy) throw new InvalidOperationException("An account request is already running.");
        if (AccountLinked) throw new InvalidOperationException("This PC is already linked to Oracle.");
        accountBusy = true; accountStatus = "Preparing account link…"; PushState();
        new System.Threading.Thread(() =>
        {
            NativeLinkRequest? result = null; Exception? error = null;
            // The machine name is sent when the link is started.
            try { result = accountClient.StartLink(Environment.MachineName); }
            catch (Exception caught) { error = caught; }
            Ui(() =>
            {
                accountBusy = false;
                if (error is not null) { accountStatus = "Account link not completed: " + error.Message; PushState(); return; }
                // While a code is pending the account poll runs every second so approval is picked
                // up quickly.
                accountLink = result; accountTimer!.Interval = 1000;
                accountStatus = "Approve this code on your personal Oracle account.";
                // The page receives the code to display through a show-otp message.
                Post(new { type = "show-otp", value = result!.Code });
                PushState();
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The poll takes one of three paths in order: a pending link code, an expired saved grant, or
    /// a sync for a linked PC. accountBusy lets only one account request run at a time.
    /// </summary>
    void PollAccount()
    {
        if (accountClosing || updateInstalling || !ready || accountBusy) return;
        if (accountLink is not null)
        {
            var pending = accountLink;
            // Expiry is checked locally before any network call, so an expired code never reaches
            // the service.
            if (pending.ExpiresAt <= NativeAccountClient.Now)
            {
                accountLink = null; accountTimer!.Interval = 3000;
                accountStatus = "Device linking expired. Start a new account link."; PushState(); return;
            }
            accountBusy = true;
            new System.Threading.Thread(() =>
            {
                NativeAccountGrant? linked = null; Exception? error = null;
                try { linked = accountClient.PollLink(pending); } catch (Exception caught) { error = caught; }
                Ui(() =>
                {
                    accountBusy = false;
                    if (linked is not null)
                    {
                        // The grant is adopted only after it is saved. If the save throws, the
                        // approval is dropped and linking must start again. Requests resume unless
                        // they were explicitly disallowed, and the poll runs again at once to
                        // fetch the device list.
                        try { accountStore!.Save(linked); accountGrant = linked; accountLink = null; accountRestricted = false; accountRefreshAttempted = false; accountRefreshRetryAt = 0; accountTimer!.Interval = 3000; if (settings.AccessRequestsAllowed != false) accountConnections.Resume(); accountStatus = "Account linked. This PC remains your device."; Log("This PC was linked to an approved Oracle account."); InitializeUnattended(); PollAccount(); }
                        catch (Exception caught) { accountStatus = "Account was approved, but this PC could not save it safely: " + caught.Message; accountLink = null; accountTimer!.Interval = 3000; }
                        PushState();
                    } else if (error is not null) AccountError(error);
                });
            }) { IsBackground = true }.Start();
            return;
        }
        // An expired grant is kept and refreshed rather than discarded.
        if (accountGrant is { Current: false })
        {
            // Exact native authorization is node-bound. Preserve the expired local
            // record for an idempotent one-time refresh from the current machine.
            if (session.Active || accountRequestId is not null || accountConnecting || browserViewer is not null)
            {
                Log("Account device link expired; access stopped.");
                EndAccountSession();
            }
            // Refreshes on the first attempt, or once a scheduled retry is due. After a failure
            // sets the retry time to Now + 15000, polls before that time simply return.
            if (!accountRefreshAttempted || (accountRefreshRetryAt > 0 && accountRefreshRetryAt <= NativeAccountClient.Now)) RefreshExpiredAccountLink();
            return;
        }
        // Restricted or missing grants stop here; no sync runs.
        if (!AccountLinked) return;
        var grant = accountGrant!;
        // The host reports itself as accepting only when receiving is on, the Windows session is
        // interactive, and no session, request, pending connection or browser viewer exists.
        var accepting = browserViewer is null && accountAccepting && WindowsSessionMonitor.Boundary.Interactive && !session.Active && accountRequestId is null && !accountConnecting;
        // accountSyncing marks this as a background sync, so AccountState's connectionBusy and
        // RequestAccountConnection can tell it apart from user-started work.
        accountBusy = accountSyncing = true;
        // The sync also reports whether this host receives trusted connections. Its result is
        // applied to the unattended policy, then a deferred request is sent or the snapshot
        // processed.
        new System.Threading.Thread(new AccountPollWork { grant = grant, accepting = accepting, Window = this }.SyncAccount) { IsBackground = true }.Start();
    }
    /// <summary>
    /// The profile is validated before any state changes. On success the local snapshot shows the
    /// new profile until the next poll reloads it.
    /// </summary>
    void SaveDeviceAccessProfile(string peer, string profile)
    {
        // Validation throws before accountBusy is set, so an invalid profile leaves no busy state
        // behind.
        RequireIdle(); DeviceAccessProfile.Validate(profile);
        if (!AccountLinked || accountBusy || accountSnapshot is null)
            throw new InvalidOperationException("Refresh the linked account first.");
        // The pin is normalized so it matches the fingerprints in the snapshot.
        peer = Identity.NormalizePin(peer);
        var grant = accountGrant!; accountBusy = true; PushState();
        new System.Threading.Thread(new AccessProfileSaver { grant = grant, Window = this, peer = peer, profile = profile }.SaveProfile) { IsBackground = true }.Start();
    }

    void SaveDeviceNickname(string pin, string value)
    {
        pin = Identity.NormalizePin(pin);
        // Nicknames for this PC and for other devices follow different rules.
        var own = pin == session.OwnPin;
        // This PC needs CanEditOwnNickname, and another device must be in the snapshot. Failures
        // are posted to the page as a result, not thrown.
        if (!AccountLinked || accountSnapshot is null || (own
            ? !accountSnapshot.CanEditOwnNickname : accountSnapshot.Devices.All(d => d.Fingerprint != pin)) || accountNicknameBusy)
        { Post(new { type = "device-nickname-result", ok = false, pin, nickname = (string?)null }); return; }
        string nickname;
        // Only InvalidDataException from normalization is reported as a failed result; other
        // exceptions propagate to the caller.
        try { nickname = DeviceNickname.Normalize(value); }
        catch (InvalidDataException) { Post(new { type = "device-nickname-result", ok = false, pin, nickname = (string?)null }); return; }
        var grant = accountGrant!; accountNicknameBusy = true; PushState();
        // The result, saved or not, is posted to the page as device-nickname-result.
        new System.Threading.Thread(new NicknameSaver { own = own, nickname = nickname, grant = grant, Window = this, pin = pin }.SaveNickname) { IsBackground = true }.Start();
    }

    void RequestAccountConnection(string peer)
    {
        RequireIdle();
        // A background sync does not block a request, but any other account work does.
        if (!AccountLinked || accountSnapshot is null || (accountBusy && !accountSyncing)) throw new InvalidOperationException("Link this device and wait for the account device list.");
        peer = Identity.NormalizePin(peer);
        // The existence check gives a clear error first. Single still throws if the snapshot lists
        // the same pin twice.
        if (accountSnapshot.Devices.All(d => d.Fingerprint != peer)) throw new InvalidOperationException("Select a saved device.");
        var target = accountSnapshot.Devices.Single(d => d.Fingerprint == peer);
        // A device without a saved profile is requested as "view-only".
        var profile = target.AccessProfile ?? "view-only";
        // During a sync the peer is queued and sent afterwards, so the sync's result cannot change
        // the destination the user picked.
        if (accountSyncing)
        {
            // A fresh snapshot must not replace this destination between the
            // user's click and the request being sent to that same destination.
            accountConnections.DeferRequest(peer);
            accountStatus = "Preparing connection after the current account refresh...";
            PushState();
        }
        else if (target.Platform == "android") StartBrowserViewer(target);
        else
        {
            // A current trusted policy takes the unattended path. Its last argument is true only
            // when clipboard, files and automatic connections are all allowed.
            var trusted = ResolveTrustedConnection(target);
            if (trusted is not null)
            {
                RequestUnattendedConnection(peer, trusted.AllowControl, trusted.AllowClipboard && trusted.AllowFiles && trusted.AutomaticConnections);
            }
            else
            {
                // Without a trusted policy, the "unattended-full" profile is refused rather than
                // sent as an attended request.
                if (profile == "unattended-full")
                    throw new InvalidOperationException("Trusted full access requires a current full-access policy on the receiving PC.");
                // BeginRequest gives a new epoch for this request, and the poll speeds up to 1.5
                // seconds while it is pending.
                var epoch = accountConnections.BeginRequest();
                accountTimer!.Interval = 1500;
                accountBusy = true;
                accountStatus = "Requesting an attended session…";
                var grant = accountGrant!;
                PushState();
                // The reply id is accepted for this epoch only. The poll then waits for the host
                // to make the request ready and joins as controller.
                new System.Threading.Thread(new AccountRequestSender { profile = profile, epoch = epoch, grant = grant, Window = this, peer = peer }.RequestAccess) { IsBackground = true }.Start();
            }
        }
    }

    void ProcessAccountSnapshot()
    {
        // Snapshots are ignored while closing or while a browser viewer is open.
        if (accountSnapshot is null || accountClosing || browserViewer is not null) return;
        // Exact local request always wins. Automatic acceptance simply turns a
        // matching remote request into the same explicit local request object.
        if (accountRequestId is not null)
        {
            // The snapshot entry for this PC's own request is looked up by id.
            var current = accountSnapshot.Requests.FirstOrDefault(r => r.Id == accountRequestId);
            // A missing or failed request ends the session on either side.
            if (current is null || current.State == "failed")
            {
                Log("Account session request ended or was revoked; access stopped.");
                EndAccountSession(); accountStatus = "Session request ended. Start a new request to reconnect.";
            }
            else if (accountStarted)
            {
                // Each snapshot renews the invitation lease for a started session. Browser
                // sessions renew their host and skip the peer check.
                session.RenewInvitationLease();
                if (current.Mode == "browser")
                {
                    RenewBrowserAccountHost();
                    return;
                }
                // The peer is the other party. When this PC is the host it checks the controller,
                // otherwise the host, and access ends once that device leaves the account.
                if (!accountSnapshot.Devices.Any(d => d.Fingerprint == (session.OwnPin == current.Host ? current.Controller : current.Host)))
                { Log("Linked peer no longer available in account; access stopped."); EndAccountSession(); accountStatus = "Device access stopped because the linked peer is unavailable."; }
            }
            else if (current.Controller == session.OwnPin && current.State == "ready") StartAccountController(current);
            return;
        }
        // Incoming requests are considered only when no session is active and the window is not
        // busy.
        if (session.Active || busy) return;
        // Unattended requests need unattended receiving to be on; other modes need normal
        // receiving. The first matching request addressed to this PC is taken.
        var request = accountSnapshot.Requests.FirstOrDefault(r => r.Host == session.OwnPin && r.State == "requested" &&
            (r.Mode == "unattended" ? UnattendedReceiving : accountAccepting));
        // AcceptIncoming can still refuse, for example when the connection state has moved on, and
        // then nothing starts.
        if (request is not null && accountConnections.AcceptIncoming(request.Id, request.Mode == "unattended" && UnattendedReceiving))
        {
            accountTimer!.Interval = 1500;
            StartAccountHost(request);
        }
    }

    void StartAccountHost(NativeSessionRequest request)
    {
        // A second host start is ignored while account work is running or a session is live.
        if (accountBusy || session.Active) return;
        if (request.Mode == "browser")
        {
            // Browser access is a public viewer over one private native
            // endpoint, not a second screen capturer. Windows still supplies the
            // only stream. No display means there is nothing shareable to accept.
            if (sharedDisplayIds.Length == 0) StopAccountConnection();
            else StartBrowserAccountHost(request);
            return;
        }
        // A native host needs at least one selected display; without one the connection is stopped
        // and the user is told why.
        if (sharedDisplayIds.Length == 0) { StopAccountConnection(); accountStatus = "Select a local display before receiving sessions."; return; }
        // Unattended requests choose their screens from the request. Attended ones use a copy of
        // the selection, so later selection changes do not alter the array the worker uses.
        var screens = request.Mode == "unattended" ? UnattendedScreens(request) : (string[])sharedDisplayIds.Clone();
        // The epoch and grant are read on the UI thread and handed to the worker.
        var epoch = accountConnectionEpoch; var grant = accountGrant!;
        accountBusy = true; accountStatus = "Preparing an authenticated session request…";
        // The account gives the relay room and, for unattended requests, the authorization that
        // becomes the session's lease.
        new System.Threading.Thread(new AccountHostWork { screens = screens, epoch = epoch, grant = grant, Window = this, request = request }.HostSession) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Runs the controller side of a ready request on a worker thread: the account gives the
    /// invitation for the host's relay room, and the session connects with it.
    /// </summary>
    void StartAccountController(NativeSessionRequest request)
    {
        // Same guard as the host path, so host and controller starts cannot overlap.
        if (accountBusy || session.Active) return;
        var epoch = accountConnectionEpoch; var grant = accountGrant!;
        accountBusy = true;
        new System.Threading.Thread(new AccountControllerWork { epoch = epoch, grant = grant, Window = this, request = request }.JoinSession) { IsBackground = true }.Start();
    }

    void CancelAccountRequest(NativeAccountGrant? grant, string? id)
    {
        // Nothing to cancel without both a grant and an id.
        if (grant is null || id is null) return;
        // Cancellation runs as fire-and-forget on a background thread.
        new System.Threading.Thread(() => { try { accountClient.Cancel(grant, id); } catch { /* Revocation fails closed on its deadline. */ } }) { IsBackground = true }.Start();
    }

    void EndAccountSession()
    {
        // Availability is kept, so ending one session leaves the PC receiving new requests.
        StopAccountConnection(keepAvailability: true);
        // Pending invitation and join data are cleared before the session stops, so no stale join
        // can follow.
        StopVoice(notify: false); invitation = null; pendingJoin = null; session.Stop(); PushState();
    }

    // Request/reject/cancel are one bounded broker invalidation set. Turning
    // "Receive sessions" off is a separate solicitation withdrawal that keeps
    // an already accepted, validly leased connection running.
    void StopAccountConnection(bool keepAvailability = false)
    {
        // A native account peer may disconnect quietly, so do not leave the
        // explicit signed-out poller awakening at the browser lease cadence.
        if (accountTimer is not null) accountTimer.Interval = 3000;
        // Browser hosting and the unattended lease are stopped before the connection state, and
        // the lease field is cleared so it is not stopped twice.
        StopBrowserAccount();
        if (unattendedLease is not null) { unattendedLease.Stop(); unattendedLease = null; }
        // Disconnect keeps receiving on, while Stop withdraws it. Either returns the id of a
        // request that still needs cancelling, or null.
        var cancelled = keepAvailability ? accountConnections.Disconnect() : accountConnections.Stop();
        // A current remote controller renews the same request. For a local host
        // or stale peer, this cancels the durable broker request that a local
        // disconnect can no longer cooperatively end.
        if (cancelled is not null) CancelAccountRequest(accountGrant, cancelled);
    }

    void ResumeAccountRequests()
    {
        // The setting is saved before requests resume; a failed save restores the old value and
        // throws.
        RequireIdle();
        if (!AccountLinked) throw new InvalidOperationException("Link an approved Oracle account first.");
        var previous = settings.AccessRequestsAllowed;
        settings.AccessRequestsAllowed = true;
        try { store.Save(settings); } catch { settings.AccessRequestsAllowed = previous; throw; }
        accountConnections.Resume();
        accountStatus = "Checking account devices…";
        PushState();
        // Polls at once so the device list and acceptance update without waiting for the timer.
        PollAccount();
    }

    void RefreshExpiredAccountLink()
    {
        // These flags are set before the network call. accountRefreshAttempted stops PollAccount
        // from starting another refresh, and accountRestricted keeps the PC unlinked until
        // success.
        accountRefreshAttempted = true;
        accountRefreshRetryAt = 0;
        accountRestricted = true;
        unattendedPolicyCurrent = false;
        accountBusy = true;
        accountStatus = "Checking saved device authorization.";
        var grant = accountGrant!;
        PushState();
        new System.Threading.Thread(() =>
        {
            NativeAccountSnapshot? sync = null; Exception? error = null;
            try { sync = accountClient.RefreshAccountLink(grant); }
            catch (Exception caught) { error = caught; }
            Ui(() =>
            {
                // Runs on the UI thread after the refresh returns.
                accountBusy = false;
                if (error is null)
                {
                    // The flag prevents a tight retry loop after a persistent
                    // failure, but success must permit later automatic refreshes.
                    accountRefreshAttempted = false; accountRefreshRetryAt = 0;
                    accountRestricted = false;
                    accountSnapshot = sync;
                    accountStatus = "Device access refreshed. Accepting requests again.";
                    // Applying the snapshot lengthens the saved grant and checks the local policy.
                    InitializeUnattended();
                    ApplyUnattendedSnapshot();
                    ProcessAccountSnapshot();
                }
                else
                {
                    var account = error as NativeAccountException;
                    // A 410 carrying either of these codes means the link is gone. The saved
                    // account and unattended data are cleared, and a failure to clear the account
                    // store is ignored.
                    var scheduledRebuild = account is { Status: 410, Code: "native_link_required" or "authenticator_required" };
                    if (scheduledRebuild)
                    {
                        try { accountStore!.Clear(); } catch { }
                        unattendedStore?.Clear();
                        accountGrant = null; accountSnapshot = null; unattendedLocal = null;
                        unattendedStatus = "Device access was removed. Start a new account link.";
                    }
                    else if (account?.Code == "native_link_revoked")
                    {
                        accountSnapshot = null;
                        accountRestricted = true;
                        unattendedPolicyCurrent = false;
                    }
                    else
                    {
                        // Other failures schedule one automatic retry 15000 after the current
                        // NativeAccountClient.Now.
                        accountRefreshRetryAt = NativeAccountClient.Now + 15000;
                        // A restricted account also schedules the retry and updates the unattended
                        // status.
                        if (account?.Code == "native_account_restricted")
                        {
                            accountRestricted = true;
                            unattendedStatus = "This account's native-device permission changed. Start a new account link on this PC.";
                        }
                    }
                    // Every failure also passes through AccountError, without ownLinkCheck, so the
                    // removal branch there does not apply.
                    AccountError(error);
                }
                PushState();
            });
        }) { IsBackground = true }.Start();
    }

    void RefreshAccount()
    {
        // Ignored while any account request runs.
        if (accountBusy) return;
        if (accountGrant is { Current: false })
        {
            // One manual request may try the silent public refresh even after
            // the background automatic attempt has recorded a temporary failure.
            accountRefreshAttempted = false; accountRefreshRetryAt = 0;
        }
        PollAccount();
    }

    void UnlinkAccount()
    {
        RequireIdle();
        // Unlinking needs an idle app, a current link and no running account request.
        if (!AccountLinked) throw new InvalidOperationException("No current account link.");
        if (accountBusy) throw new InvalidOperationException("Wait for the current account request.");
        var grant = accountGrant!; accountBusy = true;
        new System.Threading.Thread(() =>
        {
            Exception? error = null;
            try { accountClient.Unlink(grant); } catch (Exception caught) { error = caught; }
            Ui(() =>
            {
                accountBusy = false;
                // A 401 is treated like success, since the service no longer accepts the grant.
                // Local state is then cleared the same way.
                if (error is null || error is NativeAccountException { Status: 401 })
                {
                    StopAccountConnection();
                    // A failure to clear the store is ignored.
                    try { accountStore!.Clear(); } catch { /* Already removed or unreadable. */ }
                    accountGrant = null; accountLink = null; accountSnapshot = null;
                    accountRestricted = false; accountRefreshAttempted = false; accountRefreshRetryAt = 0;
                    // Unattended policy is marked stale, so trusted access is not used without a
                    // link.
                    unattendedPolicyCurrent = false; accountStatus = "This PC is no longer linked to Oracle."; Log("This PC's account link was revoked.");
                }
                else AccountError(error);
                PushState();
            });
        }) { IsBackground = true }.Start();
    }

    void UpdateAccountSessionSafety()
    {
        // When the session has ended under a started account connection, the connection is
        // disconnected and receiving stays on.
        if (accountStarted && !session.Active) { StopAccountConnection(keepAvailability: true); accountStatus = "Session ended. Start a new connection to reconnect."; }
        // Acts only when the pending consent id changes, so each prompt is raised once.
        if (accountConsentId != session.PendingId)
        {
            accountConsentId = session.PendingId;
            // A route cancellation clears ConsentId. Never raise an old prompt.
            if (accountConsentId is not null)
            {
                // With a tray icon the user is notified there; otherwise the window is shown and
                // brought forward.
                if (tray is not null) tray.NotifyRequest(); else { Show(); BringToFront(); Activate(); }
            }
        }
    }

    void InitializeUnattended()
    {
        // Uses the same directory and pin as the account store, so both records belong to this PC.
        unattendedStore = new NativeUnattendedStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralbenex", "OracleApplication"), session.OwnPin);
        try
        {
            // A paused saved policy reports itself as paused. Any other saved policy shows a
            // checking status until a snapshot confirms it.
            unattendedLocal = unattendedStore.Load();
            if (unattendedLocal is not null) unattendedStatus = unattendedLocal.Paused ? "Trusted access is paused." : "Checking saved trusted access…";
        }
        catch { unattendedLocal = null; unattendedStatus = "Saved trusted access is unavailable. Enroll this host again."; }
    }

    /// <summary>
    /// The ids are sorted ordinally, so selection order never changes the hash. An id that is not
    /// attached makes the key builder throw.
    /// </summary>
    static string ScreenLayout(string[] ids)
    {
        // Attached displays are read once and shared by every key built below.
        var displays = DesktopAdapter.AvailableDisplays();
        // For example, a 1920x1080 monitor "1" at 0,0 contributes the line "1:0,0,1920,1080".
        var canonical = string.Join("\n", ids.OrderBy(x => x, StringComparer.Ordinal).Select(new LocalDisplayResolver { displays = displays }.BuildScreenKey));
        // The result is the SHA-256 of the UTF-8 text as 64 lowercase hex characters without
        // dashes.
        using var hash = SHA256.Create(); return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-", "").ToLowerInvariant();
    }
}
