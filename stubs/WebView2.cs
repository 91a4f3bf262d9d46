// Stand-in for the Microsoft.Web.WebView2 package (WinForms control and Core API), compiled into
// BraraVex instead of the package on builds that are not for Windows. The real control cannot run
// under Mono: its WndProc answers WM_PAINT with user32 BeginPaint and never calls the base, so Mono
// re-sends WM_PAINT forever. A browser engine is not rebuilt here: the environment is one Chromium
// process (`chromium` from WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, else from PATH; without it
// CreateAsync throws WebView2RuntimeNotFoundException, as on Windows without the WebView2 Runtime),
// driven through its DevTools protocol (DevToolsConnection.cs). Each control gets a Chromium window
// with no browser UI laid over the control's rectangle on screen. Only the members BraraVex uses exist.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException() : base("Couldn't find a compatible Webview2 Runtime installation to host WebViews.") { HResult = unchecked((int)0x80070002); }
    }

    /// <summary>
    /// Only the members BraraVex uses are declared, and their numbers come from their order here.
    /// As a result, DenyCors, CoreWebView2PermissionState.Deny and OperationCanceled do not have
    /// the numeric values of the real enums, and a value cast to or from int differs from the real
    /// one.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind { Deny, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2WebResourceRequestSourceKinds { Document = 1 }
    public enum CoreWebView2PermissionState { Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// Only AdditionalBrowserArguments is kept. The language, target browser version, single
        /// sign-on flag and custom scheme registrations are accepted and ignored, whereas the real
        /// options pass them on to the runtime.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false, object customSchemeRegistrations = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }
        public string AdditionalBrowserArguments { get; }
    }

    public class CoreWebView2Environment
    {
        internal readonly DevToolsConnection Browser;
        private CoreWebView2Environment(DevToolsConnection browser) { Browser = browser; }
        public string BrowserVersionString { get; private set; }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? browserExecutableFolder;
            IEnumerable<string> folders = folder != null ? new[] { folder } :
                (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(path => path.Length > 0);
            string executable = folders.Select(path => Path.Combine(path, "chromium")).FirstOrDefault(File.Exists);
            if (executable == null) throw new WebView2RuntimeNotFoundException();
            var browser = await DevToolsConnection.Start(executable,
                userDataFolder ?? Application.ExecutablePath + ".WebView2", options?.AdditionalBrowserArguments).ConfigureAwait(false);
            var version = await browser.Call("Browser.getVersion").ConfigureAwait(false);
            return new CoreWebView2Environment(browser) { BrowserVersionString = ((string)version["product"]).Split('/').Last() };
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; } = true;
        /// <summary>
        /// These flags are only stored here and default to false; dialogs, DevTools, context menus,
        /// the status bar and autofill do not follow them. In the real control they take effect,
        /// and most of these default to true. Of all the flags, only AreHostObjectsAllowed and
        /// IsWebMessageEnabled are read in this stub.
        /// </summary>
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase, Headers;
    }
    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
        public string Method { get; set; }
    }
    public class CoreWebView2Deferral : IDisposable
    {
        private Action completed;
        internal CoreWebView2Deferral(Action completed) { this.completed = completed; }
        public void Dispose() { Interlocked.Exchange(ref completed, null)?.Invoke(); }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal Action Completed;
        internal bool Deferred;
        public CoreWebView2WebResourceRequest Request { get; set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { Deferred = true; return new CoreWebView2Deferral(Completed); }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public ulong NavigationId { get; set; }
        public bool IsUserInitiated { get; set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public ulong NavigationId { get; set; }
        public bool IsSuccess { get; set; }
        public int HttpStatusCode { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool IsUserInitiated { get; set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public string WebMessageAsJson { get; set; }
    }

    // One Chromium page (target) in its own app window. Protocol events reach it through the UI
    // thread's synchronization context, so every event is raised on the UI thread.
    public class CoreWebView2
    {
        // Runs in every document before its own scripts: chrome.webview on top of the "__webview2" binding
        // (a function that Chromium installs in every page and that raises Runtime.bindingCalled).
        private const string PageScript = @"(() => {
  const send = m => window.__webview2(JSON.stringify(m));
  const listeners = new Set(), calls = new Map();
  let next = 0;
  const method = object => new Proxy({}, {get: (_, name) => typeof name !== 'string' || name === 'then' ? undefined :
    (...args) => new Promise((resolve, reject) => {
      const id = ++next;
      calls.set(id, {resolve, reject});
      send({kind: 'call', id, object, method: name, args});
    })});
  const webview = {
    postMessage: data => send({kind: 'message', source: location.href, json: JSON.stringify(data)}),
    addEventListener: (type, f) => { if (type === 'message') listeners.add(f); },
    hostObjects: new Proxy({}, {get: (_, name) => typeof name !== 'string' || name === 'then' ? undefined : method(name)})
  };
  window.chrome = window.chrome || {};
  Object.defineProperty(window.chrome, 'webview', {value: webview});
  Object.defineProperty(window, '__webview2Host', {value: {
    message: data => listeners.forEach(f => f.call(webview, {type: 'message', data, source: webview})),
    settle: (id, ok, value) => {
      const call = calls.get(id);
      if (!call) return;
      calls.delete(id);
      if (ok) call.resolve(value); else call.reject(new Error(value));
    }
  }});
  const open = (url, user) => send({kind: 'open', url: new URL(url == null || url === '' ? 'about:blank' : String(url), location.href).href, user});
  window.open = url => { open(url, navigator.userActivation.isActive); return null; };
  document.addEventListener('click', e => {
    const link = e.target instanceof Element ? e.target.closest('a[href][target=_blank]') : null;
    if (!link) return;
    e.preventDefault();
    open(link.href, e.isTrusted);
  }, true);
})();";

        private readonly DevToolsConnection browser;
        private readonly string session;
        private readonly SynchronizationContext ui;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Regex> filters = new List<Regex>();
        private readonly Dictionary<string, object> hostObjects = new Dictionary<string, object>();
        private readonly Dictionary<string, ulong> navigations = new Dictionary<string, ulong>();
        private readonly Dictionary<string, int> statuses = new Dictionary<string, int>();
        private ulong lastNavigation;
        private bool navigateCalled;
        internal readonly string TargetId;
        internal readonly int WindowId;

        private CoreWebView2(DevToolsConnection browser, string targetId, string session, int windowId, SynchronizationContext ui)
        {
            this.browser = browser; TargetId = targetId; this.session = session; WindowId = windowId; this.ui = ui;
        }

        internal static async Task<CoreWebView2> Open(CoreWebView2Environment environment, SynchronizationContext ui)
        {
            var browser = environment.Browser;
            string targetId = await browser.OpenAppWindow().ConfigureAwait(false);
            var attached = await browser.Call("Target.attachToTarget", new { targetId, flatten = true }).ConfigureAwait(false);
            var window = await browser.Call("Browser.getWindowForTarget", new { targetId }).ConfigureAwait(false);
            var view = new CoreWebView2(browser, targetId, (string)attached["sessionId"], (int)window["windowId"], ui);
            browser.Listen(view.session, (method, parameters) => ui.Post(delegate { view.OnEvent(method, parameters); }, null));
            browser.Exited += view.OnBrowserExited;
            await view.Call("Runtime.enable").ConfigureAwait(false);
            await view.Call("Runtime.addBinding", new { name = "__webview2" }).ConfigureAwait(false);
            await view.Call("Page.addScriptToEvaluateOnNewDocument", new { source = PageScript }).ConfigureAwait(false);
            await view.Call("Page.enable").ConfigureAwait(false);
            await view.Call("Page.setLifecycleEventsEnabled", new { enabled = true }).ConfigureAwait(false);
            await view.Call("Network.enable").ConfigureAwait(false);
            await view.Call("Network.setCacheDisabled", new { cacheDisabled = true }).ConfigureAwait(false);
            await view.Call("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } }).ConfigureAwait(false);
            return view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        // Never raised: Chromium is started to deny permission prompts and downloads.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void AddHostObjectToScript(string name, object rawObject) { hostObjects[name] = rawObject; }
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored. Only https requests for the host are served from the
            // folder: a path that leaves the folder, or a file that is missing, gets a 404.
            folders[hostName] = Path.GetFullPath(folderPath);
        }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
        {
            // The context and request source kinds are ignored, so any resource whose URL matches
            // the wildcard raises WebResourceRequested. The real filter is narrowed by both
            // arguments.
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
        }
        public void Navigate(string uri) { navigateCalled = true; Send("Page.navigate", new { url = uri }); }
        public void Stop() { Send("Page.stopLoading"); }
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Send("Runtime.evaluate", new { expression = "window.__webview2Host && window.__webview2Host.message(" + webMessageAsJson + ")" });
        }

        internal void Close() { browser.CloseWindow(TargetId); }

        internal Task<Dictionary<string, object>> Call(string method, object parameters = null)
        {
            return browser.Call(method, parameters, method.StartsWith("Browser.", StringComparison.Ordinal) ? null : session);
        }
        internal void Send(string method, object parameters = null) { browser.Send(method, parameters, session); }

        private void OnBrowserExited()
        {
            ui.Post(delegate {
                ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.BrowserProcessExited });
            }, null);
        }

        private void OnEvent(string method, Dictionary<string, object> parameters)
        {
            string requestId = DevToolsConnection.Value(parameters, "requestId", "") as string ?? "";
            switch (method) {
                case "Fetch.requestPaused": OnRequest(parameters); break;
                case "Network.responseReceived":
                    if (navigations.ContainsKey(requestId))
                        statuses[requestId] = Convert.ToInt32(((Dictionary<string, object>)parameters["response"])["status"]);
                    break;
                case "Network.loadingFailed":
                    if (navigations.ContainsKey(requestId))
                        Completed(requestId, false, (bool)DevToolsConnection.Value(parameters, "canceled", false) ?
                            CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Unknown);
                    break;
                case "Page.lifecycleEvent":
                    string loader = (string)parameters["loaderId"];
                    if ((string)parameters["name"] == "load" && navigations.ContainsKey(loader)) Completed(loader, true, CoreWebView2WebErrorStatus.Unknown);
                    break;
                case "Page.frameNavigated":
                    var frame = (Dictionary<string, object>)parameters["frame"];
                    if (!frame.ContainsKey("parentId")) Source = (string)frame["url"];
                    break;
                case "Runtime.bindingCalled":
                    if ((string)parameters["name"] == "__webview2")
                        OnPage(Convert.ToInt32(parameters["executionContextId"]), (Dictionary<string, object>)DevToolsConnection.Json.DeserializeObject((string)parameters["payload"]));
                    break;
            }
        }

        private void Completed(string requestId, bool loaded, CoreWebView2WebErrorStatus error)
        {
            ulong id = navigations[requestId];
            int status;
            statuses.TryGetValue(requestId, out status);
            navigations.Remove(requestId); statuses.Remove(requestId);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs {
                NavigationId = id, IsSuccess = loaded && status < 400, HttpStatusCode = status, WebErrorStatus = error
            });
        }

        private void OnRequest(Dictionary<string, object> parameters)
        {
            string requestId = (string)parameters["requestId"];
            var request = (Dictionary<string, object>)parameters["request"];
            string url = (string)request["url"];
            if ((string)parameters["resourceType"] == "Document") {
                bool main = (string)parameters["frameId"] == TargetId;
                var starting = new CoreWebView2NavigationStartingEventArgs {
                    Uri = url + DevToolsConnection.Value(request, "urlFragment", ""),
                    NavigationId = ++lastNavigation, IsUserInitiated = main && !navigateCalled
                };
                if (main) navigateCalled = false;
                (main ? NavigationStarting : FrameNavigationStarting)?.Invoke(this, starting);
                if (starting.Cancel) {
                    Send("Fetch.failRequest", new { requestId, errorReason = "Aborted" });
                    return;
                }
                if (main && parameters.ContainsKey("networkId")) navigations[(string)parameters["networkId"]] = starting.NavigationId;
            }
            Uri address = new Uri(url);
            string folder;
            if (address.Scheme == Uri.UriSchemeHttps && folders.TryGetValue(address.Host, out folder)) {
                string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/')));
                bool found = file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file);
                Fulfill(requestId, found ? 200 : 404, found ? "OK" : "Not Found",
                    found ? "Content-Type: " + System.Web.MimeMapping.GetMimeMapping(file) : "", found ? File.ReadAllBytes(file) : new byte[0]);
                return;
            }
            if (!filters.Any(filter => filter.IsMatch(url))) {
                Send("Fetch.continueRequest", new { requestId });
                return;
            }
            var args = new CoreWebView2WebResourceRequestedEventArgs {
                Request = new CoreWebView2WebResourceRequest { Uri = url, Method = (string)request["method"] }
            };
            args.Completed = () => ui.Post(delegate { Answer(requestId, args.Response); }, null);
            WebResourceRequested?.Invoke(this, args);
            if (!args.Deferred) args.Completed();
        }

        private void Answer(string requestId, CoreWebView2WebResourceResponse response)
        {
            if (response == null) {
                Send("Fetch.continueRequest", new { requestId });
                return;
            }
            var body = new MemoryStream();
            using (response.Content) response.Content?.CopyTo(body);
            Fulfill(requestId, response.StatusCode, response.ReasonPhrase, response.Headers, body.ToArray());
        }

        private void Fulfill(string requestId, int status, string reason, string headers, byte[] body)
        {
            var responseHeaders = (headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.IndexOf(':') > 0)
                .Select(line => new { name = line.Substring(0, line.IndexOf(':')).Trim(), value = line.Substring(line.IndexOf(':') + 1).Trim() }).ToArray();
            var fulfil = new Dictionary<string, object> {
                { "requestId", requestId }, { "responseCode", status }, { "responseHeaders", responseHeaders }, { "body", Convert.ToBase64String(body) }
            };
            if (!string.IsNullOrEmpty(reason)) fulfil["responsePhrase"] = reason;
            Send("Fetch.fulfillRequest", fulfil);
        }

        private void OnPage(int contextId, Dictionary<string, object> message)
        {
            switch ((string)message["kind"]) {
                case "message":
                    if (Settings.IsWebMessageEnabled)
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs {
                            Source = (string)message["source"], WebMessageAsJson = (string)message["json"] });
                    break;
                case "open":
                    NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs {
                        Uri = (string)message["url"], IsUserInitiated = (bool)message["user"] });
                    break;
                case "call":
                    bool ok = false;
                    object value;
                    try {
                        value = Invoke((string)message["object"], (string)message["method"], (object[])message["args"]);
                        ok = true;
                    } catch (Exception error) {
                        value = (error is System.Reflection.TargetInvocationException ? error.InnerException : error).Message;
                    }
                    Send("Runtime.evaluate", new {
                        expression = "window.__webview2Host.settle(" + message["id"] + ", " + (ok ? "true" : "false") + ", " + DevToolsConnection.Json.Serialize(value) + ")",
                        contextId
                    });
                    break;
            }
        }

        private object Invoke(string name, string methodName, object[] args)
        {
            object target;
            if (!Settings.AreHostObjectsAllowed || !hostObjects.TryGetValue(name, out target))
                throw new InvalidOperationException("No host object named " + name + ".");
            // Only methods can be called, and the first public one with that name and argument
            // count wins. Each argument is passed through Convert.ChangeType, so an overload
            // chosen by parameter type, or a property read, works differently from the real host
            // object bridge.
            var method = target.GetType().GetMethods().FirstOrDefault(candidate => candidate.Name == methodName && candidate.GetParameters().Length == args.Length);
            if (method == null) throw new MissingMethodException(name, methodName);
            var parameters = method.GetParameters();
            return method.Invoke(target, args.Select((arg, index) => arg == null ? null : Convert.ChangeType(arg, parameters[index].ParameterType)).ToArray());
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly System.Windows.Forms.Timer follow = new System.Windows.Forms.Timer { Interval = 100 };
        private Rectangle placed;
        private bool shown, moving, raise, pageFocused;

        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// This only maps to the control's BackColor, which the Chromium window covers once it is
        /// laid over the control. The page's own background in Chromium is not changed, unlike with
        /// the real property.
        /// </summary>
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // A second call returns at once, even when it passes a different environment. The real
            // control throws ArgumentException in that case.
            if (CoreWebView2 != null) return;
            environment = environment ?? await CoreWebView2Environment.CreateAsync();
            CoreWebView2 = await CoreWebView2.Open(environment, SynchronizationContext.Current);
            FindForm().Activated += delegate { raise = true; };
            follow.Tick += delegate { Follow(); };
            follow.Start();
            Follow();
        }

        // Whether the control shows on screen: visible with all its parents, its form not minimised,
        // and no visible sibling in front of it (or of a parent) covering it.
        private bool OnScreen()
        {
            Form form = FindForm();
            if (!Visible || form == null || form.WindowState == FormWindowState.Minimized) return false;
            for (Control control = this; control.Parent != null; control = control.Parent) {
                Control parent = control.Parent;
                for (int index = parent.Controls.GetChildIndex(control) - 1; index >= 0; index--) {
                    Control sibling = parent.Controls[index];
                    if (sibling.Visible && sibling.Bounds.Contains(control.Bounds)) return false;
                }
            }
            return true;
        }

        // Lays the Chromium window over the control, or moves it off screen while the control is hidden.
        // Under a window manager the minimised state hides it (and must be left before a move); without
        // one only the move off screen does. While the control shows, the window's state and bounds are
        // read on every tick, so whatever an earlier step left (minimised, moved away, failed) is laid
        // right again. The window is raised when it is shown and whenever its form is activated (a window
        // manager raises the form over it then; Mono does not raise Activated every time, so the active
        // form is checked too). An open dialog stays in front: when the page is raised or takes the focus,
        // the dialog is raised (without a window manager activating does not raise) and activated again,
        // as Windows does for a dialog's disabled owner.
        private async void Follow()
        {
            bool visible = OnScreen();
            Rectangle target = visible ? RectangleToScreen(ClientRectangle) : new Rectangle(-32000, -32000, Math.Max(Width, 200), Math.Max(Height, 200));
            if (moving || (!visible && target == placed && !shown)) return;
            moving = true;
            try {
                var window = visible ? (Dictionary<string, object>)(await CoreWebView2.Call("Browser.getWindowBounds", new { windowId = CoreWebView2.WindowId }))["bounds"] : null;
                bool normal = window != null && (string)window["windowState"] == "normal";
                if (visible && !normal) await SetWindowBounds(new { windowState = "normal" });
                if (!normal || target != new Rectangle((int)window["left"], (int)window["top"], (int)window["width"], (int)window["height"]))
                    await SetWindowBounds(new { left = target.X, top = target.Y, width = Math.Max(target.Width, 1), height = Math.Max(target.Height, 1) });
                Form dialog = visible ? Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && form.Visible) : null;
                bool raised = visible && (!shown || raise || Form.ActiveForm == FindForm());
                if (!visible) await SetWindowBounds(new { windowState = "minimized" });
                else if (raised) {
                    raise = false;
                    await CoreWebView2.Call("Page.bringToFront");
                }
                bool focused = dialog != null && true.Equals(((Dictionary<string, object>)(await CoreWebView2.Call("Runtime.evaluate",
                    new { expression = "document.hasFocus()" }))["result"])["value"]);
                if (dialog != null && (raised || (focused && !pageFocused))) { dialog.BringToFront(); dialog.Activate(); }
                pageFocused = focused;
                placed = target; shown = visible;
            } catch (Exception error) when (error is InvalidOperationException || error is IOException) {
            } finally { moving = false; }
        }

        private Task SetWindowBounds(object bounds)
        {
            return CoreWebView2.Call("Browser.setWindowBounds", new { windowId = CoreWebView2.WindowId, bounds });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                follow.Dispose();
                CoreWebView2?.Close();
            }
            base.Dispose(disposing);
        }
    }
}
