// Part of the WebView2 stand-in (see WebView2.cs): the Chromium process of one environment and the
// DevTools protocol socket that drives it (commands answered by id; events routed by session).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class DevToolsConnection
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> calls =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly ConcurrentDictionary<string, Action<string, Dictionary<string, object>>> listeners =
            new ConcurrentDictionary<string, Action<string, Dictionary<string, object>>>();
        private readonly string executable;
        private readonly List<string> switches;
        private Process process;
        private int lastCall, windows;
        private volatile bool closing;

        // Raised when Chromium ends while the launcher still uses it.
        internal event Action Exited;

        private DevToolsConnection(string executable, List<string> switches)
        {
            this.executable = executable; this.switches = switches;
        }

        internal static async Task<DevToolsConnection> Start(string executable, string userDataFolder, string arguments)
        {
            // Chromium keeps password saving and autofill as profile preferences read at its start, so the
            // views' IsPasswordAutosaveEnabled and IsGeneralAutofillEnabled (off in every view) are applied
            // here, with translation, which WebView2 never offers.
            string preferencesFile = Path.Combine(userDataFolder, "Default", "Preferences");
            Directory.CreateDirectory(Path.GetDirectoryName(preferencesFile));
            var preferences = (File.Exists(preferencesFile) ? Json.DeserializeObject(File.ReadAllText(preferencesFile)) as Dictionary<string, object> : null) ??
                new Dictionary<string, object>();
            preferences["credentials_enable_service"] = false;
            preferences["autofill"] = new { profile_enabled = false, credit_card_enabled = false };
            preferences["translate"] = new { enabled = false };
            File.WriteAllText(preferencesFile, Json.Serialize(preferences));
            string portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
            // Every permission request is refused outright here, whereas WebView2 by default
            // raises PermissionRequested and shows its own prompt to the user.
            var switches = new List<string> { "--user-data-dir=" + userDataFolder, "--no-first-run", "--no-default-browser-check",
                "--deny-permission-prompts", "--log-level=3" };
            if (Environment.UserName == "root") switches.AddRange(new[] { "--no-sandbox", "--test-type" });
            var browser = new DevToolsConnection(executable, switches);
            for (int attempt = 0; ; attempt++) {
                File.Delete(portFile);
                browser.process = browser.Run("--remote-debugging-port=0 --no-startup-window " + arguments);
                string[] port = null;
                for (int wait = 0; wait < 300 && port == null && !browser.process.HasExited; wait++) {
                    await Task.Delay(100).ConfigureAwait(false);
                    try { port = File.ReadAllLines(portFile); } catch (IOException) { }
                    if (port != null && port.Length < 2) port = null;
                }
                if (port != null) {
                    await browser.socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port[0] + port[1]), CancellationToken.None).ConfigureAwait(false);
                    break;
                }
                // A browser left by an earlier launcher on this profile takes the command line over while
                // it closes, and this process ends at once: start again once that browser has gone.
                if (!browser.process.HasExited || attempt == 20) {
                    browser.Close();
                    throw new InvalidOperationException("Chromium did not open its DevTools port.");
                }
                await Task.Delay(500).ConfigureAwait(false);
            }
            browser.process.EnableRaisingEvents = true;
            browser.process.Exited += delegate { if (!browser.closing) browser.Exited?.Invoke(); };
            AppDomain.CurrentDomain.ProcessExit += delegate { browser.Close(); };
            _ = Task.Run(browser.Receive);
            // Every download in the browser is refused here, whereas WebView2 by default lets a
            // download proceed and shows its download dialog.
            await browser.Call("Browser.setDownloadBehavior", new { behavior = "deny" }).ConfigureAwait(false);
            return browser;
        }

        private Process Run(string arguments)
        {
            string line = string.Join(" ", switches.Select(item => "\"" + item + "\"")) + " " + arguments;
            return Process.Start(new ProcessStartInfo(executable, line) { UseShellExecute = false });
        }

        // Opens an app window (no browser UI) in the running browser: a second start on the same
        // profile hands its --app page over and ends. Returns the window's page target.
        internal async Task<string> OpenAppWindow()
        {
            string marker = "data:text/plain," + Guid.NewGuid().ToString("N");
            using (Run("\"--app=" + marker + "\"")) { }
            for (int wait = 0; wait < 300; wait++) {
                var targets = await Call("Target.getTargets").ConfigureAwait(false);
                var found = ((object[])targets["targetInfos"]).Cast<Dictionary<string, object>>()
                    .FirstOrDefault(target => (string)target["type"] == "page" && (string)target["url"] == marker);
                if (found != null) {
                    Interlocked.Increment(ref windows);
                    return (string)found["targetId"];
                }
                await Task.Delay(100).ConfigureAwait(false);
            }
            throw new InvalidOperationException("Chromium opened no window.");
        }

        // Closes one window; the browser ends with the last one.
        internal void CloseWindow(string targetId)
        {
            if (Interlocked.Decrement(ref windows) > 0) Send("Target.closeTarget", new { targetId });
            else Close();
        }

        internal void Close()
        {
            if (closing) return;
            closing = true;
            try {
                if (socket.State == WebSocketState.Open) Send("Browser.close");
                if (!process.WaitForExit(3000)) process.Kill();
            } catch (Exception error) when (error is InvalidOperationException || error is System.ComponentModel.Win32Exception) { }
        }

        internal void Listen(string session, Action<string, Dictionary<string, object>> listener) { listeners[session] = listener; }

        // A command whose answer nobody waits for; a failed one is dropped, as a closed page drops it.
        internal void Send(string method, object parameters = null, string session = null)
        {
            Call(method, parameters, session).ContinueWith(call => call.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        internal async Task<Dictionary<string, object>> Call(string method, object parameters = null, string session = null)
        {
            int id = Interlocked.Increment(ref lastCall);
            var answer = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            calls[id] = answer;
            var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new object() } };
            if (session != null) message["sessionId"] = session;
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(message));
            await sending.WaitAsync().ConfigureAwait(false);
            try {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            } catch (Exception) {
                calls.TryRemove(id, out answer);
                throw;
            } finally { sending.Release(); }
            return await answer.Task.ConfigureAwait(false);
        }

        private async Task Receive()
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try {
                while (true) {
                    var received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (received.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, received.Count);
                    if (!received.EndOfMessage) continue;
                    var data = (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    TaskCompletionSource<Dictionary<string, object>> answer;
                    Action<string, Dictionary<string, object>> listener;
                    if (data.ContainsKey("id")) {
                        if (!calls.TryRemove(Convert.ToInt32(data["id"]), out answer)) continue;
                        if (data.ContainsKey("error")) answer.SetException(new InvalidOperationException((string)((Dictionary<string, object>)data["error"])["message"]));
                        else answer.SetResult((Dictionary<string, object>)data["result"]);
                    } else if (data.ContainsKey("sessionId") && listeners.TryGetValue((string)data["sessionId"], out listener)) {
                        listener((string)data["method"], (Dictionary<string, object>)data["params"]);
                    }
                }
            } catch (Exception error) when (error is WebSocketException || error is IOException || error is ObjectDisposedException) { }
            foreach (int id in calls.Keys.ToArray()) {
                TaskCompletionSource<Dictionary<string, object>> answer;
                if (calls.TryRemove(id, out answer)) answer.SetException(new IOException("Chromium closed its DevTools socket."));
            }
        }

        internal static object Value(Dictionary<string, object> data, string key, object fallback)
        {
            object value;
            return data.TryGetValue(key, out value) ? value : fallback;
        }
    }
}
