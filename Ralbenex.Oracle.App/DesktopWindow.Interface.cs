using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ralbenex.Oracle.Transport; using Ralbenex.Oracle.Windows;
using Microsoft.Web.WebView2.Core;

namespace Ralbenex.Oracle.App {
    internal sealed partial class DesktopWindow : Form {
        /// <summary>
        /// Cancels whatever navigation raised it. It is attached to FrameNavigationStarting, so no
        /// frame inside the page can navigate anywhere.
        /// </summary>
        private static void BlockNavigation(object sender, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = true; }
        /// <summary>
        /// Per-viewer state. Token is a new GUID in "N" format, which is 32 hex digits with no
        /// hyphens, and it is fixed when the object is created. The three flags start out false.
        /// </summary>
        sealed class BrowserViewerContext {
            public NativeAccountGrant Grant; public string Pin; public string SessionId; public readonly string Token = Guid.NewGuid().ToString("N"); public bool Requested, Busy, Closed;
        }
        /// <summary>
        /// Holds the timer so that a FormClosed handler can dispose it together with the form.
        /// </summary>
        private sealed class ExpiryTimerDisposer {
            public Timer expiry;
            public void OnFormClosed(object sender, FormClosedEventArgs e) { expiry.Dispose(); }
        }
        /// <summary>
        /// Shared between the set-up state machine and the WebView2 event handlers. environment is
        /// assigned before the request handler is attached, because that handler builds every
        /// response from it. core is assigned before ProcessFailed is attached, so a failure report
        /// names the right instance.
        /// </summary>
        private sealed class WebViewSetup {
            public CoreWebView2Environment environment;
            public CoreWebView2 core;
            public DesktopWindow Owner;
            public void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e) { Owner.HandleInterfaceProcessFailure(core, e.ProcessFailedKind); }
            public void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
                Uri address; string[] allowed = new[] {"/index.html", "/style.css", "/phone-viewer.css", "/phone-viewer.mjs", "/desktop.js", "/session-status.mjs", "/session-chat.mjs", "/viewer-frame.mjs", "/browser-host.mjs", "/browser-channel.mjs", "/keyboard-input.mjs", "/theme.js", "/brand.js", "/bridge-motion.js", "/assets/fonts/Marcellus-Regular.ttf", "/assets/company.png", "/assets/bridge.svg", "/assets/oracle-eye-link.svg", "/assets/oracle-colour-flow.webp", "/assets/oracle-icon.png"};
                // The content type comes from the file extension. Anything that is not .ttf, .css,
                // .js, .mjs, .webp, .png or .svg falls through to text/html, and in the list that
                // is only /index.html. The path check uses the array's default string comparison,
                // so case must match exactly.
                if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out address) || address.Scheme != "https" || address.Host != "oracle.localhost" || !String.IsNullOrEmpty(address.Query) || !allowed.Contains(address.AbsolutePath)) { e.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "Content-Type: text/plain"); return; } string fileName = address.AbsolutePath.TrimStart('/'); string contentType = fileName.EndsWith(".ttf") ? "font/ttf" : fileName.EndsWith(".css") ? "text/css" : (fileName.EndsWith(".js") || fileName.EndsWith(".mjs")) ? "text/javascript" : fileName.EndsWith(".webp") ? "image/webp" : fileName.EndsWith(".png") ? "image/png" : fileName.EndsWith(".svg") ? "image/svg+xml" : "text/html";
                // no-store sends every load back through this handler. The policy headers limit
                // scripts, styles and fonts to the same origin, and connect-src 'none' blocks
                // fetch and sockets. The page then has only WebView2 web messages for talking to
                // the host.
                string rawHeaders = "Content-Type: " + contentType + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nPermissions-Policy: microphone=(), camera=(), display-capture=(), geolocation=()\r\nContent-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self' data: blob:; font-src 'self'; connect-src 'none'; media-src 'none'; object-src 'none'; frame-src 'none'; base-uri 'none'; form-action 'none'";
                // The opened file stream becomes the response body. An IOException, which includes
                // a missing file or folder, becomes an empty 404 instead of failing the request.
                try { e.Response = environment.CreateWebResourceResponse(File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", fileName)), 200, "OK", rawHeaders); }
                catch (IOException) { e.Response = environment.CreateWebResourceResponse(new MemoryStream(), 404, "Missing asset", "Content-Type: text/plain"); }
            }
        }
        /// <summary>
        /// Delegates for the static handlers are kept in static fields. They are created on first
        /// use and the same instances are reused for every core.
        /// </summary>
        private static EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequestedHandler;
        private static EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequestedHandler;
        private static EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStartingHandler;
        private static EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationBlocker;
        /// <summary>
        /// Starts the WebView2 set-up, an async void method whose body is InitializeInterfaceStateMachine.
        /// </summary>
        private void InitializeInterface() { var machine = new InitializeInterfaceStateMachine { builder = AsyncVoidMethodBuilder.Create(), window = this, state = -1 }; machine.builder.Start(ref machine); }
        /// <summary>
        /// state -1 means starting or running, 0 means waiting for environment creation, 1 means
        /// waiting for EnsureCoreWebView2Async, and -2 means finished. Before each wait the awaiter
        /// is stored in a field, and MoveNext returns. The resume reads the field back and clears
        /// it.
        /// </summary>
        private struct InitializeInterfaceStateMachine : IAsyncStateMachine {
            public int state;
            public AsyncVoidMethodBuilder builder;
            public DesktopWindow window;
            public string userDataFolder;
            public WebViewSetup setup;
            public EventHandler<CoreWebView2NavigationStartingEventArgs> navigationStartingHandler;
            public EventHandler<CoreWebView2NavigationCompletedEventArgs> navigationCompletedHandler;
            private TaskAwaiter<CoreWebView2Environment> environmentAwaiter;
            private object pendingSetup;
            private TaskAwaiter interfaceAwaiter;
            void IAsyncStateMachine.MoveNext() {
                try {
                    // Only a fresh start clears the instance handler fields. On a resume (state 0
                    // or 1) they keep their values.
                    if (state != 0 && state != 1) { navigationStartingHandler = null; navigationCompletedHandler = null; }
                    // Any failure while creating or configuring WebView2 shows a startup message
                    // and calls ExitApplication. Only an exception thrown from that handling
                    // reaches the outer catch and goes to the builder.
                    try {
                        if (state == 1) {
                            TaskAwaiter resumed = interfaceAwaiter;
                            interfaceAwaiter = default(TaskAwaiter);
                            state = -1;
                            resumed.GetResult();
                        } else {
                            WebViewSetup current;
                            TaskAwaiter<CoreWebView2Environment> created;
                            // Resuming after environment creation: the setup object saved in
                            // pendingSetup is restored and the awaiter is taken back out of its
                            // field.
                            if (state == 0) {
                                current = (WebViewSetup)pendingSetup;
                                pendingSetup = null;
                                created = environmentAwaiter;
                                environmentAwaiter = default(TaskAwaiter<CoreWebView2Environment>);
                                state = -1;
                            } else {
                                setup = new WebViewSetup();
                                setup.Owner = window;
                                // WebView2 keeps its browser profile in
                                // LocalApplicationData\Ralbenex\OracleApplication\WebView,
                                // separate from any other WebView2 app.
                                userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralbenex", "OracleApplication", "WebView");
                                current = setup;
                                // null for the browser folder and the options selects the
                                // installed runtime with default options.
                                created = CoreWebView2Environment.CreateAsync(null, userDataFolder, null).GetAwaiter();
                                if (!created.IsCompleted) {
                                    pendingSetup = current;
                                    state = 0;
                                    environmentAwaiter = created;
                                    builder.AwaitUnsafeOnCompleted(ref created, ref this);
                                    return;
                                }
                            }
                            // current and setup are the same object: current is either setup
                            // itself or the object saved from it. The environment is therefore in
                            // place when the next line reads setup.environment.
                            current.environment = created.GetResult();
                            TaskAwaiter interfaceReady = window.web.EnsureCoreWebView2Async(setup.environment).GetAwaiter();
                            if (!interfaceReady.IsCompleted) {
                                state = 1;
                                interfaceAwaiter = interfaceReady;
                                builder.AwaitUnsafeOnCompleted(ref interfaceReady, ref this);
                                return;
                            }
                            interfaceReady.GetResult();
                        }
                        // From here to the end, set-up runs without awaiting, so no handler runs
                        // before the navigation is set in motion.
                        setup.core = window.web.CoreWebView2;
                        CoreWebView2 core = setup.core;
                        // These settings stop page script from reaching host objects. They also
                        // turn off developer tools, the default context menu, script dialogs,
                        // browser shortcut keys, the status bar, autofill and password saving.
                        core.Settings.AreHostObjectsAllowed = false; core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false;
                        core.Settings.AreDefaultScriptDialogsEnabled = false; core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                        core.Settings.IsStatusBarEnabled = false; core.Settings.IsGeneralAutofillEnabled = false; core.Settings.IsPasswordAutosaveEnabled = false;
                        if (PermissionRequestedHandler == null) PermissionRequestedHandler = new EventHandler<CoreWebView2PermissionRequestedEventArgs>(OnPermissionRequested);
                        core.PermissionRequested += PermissionRequestedHandler;
                        if (NewWindowRequestedHandler == null) NewWindowRequestedHandler = new EventHandler<CoreWebView2NewWindowRequestedEventArgs>(OnNewWindowRequested);
                        core.NewWindowRequested += NewWindowRequestedHandler;
                        if (DownloadStartingHandler == null) DownloadStartingHandler = new EventHandler<CoreWebView2DownloadStartingEventArgs>(OnDownloadStarting);
                        core.DownloadStarting += DownloadStartingHandler;
                        // The navigation handlers are bound to this window instance, so they are
                        // kept in the machine's fields instead of static fields.
                        if (navigationStartingHandler == null) navigationStartingHandler = new EventHandler<CoreWebView2NavigationStartingEventArgs>(window.OnNavigationStarting);
                        core.NavigationStarting += navigationStartingHandler;
                        if (navigationCompletedHandler == null) navigationCompletedHandler = new EventHandler<CoreWebView2NavigationCompletedEventArgs>(window.OnNavigationCompleted);
                        core.NavigationCompleted += navigationCompletedHandler;
                        if (FrameNavigationBlocker == null) FrameNavigationBlocker = new EventHandler<CoreWebView2NavigationStartingEventArgs>(BlockNavigation);
                        core.FrameNavigationStarting += FrameNavigationBlocker;
                        // ProcessFailed goes through setup, so the window receives the exact core
                        // that failed together with the failure kind.
                        core.ProcessFailed += setup.OnProcessFailed;
                        // The virtual host maps oracle.localhost to the same "ui" folder that the
                        // request handler reads from, and denies cross-origin access to it.
                        core.SetVirtualHostNameToFolderMapping("oracle.localhost",
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui"), CoreWebView2HostResourceAccessKind.DenyCors);
                        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                        core.WebResourceRequested += setup.OnWebResourceRequested;
                        core.WebMessageReceived += window.OnMessage;
                        // The first navigation is set only after every handler and the request
                        // filter are attached, so the first request already passes through the
                        // allow list.
                        window.web.Source = new Uri(Origin);
                    } catch { MessageBox.Show(window, "Oracle could not start its interface. Check that the Microsoft Edge WebView2 Runtime is installed and that all app files were extracted together.", "Oracle startup"); window.ExitApplication(); }
                } catch (Exception exception) { state = -2; builder.SetException(exception); return; }
                // Normal completion. Only an exception that escapes the inner catch ends the
                // method through SetException instead.
                state = -2;
                builder.SetResult();
            }
            /// <summary>
            /// Hands the boxed copy to the builder so that later resumes run on that copy.
            /// </summary>
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { builder.SetStateMachine(stateMachine); }
        }
        /// <summary>
        /// Drops the queued action if the window was disposed before the action ran.
        /// </summary>
        private sealed class DeferredInvoker { public DesktopWindow owner; public Action action; public void Run() { if (!owner.IsDisposed) action(); } }
        /// <summary>
        /// Always logs the failure kind first. If recover is false, the window shows that the
        /// interface is unavailable. If recover is true, the window shows a notice, starts the
        /// recovery timer, and queues BeginInterfaceRecovery for the failed core through Ui.
        /// </summary>
        private sealed class ProcessFailureContext { public bool recover; public DesktopWindow owner; public CoreWebView2 core; public CoreWebView2ProcessFailedKind kind; public void ReportFailure() { owner.Log("Interface process failed: " + kind + ". All access stopped."); if (!recover) { owner.ShowInterfaceUnavailable(); } else { owner.ShowInterfaceNotice("Oracle's interface closed unexpectedly. All access is off. Restoring the interface…"); owner.interfaceRecoveryTimer.Start(); owner.Ui(new Action(RetryRecovery)); } } public void RetryRecovery() { owner.BeginInterfaceRecovery(core); } }
        /// <summary>
        /// Clears owner.viewer only if it still points to the window that closed, so a newer viewer
        /// opened in the meantime is kept. The state is then pushed through Ui.
        /// </summary>
        private sealed class FullscreenViewerContext { public ViewerFullscreenWindow window; public DesktopWindow owner; public void OnViewerClosed(object sender, FormClosedEventArgs e) { if (ReferenceEquals(owner.viewer, window)) owner.viewer = null; owner.Ui(new Action(owner.PushState)); } }
        /// <summary>
        /// While the window is idle in the tray, this machine hides and suspends the WebView2 page.
        /// Otherwise it shows and resumes the page. state -1 means start, 0 means after Task.Yield,
        /// 1 means after TrySuspendAsync, and -2 means done. traySuspendPending stops a second run
        /// from starting while one is waiting.
        /// </summary>
        private struct TrayIdleStateMachine : IAsyncStateMachine {
            public int state;
            public AsyncVoidMethodBuilder builder;
            public DesktopWindow window;
            public CoreWebView2 webCore;
            private YieldAwaitable.YieldAwaiter yieldAwaiter;
            private TaskAwaiter<bool> suspendAwaiter;
            void IAsyncStateMachine.MoveNext() {
                try {
                    // Set to false just before each await's return, so the finally block keeps
                    // traySuspendPending set while waiting and clears it only when the run really
                    // ends.
                    bool releasePending = true;
                    bool proceed = true;
                    if (state != 0 && state != 1) {
                        // Does nothing if the window is not ready, the form or web control is
                        // disposed, or no core exists yet.
                        if (!window.ready || window.IsDisposed || window.web.IsDisposed || window.web.CoreWebView2 == null) proceed = false;
                        else webCore = window.web.CoreWebView2;
                    }
                    if (proceed) {
                        // COM errors and invalid-operation errors from the core, for example one
                        // that is closing, are swallowed. The run just ends and the flag is still
                        // cleared.
                        try {
                            if (state != 0 && state != 1) {
                                // There are three cases. If not tray-idle, the view is shown and
                                // resumed, and the run stops. If a suspend is already pending or
                                // the view is already suspended, the run stops. Otherwise the run
                                // marks itself pending and hides the view, since WebView2 suspends
                                // only a hidden view.
                                if (!window.TrayIdle) { window.web.Visible = true; if (webCore.IsSuspended) webCore.Resume(); proceed = false; }
                                else if (window.traySuspendPending || webCore.IsSuspended) proceed = false;
                                else { window.traySuspendPending = true; window.web.Visible = false; }
                            }
                            if (proceed) {
                                try {
                                    if (state == 1) {
                                        TaskAwaiter<bool> resumed = suspendAwaiter;
                                        suspendAwaiter = default(TaskAwaiter<bool>);
                                        state = -1;
                                        resumed.GetResult();
                                    } else {
                                        YieldAwaitable.YieldAwaiter yielded;
                                        if (state == 0) {
                                            yielded = yieldAwaiter;
                                            yieldAwaiter = default(YieldAwaitable.YieldAwaiter);
                                            state = -1;
                                        } else {
                                            // Yields so that the rest runs in a later turn, after
                                            // the Visible change has been handled.
                                            yielded = Task.Yield().GetAwaiter();
                                            if (!yielded.IsCompleted) {
                                                state = 0;
                                                yieldAwaiter = yielded;
                                                builder.AwaitUnsafeOnCompleted(ref yielded, ref this);
                                                releasePending = false;
                                                return;
                                            }
                                        }
                                        yielded.GetResult();
                                        // Checked again because the window may have left the tray
                                        // or lost readiness during the yield.
                                        if (window.ready && window.TrayIdle) {
                                            TaskAwaiter<bool> suspension = webCore.TrySuspendAsync().GetAwaiter();
                                            if (!suspension.IsCompleted) {
                                                state = 1;
                                                suspendAwaiter = suspension;
                                                builder.AwaitUnsafeOnCompleted(ref suspension, ref this);
                                                releasePending = false;
                                                return;
                                            }
                                            // The success value is ignored. The check below
                                            // decides visibility from the window state either way.
                                            suspension.GetResult();
                                        }
                                    }
                                } finally { if (releasePending) window.traySuspendPending = false; }
                                // If the window was restored while suspension was in progress, the
                                // view is shown again and resumed. Without this step it would stay
                                // hidden.
                                if (window.ready && !window.IsDisposed && !window.web.IsDisposed && !window.TrayIdle) { window.web.Visible = true; if (webCore.IsSuspended) webCore.Resume(); }
                            }
                        } catch (COMException) { } catch (InvalidOperationException) { }
                    }
                } catch (Exception exception) { state = -2; builder.SetException(exception); return; }
                state = -2;
                builder.SetResult();
            }
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { builder.SetStateMachine(stateMachine); }
        }
        /// <summary>
        /// current is the run number captured at start. Every callback compares it with
        /// owner.voiceRun, so callbacks from a stopped or replaced run do nothing. begin is called
        /// when the countdown reaches zero.
        /// </summary>
        private sealed class VoiceSession { public long current; public Action begin; public DesktopWindow owner; public string target; public string mode; public string language;
            /// <summary>
            /// A local target gets a new LocalVoiceTarget. Speech then starts with four callbacks,
            /// and for a local target a watchdog checks the target every 200 ms on a thread-pool
            /// timer. Any exception stops voice input and posts an error saying no access was
            /// turned on.
            /// </summary>
            public void StartListening() { try { if (current != owner.voiceRun) return; if (target == "local") owner.localTarget = new LocalVoiceTarget(); owner.speech = new LocalSpeech(); owner.speech.Start(mode, language, new Action<VoiceInput>(OnVoiceInput), new Action(OnSpeechFinished), new Action(OnSessionCompleted), new Action(OnSpeechFailed)); owner.voiceListening = true; if (target == "local") { VoiceTargetWatchdog watchdog = new VoiceTargetWatchdog(); watchdog.voice = this; watchdog.watchedSpeech = owner.speech; watchdog.watchedTarget = owner.localTarget; owner.localVoiceWatch = new System.Threading.Timer(new System.Threading.TimerCallback(watchdog.CheckTarget), null, 200, 200); } owner.Log("Voice input started → " + (target == "local" ? "This PC" : "Connected PC") + ". Raw microphone audio is not forwarded by voice input."); owner.PushState(); } catch { owner.StopVoice(true); owner.Post(new { type = "error", message = "Voice input could not start. Check the Windows microphone and installed speech recognition language. No access was enabled by this failure." }); } }
            /// <summary>
            /// The countdown is decremented once per tick. For example, starting at 3, the first
            /// two ticks only push state with 2 and 1. The third tick reaches 0, disposes the
            /// timer, clears its field and calls begin.
            /// </summary>
            public void OnCountdownTick(object sender, EventArgs e) { if (current != owner.voiceRun) return; if (--owner.countdown <= 0) { owner.voiceCountdown.Stop(); owner.voiceCountdown.Dispose(); owner.voiceCountdown = null; begin(); } else owner.PushState(); }
            /// <summary>
            /// The recognizer callbacks are not assumed to run on the UI thread, so each one hands
            /// its work to Ui.
            /// </summary>
            public void OnVoiceInput(VoiceInput input) { VoiceInputDispatcher dispatcher = new VoiceInputDispatcher(); dispatcher.voice = this; dispatcher.input = input; owner.Ui(new Action(dispatcher.Dispatch)); }
            public void OnSpeechFinished() { owner.Ui(new Action(StopIfCurrent)); }
            private void OnSessionCompleted() { owner.Ui(new Action(owner.EndSession)); }
            public void OnSpeechFailed() { owner.Ui(new Action(StopAfterError)); }
            /// <summary>
            /// Stops only if this is still the current run. A later run started in the meantime is
            /// left alone.
            /// </summary>
            public void StopIfCurrent() { if (current == owner.voiceRun) owner.StopVoice(true); }
            public void StopAfterError() { if (current == owner.voiceRun) { owner.StopVoice(true); owner.Post(new { type = "error", message = "Windows voice input stopped after a microphone or recognizer error." }); } }
            /// <summary>
            /// Dispatch runs on the UI thread and rechecks the run and whether voice is listening.
            /// A remote target requires remote input to still have focus, or voice input stops. For
            /// a local target, the three click actions place the pointer first. Afterwards the page
            /// gets a voice-phrase message: "dictation" for Text, otherwise "command", with the
            /// text or the action's name.
            /// </summary>
            internal sealed class VoiceInputDispatcher { public VoiceSession voice; public VoiceInput input; public void Dispatch() { if (voice.current != voice.owner.voiceRun || !voice.owner.voiceListening) return; try { if (voice.target == "remote") { if (!voice.owner.RemoteInputFocused) { voice.owner.StopVoice(true); return; } voice.owner.session.SendVoice(input); } else { if (input.Action == VoiceAction.Click || input.Action == VoiceAction.DoubleClick || input.Action == VoiceAction.RightClick) voice.owner.localTarget.PreparePointer(input); input.Apply(voice.owner.localTarget); } voice.owner.Post(new { type = "voice-phrase", run = voice.current, kind = input.Action == VoiceAction.Text ? "dictation" : "command", typed = input.Text ?? input.Action.ToString() }); } catch { voice.owner.StopVoice(true); voice.owner.Post(new { type = "error", message = "Voice input stopped because its target changed or the action was unavailable." }); } } }
            /// <summary>
            /// CheckTarget runs on the timer thread and reads voiceRun with Interlocked.Read so the
            /// 64-bit value is read whole. When the target is no longer current, it stops speech at
            /// once on that thread, then sends the cleanup to Ui, which checks the run again.
            /// </summary>
            internal sealed class VoiceTargetWatchdog { public VoiceSession voice; public LocalSpeech watchedSpeech; public LocalVoiceTarget watchedTarget; public void CheckTarget(object state) { if (voice.current == System.Threading.Interlocked.Read(ref voice.owner.voiceRun) && voice.owner.voiceListening && !watchedTarget.IsCurrent) { watchedSpeech.Stop(); voice.owner.Ui(new Action(StopForTargetChange)); } } public void StopForTargetChange() { if (voice.current == System.Threading.Interlocked.Read(ref voice.owner.voiceRun)) { voice.owner.StopVoice(true); voice.owner.Post(new { type = "error", message = "Local voice input stopped because the target application changed." }); } } }
        }
        /// <summary>
        /// Predicate that matches a display by exact Id.
        /// </summary>
        private sealed class DisplayIdContext { public string value; public bool Matches(LocalDisplay display) => display.Id == value; }
        /// <summary>
        /// Runs on the UI thread: clears the in-progress flag and posts the health result to the
        /// page.
        /// </summary>
        private sealed class IntegrationCheckContext { public bool ok; public DesktopWindow owner; public void ReportHealth() { owner.integrationChecking = false; owner.Post(new { type = "integrationHealth", ok = ok }); } }
        /// <summary>
        /// Both matchers compare trusted devices by Pin only.
        /// </summary>
        private sealed class DeviceMatcher { public TrustedDevice device; public bool MatchesDevice(TrustedDevice d) => d.Pin == device.Pin; }
        private sealed class ForgetDeviceContext { public string pin; public bool MatchesPin(TrustedDevice d) => d.Pin == pin; }
        /// <summary>
        /// Any exception from the gateway probe counts as unhealthy. The result is then posted from
        /// the UI thread.
        /// </summary>
        private sealed class GatewayCheckContext { public Uri address; public DesktopWindow owner; public void RunProbe() { GatewayHealthReporter reporter = new GatewayHealthReporter(); reporter.probe = this; reporter.ok = true; try { GatewayProbe.Check(address); } catch { reporter.ok = false; } owner.Ui(new Action(reporter.PostResult)); } internal sealed class GatewayHealthReporter { public GatewayCheckContext probe; public bool ok; public void PostResult() { probe.owner.Post(new { type = "gatewayHealth", ok = ok }); } } }
        /// <summary>
        /// Carries the request for an invitation to a trusted device. CreateInvitation leaves room
        /// as null if gateway creation throws, then always finishes on the UI thread through Ui.
        /// </summary>
        private sealed class InvitationContext {
            public string pin;
            public TrustedDevice device;
            public string[] requestedScreens;
            public string address;
            public string key;
            public DesktopWindow owner;
            public bool MatchesTrustedPin(TrustedDevice d) { return d.Pin == pin; }
            public void CreateInvitation(){
                InvitationFinisher finisher = new InvitationFinisher();
                finisher.parent = this;
                finisher.room = null;
                try { finisher.room = GatewayRoom.Create(new Uri(address), key); } catch { }
                owner.Ui(new Action(finisher.FinishInvitation));
            }
            internal sealed class InvitationFinisher {
                public InvitationContext parent;
                public GatewayRoom room;
                /// <summary>
                /// Always clears busy. A null room posts an error. Otherwise a version-1 invitation
                /// is built from the host and recipient pins, the endpoint, the controller key and
                /// the expiry. It is encoded and stored, and hosting starts with the host key. Any
                /// failure ends the session.
                /// </summary>
                public void FinishInvitation(){
                    parent.owner.busy = false;
                    if (room == null) { parent.owner.Post(new { type = "error", message = "The gateway could not create an invitation. Check the host credential or try again if it is busy." }); parent.owner.PushState(); }
                    else {
                        try {
                            var created = new SessionInvitation();
                            created.Version = 1;
                            created.HostPin = parent.owner.session.OwnPin;
                            created.RecipientPin = parent.device.Pin;
                            created.Endpoint = room.Endpoint;
                            created.JoinKey = room.ControllerKey;
                            created.ExpiresUtc = room.ExpiresUtc;
                            parent.owner.invitation = created.Encode();
                            parent.owner.invitationExpires = room.ExpiresUtc;
                            parent.owner.session.StartHost(room.Endpoint, room.HostKey, parent.device, parent.requestedScreens, null);
                            parent.owner.Log("Short-lived invitation created for a trusted device.");
                            parent.owner.PushState();
                        } catch { parent.owner.EndSession(); parent.owner.Post(new { type = "error", message = "The host could not start. No access is active." }); }
                        finally { room.HostKey = room.ControllerKey = null; }
                    }
                }
            }
        }
        /// <summary>
        /// Fetches the release catalog and checks it against the embedded key, the current
        /// UpdateNow and the sequence recorded when the check was queued. Any exception leaves
        /// result as null, and the finisher always runs on the UI thread.
        /// </summary>
        private sealed class CatalogCheckWork {
            public long sequence;
            public DesktopWindow owner;
            public void CheckForUpdates() {
                UpdateCheckFinisher finisher = new UpdateCheckFinisher();
                finisher.parent = this;
                finisher.result = null;
                try { finisher.result = ReleaseCatalog.Verify(UpdateDelivery.FetchCatalog(), "<RSAKeyValue><Modulus>w/lGhNgs/NmnFgd7EZMa5NhnNLzx0T5PRmZLAbnI2U6zLxtPJx/QDft8RIL5rmHzeMlt3MAi2vA05hTrqvaP+LyG+lds0RLBtPzhohF9g+H0LEgMvDqcC4JDT0PInqrrxrOY2L+8U+gZ+rRsTgQTIzzIMaXxWOEcJ9Ggwd0inKp99I+1FqjNhG0DuUc0HKesUzNtu9acZb6vXOZGDUqLDL2pfgQR/ZziprNvlBqdI6YERfCapMVm6H7FGJL8ByPJLbCqWM/I5o1c3yWpD9Aq0+MtP29YwGdkEiSeizCOnfUJLp7unC8bu+fGrCBL4CrwDzKMWt5cSxb/3HV0bJrbzVVRb2KhCTPxF4Hyy6TKkzP7vwmsb7y0bUBw5GG4iH6hX6qY5O5ugC5HTaKcTWM4vqCgO8rOXRHgIjamVUqiXbJGkgWFZ2hRC1XmX0cSGyrzbSGcjTSTT4ER0EQO46jMdkKogBW3hVtrUzeqDvKPkP7ZwqsEWq4Z+KBL/uC7vefR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", UpdateNow, sequence); } catch { }
                owner.Ui(new Action(finisher.ApplyResult));
            }
            internal sealed class UpdateCheckFinisher {
                public CatalogCheckWork parent;
                public ReleaseCatalog result;
                /// <summary>
                /// Always clears updateBusy, and does nothing else while the account is closing. A
                /// failed check schedules the next try 600000 after UpdateNow. A success replaces
                /// that with a later time.
                /// </summary>
                public void ApplyResult() {
                    DesktopWindow window = parent.owner;
                    window.updateBusy = false;
                    if (window.accountClosing) return;
                    window.nextUpdateCheck = UpdateNow + 600000;
                    if (result == null) { window.updateStatus = "Update check unavailable. Nothing was installed."; window.PushState(); return; }
                    try {
                        // The stored sequence only rises, and it is saved only when it changes.
                        // For example, with 12 stored, a catalog at 15 saves 15, while one at 10
                        // keeps 12 and saves nothing. If the save fails, 12 is restored and the
                        // outer catch turns updates off.
                        long previousSequence = window.settings.UpdateCatalogSequence;
                        window.settings.UpdateCatalogSequence = Math.Max(previousSequence, result.Sequence);
                        try { if (window.settings.UpdateCatalogSequence != previousSequence) window.store.Save(window.settings); }
                        catch { window.settings.UpdateCatalogSequence = previousSequence; throw; }
                        OracleRelease release = result.Available(window.CurrentVersion);
                        // A release is treated as the same only when version, SHA-256, signed flag
                        // and certificate hash all match. Any difference drops the downloaded file
                        // and resets the automatic install state.
                        bool sameRelease = release != null && window.availableUpdate != null && release.Version == window.availableUpdate.Version && release.Sha256 == window.availableUpdate.Sha256 && release.PublisherSigned == window.availableUpdate.PublisherSigned && release.PublisherCertificateSha256 == window.availableUpdate.PublisherCertificateSha256;
                        if (!sameRelease) { window.updateFile = null; window.automaticInstallFailed = false; window.nextAutomaticDownload = 0; }
                        // A downloaded file that no longer exists on disk is forgotten.
                        if (window.updateFile != null && !File.Exists(window.updateFile)) window.updateFile = null;
                        window.updateCatalog = result;
                        window.availableUpdate = release;
                        // The next check is the earlier of the catalog's expiry and 21600000 after
                        // UpdateNow.
                        window.nextUpdateCheck = Math.Min(result.ExpiresAt, UpdateNow + 21600000);
                        // An unsigned release is shown as a preview that must be installed through
                        // Windows setup.
                        window.updateStatus = release == null ? "You have the latest release in this catalog." : window.updateFile != null ? DownloadedStatus(release) : release.PublisherSigned ? "Update available: " + release.Version : "Preview available: " + release.Version + ". Installation requires you to open Windows setup.";
                        window.PushState();
                        // The automatic update step runs only after the new catalog and release
                        // have been stored and pushed.
                        window.ContinueAutomaticUpdate();
                    } catch {
                        window.updateStatus = "The release catalog could not be saved. Update installation is disabled.";
                        window.updateCatalog = null;
                        window.availableUpdate = null;
                        window.updateFile = null;
                        window.PushState();
                    }
                }
            }
        }
        private sealed partial class DownloadWork { public OracleRelease selected; public string cache; public DesktopWindow Window; }
    }
}
