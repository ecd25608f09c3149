// Stands in for the WebView2 runtime's browser process off Windows: starts Debian's chromium
// (or the executable named by ORACLE_CHROMIUM) and speaks the DevTools protocol to it over a
// WebSocket. One browser connection; the page target is attached in flat mode, so page commands
// and events carry its sessionId.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
    internal sealed class DevToolsConnection : IDisposable {
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly BlockingCollection<Dictionary<string, object>> outgoing = new BlockingCollection<Dictionary<string, object>>();
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private Process browser;
        private int lastId;
        private int closed;
        /// <summary>Called on the receiving thread with (method, params) for every event.</summary>
        public Action<string, Dictionary<string, object>> Event;
        /// <summary>Called once when the connection or the browser is gone.</summary>
        public Action Closed;
        public string PageTarget { get; private set; }
        public bool IsClosed => Volatile.Read(ref closed) != 0;

        /// <summary>
        /// Starts the browser with its own profile folder, waits for DevToolsActivePort, connects
        /// to the browser endpoint and finds the page the --app window opened.
        /// </summary>
        public void Start(string executable, string userDataFolder, string windowArguments) {
            Directory.CreateDirectory(userDataFolder);
            string portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
            File.Delete(portFile);
            string arguments = (Environment.UserName == "root" ? "--no-sandbox " : "") + "--remote-debugging-port=0 --user-data-dir=\"" + userDataFolder +
                "\" --no-first-run --no-default-browser-check --password-store=basic --disable-background-networking --disable-component-update --disable-sync --test-type " + windowArguments +
                " --app=data:text/html,"; // an app window (no tabs, no address bar) on an empty page; --app=about:blank opens a tabbed one
            browser = Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            browser.OutputDataReceived += delegate { }; browser.ErrorDataReceived += delegate { };
            browser.BeginOutputReadLine(); browser.BeginErrorReadLine();
            int port = 0;
            for (var wait = Stopwatch.StartNew(); port == 0; Thread.Sleep(100)) {
                if (browser.HasExited) throw new InvalidOperationException("The browser exited during start (code " + browser.ExitCode + ").");
                if (wait.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("The browser did not open its DevTools port.");
                try { int.TryParse(File.ReadAllLines(portFile)[0], out port); } catch (IOException) { } catch (IndexOutOfRangeException) { }
            }
            string endpoint = "http://127.0.0.1:" + port;
            using (var web = new WebClient()) {
                var version = json.Deserialize<Dictionary<string, object>>(web.DownloadString(endpoint + "/json/version"));
                for (var wait = Stopwatch.StartNew(); PageTarget == null; Thread.Sleep(100)) {
                    foreach (Dictionary<string, object> target in json.Deserialize<object[]>(web.DownloadString(endpoint + "/json/list")))
                        if ((string)target["type"] == "page") { PageTarget = (string)target["id"]; break; }
                    if (PageTarget == null && wait.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("The browser opened no page.");
                }
                socket.Options.KeepAliveInterval = TimeSpan.Zero;
                socket.ConnectAsync(new Uri((string)version["webSocketDebuggerUrl"]), CancellationToken.None).Wait();
            }
            browser.EnableRaisingEvents = true;
            browser.Exited += delegate { Close(); };
            // The browser ends with the app, as WebView2's does.
            AppDomain.CurrentDomain.ProcessExit += delegate { Dispose(); };
            new Thread(SendLoop) { IsBackground = true, Name = "DevTools send" }.Start();
            new Thread(ReceiveLoop) { IsBackground = true, Name = "DevTools receive" }.Start();
            if (browser.HasExited) Close();
        }

        /// <summary>Sends a command; the task ends with its result, or faults with its error.</summary>
        public Task<Dictionary<string, object>> Send(string method, object parameters = null, string sessionId = null) {
            var done = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (IsClosed) { done.SetException(new InvalidOperationException("The browser process has exited.")); return done.Task; }
            int id = Interlocked.Increment(ref lastId);
            pending[id] = done;
            var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new Dictionary<string, object>() } };
            if (sessionId != null) message["sessionId"] = sessionId;
            try { outgoing.Add(message); }
            catch (InvalidOperationException) { pending.TryRemove(id, out _); done.TrySetException(new InvalidOperationException("The browser process has exited.")); }
            return done.Task;
        }

        /// <summary>Sends and waits; for use off the UI thread only.</summary>
        public Dictionary<string, object> Call(string method, object parameters = null, string sessionId = null) {
            var result = Send(method, parameters, sessionId);
            if (!result.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException(method + " got no answer.");
            return result.Result;
        }

        private void SendLoop() {
            // Serialized here, so a large message does not hold up the UI thread.
            var writer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
            try {
                foreach (var message in outgoing.GetConsumingEnumerable())
                    socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(writer.Serialize(message))), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            } catch (Exception) { Close(); }
        }

        private void ReceiveLoop() {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try {
                while (true) {
                    WebSocketReceiveResult part = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var data = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                    if (data.TryGetValue("id", out object id)) {
                        if (pending.TryRemove(Convert.ToInt32(id), out var done)) {
                            if (data.TryGetValue("error", out object error)) done.TrySetException(new InvalidOperationException(json.Serialize(error)));
                            else done.TrySetResult(data.TryGetValue("result", out object result) ? (Dictionary<string, object>)result : new Dictionary<string, object>());
                        }
                    } else {
                        data.TryGetValue("params", out object parameters);
                        Event?.Invoke((string)data["method"], parameters as Dictionary<string, object> ?? new Dictionary<string, object>());
                    }
                }
            } catch (Exception) { }
            Close();
        }

        /// <summary>Marks the connection closed, fails waiting commands and reports once.</summary>
        private void Close() {
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            outgoing.CompleteAdding();
            foreach (var id in pending.Keys) if (pending.TryRemove(id, out var done)) done.TrySetException(new InvalidOperationException("The browser process has exited."));
            try { if (!browser.HasExited) browser.Kill(); } catch (Exception) { }
            Closed?.Invoke();
        }

        public void Dispose() {
            Closed = null; Event = null;
            Close();
            try { socket.Abort(); } catch (Exception) { }
        }
    }
}
