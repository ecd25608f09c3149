// Stands in for Microsoft.Web.WebView2.Core (the WebView2 SDK) off Windows, with only the members
// the app calls. The page runs in chromium's own window; every request of the page is paused
// (Fetch domain) and answered through WebResourceRequested or the virtual host folder, page
// messages come through a binding (Runtime.addBinding) behind chrome.webview, the page's focus (its
// window's focus and blur, a press of a key or a pointer) through a second one, and every event is
// raised on the thread that created the control, as WebView2 does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
    /// <summary>
    /// Maps the WebView2 calls onto a DevTools connection to a chromium process. StartAsync builds
    /// the object on the UI thread and runs Launch off it, and every DevTools event is posted back
    /// to that thread before OnEvent updates Source, loading and topContexts or raises an event.
    /// Each request that Fetch pauses is answered once, by continuing, fulfilling or failing it.
    /// After Fail or Close sets failed, events are dropped and public members throw.
    /// </summary>
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    /// <summary>
    /// WebView2 also has Allow; without it a handler here can only leave a permission at Default or
    /// deny it.
    /// </summary>
    public enum CoreWebView2PermissionState { Default, Deny }
    /// <summary>
    /// WebView2 also has Deny and Allow; SetVirtualHostNameToFolderMapping here ignores the kind in
    /// any case.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind { DenyCors }
    /// <summary>
    /// Only All exists here, where WebView2 has one value per resource type;
    /// AddWebResourceRequestedFilter ignores the value and matches requests of every type.
    /// </summary>
    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2Environment {
        internal string BrowserExecutable, UserDataFolder;
        private CoreWebView2Environment() { }

        /// <summary>
        /// Finds the browser: browserExecutableFolder/chromium, else the ORACLE_CHROMIUM setting,
        /// else /usr/bin/chromium. The task fails when none is there.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null) {
            // options is ignored, unlike WebView2, where CoreWebView2EnvironmentOptions can carry
            // extra browser arguments and a language.
            string executable = browserExecutableFolder != null ? Path.Combine(browserExecutableFolder, "chromium")
                : Environment.GetEnvironmentVariable("ORACLE_CHROMIUM") is string named && named.Length > 0 ? named : "/usr/bin/chromium";
            if (!File.Exists(executable)) return Task.FromException<CoreWebView2Environment>(new FileNotFoundException("No browser for the web view at " + executable + ".", executable));
            userDataFolder = userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".WebView2");
            return Task.FromResult(new CoreWebView2Environment { BrowserExecutable = executable, UserDataFolder = userDataFolder });
        }

        /// <summary>headers: "Name: value" lines joined by CRLF.</summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, RawHeaders = headers ?? "" };
        }
    }

    public sealed class CoreWebView2WebResourceResponse {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        internal string RawHeaders;
    }

    public sealed class CoreWebView2WebResourceRequest {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    /// <summary>
    /// Only AreDefaultScriptDialogsEnabled has an effect here: dialogs are dismissed when it is
    /// false. Setting the others, such as AreDevToolsEnabled or AreDefaultContextMenusEnabled,
    /// changes nothing, unlike in WebView2.
    /// </summary>
    public sealed class CoreWebView2Settings {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id) { Uri = uri; NavigationId = id; }
        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(ulong id, bool success) { NavigationId = id; IsSuccess = success; }
        public ulong NavigationId { get; }
        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) { Request = request; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2 {
        // Runs in the top document of every page before its own scripts. The binding (added to
        // every context by Runtime.addBinding) carries page messages out; messages in arrive as
        // a call of the receive function by Runtime.evaluate.
        private const string Binding = "__webviewPost", Receive = "__webviewReceive", FocusBinding = "__webviewFocus";
        private const string Bridge = "(function(){if(window!==window.top)return;var send=window." + Binding + ",focus=window." + FocusBinding + ",target=new EventTarget();" +
            "['focus','pointerdown','keydown'].forEach(function(type){addEventListener(type,function(){focus('1');},true);});" +
            "addEventListener('blur',function(e){if(e.target===window)focus('0');});" +
            "Object.defineProperty(window,'" + Receive + "',{value:function(data){target.dispatchEvent(new MessageEvent('message',{data:data}));}});" +
            "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(message){send(JSON.stringify(message));}," +
            "addEventListener:target.addEventListener.bind(target),removeEventListener:target.removeEventListener.bind(target)};})();";
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly CoreWebView2Environment environment;
        private readonly DevToolsConnection devTools = new DevToolsConnection();
        private readonly SynchronizationContext ui;
        private readonly Thread uiThread;
        private readonly List<Regex> filters = new List<Regex>();
        private readonly Dictionary<string, string> hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<long> topContexts = new HashSet<long>();
        private string page, windowId;
        private ulong lastNavigation;
        private ulong? loading;
        private bool loadingFailed, failed;
        /// <summary>Called on the UI thread when the page gains focus (true) or its window loses it (false).</summary>
        internal Action<bool> PageFocus;

        /// <summary>
        /// Never raised here, so a handler's State is never applied; WebView2 raises it when the
        /// page asks for a permission such as the camera or geolocation.
        /// </summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>The address of the top document, as last committed (or changed within it).</summary>
        public string Source { get; private set; } = "about:blank";
        public bool IsSuspended { get; private set; }

        private CoreWebView2(CoreWebView2Environment environment, SynchronizationContext context) {
            this.environment = environment; ui = context; uiThread = Thread.CurrentThread;
        }

        /// <summary>
        /// Called on the UI thread: starts the browser off it, then sets the page up before any
        /// navigation (domains, binding, bridge script, request interception).
        /// </summary>
        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment, string windowArguments) {
            var core = new CoreWebView2(environment, SynchronizationContext.Current ?? new SynchronizationContext());
            await Task.Run(() => core.Launch(windowArguments));
            return core;
        }

        private void Launch(string windowArguments) {
            devTools.Event = (method, data) => OnUi(delegate { if (!failed) OnEvent(method, data); });
            devTools.Closed = () => OnUi(delegate { Fail(CoreWebView2ProcessFailedKind.BrowserProcessExited); });
            try {
                devTools.Start(environment.BrowserExecutable, environment.UserDataFolder, windowArguments);
                var target = devTools.PageTarget;
                page = (string)devTools.Call("Target.attachToTarget", new { targetId = target, flatten = true })["sessionId"];
                windowId = devTools.Call("Browser.getWindowForTarget", new { targetId = target })["windowId"].ToString();
                devTools.Call("Target.setDiscoverTargets", new { discover = true });
                devTools.Call("Browser.setDownloadBehavior", new { behavior = "default", eventsEnabled = true });
                foreach (var domain in new[] { "Page.enable", "Runtime.enable", "Inspector.enable" }) devTools.Call(domain, null, page);
                foreach (var name in new[] { Binding, FocusBinding }) devTools.Call("Runtime.addBinding", new { name }, page);
                devTools.Call("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge }, page);
                devTools.Call("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", requestStage = "Request" } } }, page);
            } catch { devTools.Dispose(); throw; }
        }

        /// <summary>Queues work on the UI thread; once the app's UI is gone there is nobody to tell.</summary>
        private void OnUi(Action action) {
            try { ui.Post(delegate { action(); }, null); } catch (Exception) { }
        }

        private void OnEvent(string method, Dictionary<string, object> data) {
            switch (method) {
                case "Fetch.requestPaused":
                    // A handler that throws leaves no request hanging; the exception goes on to the app.
                    try { OnRequestPaused(data); } catch { Answer("Fetch.failRequest", new { requestId = data["requestId"], errorReason = "Failed" }, page); throw; }
                    break;
                case "Runtime.executionContextCreated":
                    var context = (Dictionary<string, object>)data["context"];
                    if (context.TryGetValue("auxData", out object aux) && aux is Dictionary<string, object> auxData && Equals(auxData["frameId"], devTools.PageTarget) && Equals(auxData["isDefault"], true))
                        topContexts.Add(Convert.ToInt64(context["id"]));
                    break;
                case "Runtime.executionContextDestroyed": topContexts.Remove(Convert.ToInt64(data["executionContextId"])); break;
                case "Runtime.executionContextsCleared": topContexts.Clear(); break;
                case "Runtime.bindingCalled":
                    // Only the top document talks to CoreWebView2 (frames would need their own).
                    if (!topContexts.Contains(Convert.ToInt64(data["executionContextId"]))) break;
                    if ((string)data["name"] == Binding) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, (string)data["payload"]));
                    else if ((string)data["name"] == FocusBinding) PageFocus?.Invoke((string)data["payload"] == "1");
                    break;
                case "Page.frameNavigated":
                    var frame = (Dictionary<string, object>)data["frame"];
                    if (frame.ContainsKey("parentId")) break;
                    if (frame.TryGetValue("unreachableUrl", out object unreachable)) { loadingFailed = true; Source = (string)unreachable; }
                    else Source = (string)frame["url"] + (frame.TryGetValue("urlFragment", out object fragment) ? (string)fragment : "");
                    break;
                case "Page.navigatedWithinDocument": if ((string)data["frameId"] == devTools.PageTarget) Source = (string)data["url"]; break;
                case "Page.frameStoppedLoading":
                    if ((string)data["frameId"] == devTools.PageTarget && loading is ulong done) { loading = null; NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(done, !loadingFailed)); }
                    break;
                case "Page.javascriptDialogOpening":
                    if (!Settings.AreDefaultScriptDialogsEnabled) Answer("Page.handleJavaScriptDialog", new { accept = false }, page);
                    break;
                case "Inspector.targetCrashed":
                    loading = null; topContexts.Clear();
                    ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.RenderProcessExited));
                    break;
                case "Target.targetCreated":
                    var info = (Dictionary<string, object>)data["targetInfo"];
                    if (info.TryGetValue("openerId", out object opener) && (string)opener == devTools.PageTarget && (string)info["type"] == "page") {
                        var window = new CoreWebView2NewWindowRequestedEventArgs();
                        NewWindowRequested?.Invoke(this, window);
                        // In WebView2, setting Handled keeps the new window from opening; here
                        // chromium has already created the page, and it is closed after the fact.
                        if (window.Handled) Answer("Target.closeTarget", new { targetId = info["targetId"] });
                    }
                    break;
                case "Browser.downloadWillBegin":
                    var download = new CoreWebView2DownloadStartingEventArgs();
                    DownloadStarting?.Invoke(this, download);
                    if (download.Cancel) Answer("Browser.cancelDownload", new { guid = data["guid"] });
                    break;
            }
        }

        /// <summary>
        /// A top document request is a navigation (NavigationStarting may cancel it), a frame
        /// document one a frame navigation. The request then goes to WebResourceRequested when a
        /// filter matches; without a response, a mapped virtual host is served from its folder and
        /// anything else goes on to the network.
        /// </summary>
        private void OnRequestPaused(Dictionary<string, object> data) {
            string id = (string)data["requestId"];
            var request = (Dictionary<string, object>)data["request"];
            string uri = (string)request["url"];
            bool top = false;
            if ((string)data["resourceType"] == "Document") {
                top = (string)data["frameId"] == devTools.PageTarget;
                var navigation = new CoreWebView2NavigationStartingEventArgs(uri, ++lastNavigation);
                (top ? NavigationStarting : FrameNavigationStarting)?.Invoke(this, navigation);
                if (navigation.Cancel) {
                    Answer("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }, page);
                    if (top) NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(navigation.NavigationId, false));
                    return;
                }
                if (top) { loading = navigation.NavigationId; loadingFailed = false; }
            }
            CoreWebView2WebResourceResponse response = null;
            if (filters.Any(filter => filter.IsMatch(uri))) {
                var requested = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri));
                WebResourceRequested?.Invoke(this, requested);
                response = requested.Response;
            }
            if (response == null) response = FromFolder(uri);
            if (response == null) { Answer("Fetch.continueRequest", new { requestId = id }, page); return; }
            byte[] body;
            using (var content = new MemoryStream()) {
                using (response.Content) response.Content?.CopyTo(content);
                body = content.ToArray();
            }
            if (top && response.StatusCode >= 400) loadingFailed = true;
            var headers = response.RawHeaders.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Where(line => line.IndexOf(':') > 0)
                .Select(line => new { name = line.Substring(0, line.IndexOf(':')).Trim(), value = line.Substring(line.IndexOf(':') + 1).Trim() }).ToArray();
            var fulfil = new Dictionary<string, object> { { "requestId", id }, { "responseCode", response.StatusCode }, { "responseHeaders", headers }, { "body", Convert.ToBase64String(body) } };
            if (!string.IsNullOrEmpty(response.ReasonPhrase)) fulfil["responsePhrase"] = response.ReasonPhrase;
            Answer("Fetch.fulfillRequest", fulfil, page);
        }

        /// <summary>The virtual host mapping: a file under the mapped folder, or 404.</summary>
        private CoreWebView2WebResourceResponse FromFolder(string uri) {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri address) || !hostFolders.TryGetValue(address.Host, out string folder) || (address.Scheme != "https" && address.Scheme != "http")) return null;
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/')));
            if (!file.StartsWith(root, StringComparison.Ordinal) || !File.Exists(file)) return environment.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", "");
            string extension = Path.GetExtension(file).ToLowerInvariant();
            string type = extension == ".html" || extension == ".htm" ? "text/html" : extension == ".css" ? "text/css" : extension == ".js" || extension == ".mjs" ? "text/javascript"
                : extension == ".svg" ? "image/svg+xml" : extension == ".png" ? "image/png" : extension == ".webp" ? "image/webp" : extension == ".ttf" ? "font/ttf" : "application/octet-stream";
            return environment.CreateWebResourceResponse(File.OpenRead(file), 200, "OK", "Content-Type: " + type);
        }

        /// <summary>Sends a command nobody waits for; a dead browser is reported by ProcessFailed.</summary>
        private void Answer(string method, object parameters, string session = null) { devTools.Send(method, parameters, session); }

        private void Fail(CoreWebView2ProcessFailedKind kind) {
            if (failed) return;
            failed = true; loading = null;
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind));
        }

        /// <summary>CoreWebView2 is used from its UI thread only, and not after the browser died.</summary>
        private void CheckAccess() {
            if (Thread.CurrentThread != uiThread) throw new InvalidOperationException("CoreWebView2 members can only be accessed from the UI thread.");
            if (failed || devTools.IsClosed) throw new COMException("The browser process for the web view has exited.", unchecked((int)0x8007139F));
        }

        public void Navigate(string uri) {
            CheckAccess();
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _)) throw new ArgumentException("The URI is not absolute.", nameof(uri));
            Answer("Page.navigate", new { url = uri }, page);
        }

        /// <summary>The page's chrome.webview gets a message event whose data is the parsed JSON.</summary>
        public void PostWebMessageAsJson(string webMessageAsJson) {
            CheckAccess();
            Answer("Runtime.evaluate", new { expression = "window." + Receive + "&&window." + Receive + "(JSON.parse(" + json.Serialize(webMessageAsJson) + "))" }, page);
        }

        /// <summary>
        /// accessKind is ignored, unlike WebView2, where the access kind decides whether pages of
        /// other origins may use the mapped host.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) {
            CheckAccess();
            hostFolders[hostName] = folderPath;
        }

        /// <summary>uri: a pattern where * stands for any characters.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) {
            CheckAccess();
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.Singleline));
        }

        /// <summary>Freezes the page (Page.setWebLifecycleState) while the control is hidden.</summary>
        public async Task<bool> TrySuspendAsync() {
            // Always reports success and never checks that the control is hidden; WebView2 refuses
            // to suspend a control that is visible.
            CheckAccess();
            await devTools.Send("Page.setWebLifecycleState", new { state = "frozen" }, page);
            IsSuspended = true;
            return true;
        }

        public void Resume() {
            CheckAccess();
            IsSuspended = false;
            Answer("Page.setWebLifecycleState", new { state = "active" }, page);
        }

        /// <summary>Moves chromium's window to the control's place on screen, or off every screen while
        /// hidden (without a window manager nothing minimizes it); a shown one is raised above the
        /// control's form, which a restore from the tray maps again on top.</summary>
        internal void ShowWindow(bool visible, System.Drawing.Point place) {
            if (!visible) place = new System.Drawing.Point(-32000, -32000);
            if (!failed && !devTools.IsClosed) Answer("Browser.setWindowBounds", new { windowId = int.Parse(windowId), bounds = new { left = place.X, top = place.Y } });
            if (visible && !failed && !devTools.IsClosed) Answer("Page.bringToFront", new { }, page);
        }

        internal void Close() { failed = true; devTools.Dispose(); }
    }
}
