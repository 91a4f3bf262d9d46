/*
 * Hosts the launcher's main window, a captionless and resizable form whose WebView2 shell page,
 * served from the local web folder, drives the rest of the program. The page sends JSON web
 * messages: OnMessage parses them, Dispatch routes them to window actions, settings queries,
 * account logins and patch operations, and Send posts the replies back. A second WebView2, the
 * portal, shows outside pages behind a back bar. A startup panel with recovery buttons stays in
 * front until the page sends shell-ready or a 12-second deadline fires. Patch changes and game
 * launches share one semaphore so that only one runs at a time. In online mode a reconnecting
 * presence socket pushes player counts to the page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraraVex {
    internal sealed class LauncherWindow : Form {
        /// <summary>
        /// These two flags are set only just before Close, so the caller reads them after the form
        /// has ended to decide whether to start again and in which mode.
        /// </summary>
        public bool RelaunchRequested { get; private set; }
        public bool OfflineRecoveryRequested { get; private set; }
        /// <summary>
        /// Cancelled in FormClosing. The async paths (LoadViews, PublicContent, Presence, Send)
        /// check it so they stop touching the form once closing has begun.
        /// </summary>
        private readonly CancellationTokenSource shutdown = new CancellationTokenSource();
        /// <summary>
        /// Capacity one. Exclusive takes it without waiting, and the patch-writing queries refuse
        /// to run while CurrentCount is zero, so patch files never change under a running update or
        /// launch.
        /// </summary>
        private readonly SemaphoreSlim gameJob = new SemaphoreSlim(1);
        private readonly WebView2 shell = new WebView2();
        private readonly WebView2 portal = new WebView2();
        private readonly Panel main = new Panel();
        private readonly Panel site = new Panel();
        private readonly TableLayoutPanel startup = new TableLayoutPanel();
        private readonly Label startupMessage = new Label();
        /// <summary>
        /// 12000 ms after LoadViews starts it, the Tick handler reports "timeout" unless
        /// shell-ready or an earlier failure has already stopped it.
        /// </summary>
        private readonly System.Windows.Forms.Timer startupDeadline = new System.Windows.Forms.Timer { Interval = 12000 };
        private readonly Label siteTitle = new Label();
        /// <summary>
        /// These three strings only feed CopyStartupDiagnostic; LoadViews advances startupStage
        /// step by step so a copied report shows how far startup got.
        /// </summary>
        private string startupStage = "host", startupError = "", webViewVersion = "uninitialized";
        private ClassicState classic;
        private NotifyIcon tray;
        /// <summary>
        /// Stays false until a top-level navigation to ShellUrl starts in the shell view; until
        /// then every call through the "zalrinex" host object throws.
        /// </summary>
        private bool classicTrusted;
        /// <summary>
        /// Set in ConfigureClassic, so SelectFile and the open-bg-dir action only work after the
        /// shell WebView has been configured.
        /// </summary>
        private string imageRoot;

        public const string Version = "2.4.7";
        public const string DisplayTitle = "Zalrinex-2.4.7-Lite";
        private const string ShellUrl = "https://zalrinex-local.example/index.html";
        private readonly LocalState data;
        private readonly LanguagePatches patches;
        private readonly PresenceDisplay presenceDisplay;
        private CoreWebView2Environment environment;
        /// <summary>
        /// Non-null while a presence loop is running, which ApplyNetworkMode uses as its running
        /// flag; PublicContent links its token so switching to offline also cancels in-flight
        /// bridge fetches.
        /// </summary>
        private CancellationTokenSource onlineServices;

        /// <summary>
        /// Matches a version-marker file name with an optional one-letter suffix from the set c, d,
        /// r, g; used to resolve, read and write marker files through classic.PatchFile.
        /// </summary>
        private const string VersionMarker = "^version_zh_cn_[cdrg]$";
        /// <summary>
        /// Target archive name, with or without a suffix letter: both "Locale_en-US-Root.wad" and
        /// "Locale_en-US-Root.wad.c" match.
        /// </summary>
        private const string Wad = @"^Locale_en-US-Root\.wad(?:\.[cdrg])?$";
        /// <summary>
        /// Union of the marker and archive patterns; it limits which names deletePatchFile may
        /// remove.
        /// </summary>
        private const string PatchFile = @"^(?:version_zh_cn_[cdrg]|Locale_en-US-Root\.wad(?:\.[cdrg])?)$";
        /// <summary>
        /// Also matches svg, so each caller that must refuse vector images excludes ".svg"
        /// separately.
        /// </summary>
        private static readonly Regex Images = new Regex(@"\.(png|jpe?g|webp|gif|ico|svg)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Unlike Wad, a suffix letter is required here, so copy-patch can only copy from
        /// "Locale_en-US-Root.wad.c"-style files, never from the plain archive.
        /// </summary>
        private const string ChangedArchive = @"^Locale_en-US-Root\.wad\.[cdrg]$";
        /// <summary>
        /// Ends with CRLF so further header lines can be appended directly; every bridge response
        /// starts with it, including the 403 and 503 replies.
        /// </summary>
        private const string Cors = "Access-Control-Allow-Origin: https://zalrinex-local.example\r\n";

        public LauncherWindow(LocalState data, string legacyConfig, bool safeGraphics, bool startupOffline = false) {
            this.data = data;
            patches = new LanguagePatches(data.DirectoryPath);
            classic = new ClassicState(data, legacyConfig, startupOffline);
            this.safeGraphics = safeGraphics;
            // Presence counts reach the page as "online" legacy events through this callback.
            presenceDisplay = new PresenceDisplay(count => ClassicEvent("online", count));
            Uri customOrchard;
            string configuredOrchard = Environment.GetEnvironmentVariable("ZALRINEX_ORCHARD_URL");
            onlineOrchard = Uri.TryCreate(configuredOrchard, UriKind.Absolute, out customOrchard) && customOrchard.UserInfo.Length == 0 && (customOrchard.Scheme == "https" || (customOrchard.IsLoopback && customOrchard.Scheme == "http")) ? customOrchard.AbsoluteUri : DefaultOrchard;
            Text = DisplayTitle;
            // Saved sizes are checked by WindowDimension: a stored width of 700 is below 800 and
            // becomes 1120, and a missing height becomes 760.
            var size = Common.Object(classic.Get("windowSize"));
            Width = WindowDimension(Common.Get(size, "width"), 800, 1120);
            Height = WindowDimension(Common.Get(size, "height"), 450, 760);
            MinimumSize = new Size(800, 565);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Color.FromArgb(25, 21, 36);
            main.Dock = DockStyle.Fill;
            shell.Dock = DockStyle.Fill;
            // Reads the saved theme from classic, so it must follow classic's construction; it
            // also colours the shell before any page has loaded.
            ApplyWindowBackground();
            site.Dock = DockStyle.Fill;
            portal.Dock = DockStyle.Fill;
            var nav = new TableLayoutPanel {
                Dock = DockStyle.Top, Height = 48, ColumnCount = 2,
                BackColor = Color.FromArgb(37, 29, 53), Padding = new Padding(10, 8, 10, 6)
            };
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var back = new Button { Text = UiLocale.Text("← 返回启动器"), AutoSize = true, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Dock = DockStyle.Fill };
            // Clearing activePortal first stops the portal's NavigationCompleted handler from
            // redirecting a failed orchard load to the fallback after the user has left;
            // about:blank is always allowed by its NavigationStarting filter.
            back.Click += delegate {
                activePortal = null;
                portal.CoreWebView2.Stop();
                portal.CoreWebView2.Navigate("about:blank");
                site.Hide(); main.Show(); shell.Focus();
            };
            siteTitle.ForeColor = Color.White;
            siteTitle.Dock = DockStyle.Fill;
            siteTitle.TextAlign = ContentAlignment.MiddleLeft;
            siteTitle.Padding = new Padding(10, 0, 0, 0);
            nav.Controls.Add(back, 0, 0);
            nav.Controls.Add(siteTitle, 1, 0);
            site.Controls.Add(portal);
            site.Controls.Add(nav);
            main.Controls.Add(shell);
            // Adds the startup panel to main on top of the shell, so it hides the WebView until
            // the page reports ready.
            ConfigureStartupPanel();
            // Both panels fill the form; only one is visible at a time, and the back button and
            // ShowPortal switch between them.
            Controls.Add(site);
            Controls.Add(main);
            site.Hide();
            // WebView creation starts only once the window is shown, so the startup panel is
            // already visible while it loads.
            Shown += LoadViews;
            // BeginInvoke delays the box until the Shown handlers have finished, so it appears
            // over a window that is already visible.
            if (data.PendingPasswordRepair > 0) Shown += delegate {
                BeginInvoke(new Action(() => MessageBox.Show(this,
                    data.PendingPasswordRepair + UiLocale.Text(" 个旧版密码暂时无法解密，原记录已保留。请使用原来的 Windows 账号和旧版 Zalrinex 配置，或在账号编辑中重新输入密码。"),
                    UiLocale.Text("Zalrinex 账号迁移"), MessageBoxButtons.OK, MessageBoxIcon.Information)));
            };
            FormClosing += delegate { shutdown.Cancel(); };
            FormClosed += delegate {
                presenceDisplay.Dispose();
                startupDeadline.Dispose();
            };
            // Only a restored window's size is saved, so maximized or minimized bounds never
            // become the stored windowSize.
            ResizeEnd += delegate {
                if (WindowState == FormWindowState.Normal)
                    classic.Set("windowSize", new { width = Width, height = Height });
            };
        }

        /// <summary>
        /// Four rows: two 50 percent spacers around the auto-sized message row and button row keep
        /// both centred vertically at any window height.
        /// </summary>
        private void ConfigureStartupPanel() {
            startup.Dock = DockStyle.Fill; startup.BackColor = Color.FromArgb(25, 21, 36);
            startup.ColumnCount = 1; startup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            startup.RowCount = 4;
            startup.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            startup.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            startup.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            startup.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            startupMessage.AutoSize = true; startupMessage.Anchor = AnchorStyles.None;
            startupMessage.ForeColor = Color.White; startupMessage.Margin = new Padding(10);
            startupMessage.Text = UiLocale.Text(classic.IsOffline ? "正在启动离线模式…" : "正在加载本地界面…");
            startup.Controls.Add(startupMessage, 0, 1);
            var actions = new FlowLayoutPanel { Anchor = AnchorStyles.None, AutoSize = true,
                WrapContents = false };
            actions.Controls.Add(StartupButton("简易离线登录", ShowRecoveryLogin));
            // The offline-restart button is left out only when software rendering is on and the
            // launcher is already offline; the tray menu uses the same test.
            if (!safeGraphics || !classic.IsOffline)
                actions.Controls.Add(StartupButton("离线模式启动", RestartOffline));
            actions.Controls.Add(StartupButton("复制启动诊断", CopyStartupDiagnostic));
            actions.Controls.Add(StartupButton("关闭", Close));
            startup.Controls.Add(actions, 0, 2);
            main.Controls.Add(startup);
            startup.BringToFront();
            startupDeadline.Tick += delegate { ShowShellFailure("timeout"); };
        }

        /// <summary>
        /// Shared by the startup panel and the recovery dialog, which passes async lambdas that
        /// become async void handlers through the Action parameter.
        /// </summary>
        private static Button StartupButton(string label, Action action) {
            var button = new Button { Text = UiLocale.Text(label), AutoSize = true,
                Padding = new Padding(8, 3, 8, 3), ForeColor = Color.White,
                BackColor = Color.FromArgb(57, 46, 80), FlatStyle = FlatStyle.Flat };
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// Both flags are set before Close so they are already in place when the caller inspects
        /// the form after it ends.
        /// </summary>
        private void RestartOffline() {
            OfflineRecoveryRequested = true;
            RelaunchRequested = true;
            Close();
        }

        /// <summary>
        /// Gathers the startup strings into one text; if the clipboard cannot be opened it throws
        /// ExternalException, and the same text is shown in a message box instead.
        /// </summary>
        private void CopyStartupDiagnostic() {
            string diagnostic = string.Join(Environment.NewLine, new[] {
                DisplayTitle, "Windows=" + Environment.OSVersion.Version,
                "WebView2=" + webViewVersion, "Stage=" + startupStage,
                "Error=" + startupError, "Offline=" + classic.IsOffline,
                "SoftwareRendering=" + safeGraphics });
            try { Clipboard.SetText(diagnostic); }
            catch (ExternalException) { MessageBox.Show(this, diagnostic, UiLocale.Text("复制启动诊断")); }
        }

        /// <summary>
        /// Ignored during shutdown. Stopping the deadline keeps a later timeout from overwriting a
        /// more specific error, and the panel comes back even after shell-ready when a WebView
        /// process fails.
        /// </summary>
        private void ShowShellFailure(string error) {
            if (shutdown.IsCancellationRequested) return;
            startupDeadline.Stop();
            startupError = error;
            startupMessage.Text = UiLocale.Text("本地界面未能加载。可使用简易离线登录。");
            startup.Show(); startup.BringToFront();
        }

        /// <summary>
        /// Navigation id of the latest navigation to the online orchard; NavigationCompleted
        /// matches it to see whether that particular load failed.
        /// </summary>
        private ulong orchardNavigation;

        /// <summary>
        /// Accepts only a boxed int from minimum to 8192 inclusive; any other value, including a
        /// number stored as another type, yields the fallback.
        /// </summary>
        private static int WindowDimension(object value, int minimum, int fallback) {
            return value is int && (int)value >= minimum && (int)value <= 8192 ? (int)value : fallback;
        }

        /// <summary>
        /// Only an explicit false for "mode" gives white; true, a missing state or any other value
        /// gives the dark colour.
        /// </summary>
        private void ApplyWindowBackground() {
            var state = Common.Object(classic.Get("state"));
            Color color = object.Equals(Common.Get(state, "mode"), false)
                ? ColorTranslator.FromHtml("#ffffff")
                : ColorTranslator.FromHtml("#141414");
            BackColor = color;
            shell.DefaultBackgroundColor = color;
        }

        /// <summary>
        /// WM_NCCALCSIZE and WM_NCHITTEST, plus the DWM attribute number for the window border
        /// colour.
        /// </summary>
        private const int CalculateClient = 0x83;
        private const int HitTest = 0x84;
        private const int DwmBorderColor = 34;

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowRectangle { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out WindowRectangle rect);

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref uint value, int size);

        protected override CreateParams CreateParams {
            get {
                CreateParams parameters = base.CreateParams;
                // Drop the caption but keep the resizable frame.
                parameters.Style = (parameters.Style & ~0x00C00000) | 0x00040000;
                return parameters;
            }
        }

        protected override void OnHandleCreated(EventArgs args) {
            base.OnHandleCreated(args);
            // 0xFFFFFFFE is the DWM "no colour" value that removes the thin border. The returned
            // HRESULT is ignored, so a system that rejects the attribute keeps its default border.
            uint noBorder = 0xfffffffe;
            DwmSetWindowAttribute(Handle, DwmBorderColor, ref noBorder, sizeof(uint));
            // Ask Windows to compute the new non-client frame immediately
            // instead of keeping the ordinary style until the mouse moves.
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0010 | 0x0020);
        }

        /// <summary>
        /// Returning zero for WM_NCCALCSIZE when WParam is set makes the whole window rectangle
        /// client area, which hides the thick frame while keeping its resize behaviour.
        /// </summary>
        protected override void WndProc(ref Message message) {
            if (message.Msg == CalculateClient && message.WParam != IntPtr.Zero) {
                // With a captionless WM_NCCALCSIZE, maximized windows overflow
                // by the invisible resize frame. Preserve the work area instead.
                if (IsZoomed(message.HWnd)) {
                    Rectangle workArea = Screen.FromHandle(message.HWnd).WorkingArea;
                    WindowRectangle rect = new WindowRectangle {
                        Left = workArea.Left, Top = workArea.Top,
                        Right = workArea.Right, Bottom = workArea.Bottom
                    };
                    // The first rectangle of the structure at LParam is the proposed client area,
                    // so writing the work area there fits a maximized window to the screen without
                    // covering the taskbar.
                    Marshal.StructureToPtr(rect, message.LParam, false);
                }
                message.Result = IntPtr.Zero;
            } else if (message.Msg == HitTest && !IsZoomed(message.HWnd) &&
                    GetWindowRect(message.HWnd, out WindowRectangle bounds)) {
                // Screen coordinates are packed into the low and high words; the short casts keep
                // negative values on monitors left of or above the primary one, so a high word of
                // 0xFFF6 gives y = -10.
                long value = message.LParam.ToInt64();
                int x = unchecked((short)value), y = unchecked((short)(value >> 16));
                int dpi; using (Graphics graphics = CreateGraphics()) dpi = (int)graphics.DpiX;
                // The grab band scales with DPI: 6 px at 96 DPI, 9 px at 144 DPI, and never less
                // than 5.
                int border = Math.Max(5, dpi * 6 / 96);
                bool left = x < bounds.Left + border;
                bool right = x >= bounds.Right - border;
                bool top = y < bounds.Top + border;
                bool bottom = y >= bounds.Bottom - border;
                // Standard hit-test codes 10 to 17 for edges and corners; top and bottom are
                // tested first, so a point near two edges resolves to the corner, and 0 falls
                // through to the default handling.
                int hit = top ? (left ? 13 : right ? 14 : 12) :
                    bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 0;
                if (hit != 0) message.Result = new IntPtr(hit);
                else base.WndProc(ref message);
            } else base.WndProc(ref message);
        }

        /// <summary>
        /// Called from LoadViews after the shell settings are applied. Its setting
        /// AreHostObjectsAllowed to true therefore overrides the false set there, and the host
        /// object is reachable only through the classicTrusted gate.
        /// </summary>
        private void ConfigureClassic(CoreWebView2 core) {
            imageRoot = Path.Combine(data.DirectoryPath, "backgrounds");
            Directory.CreateDirectory(imageRoot);
            core.Settings.AreHostObjectsAllowed = true;
            core.Settings.IsNonClientRegionSupportEnabled = true;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.AddHostObjectToScript("zalrinex", new ClassicQueries((action, args) => {
                if (!classicTrusted) throw new InvalidOperationException(UiLocale.Text("此页面不能使用本地功能。"));
                return ClassicQuery(action, args);
            }));
            // Background images copied by SelectFile are served from this folder, and the URLs it
            // returns point at this host name.
            core.SetVirtualHostNameToFolderMapping("zalrinex-images.example", imageRoot,
                CoreWebView2HostResourceAccessKind.DenyCors);
            // Document requests to the content bridge are answered by PublicContent instead of
            // reaching the network directly.
            core.AddWebResourceRequestedFilter(Common.ContentBridge + "/*",
                CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.Document);
            core.WebResourceRequested += PublicContent;
            // The tray icon is created only once the shell is configured and is removed on
            // FormClosed; after the "hide" action it is the way back to the window.
            tray = new NotifyIcon { Icon = Icon ?? SystemIcons.Application, Text = "BraraVex", Visible = true };
            var menu = new ContextMenuStrip();
            menu.Items.Add(UiLocale.Text("显示"), null, delegate { Restore(); });
            if (!safeGraphics || !classic.IsOffline)
                menu.Items.Add(UiLocale.Text("离线模式启动"), null, delegate { RestartOffline(); });
            menu.Items.Add(UiLocale.Text("退出"), null, delegate { Close(); });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { Restore(); };
            FormClosed += delegate { tray.Visible = false; tray.Dispose(); };
        }

        private void Restore() {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show(); Activate();
        }

        private void ClassicEvent(string channel, object value) {
            Send(new { type = "legacy", channel, value });
        }

        /// <summary>
        /// A missing index or a non-string value both become "", so the callers' path and pattern
        /// checks see an empty name rather than null.
        /// </summary>
        private static string Arg(object[] args, int index) {
            return index < args.Length ? args[index] as string ?? "" : "";
        }

        /// <summary>
        /// Runs synchronously inside a host-object call from the page; anything thrown here is
        /// raised in the calling script.
        /// </summary>
        private object ClassicQuery(string action, object[] args) {
            switch (action) {
                case "appVersion": return Version;
                case "uiLocale": return UiLocale.View();
                case "get": return classic.Get(Arg(args, 0));
                case "set":
                    if (args.Length < 2) throw new ArgumentException(UiLocale.Text("设置参数无效。"));
                    string key = Arg(args, 0);
                    classic.Set(key, args[1]);
                    // Queued with BeginInvoke so the side effects run after this query has
                    // returned its result.
                    if (key == "state") BeginInvoke(new Action(ApplyWindowBackground));
                    if (key == "offlineMode") BeginInvoke(new Action(ApplyNetworkMode));
                    return true;
                case "existFile": {
                    string file = Arg(args, 0);
                    // Relative paths are never checked and report false.
                    return Path.IsPathRooted(file) && File.Exists(file);
                }
                case "readFile": {
                    string file = Arg(args, 0);
                    // "0.0.0" is the reply for every case that cannot be read, so the page treats
                    // it as "no version".
                    if (!Path.IsPathRooted(file)) return "0.0.0";
                    // Marker files are located through classic.PatchFile using the marker pattern;
                    // an empty file, or one of the listed exceptions, also yields "0.0.0".
                    if (Regex.IsMatch(Path.GetFileName(file), VersionMarker, RegexOptions.IgnoreCase)) {
                        try {
                            string marker = SteamLibrary.ReadSmall(classic.PatchFile(file, VersionMarker));
                            return marker.Length == 0 ? "0.0.0" : marker;
                        } catch (Exception error) when (error is InvalidOperationException || error is IOException ||
                                error is ArgumentException || error is UnauthorizedAccessException) {
                            return "0.0.0";
                        }
                    }
                    // Other files are read only with a Steam extension and only under the Steam
                    // folder. The trailing separator in the prefix keeps "C:\Steam2\a.vdf" from
                    // passing as inside "C:\Steam"; a missing Steam folder gives "0.0.0".
                    if (SteamFile.IsMatch(file)) {
                        try {
                            string full = Path.GetFullPath(file);
                            if (full.StartsWith(SteamLibrary.Find().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                return SteamLibrary.ReadSmall(full);
                        }
                        catch (DirectoryNotFoundException) { }
                    }
                    return "0.0.0";
                }
                case "writePatchVersion":
                    // Only checks the semaphore without taking it, so it refuses while an update
                    // or launch holds it.
                    if (gameJob.CurrentCount == 0) throw new InvalidOperationException(UiLocale.Text("正在使用补丁。"));
                    string version = Arg(args, 1);
                    if (!Regex.IsMatch(version, @"^\d{1,8}(\.\d{1,8}){2,3}$")) throw new ArgumentException(UiLocale.Text("无效的补丁版本。"));
                    File.WriteAllText(classic.PatchFile(Arg(args, 0), VersionMarker), version);
                    return true;
                case "deletePatchFile": {
                    if (gameJob.CurrentCount == 0) throw new InvalidOperationException(UiLocale.Text("正在使用补丁。"));
                    // Only names matching the marker or archive pattern can be deleted; a file
                    // that does not exist returns false.
                    string file = classic.PatchFile(Arg(args, 0), PatchFile);
                    if (!File.Exists(file)) return false;
                    File.Delete(file); return true;
                }
                case "parseVdf": return SteamLibrary.ParseVdf(Arg(args, 0));
                default: throw new ArgumentException(UiLocale.Text("此查询不可用。"));
            }
        }

        /// <summary>
        /// Reached from Dispatch for "classic" messages; unlike ClassicQuery it may await and open
        /// dialogs.
        /// </summary>
        private async Task<object> ClassicAction(string action, object[] args) {
            switch (action) {
                case "mini": WindowState = FormWindowState.Minimized; return true;
                case "hide": Hide(); return true;
                case "home":
                    ClassicEvent("getHomeDir", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'));
                    return true;
                case "current-online":
                    ClassicEvent("online", presenceDisplay.Current);
                    return true;
                // Sets the flag before Close so the caller sees it after the form ends.
                case "relaunch": RelaunchRequested = true; Close(); return true;
                case "wizard-help":
                    MessageBox.Show(this, UiLocale.Text("请在主界面选择账号后点击「登录」。"), "Wizard101");
                    return null;
                case "store-set":
                    // Expects a payload object with "key" and "val"; changing acrylicEffect also
                    // raises an event so the page can react.
                    var pair = Common.Object(args.Length > 0 ? args[0] : null);
                    string storeKey = Common.Text(pair, "key");
                    classic.Set(storeKey, Common.Get(pair, "val"));
                    if (storeKey == "acrylicEffect") ClassicEvent("acryliChanged", true);
                    return true;
                case "open-url": {
                    string requested = Arg(args, 0);
                    Uri destination;
                    // Only absolute http or https URLs without user info are opened. In offline
                    // mode, links to the distribution host return false and nothing is opened.
                    if (!Uri.TryCreate(requested, UriKind.Absolute, out destination) || destination.UserInfo.Length > 0 ||
                            (destination.Scheme != Uri.UriSchemeHttp && destination.Scheme != Uri.UriSchemeHttps))
                        throw new ArgumentException(UiLocale.Text("只能打开网站链接。"));
                    if (classic.IsOffline && destination.Host == new Uri(Common.Distribution).Host) return false;
                    OpenBrowser(destination.AbsoluteUri);
                    return true;
                }
                case "clipboard": {
                    string text = Arg(args, 0);
                    // Empty text and text over 65536 characters are skipped, but the reply is
                    // still true.
                    if (text.Length > 0 && text.Length <= 65536) Clipboard.SetText(text);
                    return true;
                }
                case "download-disabled":
                    MessageBox.Show(this, UiLocale.Text("旧下载入口已停用。请从 Wizard101 登录框更新语言补丁。"), "Zalrinex");
                    return false;
                case "copy-patch":
                    // Runs under Exclusive on a pool thread. The source must be a suffixed archive
                    // and the target an archive name; a missing source gives false, and identical
                    // paths give true without copying. The archive is validated first, then copied
                    // to a uniquely named temp file and committed into place; the finally removes
                    // the temp file if Commit did not.
                    return await Exclusive(() => Task.Run<object>(delegate {
                        string source = classic.PatchFile(Arg(args, 0), ChangedArchive);
                        string destination = classic.PatchFile(Arg(args, 1), Wad);
                        if (!File.Exists(source)) return false;
                        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) return true;
                        LanguagePatches.ValidateArchive(source);
                        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try {
                            File.Copy(source, temporary);
                            Common.Commit(temporary, destination);
                            return true;
                        } finally {
                            if (File.Exists(temporary)) File.Delete(temporary);
                        }
                    }));
                case "pirate-start":
                    // When no custom parameter is saved, a fixed login-server argument line is
                    // used. LocalProcess turns any exception into an ok=false result instead of a
                    // failed request.
                    return LocalProcess(delegate {
                        string client = GameLaunch.PirateClient(data.Settings.pirateRoot);
                        string parameter = Common.Text(classic.Paths, "pirParam");
                        GameLaunch.Run(client, GameLaunch.ParseArguments(parameter.Length == 0
                            ? "-L login.us.pirate101.com 12000" : parameter));
                    });
                case "configurator":
                    return LocalProcess(delegate {
                        string key = Arg(args, 0);
                        // Only "wiz" or "pir" choose a game root; the root must be rooted before
                        // the configurator path is built under it.
                        if (key != "wiz" && key != "pir") throw new ArgumentException(UiLocale.Text("未知的游戏。"));
                        string root = key == "wiz" ? data.Settings.wizardRoot : data.Settings.pirateRoot;
                        if (!Path.IsPathRooted(root)) throw new InvalidOperationException(UiLocale.Text("请先选择游戏目录。"));
                        GameLaunch.Run(Path.Combine(root, "PatchClient", "BankA", "Configurator.exe"), new string[0]);
                    });
                case "steam-path": return new { value = SteamLibrary.Find() };
                case "steam-libraries":
                    return SteamLibrary.ParseVdf(SteamLibrary.ReadSmall(
                        Path.Combine(SteamLibrary.Find(), "steamapps", "libraryfolders.vdf")));
                case "get-file": {
                    // The picker shows images when any fileType entry matches Images after a dot
                    // is prepended, so ["png"] gives the image filter and ["exe"] the executable
                    // filter. The path is delivered as an event, not as the return value.
                    bool image = Common.Rows(Common.Get(Common.Object(args.Length == 0 ? null : args[0]), "fileType"))
                        .OfType<string>().Any(ext => Images.IsMatch("." + ext));
                    ClassicEvent("getFilePath", SelectFile(image));
                    return true;
                }
                case "open-bg-dir":
                    using (Process.Start(new ProcessStartInfo(imageRoot) { UseShellExecute = true })) {}
                    return true;
                case "export":
                    // The file is written only when the dialog is confirmed, and only then is the
                    // "output" event sent.
                    using (var save = new SaveFileDialog { FileName = "config.json", Filter = "JSON (*.json)|*.json" })
                        if (save.ShowDialog(this) == DialogResult.OK) {
                            Common.WriteJson(save.FileName, classic.Export());
                            ClassicEvent("output", true);
                        }
                    return true;
                case "import":
                    // The "inputStyleJson" event is sent either way, carrying false when the
                    // dialog was cancelled.
                    using (var open = new OpenFileDialog { Filter = "JSON (*.json)|*.json" }) {
                        bool imported = open.ShowDialog(this) == DialogResult.OK;
                        if (imported) classic.Import(open.FileName);
                        ClassicEvent("inputStyleJson", imported);
                    }
                    return true;
                default: throw new ArgumentException(UiLocale.Text("此操作不可用。"));
            }
        }

        /// <summary>
        /// Cancel returns "". Executables return their own path. Images must be at most 20 MiB,
        /// match Images and not be svg; they are copied into imageRoot under their content hash, so
        /// picking the same picture twice copies it once. A 3 MB "Photo.JPG" therefore becomes
        /// "&lt;hash&gt;.jpg" on the image host.
        /// </summary>
        private string SelectFile(bool image) {
            using (var open = new OpenFileDialog {
                Filter = image ? UiLocale.Text("图片 (*.jpg;*.png;*.gif;*.webp)|*.jpg;*.jpeg;*.png;*.gif;*.webp")
                    : UiLocale.Text("游戏程序 (*.exe)|*.exe"),
                CheckFileExists = true
            }) {
                if (open.ShowDialog(this) != DialogResult.OK) return "";
                if (!image) return open.FileName;
                var source = new FileInfo(open.FileName);
                if (source.Length > 20L * 1024L * 1024L || !Images.IsMatch(source.Name) ||
                        source.Extension.ToLowerInvariant() == ".svg")
                    throw new IOException(UiLocale.Text("请选择 20 MB 以内的图片。"));
                string hashed = Common.FileHash(source.FullName) + source.Extension.ToLowerInvariant();
                string local = Path.Combine(imageRoot, hashed);
                if (!File.Exists(local)) File.Copy(source.FullName, local);
                return "https://zalrinex-images.example/" + hashed;
            }
        }

        /// <summary>
        /// Reports the exception message in the result instead of throwing, so the page gets a
        /// reply it can show either way.
        /// </summary>
        private static object LocalProcess(Action action) {
            try { action(); return new { ok = true }; }
            catch (Exception error) { return new { ok = false, message = error.Message }; }
        }

        /// <summary>
        /// Maps the page's account fields to the names Store and GameLaunch use. The id is derived
        /// from "time", and any saved account with that id is handed to AccountAvatar.
        /// </summary>
        private Dictionary<string, object> ClassicDraft(IDictionary<string, object> value) {
            string id = ClassicState.Id(Common.Get(value, "time"));
            Account existing = data.Settings.accounts.FirstOrDefault(account => account.id == id);
            return new Dictionary<string, object> {
                { "id", id }, { "name", Common.Text(value, "account") }, { "password", Common.Text(value, "password") },
                { "channel", Common.Text(value, "channel") }, { "portrait", classic.AccountAvatar(Common.Text(value, "avatar"), existing) },
                { "note", Common.Text(value, "beizhu") }, { "remember", Common.Flag(value, "remember") },
                { "steamMode", Common.Get(value, "steamMode") }
            };
        }

        /// <summary>
        /// Every error becomes an ok=false result; the two flags tell the page whether the failure
        /// was a channel mismatch or a Steam-fallback exception.
        /// </summary>
        private async Task<object> ClassicAccount(string action, IDictionary<string, object> payload) {
            try {
                object value;
                switch (action) {
                    case "save": value = data.Store(ClassicDraft(payload)).id; break;
                    case "check":
                        // Checking is not exclusive; only update, start and start-steam take the
                        // job semaphore.
                        value = await patches.Check(data.Settings.wizardRoot, Common.Text(payload, "language"), classic.IsOffline,
                            Common.Flag(payload, "retry"));
                        break;
                    case "update": {
                        object requestId = Common.Get(payload, "requestId");
                        // Progress callbacks carry the page's requestId, so the page can match
                        // progress messages to its own request.
                        value = await Exclusive(() => patches.Update(data.Settings.wizardRoot, Common.Text(payload, "language"),
                            classic.IsOffline, (received, total, verifying) =>
                            Send(new { type = "classic-progress", requestId, received, total, stage = verifying ? "verifying" : "downloading" })));
                        break;
                    }
                    case "start":
                        // A temporary login form is normalised through ClassicDraft, and ids are
                        // converted with ClassicState.Id before LaunchAccounts filters them.
                        var temporary = Common.Object(Common.Get(payload, "temporary"));
                        var launch = new Dictionary<string, object>(payload);
                        if (temporary.Count > 0) launch["temporary"] = ClassicDraft(temporary);
                        launch["ids"] = Common.Rows(Common.Get(payload, "ids")).Select(ClassicState.Id).ToArray();
                        value = await Exclusive(() => LaunchAccounts(launch));
                        break;
                    case "start-steam":
                        value = await Exclusive(() => StartWizardThroughSteam(Common.Text(payload, "language")));
                        break;
                    default: throw new ArgumentException(UiLocale.Text("此账号操作不可用。"));
                }
                return new { ok = true, value };
            } catch (Exception error) {
                return new { ok = false, message = error.Message,
                    channelMismatch = error is AccountChannelMismatchException,
                    steamFallback = error is SteamFallbackException };
            }
        }

        /// <summary>
        /// Exact paths after the "/_service" prefix is removed; any other non-image path is
        /// answered with 403.
        /// </summary>
        private static readonly HashSet<string> PublicRoutes = new HashSet<string>(new[] {
            "/curl/lunbo", "/curl/messages", "/curl/nav", "/curl/getHeadImgs", "/curl/getIp",
            "/file/latest", "/file/getAllFile", "/zalrinex/data.json", "/zalrinex/guide.json", "/zalrinex/calculate.json"
        });
        private static readonly Regex SteamFile = new Regex(@"\.(acf|vdf|vsf|vscript)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Async void with a deferral, so WebView2 waits for e.Response. Offline mode answers 503
        /// before any network use.
        /// </summary>
        private async void PublicContent(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
            using (e.GetDeferral()) try {
                if (classic.IsOffline) {
                    e.Response = environment.CreateWebResourceResponse(null, 503, "Offline", Cors);
                    return;
                }
                var request = new Uri(e.Request.Uri);
                // Drops the first nine characters, the "/_service" prefix, to get the remote path.
                string path = request.AbsolutePath.Substring("/_service".Length);
                // Images are allowed only under the two image folders, with an Images extension
                // that is not svg.
                bool image = (path.StartsWith("/img/", StringComparison.Ordinal) ||
                    path.StartsWith("/zalrinex/headImg/", StringComparison.Ordinal)) && Images.IsMatch(path) &&
                    !path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
                // Anything but GET, a query longer than 512 characters, or a path that is neither
                // an allowed image nor a listed route gets 403.
                if (e.Request.Method != "GET" || request.Query.Length > 512 || (!image && !PublicRoutes.Contains(path))) {
                    e.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", Cors);
                    return;
                }
                // The fetch is cancelled by closing, by switching to offline (through the
                // onlineServices token) or after 12 seconds.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                        shutdown.Token, onlineServices?.Token ?? CancellationToken.None)) {
                    timeout.CancelAfter(TimeSpan.FromSeconds(12));
                    string target = Common.Distribution + path + request.Query;
                    if (!image) {
                        // JSON is capped at 1 MiB, and image links are rewritten to the bridge so
                        // later image requests also pass through this handler.
                        string text = (await Common.ReadText(target, 1024 * 1024, timeout.Token))
                            .Replace(Common.Distribution + "/img/", Common.ContentBridge + "/img/");
                        e.Response = environment.CreateWebResourceResponse(
                            new MemoryStream(Common.Utf8.GetBytes(text)), 200, "OK",
                            Cors + "Content-Type: application/json; charset=utf-8\r\nX-Content-Type-Options: nosniff");
                        return;
                    }
                    // Headers are read first so the MIME type can be checked before the body
                    // downloads.
                    using (var response = await Common.Http.GetAsync(target,
                            System.Net.Http.HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
                        response.EnsureSuccessStatusCode();
                        string mime = response.Content.Headers.ContentType?.MediaType ?? "";
                        // Only listed image types pass; svg and anything else throw and end up as
                        // 503.
                        if (!Regex.IsMatch(mime, @"^image/(png|jpeg|webp|gif|x-icon|vnd.microsoft.icon)$"))
                            throw new InvalidDataException(UiLocale.Text("无效的图片类型。"));
                        var output = new MemoryStream();
                        using (var input = await response.Content.ReadAsStreamAsync()) {
                            byte[] buffer = new byte[8192];
                            int count;
                            while ((count = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) != 0) {
                                // The body is streamed in 8 KiB reads and stopped as soon as it
                                // would exceed 8 MiB.
                                if (output.Length + count > 8L * 1024L * 1024L) {
                                    output.Dispose();
                                    throw new IOException(UiLocale.Text("图片超出大小限制。"));
                                }
                                output.Write(buffer, 0, count);
                            }
                        }
                        // Rewound so WebView2 reads the stream from its start.
                        output.Position = 0;
                        e.Response = environment.CreateWebResourceResponse(output, 200, "OK",
                            Cors + "Content-Type: " + mime + "\r\nCache-Control: max-age=1800\r\nX-Content-Type-Options: nosniff");
                    }
                }
            } catch (Exception) {
                // A failed remote resource must never crash the local shell.
                if (!shutdown.IsCancellationRequested) e.Response = environment.CreateWebResourceResponse(null, 503, "Unavailable", Cors);
            }
        }

        private static KeyValuePair<string, string> RecoveryChoice(string key, string label) {
            return new KeyValuePair<string, string>(key, UiLocale.Text(label));
        }

        /// <summary>
        /// Works without the WebView: it is opened from the startup panel and talks to
        /// LaunchAccounts and patches directly. The local functions capture the controls declared
        /// here.
        /// </summary>
        private void ShowRecoveryLogin() {
            using (var dialog = new Form {
                Name = "OfflineRecovery", Text = UiLocale.Text("Wizard101 简易离线登录"), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, AutoScaleMode = AutoScaleMode.Dpi,
                BackColor = Color.FromArgb(31, 26, 45), ForeColor = Color.White, Font = Font
            }) {
                TableLayoutPanel layout = null; TextBox game = null; string language = null;
                ComboBox accounts = null, languages = null; TextBox user = null, password = null;
                FlowLayoutPanel channels = null; RadioButton steam = null, official = null; CheckBox tracking = null;
                bool? savedTracking = null; bool busy = false; Label status = null;
                // Appends one auto-sized row; RowCount++ gives each call the next free index.
                void Row(string label, Control control) {
                    int index = layout.RowCount++;
                    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    layout.Controls.Add(new Label { Text = UiLocale.Text(label), AutoSize = true, Anchor = AnchorStyles.Left }, 0, index);
                    layout.Controls.Add(control, 1, index);
                }
                layout = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16), ColumnCount = 2 };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                dialog.Controls.Add(layout);

                game = new TextBox { ReadOnly = true, Width = 275, Text = data.Settings.wizardRoot ?? "" };
                // A chosen folder is saved into gamePath only after GameLaunch.WizardClient
                // accepts it; if that throws, the message is shown and the text box keeps its old
                // value.
                Button choose = StartupButton("选择路径", delegate {
                    using (var folder = new FolderBrowserDialog {
                        Description = UiLocale.Text("请选择 Wizard101 游戏目录。"), ShowNewFolderButton = false,
                        SelectedPath = game.Text
                    }) {
                        if (folder.ShowDialog(dialog) != DialogResult.OK) return;
                        try {
                            GameLaunch.WizardClient(folder.SelectedPath);
                            var wizard = new Dictionary<string, object>(classic.Paths);
                            wizard["wizPath"] = folder.SelectedPath; classic.Set("gamePath", wizard);
                            game.Text = folder.SelectedPath;
                        } catch (Exception error) { MessageBox.Show(dialog, error.Message, dialog.Text); }
                    }
                });
                var gameRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                gameRow.Controls.Add(game); gameRow.Controls.Add(choose); Row("", gameRow);

                languages = new ComboBox { Name = "RecoveryLanguage", Width = 275, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Value" };
                var choices = new[] { RecoveryChoice("english", "英文版"), RecoveryChoice("full", "全中文"), RecoveryChoice("story", "剧情中文") };
                languages.Items.AddRange(choices.Cast<object>().ToArray());
                var previous = Common.Object(classic.Get("wizardLaunchPreferences"));
                language = Common.Text(previous, "language");
                // FindIndex returns -1 when no language is saved or it is unknown, and Math.Max
                // turns that into 0, the first choice.
                languages.SelectedIndex = Math.Max(0, Array.FindIndex(choices, choice => choice.Key == language));
                Row("语言版本", languages);

                accounts = new ComboBox { Name = "RecoveryAccount", Width = 275, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Value" };
                // Saved accounts come first and the empty-key direct-login entry last.
                accounts.Items.AddRange(data.Settings.accounts.Select(account =>
                    (object)new KeyValuePair<string, string>(account.id, account.name + " (" + UiLocale.Text(account.channel == "steam" ? "Steam" : "官网") + ")")).ToArray());
                accounts.Items.Add(RecoveryChoice("", "直接登录"));
                Row("选择账号", accounts);

                user = new TextBox { Width = 275, MaxLength = 256 };
                password = new TextBox { Width = 275, MaxLength = 1024, UseSystemPasswordChar = true };
                official = new RadioButton { Text = UiLocale.Text("官网"), AutoSize = true, Checked = true };
                steam = new RadioButton { Text = "Steam", AutoSize = true };
                channels = new FlowLayoutPanel { AutoSize = true };
                channels.Controls.Add(official); channels.Controls.Add(steam);
                tracking = new CheckBox { Text = UiLocale.Text("用 Steam 记录游玩时长"), AutoSize = true };
                Row("账号", user); Row("密码", password); Row("账号渠道", channels); Row("启动方式", tracking);
                // A saved preference overrides both the account's steamMode and the channel when
                // the tracking box is set.
                savedTracking = Common.Get(previous, "steamMode") as bool?;
                accounts.SelectedIndexChanged += delegate {
                    string id = ((KeyValuePair<string, string>)accounts.SelectedItem).Key;
                    // Manual fields are enabled only for the empty-key entry; a saved account's
                    // channel decides the radio buttons. Tracking then takes the saved preference,
                    // else the account's steamMode, else whether the channel is Steam.
                    bool direct = id.Length == 0;
                    user.Enabled = password.Enabled = channels.Enabled = direct;
                    Account account = direct ? null : data.Find(id);
                    steam.Checked = account?.channel == "steam"; official.Checked = !steam.Checked;
                    tracking.Checked = savedTracking ?? account?.steamMode ?? steam.Checked;
                };
                // Follows the channel only while manual entry is active and no preference is
                // saved.
                steam.CheckedChanged += delegate { if (channels.Enabled && savedTracking == null) tracking.Checked = steam.Checked; };
                // Setting index 0 fires the handler above, so the fields start in step with the
                // first entry, an account if any exist.
                accounts.SelectedIndex = 0;

                status = new Label { Name = "RecoveryStatus", AutoSize = true, MaximumSize = new Size(400, 0),
                    Text = UiLocale.Text("使用已校验的本地补丁。登录仍需连接游戏服务。") };
                Row("状态", status);
                // The busy flag and the disabled layout stop double clicks and block closing. A
                // launch sends either the selected id or the manual form with forceOffline set;
                // since a temporary launch returns count 1 or throws, failures[0] is read only for
                // a failed saved account.
                async Task Act(bool launch) {
                    if (busy) return;
                    busy = true; layout.Enabled = false;
                    try {
                        string mode = ((KeyValuePair<string, string>)languages.SelectedItem).Key;
                        status.Text = UiLocale.Text(launch ? "正在登录…" : "正在校验本地补丁…");
                        if (launch) {
                            string id = ((KeyValuePair<string, string>)accounts.SelectedItem).Key;
                            var payload = new Dictionary<string, object> {
                                { "language", mode }, { "steamMode", tracking.Checked }
                            };
                            if (id.Length > 0) payload["ids"] = new[] { id };
                            else payload["temporary"] = new Dictionary<string, object> {
                                { "name", user.Text }, { "password", password.Text },
                                { "channel", steam.Checked ? "steam" : "official" }
                            };
                            var result = (LaunchResult)await Exclusive(() => LaunchAccounts(payload, true));
                            status.Text = result.count > 0 ? UiLocale.Text("已启动游戏。") : result.failures[0].message;
                            if (result.count > 0) password.Clear();
                        } else {
                            string root = data.Settings.wizardRoot;
                            // Applies the selected language's local patch with the offline flag
                            // set, under the same semaphore as launches.
                            await Exclusive(async () => { await patches.Activate(root, mode, true); return null; });
                            status.Text = UiLocale.Text("已应用本地补丁。");
                        }
                    } catch (Exception error) { status.Text = error.Message; }
                    finally { layout.Enabled = true; busy = false; }
                }
                var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                Button apply = StartupButton("应用补丁", async delegate { await Act(false); });
                apply.Name = "RecoveryApplyPatch";
                actions.Controls.Add(apply);
                actions.Controls.Add(StartupButton("登录", async delegate { await Act(true); }));
                actions.Controls.Add(StartupButton("关闭", dialog.Close));
                Row("", actions);
                // Closing is refused while an action runs, so the captured controls stay alive
                // until it finishes.
                dialog.FormClosing += delegate(object sender, FormClosingEventArgs args) {
                    if (busy) args.Cancel = true;
                };
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Returned inside ClassicAccount's value and serialized by Send, so the page sees these
        /// lower-case property names.
        /// </summary>
        private sealed class LaunchResult {
            public int count { get; set; }
            public bool saved { get; set; }
            public string saveError { get; set; }
            public LaunchFailure[] failures { get; set; } = new LaunchFailure[0];
        }
        private sealed class LaunchFailure {
            public string id { get; set; }
            public string message { get; set; }
            public bool channelMismatch { get; set; }
            public bool steamFallback { get; set; }
        }

        /// <summary>
        /// WaitAsync(0) fails at once instead of queuing, so a second patch or launch request gets
        /// an error rather than waiting.
        /// </summary>
        private async Task<object> Exclusive(Func<Task<object>> work) {
            if (!await gameJob.WaitAsync(0))
                throw new InvalidOperationException(UiLocale.Text("已有补丁或启动任务正在处理。"));
            try { return await work(); }
            finally { gameJob.Release(); }
        }

        private async Task<object> LaunchAccounts(Dictionary<string, object> payload, bool forceOffline = false) {
            string root = data.Settings.wizardRoot;
            // If the stored root is not a game folder, it tries to find the game in the Steam
            // library and save it; any failure leaves root as it was.
            if (!GameLaunch.IsWizardRoot(root)) try {
                // The UI loads before background discovery finishes. Resolve
                // and persist the Steam game.
                root = SteamLibrary.FindWizard(SteamLibrary.Find()); data.Settings.wizardRoot = root; data.Save();
            } catch (Exception) {}
            string language = Common.Text(payload, "language");
            bool? trackWithSteam = Common.Get(payload, "steamMode") as bool?;
            // Non-string ids are dropped, duplicates removed, and at most the first 64 are kept.
            string[] ids = Common.Rows(Common.Get(payload, "ids")).OfType<string>().Distinct().Take(64).ToArray();
            var direct = Common.Object(Common.Get(payload, "temporary"));
            bool temporary = direct.Count > 0;
            bool remember = temporary && Common.Flag(direct, "remember");
            // Exactly one of ids or the temporary form must be given; both or neither throws.
            if (temporary == (ids.Length != 0)) throw new ArgumentException(UiLocale.Text("请选择账号或填写直接登录表单。"));
            // Remembering a manual login is refused when a saved account has the same trimmed
            // name, ignoring case.
            if (temporary && remember && data.Settings.accounts.Any(row =>
                    string.Equals(row.name, Common.Text(direct, "name").Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(UiLocale.Text("同名账号已保存。请编辑已有账号，或取消「记住账号密码」。"));
            Account[] accounts = temporary ? new Account[0] : ids.Select(data.Find).ToArray();
            // Patches are activated before any client starts; forceOffline or offline mode is
            // passed through to the patch step.
            await patches.Activate(root, language, forceOffline || classic.IsOffline);
            if (temporary) {
                string channel = Common.Text(direct, "channel");
                await GameLaunch.Wizard(root, data.DirectoryPath, Common.Text(direct, "name").Trim(),
                    Common.Text(direct, "password"), channel, trackWithSteam ?? channel == "steam");
                // A manual login returns count 1 only after GameLaunch.Wizard has completed
                // without throwing.
                var single = new LaunchResult { count = 1 };
                if (remember) {
                    // Save only after a successful login.
                    try { data.Store(direct); single.saved = true; }
                    catch (Exception error) { single.saveError = error.Message; }
                }
                return single;
            }
            // At most four logins run at once. Each failure is recorded per account, and the count
            // subtracts them: six accounts with one failure give count 5.
            using (var limit = new SemaphoreSlim(4)) {
                LaunchFailure[] failures = (await Task.WhenAll(accounts.Select(async account => {
                    await limit.WaitAsync();
                    try {
                        await GameLaunch.Wizard(root, data.DirectoryPath, account.name, LocalState.Password(account),
                            account.channel, trackWithSteam ?? account.channel == "steam");
                        return null;
                    } catch (Exception error) {
                        return new LaunchFailure { id = account.id, message = error.Message,
                            channelMismatch = error is AccountChannelMismatchException,
                            steamFallback = error is SteamFallbackException };
                    } finally { limit.Release(); }
                }))).Where(failure => failure != null).ToArray();
                return new LaunchResult { count = accounts.Length - failures.Length, failures = failures };
            }
        }

        private async Task<object> StartWizardThroughSteam(string language) {
            await GameLaunch.WizardThroughSteam(SteamLibrary.Find(), patches, language, classic.IsOffline, OpenBrowser);
            return true;
        }

        /// <summary>
        /// Opens through the shell's default handler and disposes the returned Process handle at
        /// once; the using also accepts a null result.
        /// </summary>
        internal static void OpenBrowser(string url) {
            using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) {}
        }

        /// <summary>
        /// The URL ShowPortal last opened; the portal's navigation filter allows only this target.
        /// </summary>
        private string activePortal;
        private bool safeGraphics;
        private bool shellReady;
        private readonly string onlineOrchard;
        private const string OfflineOrchard = "https://zalrinex-content.example/index.html";
        private static readonly string DefaultOrchard = Common.Distribution + "/file/zalrinex-content/orchard/index.html";
        private const string GuideUrl = "https://www.wizard101.com/w101playersguide";
        private const string VideoUrl = "https://player.bilibili.com/player.html?bvid=BV1sds66WEdJ&page=1&autoplay=0";
        /// <summary>
        /// Picks the target and title, lazily creates the portal view with host objects, messages,
        /// dialogs, dev tools, menus and autofill turned off, then switches panels and navigates.
        /// </summary>
        private async Task ShowPortal(string name) {
            string target, title;
            switch (name) {
                case "orchard":
                    target = classic.IsOffline ? OfflineOrchard : onlineOrchard;
                    title = UiLocale.Text("星界果园");
                    break;
                case "guide":
                    target = GuideUrl;
                    title = UiLocale.Text("Wizard101 攻略");
                    break;
                case "video":
                    target = VideoUrl;
                    title = UiLocale.Text("星界果园宣传片");
                    break;
                default:
                    throw new ArgumentException(UiLocale.Text("未知的在线模块。"));
            }
            if (portal.CoreWebView2 == null) {
                await portal.EnsureCoreWebView2Async(environment);
                var view = portal.CoreWebView2;
                view.Settings.AreHostObjectsAllowed = false;
                view.Settings.IsWebMessageEnabled = false;
                view.Settings.AreDefaultScriptDialogsEnabled = false;
                view.Settings.AreDevToolsEnabled = false;
                view.Settings.AreDefaultContextMenusEnabled = false;
                view.Settings.IsPasswordAutosaveEnabled = false;
                view.Settings.IsGeneralAutofillEnabled = false;
                // Maps the local fallback folder to the offline orchard host, so the orchard still
                // has a page to load without a network.
                view.SetVirtualHostNameToFolderMapping("zalrinex-content.example",
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fallback"), CoreWebView2HostResourceAccessKind.Deny);
                // Allows only the active target, about:blank, and the offline fallback while the
                // online orchard is active. Every other navigation is cancelled, and user-started
                // https links to other hosts open in the external browser.
                view.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs e) {
                    if (e.Uri == onlineOrchard) orchardNavigation = e.NavigationId;
                    if (e.Uri == activePortal || e.Uri == "about:blank" ||
                        (activePortal == onlineOrchard && e.Uri == OfflineOrchard)) return;
                    e.Cancel = true;
                    Uri destination;
                    if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out destination) &&
                        destination.Scheme == Uri.UriSchemeHttps && destination.Host != "zalrinex-content.example") OpenBrowser(destination.AbsoluteUri);
                };
                // If the online orchard's own navigation fails or returns an HTTP status of 400 or
                // more, the portal switches to the local fallback.
                view.NavigationCompleted += delegate(object o, CoreWebView2NavigationCompletedEventArgs e) {
                    if (activePortal == onlineOrchard && e.NavigationId == orchardNavigation &&
                            (!e.IsSuccess || e.HttpStatusCode >= 400))
                        view.Navigate(OfflineOrchard);
                };
                // Popups never open inside the launcher; user-started https ones go to the
                // external browser.
                view.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs e) {
                    e.Handled = true;
                    Uri destination;
                    if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out destination) &&
                            destination.Scheme == Uri.UriSchemeHttps) OpenBrowser(destination.AbsoluteUri);
                };
                view.PermissionRequested += delegate(object o, CoreWebView2PermissionRequestedEventArgs e) {
                    e.State = CoreWebView2PermissionState.Deny;
                };
                view.DownloadStarting += delegate(object o, CoreWebView2DownloadStartingEventArgs e) {
                    e.Cancel = true;
                };
            }
            // activePortal is set before Navigate so the NavigationStarting filter already allows
            // the new target.
            activePortal = target; siteTitle.Text = title;
            main.Hide(); site.Show(); portal.CoreWebView2.Navigate(target);
        }

        /// <summary>
        /// Offline mode cancels the running loop and resets the count. Online mode starts a loop
        /// only if none runs and closing has not begun. The finally clears the field only when it
        /// still holds this loop's source, so a newer loop is not cleared.
        /// </summary>
        private async void ApplyNetworkMode() {
            if (classic.IsOffline) {
                var running = onlineServices;
                onlineServices = null;
                running?.Cancel();
                presenceDisplay.Reset();
                return;
            }
            if (onlineServices != null || shutdown.IsCancellationRequested) return;
            using (var services = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token)) {
                onlineServices = services;
                try { await Presence(services.Token); }
                finally { if (onlineServices == services) onlineServices = null; }
            }
        }

        /// <summary>
        /// Reconnects until cancelled. After each drop the wait is the delay plus 0 to 2 s of
        /// jitter, and the delay doubles up to 60 s (5, 10, 20, 40, 60); a valid count resets it to
        /// 5 s.
        /// </summary>
        private async Task Presence(CancellationToken cancellation) {
            Random retryJitter = new Random();
            int reconnectDelay = 5000;
            while (!cancellation.IsCancellationRequested) {
                using (var socket = new System.Net.WebSockets.ClientWebSocket()) {
                    try {
                        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(45);
                        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                            connect.CancelAfter(TimeSpan.FromSeconds(8));
                            // Connecting has its own 8-second limit on top of the loop's
                            // cancellation.
                            await socket.ConnectAsync(new Uri("ws://" + new Uri(Common.Distribution).Host + ":8000/presence"), connect.Token);
                        }
                        byte[] buffer = new byte[2048];
                        // Fragments accumulate in the 2048-byte buffer; if it fills before the
                        // message ends, the loop breaks and reconnects.
                        int frameLength = 0;
                        while (!cancellation.IsCancellationRequested &&
                                socket.State == System.Net.WebSockets.WebSocketState.Open) {
                            var received = await socket.ReceiveAsync(
                                new ArraySegment<byte>(buffer, frameLength, buffer.Length - frameLength), cancellation);
                            if (cancellation.IsCancellationRequested) return;
                            if (received.MessageType == System.Net.WebSockets.WebSocketMessageType.Close ||
                                    received.MessageType != System.Net.WebSockets.WebSocketMessageType.Text) break;
                            frameLength += received.Count;
                            if (!received.EndOfMessage) {
                                if (frameLength == buffer.Length) break;
                                continue;
                            }
                            var message = Common.Object(Common.Json().DeserializeObject(Common.Utf8.GetString(buffer, 0, frameLength)));
                            frameLength = 0;
                            object value = Common.Get(message, "body");
                            // Only "online" messages with an int body from 0 to 1000000 are
                            // sampled; others are ignored without resetting the delay.
                            if (Common.Text(message, "action") == "online" &&
                                    (value is int) && (int)value >= 0 && (int)value <= 1000000) {
                                reconnectDelay = 5000;
                                presenceDisplay.Sample((int)value);
                            }
                        }
                    } catch (Exception error) when (error is System.Net.WebSockets.WebSocketException ||
                            error is OperationCanceledException || error is ArgumentException ||
                            error is InvalidOperationException || error is IOException) {}
                }
                if (cancellation.IsCancellationRequested) return;
                // Sampling null after a drop marks the count as unknown until a new message
                // arrives.
                presenceDisplay.Sample(null);
                try { await Task.Delay(reconnectDelay + retryJitter.Next(2000), cancellation); }
                catch (OperationCanceledException) { break; }
                reconnectDelay = Math.Min(60000, reconnectDelay * 2);
            }
        }

        /// <summary>
        /// Each awaited step updates startupStage and checks for shutdown. The WebView profile
        /// lives in the data folder, and safe graphics passes --disable-gpu to the browser.
        /// </summary>
        private async void LoadViews(object sender, EventArgs args) {
            startupDeadline.Start();
            try {
                startupStage = "webview-environment";
                environment = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(data.DirectoryPath, "webview"),
                    new CoreWebView2EnvironmentOptions(safeGraphics ? "--disable-gpu" : "", null, null, false, null));
                if (shutdown.IsCancellationRequested) return;
                webViewVersion = environment.BrowserVersionString;
                startupStage = "webview-controller";
                await shell.EnsureCoreWebView2Async(environment);
                if (shutdown.IsCancellationRequested) return;
                CoreWebView2 core = shell.CoreWebView2;
                // Host objects are turned off here, but ConfigureClassic, called below, turns them
                // back on for the shell.
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDefaultScriptDialogsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsWebMessageEnabled = true;
                core.SetVirtualHostNameToFolderMapping("zalrinex-local.example",
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"),
                    CoreWebView2HostResourceAccessKind.Deny);
                ConfigureClassic(core);
                // Top-level navigation is limited to the shell page, and the first such navigation
                // opens the host-object gate.
                core.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs e) {
                    bool local = IsShell(e.Uri); e.Cancel = !local;
                    if (local) classicTrusted = true;
                };
                // Frames may load only over https from the single video-player host.
                core.FrameNavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs e) {
                    Uri frame;
                    e.Cancel = !Uri.TryCreate(e.Uri, UriKind.Absolute, out frame) || frame.Scheme != "https" ||
                        frame.Host != "player.bilibili.com";
                };
                core.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                core.PermissionRequested += delegate(object o, CoreWebView2PermissionRequestedEventArgs e) {
                    e.State = CoreWebView2PermissionState.Deny;
                };
                core.DownloadStarting += delegate(object o, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                // Only browser exit, renderer exit or an unresponsive renderer bring back the
                // startup panel, with the failure kind as the error.
                core.ProcessFailed += delegate(object o, CoreWebView2ProcessFailedEventArgs e) {
                    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
                            e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                            e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                        ShowShellFailure(e.ProcessFailedKind.ToString());
                };
                // Only the shell's own loads before shell-ready matter; success just advances the
                // stage, and the panel stays up until the page sends shell-ready.
                core.NavigationCompleted += delegate(object o, CoreWebView2NavigationCompletedEventArgs e) {
                    if (!IsShell(core.Source) || shellReady) return;
                    if (e.IsSuccess) startupStage = "waiting-for-ui";
                    else ShowShellFailure(e.WebErrorStatus.ToString());
                };
                core.WebMessageReceived += OnMessage;
                startupStage = "local-navigation";
                // Offline mode opens the game route directly; online mode starts at the welcome
                // route.
                core.Navigate(ShellUrl + (classic.IsOffline ? "#/wizard" : "#/welcome"));
            } catch (Exception error) {
                // Reports the exception type and HRESULT in hex; a missing runtime also replaces
                // the panel message.
                ShowShellFailure(error.GetType().Name + " 0x" + error.HResult.ToString("X8"));
                if (error is WebView2RuntimeNotFoundException)
                    startupMessage.Text = UiLocale.Text("这个系统缺少 Microsoft WebView2 Runtime。可使用简易离线登录。");
            }
        }

        /// <summary>
        /// Compares only scheme, host and path, so ".../index.html#/wizard" and
        /// ".../index.html?x=1" both count as the shell.
        /// </summary>
        private static bool IsShell(string text) {
            Uri uri; return Uri.TryCreate(text, UriKind.Absolute, out uri) && uri.GetLeftPart(UriPartial.Path) == ShellUrl;
        }
        /// <summary>
        /// Marshals to the UI thread and posts only while the shell view shows the shell page;
        /// during closing or after disposal the message is dropped.
        /// </summary>
        private void Send(object value) {
            if (IsDisposed || shutdown.IsCancellationRequested) return;
            if (InvokeRequired) {
                try { BeginInvoke(new Action(() => Send(value))); }
                catch (InvalidOperationException) { }
                return;
            }
            if (shell.CoreWebView2 != null && IsShell(shell.CoreWebView2.Source))
                shell.CoreWebView2.PostWebMessageAsJson(Common.Json().Serialize(value));
        }

        /// <summary>
        /// Messages from other sources or over 8 MiB are ignored, as are requests without a
        /// positive int id, which also get no error reply.
        /// </summary>
        private async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs message) {
            if (!IsShell(message.Source) || message.WebMessageAsJson.Length > 8 * 1024 * 1024) return;
            int id = 0;
            try {
                var request = Common.Object(Common.Json().DeserializeObject(message.WebMessageAsJson));
                if (!(Common.Get(request, "id") is int)) return;
                id = (int)Common.Get(request, "id");
                if (id < 1) return;
                object result = await Dispatch(Common.Text(request, "action"), Common.Object(Common.Get(request, "payload")));
                Send(new { type = "response", id, ok = true, value = result });
            } catch (Exception error) {
                if (id > 0) Send(new { type = "response", id, ok = false, error = error.Message });
            }
        }

        private async Task<object> Dispatch(string action, IDictionary<string, object> payload) {
            switch (action) {
                case "shell-ready":
                    // Stopping the deadline and hiding the panel here is what ends startup; online
                    // services start only from this point.
                    startupDeadline.Stop();
                    shellReady = true; startupStage = "ready"; startupError = "";
                    startup.Hide(); shell.Focus();
                    ApplyNetworkMode();
                    return true;
                case "site": await ShowPortal(Common.Text(payload, "site")); return null;
                case "group":
                    // Copies a number to the clipboard and tries a protocol link; a
                    // Win32Exception, thrown when nothing handles the link, is ignored.
                    Clipboard.SetText("100000001");
                    try { OpenBrowser("mqqapi://card/show_pslcard?src_type=internal&version=1&card_type=group&uin=100000001"); }
                    catch (System.ComponentModel.Win32Exception) { }
                    break;
                case "updates":
                    if (classic.IsOffline) {
                        MessageBox.Show(this, UiLocale.Text("离线模式下暂停启动器更新。"), "BraraVex"); return null;
                    }
                    // Update checks take the job semaphore, so they cannot overlap a patch or
                    // launch.
                    await Exclusive(async () => { await Updates.Check(this, Version); return null; });
                    break;
                case "classic":
                    return await ClassicAction(Common.Text(payload, "command"), Common.Rows(Common.Get(payload, "args")).ToArray());
                case "classic-account":
                    return await ClassicAccount(Common.Text(payload, "command"), Common.Object(Common.Get(payload, "value")));
                default: throw new ArgumentException(UiLocale.Text("此功能不可用。"));
            }
            return null;
        }
    }
}
