/*
 * Signs an account in to the game's login server over a length-framed TCP exchange, then starts
 * the game client with the returned user ID and session token. Wizard checks the input and picks
 * the channel, then hands off to ConnectAndLaunch. ConnectAndLaunch connects under a timeout, runs
 * SignIn, and passes the result through WizardArguments to Run. SignIn fills a per-channel JSON
 * template with live timing values, the machine ID kept by MachineId, an encrypted credential and,
 * on Steam, a fresh ticket. A separate path starts the game through Steam after language patches
 * are applied, and Quote and ParseArguments follow Windows command-line rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Microsoft.Win32;

namespace BraraVex
{
    internal static class GameLaunch
    {
        /// <summary>
        /// The login host can be replaced through an environment variable, while the port is fixed;
        /// WizardArguments passes both to the client as well.
        /// </summary>
        private static readonly string LoginHost = Environment.GetEnvironmentVariable("ZALRINEX_LOGIN_HOST") ?? "login.us.wizard101.com";
        private const int LoginPort = 12000;
        /// <summary>
        /// Code page 28591 maps each char from 0 to 255 to exactly one byte, which is why Wizard
        /// rejects names with chars above 255 and why the machine ID can be copied into the
        /// template byte for byte.
        /// </summary>
        private static readonly Encoding Latin = Encoding.GetEncoding(28591);
        /// <summary>
        /// Lets only one Steam session be open at a time across concurrent Wizard calls;
        /// MachineLock likewise keeps reads and writes of the machine-id file from overlapping.
        /// </summary>
        private static readonly SemaphoreSlim SteamLock = new SemaphoreSlim(1);
        private static readonly object MachineLock = new object();

        /// <summary>
        /// Used by ParseArguments to split text with the rules Windows applies to a program's
        /// arguments; the returned block must be released with LocalFree.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CommandLineToArgvW(string command, out int count);
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        public static string WizardClient(string root) { return Client(root, "WizardGraphicalClient.exe"); }
        public static string PirateClient(string root) { return Client(root, "Pirate.exe"); }

        /// <summary>
        /// Throws for an empty or relative root before touching the disk, and throws for a missing
        /// executable under the root's Bin folder.
        /// </summary>
        private static string Client(string root, string file)
        {
            if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(root))
                throw new InvalidOperationException(UiLocale.Text("请先在设置中选择游戏目录。"));
            string path = Path.Combine(root, "Bin", file);
            if (!File.Exists(path))
                throw new FileNotFoundException(UiLocale.Text("游戏目录中没有找到 ") + file + "。");
            return path;
        }

        /// <summary>
        /// Any exception from building the path, such as invalid characters in root, counts as not
        /// a game folder instead of propagating.
        /// </summary>
        public static bool IsWizardRoot(string root)
        {
            try { return !string.IsNullOrEmpty(root) && File.Exists(Path.Combine(root, "Bin", "WizardGraphicalClient.exe")); }
            catch { return false; }
        }

        /// <summary>
        /// Reloads the ID from machine-id.json when the file holds a parseable uuid and a part2 of
        /// exactly 32 uppercase hex digits, and treats a corrupt file like an empty one. Otherwise
        /// the UUID comes from the registry value when it parses, else from a new GUID, and a fresh
        /// random suffix is generated and saved. The ID therefore changes only when the file is
        /// lost or invalid.
        /// </summary>
        private static string MachineId(string directory)
        {
            lock (MachineLock)
            {
                string path = Path.Combine(directory, "machine-id.json");
                if (File.Exists(path))
                {
                    IDictionary<string, object> saved;
                    try { saved = Common.Object(Common.Json().DeserializeObject(File.ReadAllText(path))); }
                    catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) { saved = new Dictionary<string, object>(); }
                    Guid parsed; string part2 = Common.Text(saved, "part2");
                    if (Guid.TryParse(Common.Text(saved, "uuid"), out parsed) && Regex.IsMatch(part2, "^[0-9A-F]{32}$"))
                        return parsed.ToString("B").ToUpperInvariant() + ":{" + part2 + "}";
                }
                Guid uuid;
                if (!Guid.TryParse(Registry.GetValue("HKEY_CURRENT_USER\\Software\\KingsIsle", "UUID", "") as string, out uuid))
                    uuid = Guid.NewGuid();
                byte[] bytes = new byte[16];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                string suffix = Common.Hex(bytes).ToUpperInvariant();
                Common.WriteJson(path, new
                {
                    uuid = uuid.ToString("D"),
                    part2 = suffix
                });
                // Format B wraps the GUID in braces, giving 38 characters; with the colon, the
                // braces and 32 digits the whole ID is 73 characters, the length the pattern in
                // SignIn matches.
                return uuid.ToString("B").ToUpperInvariant() + ":{" + suffix + "}";
            }
        }

        /// <summary>
        /// Names must be 1 to 256 chars with no control chars and none above 255, because SignIn
        /// encodes them one byte per char. Passwords are hashed as UTF-8, so they must be 1 to 1024
        /// chars long and may not contain control chars. The root is checked first, so a missing
        /// client fails before any network work.
        /// </summary>
        public static async Task Wizard(string root, string directory, string name, string password, string channel, bool steamMode)
        {
            string exe = WizardClient(root);
            if (string.IsNullOrEmpty(password) || name.Length == 0 || name.Length > 256 || password.Length > 1024 ||
                name.Any(c => char.IsControl(c) || c > 255) || password.Any(char.IsControl))
                throw new ArgumentException(UiLocale.Text("账号或密码格式无效，请检查后重试。"));
            if (channel == "steam")
            {
                // Releasing in finally keeps a failed Steam sign-in from blocking later ones; the
                // session is disposed inside the worker task once the client has started or the
                // attempt has failed.
                await SteamLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    await Task.Run(async () =>
                    {
                        using (SteamSession steam = SteamSession.Open())
                            await ConnectAndLaunch(exe, directory, name, password, channel, steamMode, steam)
                                .ConfigureAwait(false);
                    }).ConfigureAwait(false);
                }
                finally
                {
                    SteamLock.Release();
                }
            }
            else if (channel == "official")
            {
                await Task.Run(() => ConnectAndLaunch(exe, directory, name, password, channel, steamMode, null))
                    .ConfigureAwait(false);
            }
            else
            {
                throw new ArgumentException(UiLocale.Text("未知的账号渠道。"));
            }
        }

        /// <summary>
        /// Each argument is quoted separately and joined with spaces, and the game starts in its
        /// own folder without the shell. The process handle is released at once, so this returns as
        /// soon as the process exists and does not wait for it.
        /// </summary>
        public static void Run(string exe, IEnumerable<string> arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(exe, string.Join(" ", arguments.Select(Quote)));
            start.WorkingDirectory = Path.GetDirectoryName(exe); start.UseShellExecute = false;
            using (Process process = Process.Start(start))
                if (process == null) throw new InvalidOperationException(UiLocale.Text("游戏进程未启动。"));
        }

        internal static async Task WizardThroughSteam(
            string steamRoot,
            LanguagePatches patches,
            string language,
            bool offline,
            Action<string> openUri)
        {
            string root = SteamLibrary.FindWizard(steamRoot);
            // File and access errors are rethrown with the game folder in the message, so the user
            // can see which directory failed.
            try
            {
                await patches.Activate(root, language, offline);
            }
            catch (Exception ex) when (
                ex is IOException || ex is InvalidOperationException ||
                ex is UnauthorizedAccessException)
            {
                throw new InvalidOperationException(
                    UiLocale.Text("Steam 游戏目录：") + root +
                    Environment.NewLine + ex.Message,
                    ex);
            }
            // If no handler for the steam URI can be started, this falls back to running steam.exe
            // from steamRoot with -applaunch and the same app ID.
            try { openUri("steam://run/" + SteamLibrary.WizardAppId); }
            catch (Win32Exception) { Run(Path.Combine(steamRoot, "steam.exe"), new[] { "-applaunch", SteamLibrary.WizardAppId }); }
        }

        // Quote only the command-line parameters; never reconstruct a
        // complete command line. This follows the CommandLineToArgvW rules.
        internal static string Quote(string text)
        {
            // Arguments without whitespace or quotes pass unchanged; empty text still gets quotes
            // so it survives as an empty argument.
            if (text.Length != 0 && !text.Any(c => char.IsWhiteSpace(c) || c == '"')) return text;
            StringBuilder result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char value in text)
            {
                // Backslashes matter only before a quote: a run of n backslashes before a quote
                // becomes 2n+1 so the quote stays literal, while elsewhere the run is copied as
                // is; for example, say "hi" becomes "say \"hi\"".
                if (value == '\\') slashes++;
                else { result.Append('\\', value == '"' ? slashes * 2 + 1 : slashes).Append(value); slashes = 0; }
            }
            // Trailing backslashes are doubled because the closing quote follows them; for
            // example, a b\ becomes "a b\\".
            return result.Append('\\', slashes * 2).Append('"').ToString();
        }

        public static string[] ParseArguments(string args)
        {
            int count;
            // A dummy program name is prepended because CommandLineToArgvW parses the first token
            // by different rules; index 0 is skipped below.
            IntPtr pointer = CommandLineToArgvW("game " + args, out count);
            if (pointer == IntPtr.Zero)
                throw new InvalidOperationException(UiLocale.Text("启动参数格式无效。"));
            try
            {
                string[] result = new string[Math.Max(0, count - 1)];
                for (int index = 1; index < count; index++)
                {
                    string value = Marshal.PtrToStringUni(Marshal.ReadIntPtr(pointer, index * IntPtr.Size));
                    // -ST is dropped in any letter case, since WizardArguments adds it from
                    // steamMode; the slots left null are filtered out on return.
                    if (!string.Equals(value, "-ST", StringComparison.OrdinalIgnoreCase)) result[index - 1] = value;
                }
                return result.Where(value => value != null).ToArray();
            }
            finally { LocalFree(pointer); }
        }

        private static async Task ConnectAndLaunch(string exe, string directory, string name, string password, string channel, bool steamMode, SteamSession steam)
        {
            // After 22 seconds the registration closes the socket, which makes a pending connect,
            // read or write fail. The filter turns any such failure into a TimeoutException, while
            // failures before the deadline propagate unchanged.
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(22)))
            using (TcpClient client = new TcpClient())
            using (CancellationTokenRegistration cancel = timeout.Token.Register(client.Close))
            {
                try
                {
                    await client.ConnectAsync(LoginHost, LoginPort).ConfigureAwait(false);
                    using (NetworkStream stream = client.GetStream())
                    {
                        // The client is launched only after SignIn returns a user ID and session;
                        // the connection is closed when this block ends, after the process has
                        // started.
                        var session = await SignIn(
                            stream,
                            channel,
                            MachineId(directory),
                            name,
                            password,
                            steam).ConfigureAwait(false);
                        Run(exe, WizardArguments(channel, steamMode, session.Item1, session.Item2, name));
                    }
                }
                catch (Exception) when (timeout.IsCancellationRequested)
                {
                    throw new TimeoutException(UiLocale.Text("连接游戏登录服务超时。"));
                }
            }
        }

        /// <summary>
        /// For example, an official account with steamMode off, user 42, session abc and name bob
        /// yields -L host 12000 -A en-US -PT 60 -U ..42 abc bob. steamMode adds -ST, and either
        /// steamMode or the steam channel replaces -PT 60 with -P 0 -PT 0.
        /// </summary>
        internal static List<string> WizardArguments(string channel, bool steamMode, ulong userId, string session, string name)
        {
            List<string> arguments = new List<string>
            {
                "-L", LoginHost, LoginPort.ToString(CultureInfo.InvariantCulture), "-A", "en-US"
            };
            if (steamMode) arguments.Add("-ST");
            if (steamMode || channel == "steam") arguments.AddRange(new[] { "-P", "0", "-PT", "0" }); else arguments.AddRange(new[] { "-PT", "60" });
            arguments.AddRange(new[] { "-U", ".." + userId.ToString(CultureInfo.InvariantCulture), session, name });
            return arguments;
        }

        internal static async Task<Tuple<ulong, string>> SignIn(Stream stream, string channel, string machine, string name, string password, SteamSession steam)
        {
            // Templates live in a game folder beside the application and are named after the
            // channel, so each channel needs its own file with hex fields hello, prefix and rest,
            // plus ticketOffset and steamId for Steam.
            string templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game", channel + "_template.json");
            IDictionary<string, object> template = Common.Object(Common.Json().DeserializeObject(File.ReadAllText(templatePath)));
            byte[] hello = Common.Unhex(Common.Text(template, "hello"));
            byte[] prefix = Common.Unhex(Common.Text(template, "prefix"));
            byte[] rest = Common.Unhex(Common.Text(template, "rest"));
            byte[] serverHello = await ReadFrame(stream).ConfigureAwait(false);
            // Frames shorter than 100 bytes are rejected before the fixed offsets below are read.
            if (serverHello.Length < 100) throw new InvalidDataException(UiLocale.Text("游戏服务器返回了无效的登录握手。"));
            // Offsets match the client protocol; sid, time, and millisecond
            // values are little-endian.
            uint sid = BitConverter.ToUInt32(serverHello, 4);
            uint seconds = BitConverter.ToUInt32(serverHello, 10), millis = BitConverter.ToUInt32(serverHello, 14);
            long milliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The template hello is patched in place with the current Unix time, split into
            // seconds and milliseconds, and with the low 16 bits of the server's sid before it is
            // sent back.
            BitConverter.GetBytes((uint)(milliseconds / 1000)).CopyTo(hello, 10);
            BitConverter.GetBytes((uint)(milliseconds % 1000)).CopyTo(hello, 14);
            BitConverter.GetBytes((ushort)sid).CopyTo(hello, 18);
            await WriteFrame(stream, hello).ConfigureAwait(false);
            // The credential text is sid, name and ClientHash separated by spaces. It is encoded
            // one byte per char and then encrypted with Transform, keyed by the server's sid and
            // time, so it differs on every connection.
            byte[] encoded = Latin.GetBytes(sid.ToString(CultureInfo.InvariantCulture) + " " + name + " " + ClientHash(password, sid, seconds, millis));
            Transform(encoded, sid, seconds, millis);
            // The machine ID replaces the template's own ID only when one is found with the same
            // length, so rest keeps its size; otherwise the template's ID is sent as is.
            Match uuidText = Regex.Match(Latin.GetString(rest), @"\{[0-9a-fA-F-]{36}\}:\{[0-9a-fA-F]{32}\}");
            if (uuidText.Success && uuidText.Length == machine.Length)
                Latin.GetBytes(machine).CopyTo(rest, uuidText.Index);

            // For Steam, the template's identity and ticket are swapped for the live session's;
            // any layout mismatch throws from InsertSteamTicket.
            if (steam != null)
            {
                int ticketOffset = Convert.ToInt32(
                    Common.Get(template, "ticketOffset"),
                    CultureInfo.InvariantCulture);
                rest = InsertSteamTicket(
                    rest,
                    ticketOffset,
                    Common.Text(template, "steamId"),
                    steam.Id,
                    steam.Ticket);
            }
            await WriteAuthentication(stream, prefix, encoded, rest).ConfigureAwait(false);
            // Up to 30 frames are read. Frames shorter than 22 bytes, or without the expected
            // bytes at offsets 4 and 5, are skipped, and if none matches, the sign-in fails.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                byte[] response = await ReadFrame(stream).ConfigureAwait(false);
                if (response.Length >= 22 && response[4] == 7 && response[5] == 14)
                {
                    // Authentication result and session length are little-endian.
                    uint result = BitConverter.ToUInt32(response, 8);
                    if (result != 0)
                    {
                        // A rejection whose bytes contain the text AccountClientMismatch gets its
                        // own exception type; any other nonzero result is reported in hex.
                        if (Latin.GetString(response).IndexOf("AccountClientMismatch", StringComparison.OrdinalIgnoreCase) >= 0)
                            throw new AccountChannelMismatchException();
                        throw new InvalidOperationException(UiLocale.Text("游戏服务器拒绝登录（0x") + result.ToString("x") + "）。");
                    }
                    int length = BitConverter.ToUInt16(response, 20);
                    // The session length at offset 20 must be at least one and fit in the frame;
                    // the session bytes start at 22 and are decrypted with the same Transform,
                    // which undoes itself.
                    if (length < 1 || 22 + length > response.Length) throw new InvalidDataException(UiLocale.Text("游戏服务器没有返回有效会话。"));
                    byte[] data = response.Skip(22).Take(length).ToArray();
                    Transform(data, sid, seconds, millis);
                    string session = Encoding.ASCII.GetString(data).TrimEnd('\0');
                    ulong userId = BitConverter.ToUInt64(response, 12);
                    // After trailing NULs are trimmed, an empty session, a control char in it or a
                    // zero user ID from offset 12 all count as no valid session.
                    if (userId == 0 || session.Length == 0 || session.Any(char.IsControl))
                        throw new InvalidDataException(UiLocale.Text("游戏服务器没有返回有效会话。"));
                    return Tuple.Create(userId, session);
                }
            }
            throw new InvalidDataException(UiLocale.Text("游戏服务器没有返回登录结果。"));
        }

        /// <summary>
        /// rest holds a 16-bit identity length, the identity text, a 16-bit ticket length and the
        /// ticket, and ticketOffset points at the ticket bytes. The new identity must be as long as
        /// templateId, so only the ticket can change the array size. A layout that does not match
        /// throws SteamFallbackException before anything is copied.
        /// </summary>
        internal static byte[] InsertSteamTicket(
            byte[] rest,
            int ticketOffset,
            string templateId,
            ulong steamId,
            byte[] ticket)
        {
            byte[] identity = Latin.GetBytes(
                steamId.ToString(CultureInfo.InvariantCulture));
            // ticketOffset must leave room for both length fields and the identity, so
            // identityOffset - 2 below is never negative.
            if (identity.Length != templateId.Length ||
                ticket.Length == 0 || ticket.Length > ushort.MaxValue ||
                ticketOffset < templateId.Length + 4 ||
                ticketOffset > rest.Length)
                throw new SteamFallbackException(
                    "Steam 认证数据与当前游戏协议不兼容。");

            int ticketLengthOffset = ticketOffset - 2;
            // For example, with a 17-character templateId and ticketOffset 100, the ticket length
            // sits at 98, the identity at 81 and the identity length at 79.
            int identityOffset = ticketLengthOffset - templateId.Length;
            int oldTicketLength = BitConverter.ToUInt16(rest, ticketLengthOffset);
            int identityLength = BitConverter.ToUInt16(rest, identityOffset - 2);
            // The stored ticket must be nonempty and end within rest, and the stored identity must
            // match templateId in both length and text, which confirms that ticketOffset points at
            // the right place.
            if (oldTicketLength == 0 || oldTicketLength > rest.Length - ticketOffset ||
                identityLength != identity.Length ||
                Latin.GetString(rest, identityOffset, identityLength) != templateId)
                throw new SteamFallbackException(
                    "Steam 认证数据与当前游戏协议不兼容。");

            int tail = ticketOffset + oldTicketLength;
            // Bytes before the identity, including its length field, and bytes after the old
            // ticket are copied unchanged. For example, a 300-byte rest with a 200-byte ticket at
            // 100 and a new 150-byte ticket gives 250 bytes with an empty tail.
            byte[] result = new byte[rest.Length - oldTicketLength + ticket.Length];
            Buffer.BlockCopy(rest, 0, result, 0, identityOffset);
            identity.CopyTo(result, identityOffset);
            BitConverter.GetBytes((ushort)ticket.Length).CopyTo(result, ticketLengthOffset);
            ticket.CopyTo(result, ticketOffset);
            Buffer.BlockCopy(
                rest,
                tail,
                result,
                ticketOffset + ticket.Length,
                rest.Length - tail);
            return result;
        }

        /// <summary>
        /// The payload is prefix, two fixed bytes, a 16-bit total of the encoded and rest lengths
        /// plus 5, a 16-bit encoded length, then encoded and rest. BinaryWriter writes the lengths
        /// little-endian; for example, 120 encoded bytes and a 400-byte rest give 525. The checked
        /// casts throw OverflowException rather than wrapping when a length exceeds 65535.
        /// </summary>
        internal static async Task WriteAuthentication(Stream stream, byte[] prefix, byte[] encoded, byte[] rest)
        {
            using (MemoryStream buffer = new MemoryStream()) using (BinaryWriter payload = new BinaryWriter(buffer))
            {
                payload.Write(prefix); payload.Write((byte)7); payload.Write((byte)27);
                payload.Write(checked((ushort)(encoded.Length + rest.Length + 5)));
                payload.Write(checked((ushort)encoded.Length)); payload.Write(encoded); payload.Write(rest);
                await WriteFrame(stream, buffer.ToArray()).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Hashes the UTF-8 password with SHA-512, appends sid, seconds and millis as decimal
        /// digits with no separators to its Base64 text, then hashes again. With sid 12, seconds 34
        /// and millis 5, the appended text is 12345. Both hashes reuse one SHA512 instance.
        /// </summary>
        internal static string ClientHash(string password, uint sid, uint seconds, uint millis)
        {
            using (SHA512 sha512 = SHA512.Create())
            {
                string passwordHash = Convert.ToBase64String(sha512.ComputeHash(Common.Utf8.GetBytes(password)));
                string material = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{3}", passwordHash, sid, seconds, millis);
                return Convert.ToBase64String(sha512.ComputeHash(Latin.GetBytes(material)));
            }
        }

        /// <summary>
        /// Twofish in output feedback mode: each 16-byte keystream block is the encryption of the
        /// previous one and is XORed over the data in place, so applying this twice restores the
        /// input. A final partial block uses only the leading keystream bytes, and an empty array
        /// is left unchanged.
        /// </summary>
        internal static void Transform(byte[] bytes, uint sid, uint seconds, uint millis)
        {
            // The 32-byte key starts as a fixed sequence, and some positions are overwritten with
            // single bytes of sid, seconds and millis in the order written; both ends must use the
            // values from the server hello.
            byte[] key = Enumerable.Range(23, 32).Select(value => (byte)value).ToArray();
            key[4] = (byte)sid; key[5] = (byte)(sid >> 16); key[6] = (byte)(sid >> 8);
            key[8] = (byte)seconds; key[9] = (byte)(seconds >> 16); key[12] = (byte)(seconds >> 8); key[13] = (byte)(seconds >> 24);
            key[14] = (byte)millis; key[15] = (byte)(millis >> 8);

            TwofishEngine twofish = new TwofishEngine();
            twofish.Init(true, new KeyParameter(key));
            byte[] feedback = Enumerable.Range(0, 16).Select(value => (byte)(182 - value)).ToArray();
            byte[] block = new byte[16];
            for (int offset = 0; offset < bytes.Length; offset += 16)
            {
                twofish.ProcessBlock(feedback, 0, block, 0);
                for (int index = 0; index < Math.Min(16, bytes.Length - offset); index++) bytes[offset + index] ^= block[index];
                // Swapping reuses both buffers, so the block just produced becomes the next input
                // without a new allocation.
                byte[] previous = feedback; feedback = block; block = previous;
            }
        }

        /// <summary>
        /// Stream reads may return fewer bytes than asked, so this loops until the buffer is full;
        /// a zero-byte read means the peer closed the connection, and it throws instead of looping
        /// forever.
        /// </summary>
        private static async Task ReadExact(Stream stream, byte[] buffer)
        {
            for (int offset = 0; offset < buffer.Length;)
            {
                int read = await stream.ReadAsync(buffer, offset, buffer.Length - offset).ConfigureAwait(false);
                if (read == 0) throw new IOException(UiLocale.Text("游戏登录服务断开连接。"));
                offset += read;
            }
        }

        private static async Task<byte[]> ReadFrame(Stream stream)
        {
            byte[] header = new byte[4];
            await ReadExact(stream, header).ConfigureAwait(false);
            // A frame starts with two fixed marker bytes and a 16-bit payload length read with
            // BitConverter, so a payload holds at most 65535 bytes. A wrong marker throws, and a
            // zero length returns an empty array.
            if (header[0] != 13 || header[1] != 240) throw new InvalidDataException(UiLocale.Text("游戏登录消息格式有误。"));
            byte[] frame = new byte[BitConverter.ToUInt16(header, 2)];
            await ReadExact(stream, frame).ConfigureAwait(false);
            return frame;
        }

        private static async Task WriteFrame(Stream stream, byte[] frame)
        {
            // Mirrors ReadFrame: the header and payload go out in one write, and the checked cast
            // throws OverflowException for payloads above 65535 bytes.
            byte[] message = new byte[frame.Length + 4];
            message[0] = 13; message[1] = 240;
            BitConverter.GetBytes(checked((ushort)frame.Length)).CopyTo(message, 2);
            frame.CopyTo(message, 4);
            await stream.WriteAsync(message, 0, message.Length).ConfigureAwait(false);
        }
    }
}
