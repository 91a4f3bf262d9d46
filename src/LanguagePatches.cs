using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BraraVex
{
    /// <summary>
    /// The Chinese language patches of Wizard101. In Data\GameData the live archive is
    /// Locale_en-US-Root.wad, the game's own English archive is kept once as .wad.g, and the full
    /// and story patches are kept as .wad.c and .wad.d with their versions in version_zh_cn_c and
    /// version_zh_cn_d. The version and SHA-256 of every patch that passed verification are
    /// recorded in language-patches.json in the profile folder.
    /// </summary>
    internal sealed class LanguagePatches
    {
        private const string Live = "Locale_en-US-Root.wad";
        private const long MaxArchive = 512L * 1024 * 1024;
        private readonly string record;

        private sealed class Release
        {
            public string Version, File, Sha256;
            public long Size;
        }

        public LanguagePatches(string directory)
        {
            record = Path.Combine(directory, "language-patches.json");
        }

        public async Task<object> Check(string root, string language, bool offline, bool retry)
        {
            string data = GameData(root, language);
            if (Suffix(language) == null) return Result(language, null, null, true);
            string installed = await Task.Run(() => Verified(data, language)).ConfigureAwait(false);
            Release release = null;
            if (!offline)
            {
                // Without retry an unreadable server only leaves latest empty, so the page still
                // shows the local state. With retry the page asked for the error.
                try { release = await Fetch(language).ConfigureAwait(false); }
                catch (IOException) when (!retry) { }
            }
            return Result(language, installed, release == null ? null : release.Version, installed != null);
        }

        public async Task<object> Update(string root, string language, bool offline, Action<long, long?, bool> progress)
        {
            string data = GameData(root, language);
            if (Suffix(language) == null) return await Check(root, language, offline, false).ConfigureAwait(false);
            if (offline) throw new InvalidOperationException(UiLocale.Text("离线模式下无法更新语言补丁。"));
            Release release = await Fetch(language).ConfigureAwait(false);
            string installed = await Task.Run(() => Verified(data, language)).ConfigureAwait(false);
            if (installed != release.Version) await Download(data, language, release, progress).ConfigureAwait(false);
            return Result(language, release.Version, release.Version, true);
        }

        public async Task Activate(string root, string language, bool offline)
        {
            string data = GameData(root, language);
            string live = Path.Combine(data, Live), original = live + ".g";
            string suffix = Suffix(language);
            if (suffix == null)
            {
                // The saved copy is kept, so switching back and forth never needs the game's
                // updater.
                await Task.Run(() => { if (File.Exists(original)) Place(original, live); }).ConfigureAwait(false);
                return;
            }
            if (!offline)
            {
                Release release = null;
                // An unreadable server does not block the launch; the verified local patch is used.
                try { release = await Fetch(language).ConfigureAwait(false); }
                catch (IOException) { }
                if (release != null && release.Version != await Task.Run(() => Verified(data, language)).ConfigureAwait(false))
                    await Download(data, language, release, null).ConfigureAwait(false);
            }
            await Task.Run(() =>
            {
                string sha256 = Common.Text(Common.Object(Common.Get(Record(), language)), "sha256");
                string variant = live + "." + suffix;
                if (sha256.Length == 0 || !File.Exists(variant)) throw NotVerified();
                string temporary = Temporary(data);
                try
                {
                    // The copy is hashed rather than the variant, so what goes live is exactly
                    // what was checked.
                    File.Copy(variant, temporary);
                    if (Common.FileHash(temporary) != sha256) throw NotVerified();
                    if (!File.Exists(original))
                    {
                        if (!File.Exists(live)) throw new FileNotFoundException(UiLocale.Text("游戏目录中没有找到 ") + Live + "。");
                        Place(live, original);
                    }
                    Common.Commit(temporary, live);
                }
                finally
                {
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks the KIWAD layout: "KIWAD", version, entry count, a flag byte from version 2, then
        /// per entry offset, size, compressed size, compressed flag, CRC, name length and name. All
        /// integers are little-endian uint32. Every entry's data must lie inside the file.
        /// </summary>
        public static void ValidateArchive(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                try
                {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(5)) != "KIWAD") throw InvalidArchive();
                    uint version = reader.ReadUInt32();
                    uint count = reader.ReadUInt32();
                    if (version >= 2) reader.ReadByte();
                    // Every entry reads at least 21 bytes, so a huge count ends at the end of the
                    // file instead of looping on.
                    for (uint index = 0; index < count; index++)
                    {
                        long offset = reader.ReadUInt32(), size = reader.ReadUInt32(), compressedSize = reader.ReadUInt32();
                        bool compressed = reader.ReadByte() != 0;
                        reader.ReadUInt32();
                        long nameLength = reader.ReadUInt32();
                        // ReadBytes returns short arrays at the end instead of throwing, so the
                        // name length is checked against the rest of the file first.
                        if (nameLength > stream.Length - stream.Position) throw InvalidArchive();
                        stream.Seek(nameLength, SeekOrigin.Current);
                        if (offset + (compressed ? compressedSize : size) > stream.Length) throw InvalidArchive();
                    }
                }
                catch (EndOfStreamException) { throw InvalidArchive(); }
            }
        }

        private static Exception InvalidArchive() { return new InvalidDataException(UiLocale.Text("语言补丁文件格式无效。")); }
        private static Exception NotVerified() { return new InvalidOperationException(UiLocale.Text("没有已校验的本地补丁，请先更新语言补丁。")); }

        /// <summary>
        /// The variant letter of the patch, or null for "english", the game's own archive.
        /// </summary>
        private static string Suffix(string language)
        {
            if (language == "english") return null;
            if (language == "full") return "c";
            if (language == "story") return "d";
            throw new ArgumentException(UiLocale.Text("未知的语言版本。"));
        }

        private static string GameData(string root, string language)
        {
            Suffix(language);
            GameLaunch.WizardClient(root);
            return Path.Combine(root, "Data", "GameData");
        }

        private static string Temporary(string data)
        {
            // The temporary file sits beside the target, so Commit stays on one volume.
            return Path.Combine(data, Live + "." + Guid.NewGuid().ToString("N") + ".tmp");
        }

        private static void Place(string source, string target)
        {
            string temporary = Temporary(Path.GetDirectoryName(target));
            try { File.Copy(source, temporary); Common.Commit(temporary, target); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        private static Dictionary<string, object> Result(string language, string installed, string latest, bool ready)
        {
            return new Dictionary<string, object> { { "language", language }, { "installed", installed }, { "latest", latest },
                { "ready", ready }, { "update", latest != null && latest != installed } };
        }

        private Dictionary<string, object> Record()
        {
            string text = SteamLibrary.ReadSmall(record);
            // A damaged record only means that nothing counts as verified; the next update
            // rewrites it.
            try { return new Dictionary<string, object>(Common.Object(text.Length == 0 ? null : Common.Json().DeserializeObject(text))); }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// The recorded version when the variant on disk still has the recorded SHA-256, otherwise
        /// null: a changed or missing file is not installed, so an update replaces it.
        /// </summary>
        private string Verified(string data, string language)
        {
            var entry = Common.Object(Common.Get(Record(), language));
            string version = Common.Text(entry, "version"), sha256 = Common.Text(entry, "sha256");
            string variant = Path.Combine(data, Live + "." + Suffix(language));
            return version.Length > 0 && sha256.Length > 0 && File.Exists(variant) && Common.FileHash(variant) == sha256 ? version : null;
        }

        private static async Task<Release> Fetch(string language)
        {
            string text = await Server(TimeSpan.FromSeconds(8), cancellation =>
                Common.ReadText(Common.Distribution + "/file/zalrinex-patch/latest.json", 65536, cancellation)).ConfigureAwait(false);
            IDictionary<string, object> entry;
            try { entry = Common.Object(Common.Get(Common.Object(Common.Json().DeserializeObject(text)), language)); }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) { throw InvalidManifest(); }
            object size = Common.Get(entry, "size");
            var release = new Release
            {
                Version = Common.Text(entry, "version"), File = Common.Text(entry, "file"), Sha256 = Common.Text(entry, "sha256"),
                Size = size is int || size is long ? Convert.ToInt64(size) : 0
            };
            // The file must be a plain name, so the download stays in the patch folder on the server.
            if (release.Version.Length == 0 || release.File.Length == 0 || release.File == "." || release.File == ".." ||
                release.File.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || release.File.IndexOfAny(new[] { '/', '\\' }) >= 0 ||
                Path.GetFileName(release.File) != release.File || !Regex.IsMatch(release.Sha256, "^[0-9a-f]{64}$") ||
                release.Size <= 0 || release.Size > MaxArchive)
                throw InvalidManifest();
            return release;
        }

        private static Exception InvalidManifest() { return new InvalidDataException(UiLocale.Text("语言补丁服务器返回的版本信息无效。")); }

        /// <summary>
        /// Downloads the release beside the archive, checks size, SHA-256 and layout, then replaces
        /// the variant and records it. The variant is never touched when a check fails.
        /// </summary>
        private async Task Download(string data, string language, Release release, Action<long, long?, bool> progress)
        {
            string temporary = Temporary(data);
            try
            {
                string sha256 = await Server(TimeSpan.FromMinutes(30), cancellation => Common.Download(
                    Common.Distribution + "/file/zalrinex-patch/" + Uri.EscapeDataString(release.File), temporary, release.Size,
                    progress == null ? null : new Action<long, long?>((received, total) => progress(received, total, false)),
                    cancellation)).ConfigureAwait(false);
                if (progress != null) progress(release.Size, release.Size, true);
                await Task.Run(() =>
                {
                    if (new FileInfo(temporary).Length != release.Size || sha256 != release.Sha256)
                        throw new InvalidDataException(UiLocale.Text("下载的语言补丁校验失败，请重试。"));
                    ValidateArchive(temporary);
                    string suffix = Suffix(language);
                    Common.Commit(temporary, Path.Combine(data, Live + "." + suffix));
                    File.WriteAllText(Path.Combine(data, "version_zh_cn_" + suffix), release.Version);
                    var verified = Record();
                    verified[language] = new Dictionary<string, object> { { "version", release.Version }, { "sha256", release.Sha256 } };
                    Common.WriteJson(record, verified);
                }).ConfigureAwait(false);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Runs a server request with a timeout. Network errors and timeouts become IOException,
        /// which the callers catch and show.
        /// </summary>
        private static async Task<T> Server<T>(TimeSpan timeout, Func<CancellationToken, Task<T>> work)
        {
            using (var cancellation = new CancellationTokenSource(timeout))
            {
                try { return await work(cancellation.Token).ConfigureAwait(false); }
                catch (HttpRequestException error) { throw new IOException(UiLocale.Text("无法连接语言补丁服务器：") + error.GetBaseException().Message, error); }
                catch (OperationCanceledException error) { throw new IOException(UiLocale.Text("语言补丁服务器响应超时。"), error); }
            }
        }
    }
}
