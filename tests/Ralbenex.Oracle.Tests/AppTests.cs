/*
 * Starts the built application as a child process whose HOME and XDG data and config folders lie
 * in one temporary profile, and checks it end to end. The device-info test runs it twice and
 * compares the certificate pin it prints each time. The window test finds the loaded page through
 * the DevToolsActivePort file that the web view writes under the data folder. It then drives the
 * page's own message bridge by evaluating script over a WebSocket. Page and Evaluate are internal
 * and static so that other tests can reach a running window the same way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Ralbenex.Oracle.App;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    /// <summary>
    /// The app as it is started: Ralbenex.Oracle.exe in a profile (HOME) of its own, shared by
    /// these tests so the device key is made once.
    /// </summary>
    public sealed class AppTests
    {
        /// <summary>
        /// Static, so every child process started by these tests sees the same profile; the fresh
        /// GUID keeps one run from finding an earlier run's key.
        /// </summary>
        private static readonly string home = Path.Combine(Path.GetTempPath(), "oracle-app-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The profile is removed only when the test process exits, not after each test, so the key
        /// stored in it outlives every test in the run.
        /// </summary>
        static AppTests() { AppDomain.CurrentDomain.ProcessExit += (sender, e) => { if (Directory.Exists(home)) Directory.Delete(home, true); }; }

        private Process Start(params string[] arguments)
        {
            // The app is launched through the same executable that runs the tests, with the app's
            // path as the first argument; each argument is wrapped in double quotes so that a path
            // with spaces stays one argument.
            var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ralbenex.Oracle.exe") + "\" " + string.Join(" ", arguments.Select(value => "\"" + value + "\"")))
            { UseShellExecute = false, WorkingDirectory = Directory.CreateDirectory(home).FullName };
            // Page later looks for the web view under home/.local/share, which is where
            // XDG_DATA_HOME is pointed here; without these variables, values inherited from the
            // runner could send data and config outside the profile.
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            return Process.Start(start);
        }

        /// <summary>
        /// Passes only if the printed pin equals the fingerprint of the printed certificate and
        /// both runs print the same pin.
        /// </summary>
        [Fact]
        public void DeviceInfoWritesTheReadinessFileWithTheSameDeviceEachRun()
        {
            var pins = new List<string>();
            foreach (var file in new[] { "first.txt", "second.txt" })
            {
                // Each run is bounded by 60 seconds; a separate file per run keeps the first
                // output from being overwritten before it is compared.
                using (var run = Start("--device-info", file)) { Assert.True(run.WaitForExit(60000)); Assert.Equal(0, run.ExitCode); }
                var lines = File.ReadAllLines(Path.Combine(home, file));
                Assert.Equal(5, lines.Length);
                Assert.StartsWith("Ralbenex Oracle 0.26.4", lines[0]);
                Assert.Equal("RSA key bits: 3072", lines[2]);
                // The pin is the SHA-256 of the certificate printed below it.
                var certificate = new X509Certificate2(Convert.FromBase64String(lines[3].Substring("Public certificate DER Base64: ".Length)));
                Assert.Equal("Certificate SHA-256: " + Identity.Fingerprint(certificate), lines[1]);
                pins.Add(lines[1]);
            }
            // An equal pin in both runs shows that the second run read the stored key instead of
            // making a new one.
            Assert.Equal(pins[0], pins[1]);
        }

        /// <summary>
        /// The window loads its page in the browser; through the page's own bridge a well-formed
        /// command is answered with state, and a malformed one with an error message.
        /// </summary>
        [Fact]
        public void TheWindowServesThePageAndRefusesAMalformedCommandWithAnError()
        {
            using (var app = Start())
            {
                try
                {
                    // Polls until the page is listed, failing early if the app exits; Thread.Sleep
                    // is the wait between tries.
                    var page = Page(Path.Combine(home, ".local", "share"), () => !app.HasExited, Thread.Sleep);
                    // The script sends refreshDisplays every 500 ms until a state message arrives
                    // and records its ownPin. It then sends addDevice with only a name, which the
                    // app answers with an error message. The promise resolves with the pin and
                    // that message, or rejects after 45 seconds.
                    var reply = Evaluate(page, @"new Promise((resolve, reject) => {
                        let pin = null; setTimeout(() => reject('no reply'), 45000);
                        chrome.webview.addEventListener('message', e => {
                            if (e.data.type === 'state' && pin === null) { pin = e.data.ownPin; chrome.webview.postMessage({ command: 'addDevice', name: 'Office' }); }
                            if (e.data.type === 'error') resolve({ pin, message: e.data.message });
                        });
                        const ask = () => { if (pin === null) { chrome.webview.postMessage({ command: 'refreshDisplays' }); setTimeout(ask, 500); } };
                        ask();
                    })");
                    // 64 upper-case hex digits, the length of a SHA-256 written in hex.
                    Assert.Matches("^[0-9A-F]{64}$", (string)reply["pin"]);
                    Assert.Equal("This request could not be completed. Check its details or use a fresh invitation.", reply["message"]);
                    // Asking the page to exit must end the process within 20 seconds; the finally
                    // block kills it only if that did not happen, so no window outlives the test.
                    Evaluate(page, "chrome.webview.postMessage({ command: 'exitApplication' })");
                    Assert.True(app.WaitForExit(20000));
                }
                finally { if (!app.HasExited) app.Kill(); }
            }
        }

        /// <summary>
        /// The DevTools address of the window's page once it has loaded, the app's data folder given;
        /// wait runs between tries.
        /// </summary>
        internal static string Page(string dataFolder, Func<bool> alive, Action<int> wait)
        {
            // The web view writes its debugging port on the first line of this file once it is up;
            // until the file exists there is nothing to connect to.
            var port = Path.Combine(dataFolder, "Ralbenex", "OracleApplication", "WebView", "DevToolsActivePort");
            var deadline = DateTime.UtcNow.AddSeconds(120);
            string page = null;
            while (page == null)
            {
                // Checked before each try, so the loop fails after 120 seconds, or as soon as
                // alive reports that the app is gone.
                Assert.True(DateTime.UtcNow < deadline && alive(), "The window did not load its page.");
                wait(250);
                if (!File.Exists(port)) continue;
                try
                {
                    // The /json/list endpoint lists the open targets; a WebException, as when the
                    // port is written but not yet answering, only leads to another try.
                    var targets = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(new WebClient().DownloadString("http://127.0.0.1:" + File.ReadAllLines(port)[0] + "/json/list"));
                    // Only the target showing the app's own index page counts; while it is still
                    // loading, FirstOrDefault gives null and the loop goes on.
                    page = targets.Where(t => (string)t["url"] == "https://oracle.localhost/index.html").Select(t => (string)t["webSocketDebuggerUrl"]).FirstOrDefault();
                }
                catch (WebException) { }
            }
            return page;
        }

        /// <summary>
        /// Runs one expression in the page over the DevTools protocol and gives its value.
        /// </summary>
        internal static Dictionary<string, object> Evaluate(string target, string expression)
        {
            var json = new JavaScriptSerializer();
            using (var socket = new ClientWebSocket())
            {
                socket.ConnectAsync(new Uri(target), CancellationToken.None).Wait();
                // awaitPromise holds the reply until a returned promise settles, and returnByValue
                // sends the result as JSON rather than as a remote object handle, so an object the
                // script resolves with arrives as a dictionary.
                var request = Encoding.UTF8.GetBytes(json.Serialize(new { id = 1, method = "Runtime.evaluate", @params = new { expression, awaitPromise = true, returnByValue = true } }));
                socket.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                while (true)
                {
                    var message = new MemoryStream(); var buffer = new byte[65536]; WebSocketReceiveResult part;
                    // One message may arrive in several frames; parts of up to 64 KB are appended
                    // until EndOfMessage.
                    do { part = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result; message.Write(buffer, 0, part.Count); } while (!part.EndOfMessage);
                    var answer = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
                    // Messages without an id are events pushed by the page, not the reply to this
                    // request, so they are skipped; the only request sent carries id 1.
                    if (!answer.ContainsKey("id")) continue;
                    var result = (Dictionary<string, object>)((Dictionary<string, object>)answer["result"])["result"];
                    object value;
                    // A result with no value, such as the undefined that postMessage returns,
                    // gives null, as does a value that is not an object.
                    return result.TryGetValue("value", out value) ? value as Dictionary<string, object> : null;
                }
            }
        }
    }
}
