/*
 * Backs a web UI's settings and account layer. ClassicQueries takes a JSON request naming an
 * action and its arguments, passes them to a supplied delegate, and wraps the result or the
 * exception message in a JSON envelope. ClassicState merges a whitelisted set of UI preferences
 * from its own JSON file with account and game-root data held in LocalState; its Get, Set, Import
 * and Export route special keys such as userList and gamePath to LocalState and the rest to its
 * own file. SteamLibrary finds the Steam install through the registry and walks its VDF files to
 * locate the game folder. Common supplies JSON helpers with fixed size and depth limits, file
 * replacement through temporary files, and size-capped HTTP reads and hashed downloads on one
 * shared client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using BC = Org.BouncyCastle;

namespace BraraVex
{
    /// <summary>
    /// ComVisible with an AutoDual interface exposes Query to COM callers such as script hosts;
    /// every failure inside it is caught and returned as JSON data instead of being thrown across
    /// that boundary.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public sealed class ClassicQueries
    {
        /// <summary>
        /// Receives the action name and the argument array; whatever it returns is serialized as
        /// the value field of the reply.
        /// </summary>
        private readonly Func<string, object[], object> query;
        internal ClassicQueries(Func<string, object[], object> query)
        {
            this.query = query;
        }
        /// <summary>
        /// Example: {"action":"get","args":["state"]} calls query("get", ["state"]) and returns
        /// {"ok":true,"value":...}. A body that is not a JSON object becomes an empty dictionary,
        /// so the delegate sees action "" and an empty array. A null input throws inside the try
        /// and comes back as ok false.
        /// </summary>
        public string Query(string input)
        {
            try
            {
                var serializer = Common.Json();
                // The limit counts UTF-16 characters and is checked before any parsing.
                if (input.Length > 8 * 1024 * 1024)
                {
                    throw new InvalidDataException(UiLocale.Text("配置请求过大。"));
                }
                var message = Common.Object(serializer.DeserializeObject(input));
                return serializer.Serialize(new { ok = true, value = query(Common.Text(message, "action"), Common.Rows(Common.Get(message, "args")).ToArray()) });
            }
            catch (Exception exception)
            {
                return Common.Json().Serialize(new { ok = false, error = exception.Message });
            }
        }
    }

    /// <summary>
    /// Settings kept for the UI: a dictionary of whitelisted keys persisted to classic-ui.json,
    /// plus views over the accounts and game roots owned by LocalState.
    /// </summary>
    internal sealed class ClassicState
    {
        /// <summary>
        /// Whitelist for reads, writes and imports; safeString and root are accepted as keys but
        /// are never loaded from disk and never stored by Set.
        /// </summary>
        private static readonly HashSet<string> Settings = new HashSet<string>(new[] { "windowSize", "state", "gameTimer", "startTimer", "startFun", "infinity", "infinitySrc", "acrylicEffect", "currentPlugin", "calculate_attr", "safeString", "root", "wizardLaunchPreferences", "gamePath", "offlineMode", "uiLanguage" });
        private readonly LocalState local;
        private readonly string preferences;
        private Dictionary<string, object> values;
        /// <summary>
        /// Offline flag forced at startup; setting offlineMode clears it, so from then on the saved
        /// choice alone decides IsOffline.
        /// </summary>
        private bool startupOffline;
        /// <summary>
        /// Loads preferences, falling back to oldFile when classic-ui.json does not exist yet, or
        /// to an empty set when neither exists. It fixes the language to en or zh-CN, normalizes
        /// the theme and fills startFun and startTimer defaults. Nothing is written here; the
        /// defaults reach disk only on the next Set.
        /// </summary>
        public ClassicState(LocalState state, string oldFile, bool startupOffline = false)
        {
            local = state;
            this.startupOffline = startupOffline;
            preferences = Path.Combine(state.DirectoryPath, "classic-ui.json");
            string source = File.Exists(preferences) ? preferences : oldFile;
            values = File.Exists(source) ? ReadConfig(source) : new Dictionary<string, object>(StringComparer.Ordinal);
            object language;
            string uiLanguage = values.TryGetValue("uiLanguage", out language) ? language as string : null;
            if (uiLanguage != "en" && uiLanguage != "zh-CN")
            {
                values["uiLanguage"] = UiLocale.InstallerLanguage();
            }
            UiLocale.Language = Common.Text(values, "uiLanguage");
            values["state"] = NormalizeTheme(Common.Get(values, "state"));
            if (!values.ContainsKey("startFun")) values["startFun"] = "koffi";
            if (!values.ContainsKey("startTimer")) values["startTimer"] = 8000;
        }
        /// <summary>
        /// Files over 8 MiB are rejected before reading. A root that is not a JSON object yields an
        /// empty set, and keys outside the whitelist, plus safeString and root, are dropped.
        /// </summary>
        private static Dictionary<string, object> ReadConfig(string file)
        {
            if (new FileInfo(file).Length > 8 * 1024 * 1024) throw new IOException(UiLocale.Text("配置文件过大。"));
            return Common.Object(Common.Json().DeserializeObject(File.ReadAllText(file))).Where(pair => Settings.Contains(pair.Key) && pair.Key != "safeString" && pair.Key != "root").ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        }
        /// <summary>
        /// Overlays every non-null incoming key, including keys outside the defaults, onto the
        /// default theme. Example: {"color":"  ","snow":true} keeps snow true, but the blank color
        /// falls back to the default, and a null value also leaves the default in place.
        /// </summary>
        private static IDictionary<string, object> NormalizeTheme(object value)
        {
            var defaults = new Dictionary<string, object>
            { { "color", "#6a6fd1" }, { "mode", true }, { "local", "zh" }, { "skin", "" }, { "mute", true },
              { "hash", "" }, { "pluginBoxStyle", false }, { "randomBg", "" }, { "inlineCollapsed", true },
              { "infinity", "originalSrc" }, { "localImg", "" }, { "account_style", "card" },
              { "acrylicEffect", 1 }, { "snow", false }, { "userName", "zalrinex" }, { "button", false } };
            foreach (var pair in Common.Object(value)) if (pair.Value != null) defaults[pair.Key] = pair.Value;
            if (string.IsNullOrWhiteSpace(Common.Text(defaults, "color"))) defaults["color"] = "#6a6fd1";
            return defaults;
        }
        /// <summary>
        /// Writes only this class's own values; accounts and game roots are persisted separately
        /// through local.Save.
        /// </summary>
        private void Save()
        {
            Common.WriteJson(preferences, values);
        }
        public bool IsOffline { get { return startupOffline || Common.Flag(values, "offlineMode"); } }
        /// <summary>
        /// Copies the stored gamePath dictionary and then overwrites the wiz and pir entries from
        /// LocalState, so those roots always win. Example: root C:\Games\W gives wizPath C:\Games\W
        /// and wizBinPath C:\Games\W\Bin.
        /// </summary>
        public IDictionary<string, object> Paths
        {
            get
            {
                var paths = new Dictionary<string, object>(Common.Object(Common.Get(values, "gamePath")));
                SetGamePath(paths, "wiz", local.Settings.wizardRoot, "WizardGraphicalClient.exe");
                SetGamePath(paths, "pir", local.Settings.pirateRoot, "Pirate.exe");
                return paths;
            }
        }
        /// <summary>
        /// A null root becomes "", and a blank root gives an empty Bin path instead of a relative
        /// one.
        /// </summary>
        private static void SetGamePath(IDictionary<string, object> paths, string type, string root, string executable)
        {
            paths[type + "Path"] = root ?? "";
            paths[type + "BinPath"] = string.IsNullOrWhiteSpace(root) ? "" : Path.Combine(root, "Bin");
            paths[type + "Exe"] = executable;
        }
        /// <summary>
        /// userList, root, offlineMode and gamePath are built on the fly. userList here includes
        /// decrypted passwords and display avatars. Any other key outside the whitelist returns
        /// null instead of throwing.
        /// </summary>
        public object Get(string key)
        {
            if (key == "userList") return PublicAccounts(true);
            if (key == "root") return new { current = 0 };
            if (key == "offlineMode") return IsOffline;
            if (key == "gamePath") return Paths;
            return Settings.Contains(key) ? Common.Get(values, key) : null;
        }
        /// <summary>
        /// Turns a stored avatar URL into one the UI can load. Relative values and URLs carrying
        /// user info are returned unchanged. Images under /img/ on the distribution host are
        /// rewritten to the content bridge with the same path and query. When offline, a /img/101/
        /// .jpg that exists in the bundled web/w101-portraits folder is served as a local relative
        /// path instead. One other host is moved from http to https.
        /// </summary>
        private string DisplayAvatar(string stored)
        {
            Uri uri;
            // Uri.TryCreate with a null or empty string fails, so such values are returned as they
            // are.
            if (!Uri.TryCreate(stored, UriKind.Absolute, out uri) || uri.UserInfo.Length > 0) return stored;
            if (uri.GetLeftPart(UriPartial.Authority) == Common.Distribution && uri.AbsolutePath.StartsWith("/img/", StringComparison.Ordinal))
                {
                    if (IsOffline && uri.AbsolutePath.StartsWith("/img/101/", StringComparison.Ordinal))
                    {
                        var name = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
                        if (name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "w101-portraits", name)))
                            return "./w101-portraits/" + Uri.EscapeDataString(name);
                    }
                    return Common.ContentBridge + uri.PathAndQuery;
                }
            if (uri.GetLeftPart(UriPartial.Authority) == "http://q.qlogo.cn") return "https://q.qlogo.cn" + uri.PathAndQuery;
            return stored;
        }
        /// <summary>
        /// Reverses only the bridge rewrite: bridge + "/img/..." becomes Distribution + "/img/...".
        /// Local portrait paths and https-upgraded URLs are not mapped back, which is why
        /// AccountAvatar first compares against the existing account.
        /// </summary>
        internal static string StoredAvatar(string displayed)
        {
            return displayed != null && displayed.StartsWith(Common.ContentBridge + "/img/", StringComparison.Ordinal)
                ? Common.Distribution + displayed.Substring(Common.ContentBridge.Length)
                : displayed;
        }
        /// <summary>
        /// If the UI sends back exactly the display form of the existing portrait, the stored value
        /// is kept untouched; otherwise the new value goes through StoredAvatar.
        /// </summary>
        internal string AccountAvatar(string displayed, Account existing)
        {
            return existing != null && string.Equals(displayed, DisplayAvatar(existing.portrait), StringComparison.Ordinal)
                ? existing.portrait
                : StoredAvatar(displayed);
        }
        /// <summary>
        /// With includePassword true the rows are for the UI: display avatars and decrypted
        /// passwords, with "" when decryption throws InvalidOperationException. With false they are
        /// for export: stored avatars and no password field. "time" carries the account id.
        /// </summary>
        private object[] PublicAccounts(bool includePassword)
        {
            return local.Settings.accounts.Select(account =>
            {
                var value = new Dictionary<string, object>{{ "time", account.id }, { "account", account.name },
                    { "avatar", includePassword ? DisplayAvatar(account.portrait) : StoredAvatar(account.portrait) },
                    { "channel", account.channel }, { "beizhu", account.note }, { "subName", "" },
                    { "steamMode", account.steamMode }, { "lastTime", 1 }};
                if (includePassword) try { value["password"] = LocalState.Password(account); } catch (InvalidOperationException) { value["password"] = ""; }
                return (object)value;
            }).ToArray();
        }
        /// <summary>
        /// Converts with the invariant culture, so a numeric id such as 12 matches the string "12".
        /// </summary>
        public static string Id(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
        public void Set(string key, object value)
        {
            // Replaces the whole account list with the given rows, matched to existing accounts by
            // id in "time". Unmatched rows get a new GUID, and accounts absent from the rows are
            // dropped. Validation throws before local.Settings is touched, so a bad row leaves the
            // stored list unchanged.
            if (key == "userList")
            {
                var accounts = new List<Account>();
                foreach (var item in Common.Rows(value))
                {
                    var row = Common.Object(item);
                    var id = Id(Common.Get(row, "time"));
                    var existing = local.Settings.accounts.FirstOrDefault(account => account.id == id);
                    var name = Common.Text(row, "account").Trim();
                    if (name.Length == 0 || name.Length > 256 || name.Any(char.IsControl)) throw new ArgumentException(UiLocale.Text("账号格式无效。"));
                    var plain = Common.Text(row, "password");
                    // An empty password keeps the existing encrypted one, or "" for a new account;
                    // a non-empty one is encrypted again.
                    if (plain.Length > 1024 || plain.Any(char.IsControl)) throw new ArgumentException(UiLocale.Text("密码格式无效。"));
                    // Any channel other than "steam" is stored as "official"; steamMode is true
                    // unless the row holds the boolean false.
                    accounts.Add(new Account {
                        id = existing == null ? Guid.NewGuid().ToString("N") : existing.id, name = name,
                        channel = Common.Text(row, "channel") == "steam" ? "steam" : "official", note = Common.Text(row, "beizhu"),
                        portrait = AccountAvatar(Common.Text(row, "avatar"), existing), steamMode = !object.Equals(Common.Get(row, "steamMode"), false),
                        passwordDpapi = plain.Length > 0 ? LocalState.Protect(plain) : (existing == null ? "" : existing.passwordDpapi) });
                }
                local.Settings.accounts = accounts; local.Save(); return;
            }
            // root and safeString pass the whitelist but are silently ignored, so imports that
            // contain them do not fail.
            if (!Settings.Contains(key)) throw new ArgumentException(UiLocale.Text("无效的设置项。"));
            if (key == "root" || key == "safeString") return;
            if (key == "uiLanguage" && !object.Equals(value, "en") && !object.Equals(value, "zh-CN")) throw new ArgumentException(UiLocale.Text("无效的界面语言。"));
            if (key == "offlineMode") startupOffline = false;
            // The theme is normalized on every write, so a partial state object is filled out with
            // defaults.
            values[key] = key == "state" ? NormalizeTheme(value) : value;
            // gamePath is also pushed into LocalState; missing wizPath or pirPath entries become
            // "".
            if (key == "gamePath")
            {
                var paths = Common.Object(value);
                local.Settings.wizardRoot = Common.Text(paths, "wizPath");
                local.Settings.pirateRoot = Common.Text(paths, "pirPath");
                local.Save();
            }
            Save();
            // The language switches only after the save succeeds, so a failed write leaves the
            // current language in place.
            if (key == "uiLanguage") UiLocale.Language = (string)value;
        }
        /// <summary>
        /// value must be absolute and wizardRoot must be set. After normalization the file must sit
        /// directly in Data\GameData, not in a subfolder, and its name must match pattern
        /// case-insensitively. Example: with root C:\W, C:\W\Data\GameData\..\x.wad resolves to
        /// C:\W\Data\x.wad, whose folder differs, so it throws.
        /// </summary>
        public string PatchFile(string value, string pattern)
        {
            if (string.IsNullOrEmpty(local.Settings.wizardRoot) || !Path.IsPathRooted(value)) throw new ArgumentException(UiLocale.Text("补丁文件路径无效。"));
            var file = Path.GetFullPath(value); var directory = Path.GetFullPath(Path.Combine(local.Settings.wizardRoot, "Data", "GameData"));
            if (!string.Equals(Path.GetDirectoryName(file), directory, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(file), pattern, RegexOptions.IgnoreCase))
                throw new ArgumentException(UiLocale.Text("只能操作所选游戏目录中的语言补丁。"));
            return file;
        }
        /// <summary>
        /// A shallow copy of the settings without safeString, with an account list that carries no
        /// passwords.
        /// </summary>
        public object Export()
        {
            var value = new Dictionary<string, object>(values); value.Remove("safeString"); value["userList"] = PublicAccounts(false);
            return value;
        }
        /// <summary>
        /// Accounts are matched to existing ones by name, case-insensitively, so their ids are
        /// reused; unmatched names get "" and therefore a new id. The account list is applied
        /// first, and only when userList is present, then each whitelisted key goes through Set. A
        /// failure partway keeps the keys already saved.
        /// </summary>
        public void Import(string file)
        {
            if (new FileInfo(file).Length > 8 * 1024 * 1024) throw new IOException(UiLocale.Text("配置文件过大。"));
            var imported = Common.Object(Common.Json().DeserializeObject(File.ReadAllText(file)));
            object users; if (imported.TryGetValue("userList", out users))
            {
                var existing = local.Settings.accounts.ToArray(); var rows = new List<object>();
                // Each row is copied so that overwriting "time" does not change the imported data;
                // a password present in the row is applied as a new one.
                foreach (var row in Common.Rows(users)) { var copy = new Dictionary<string, object>(Common.Object(row)); var name = Common.Text(copy, "account"); var match = existing.FirstOrDefault(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase)); copy["time"] = match == null ? "" : match.id ?? ""; rows.Add(copy); }
                Set("userList", rows);
            }
            foreach (var pair in imported.Where(pair => Settings.Contains(pair.Key) && pair.Key != "safeString")) Set(pair.Key, pair.Value);
        }
    }

    internal static class SteamLibrary
    {
        internal const string WizardAppId = "799960";
        /// <summary>
        /// Tries the current-user key, then both machine keys, reading SteamPath and then
        /// InstallPath; the first value that is an existing directory wins. Directory.Exists
        /// returns false for null.
        /// </summary>
        public static string Find()
        {
            foreach (var key in new[] { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\Software\WOW6432Node\Valve\Steam", @"HKEY_LOCAL_MACHINE\Software\Valve\Steam" })
            {
                var value = Registry.GetValue(key, "SteamPath", null) as string ?? Registry.GetValue(key, "InstallPath", null) as string;
                if (Directory.Exists(value)) return Path.GetFullPath(value);
            }
            throw new DirectoryNotFoundException(UiLocale.Text("未找到 Steam 安装目录。"));
        }
        /// <summary>
        /// Builds candidate libraries from the numeric entries of libraryfolders.vdf. The ordering
        /// is stable, so libraries whose apps list contains the game come first. An entry may be a
        /// plain path string or an object with a path field. The Steam root is appended as a
        /// fallback and duplicates are removed case-insensitively. The first library whose manifest
        /// and executable check out is returned.
        /// </summary>
        internal static string FindWizard(string steamRoot)
        {
            var libraryFolders = Common.Object(ParseVdf(ReadSmall(Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf"))));
            var folders = Common.Object(Common.Get(libraryFolders, "libraryfolders"));
            foreach (var row in folders.Where(row => Regex.IsMatch(row.Key, "^\\d+$"))
                .OrderByDescending(row => Common.Object(Common.Get(Common.Object(row.Value), "apps")).ContainsKey(WizardAppId))
                .Select(row => row.Value as string ?? Common.Text(Common.Object(row.Value), "path")).Concat(new[] { steamRoot }).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Path.IsPathRooted(row) || !Directory.Exists(row)) continue;
                var steamapps = Path.Combine(row, "steamapps");
                // A missing or oversized manifest reads as "", parses to an empty object and fails
                // the appid check below.
                var manifest = Common.Object(Common.Get(Common.Object(ParseVdf(ReadSmall(Path.Combine(steamapps, "appmanifest_" + WizardAppId + ".acf")))), "AppState"));
                if (Common.Text(manifest, "appid") != WizardAppId) continue;
                var directory = Common.Text(manifest, "installdir");
                // installdir must be a single folder name, so it cannot climb out of
                // steamapps\common.
                if (directory.Length == 0 || directory == "." || directory == ".." || directory.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                var full = Path.GetFullPath(Path.Combine(steamapps, "common", directory));
                if (File.Exists(Path.Combine(full, "Bin", "WizardGraphicalClient.exe"))) return full;
            }
            throw new DirectoryNotFoundException(UiLocale.Text("请先在 Steam 库中安装并更新 Wizard101。"));
        }
        /// <summary>
        /// Files that are missing or larger than 4 MiB read as "" instead of throwing, which
        /// callers treat as an empty configuration.
        /// </summary>
        public static string ReadSmall(string file)
        {
            var info = new FileInfo(file);
            return info.Exists && info.Length <= 4194304 ? File.ReadAllText(file) : "";
        }
        /// <summary>
        /// Tokens are line comments, quoted strings with backslash escapes, and braces, with
        /// comments discarded. Example: "a" { "b" "1" } parses to {a:{b:"1"}}.
        /// </summary>
        public static object ParseVdf(string value)
        {
            var tokens = Regex.Matches(value, "//[^\\r\\n]*|\"((?:\\\\.|[^\"\\\\])*)\"|[{}]").Cast<Match>().Where(match => !match.Value.StartsWith("//", StringComparison.Ordinal)).ToArray();
            var position = 0;
            return ParseObject(tokens, ref position, 0);
        }
        /// <summary>
        /// Reads key/value pairs until a closing brace or the end of the tokens; a brace after a
        /// key recurses one level deeper. A later duplicate key overwrites an earlier one. A token
        /// that is not a string where a key is expected ends this level without error, while a
        /// closing brace in value position throws.
        /// </summary>
        private static object ParseObject(Match[] tokens, ref int position, int depth)
        {
            if (depth > 32) throw new InvalidDataException(UiLocale.Text("Steam 配置嵌套过深。"));
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            while (position < tokens.Length)
            {
                var token = tokens[position++];
                if (token.Value == "}") break;
                if (!token.Groups[1].Success || position >= tokens.Length) break;
                var key = Unescape(token.Groups[1].Value);
                var next = tokens[position++];
                if (next.Value == "{") result[key] = ParseObject(tokens, ref position, depth + 1);
                else if (next.Groups[1].Success) result[key] = Unescape(next.Groups[1].Value);
                else throw new InvalidDataException(UiLocale.Text("无效的 Steam 配置。"));
            }
            return result;
        }
        /// <summary>
        /// Only \\ and \" are unescaped; any other backslash sequence is kept literally.
        /// </summary>
        private static string Unescape(string value)
        {
            return value.Replace(@"\\", "\\").Replace("\\\"", "\"");
        }
    }

    /// <summary>
    /// Derives from InvalidOperationException, so handlers for that type also catch it.
    /// </summary>
    internal sealed class AccountChannelMismatchException : InvalidOperationException
    {
        public AccountChannelMismatchException() : base(UiLocale.Text("账号的注册渠道与当前选择不一致。")) { }
    }

    internal static class Common
    {
        /// <summary>
        /// The environment variable overrides the default. DisplayAvatar compares it with
        /// Uri.GetLeftPart(UriPartial.Authority), so it only matches as scheme, host and port with
        /// no trailing slash or path.
        /// </summary>
        public static readonly string Distribution = Environment.GetEnvironmentVariable("ZALRINEX_DISTRIBUTION_URL") ?? "http://203.0.113.10:3001";
        public const string ContentBridge = "https://zalrinex-service.example/_service";
        /// <summary>
        /// No BOM on output, and decoding throws on invalid byte sequences instead of substituting
        /// characters.
        /// </summary>
        public static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// One client shared by all requests: redirects and cookies are off and there is no
        /// timeout, so only the callers' cancellation tokens stop a stalled request.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// A new serializer per call, capped at 8 MiB of JSON and a depth of 32.
        /// </summary>
        public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 32 }; }
        /// <summary>
        /// When value is a dictionary the same instance is returned, so writes affect the source;
        /// null or any other type gives a new empty dictionary whose writes go nowhere.
        /// </summary>
        public static IDictionary<string, object> Object(object value) { return value as IDictionary<string, object> ?? new Dictionary<string, object>(); }
        public static object Get(IDictionary<string, object> value, string key) { object result; return value.TryGetValue(key, out result) ? result : null; }
        public static string Text(IDictionary<string, object> value, string key) { return Get(value, key) as string ?? ""; }
        /// <summary>
        /// Only a boxed true counts; the string "true" reads as false.
        /// </summary>
        public static bool Flag(IDictionary<string, object> value, string key) { return Get(value, key) is bool && (bool)Get(value, key); }
        /// <summary>
        /// Anything that is not an IList, including null, yields an empty sequence.
        /// </summary>
        public static IEnumerable<object> Rows(object value) { var rows = value as IList; if (rows != null) foreach (var row in rows) yield return row; }
        public static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Example: "0aff" gives { 0x0a, 0xff }. An odd length throws here, and a non-hex pair
        /// throws from Convert.ToByte.
        /// </summary>
        public static byte[] Unhex(string text)
        {
            if (text.Length % 2 != 0) throw new InvalidDataException(UiLocale.Text("无效的十六进制数据。"));
            var result = new byte[text.Length / 2]; for (var i = 0; i < result.Length; i++) result[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            return result;
        }
        public static string FileHash(string path) { using (var hash = SHA256.Create()) using (var stream = File.OpenRead(path)) return Hex(hash.ComputeHash(stream)); }
        /// <summary>
        /// File.Replace swaps the temporary file over an existing target with no backup and ignores
        /// metadata merge errors; otherwise the temporary file is moved into place.
        /// </summary>
        public static void Commit(string temporary, string target)
        {
            if (File.Exists(target)) File.Replace(temporary, target, null, true); else File.Move(temporary, target);
        }
        /// <summary>
        /// Writes to a uniquely named file beside the target and then commits it; after a
        /// successful commit the temporary file is gone, so the finally only removes leftovers from
        /// a failed write.
        /// </summary>
        public static void WriteJson(string path, object value)
        {
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temporary, Json().Serialize(value), Utf8); Commit(temporary, path); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Streams the body after the headers arrive and throws as soon as the byte count would
        /// pass limit, so an oversized response is never fully buffered. Non-success statuses
        /// throw, and invalid UTF-8 throws when the bytes are decoded.
        /// </summary>
        public static async Task<string> ReadText(string uri, int limit, CancellationToken cancellation)
        {
            using (var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false)) {
                response.EnsureSuccessStatusCode();
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var data = new MemoryStream()) {
                    var buffer = new byte[8192]; int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) != 0)
                    {
                        if (data.Length + read > limit) throw new InvalidDataException(UiLocale.Text("服务端响应超出大小限制。"));
                        data.Write(buffer, 0, read);
                    }
                    return Utf8.GetString(data.ToArray());
                }
            }
        }
        /// <summary>
        /// Accepts only 200 OK, so other success codes such as 206 throw. CreateNew fails if path
        /// already exists. The size is checked against the declared length first, again while
        /// streaming, and the byte count must match the declared length at the end. Progress fires
        /// at the start, at most every 130 ms while reading, and once at the end. The result is the
        /// lowercase SHA-256 hex of the bytes written.
        /// </summary>
        public static async Task<string> Download(string uri, string path, long max, Action<long, long?> progress, CancellationToken cancellation)
        {
            using (var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException(UiLocale.Text("服务端未返回完整文件。"));
                var length = response.Content.Headers.ContentLength;
                if (length.HasValue && length.Value > max) throw new IOException(UiLocale.Text("文件超出大小限制。"));
                using (var hash = SHA256.Create()) using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                {
                    var buffer = new byte[65536]; var watch = Stopwatch.StartNew(); long total = 0; if (progress != null) progress(0, length);
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) != 0)
                    {
                        total += read; if (total > max) throw new IOException(UiLocale.Text("文件超出大小限制。"));
                        hash.TransformBlock(buffer, 0, read, null, 0);
                        await output.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                        if (progress != null && watch.ElapsedMilliseconds >= 130) { progress(total, length); watch.Restart(); }
                    }
                    if (length.HasValue && length.Value != total) throw new IOException(UiLocale.Text("下载不完整，请重试。"));
                    // An empty final block closes the running hash so that hash.Hash can be read.
                    hash.TransformFinalBlock(new byte[0], 0, 0);
                    if (progress != null) progress(total, length);
                    return Hex(hash.Hash);
                }
            }
        }
    }
}
