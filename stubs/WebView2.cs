// Stand-in for the Microsoft.Web.WebView2 package (WinForms control and Core API), compiled into
// BraraVex instead of the package on builds that are not for Windows. The real control cannot run
// under Mono: its WndProc answers WM_PAINT with user32 BeginPaint and never calls the base, so Mono
// re-sends WM_PAINT forever. A browser engine is not rebuilt here: CoreWebView2Environment.CreateAsync
// fails with WebView2RuntimeNotFoundException, as on a Windows machine without the WebView2 Runtime,
// so the launcher's own startup panel and recovery login run. Only the members BraraVex uses exist.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException() : base("Couldn't find a compatible Webview2 Runtime installation to host WebViews.") { HResult = unchecked((int)0x80070002); }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    [Flags] public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, All = -1 }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited }
    public enum CoreWebView2WebErrorStatus { Unknown }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false, object customSchemeRegistrations = null) { }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }
        public string BrowserVersionString { get { return ""; } }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            var failed = new TaskCompletionSource<CoreWebView2Environment>();
            failed.SetException(new WebView2RuntimeNotFoundException());
            return failed.Task;
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) { throw new NotSupportedException(); }
    }

    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2WebResourceResponse { }
    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
        public string Method { get; set; }
    }
    public class CoreWebView2Deferral : IDisposable { public void Complete() { } public void Dispose() { } }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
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

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public void AddHostObjectToScript(string name, object rawObject) { }
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds) { }
        public void Navigate(string uri) { Source = uri; }
        public void Stop() { }
        public void PostWebMessageAsJson(string webMessageAsJson) { }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) { throw new WebView2RuntimeNotFoundException(); }
    }
}
