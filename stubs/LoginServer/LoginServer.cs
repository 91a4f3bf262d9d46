// Stand-in for the game's login server (login.us.wizard101.com, port 12000), as far as the launcher's
// login (GameLaunch.SignIn) uses it. It is not the game's server: it knows only the accounts it was
// started with (name, password, channel), listens on 127.0.0.1 only, and answers one authentication
// per connection. It sends the server hello (sid at 4, seconds at 10, milliseconds at 14), reads the
// client hello and the authentication frame, decodes the credentials the way the client encodes them,
// and answers with a user id and an encoded session, or with a refusal. A login through the other
// channel than the account's (a Steam ticket present or missing) is refused naming
// AccountClientMismatch; a Steam ticket is accepted only when it is the steam_api64 stand-in's (it
// starts with the Steam id followed by ':'). Tests host it in-process; Main runs it on its own:
//   mono LoginServer.exe name:password:channel ...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace BraraVex.Stubs
{
    internal sealed class LoginServer
    {
        public const uint WrongCredentials = 0x101, ChannelMismatch = 0x102, TicketRefused = 0x103;
        private static readonly Encoding Latin = Encoding.GetEncoding(28591);
        private readonly int port;
        private readonly List<Account> accounts = new List<Account>();
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private readonly object gate = new object();
        private TcpListener listener;
        private Task accepting;
        private Login last;

        public sealed class Account { public string Name, Password, Channel; public ulong UserId; }

        /// <summary>What one authentication carried and how it was answered. Ticket is the Steam
        /// ticket as Latin-1 text, or null when the login carried none.</summary>
        public sealed class Login { public string Name, Channel, Ticket, Session; public uint Result; public ulong UserId; }

        public event Action<Login> Answered;

        /// <summary>Each account is "name:password:channel"; the password is what lies between the
        /// first and the last ':', and the channel is official or steam.</summary>
        public LoginServer(int port, params string[] accounts)
        {
            this.port = port;
            foreach (string text in accounts)
            {
                int first = text.IndexOf(':'), lastColon = text.LastIndexOf(':');
                string channel = lastColon > first ? text.Substring(lastColon + 1) : "";
                if (first < 1 || (channel != "official" && channel != "steam"))
                    throw new ArgumentException("An account is name:password:channel, channel official or steam: " + text);
                this.accounts.Add(new Account
                {
                    Name = text.Substring(0, first), Password = text.Substring(first + 1, lastColon - first - 1),
                    Channel = channel, UserId = 100001 + (ulong)this.accounts.Count
                });
            }
        }

        public Login Last { get { lock (gate) return last; } }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            accepting = Task.Run(Accept);
        }

        public void Stop()
        {
            stopping.Cancel();
            listener?.Stop();
            try { accepting?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        }

        private async Task Accept()
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) when (stopping.IsCancellationRequested) { return; }
                catch (SocketException) { continue; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            // Closing the socket ends any pending read.
            using (client)
            using (stopping.Token.Register(client.Close))
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] random = new byte[4];
                    using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
                    uint sid = BitConverter.ToUInt32(random, 0) | 1;
                    long milliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    uint seconds = (uint)(milliseconds / 1000), millis = (uint)(milliseconds % 1000);
                    byte[] hello = new byte[100];
                    BitConverter.GetBytes(sid).CopyTo(hello, 4);
                    BitConverter.GetBytes(seconds).CopyTo(hello, 10);
                    BitConverter.GetBytes(millis).CopyTo(hello, 14);
                    await WriteFrame(stream, hello).ConfigureAwait(false);
                    // The client hello echoes the low 16 bits of sid at 18.
                    byte[] clientHello = await ReadFrame(stream).ConfigureAwait(false);
                    if (clientHello.Length < 20 || BitConverter.ToUInt16(clientHello, 18) != (ushort)sid) return;
                    Login login = Authenticate(await ReadFrame(stream).ConfigureAwait(false), sid, seconds, millis);
                    if (login == null) return;
                    lock (gate) last = login;
                    Answered?.Invoke(login);
                    await WriteFrame(stream, Reply(login, sid, seconds, millis)).ConfigureAwait(false);
                }
                catch (Exception error) when (error is IOException || error is SocketException || error is ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// The frame is prefix, 7, 27, ushort L, ushort E, encoded credentials (E bytes), rest, where L
        /// counts everything after itself plus one. The prefix length is found from that, so no
        /// template is needed. Returns null when the frame has no such layout.
        /// </summary>
        private Login Authenticate(byte[] frame, uint sid, uint seconds, uint millis)
        {
            int start = -1;
            for (int index = 0; index + 6 <= frame.Length && start < 0; index++)
                if (frame[index] == 7 && frame[index + 1] == 27 && BitConverter.ToUInt16(frame, index + 2) == frame.Length - index - 1)
                    start = index;
            if (start < 0) return null;
            int length = BitConverter.ToUInt16(frame, start + 4);
            if (start + 6 + length > frame.Length) return null;
            byte[] encoded = frame.Skip(start + 6).Take(length).ToArray();
            byte[] rest = frame.Skip(start + 6 + length).ToArray();
            Transform(encoded, sid, seconds, millis);
            // The credentials are "sid name hash": the name may hold spaces, the hash (base64) not.
            string text = Latin.GetString(encoded);
            int first = text.IndexOf(' '), lastSpace = text.LastIndexOf(' ');
            if (first < 1 || lastSpace <= first || text.Substring(0, first) != sid.ToString(CultureInfo.InvariantCulture)) return null;
            string name = text.Substring(first + 1, lastSpace - first - 1), hash = text.Substring(lastSpace + 1);
            string steamId;
            byte[] ticket = Ticket(rest, out steamId);
            Login login = new Login { Name = name, Channel = ticket == null ? "official" : "steam", Ticket = ticket == null ? null : Latin.GetString(ticket) };
            Account account = accounts.FirstOrDefault(row => string.Equals(row.Name, name, StringComparison.OrdinalIgnoreCase) &&
                ClientHash(row.Password, sid, seconds, millis) == hash);
            if (account == null) login.Result = WrongCredentials;
            else if (account.Channel != login.Channel) login.Result = ChannelMismatch;
            else if (ticket != null && !login.Ticket.StartsWith(steamId + ":", StringComparison.Ordinal)) login.Result = TicketRefused;
            else
            {
                byte[] session = new byte[16];
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(session);
                login.UserId = account.UserId;
                login.Session = BitConverter.ToString(session).Replace("-", "");
            }
            return login;
        }

        /// <summary>
        /// A Steam login's rest holds the Steam id (a 2-byte length 17, then 17 digits), right after it
        /// the ticket's 2-byte length, then the ticket. Returns null when there is no such ticket.
        /// </summary>
        private static byte[] Ticket(byte[] rest, out string steamId)
        {
            steamId = null;
            for (int index = 0; index + 21 <= rest.Length; index++)
            {
                if (BitConverter.ToUInt16(rest, index) != 17 || !rest.Skip(index + 2).Take(17).All(value => value >= '0' && value <= '9')) continue;
                int length = BitConverter.ToUInt16(rest, index + 19);
                if (length == 0 || index + 21 + length > rest.Length) continue;
                steamId = Latin.GetString(rest, index + 2, 17);
                return rest.Skip(index + 21).Take(length).ToArray();
            }
            return null;
        }

        /// <summary>
        /// The result frame: 7 and 14 at 4 and 5, the result at 8, the user id at 12, and at 20 the
        /// length of what follows at 22: the session encoded like the credentials, or for a refusal
        /// the reason as plain text.
        /// </summary>
        private static byte[] Reply(Login login, uint sid, uint seconds, uint millis)
        {
            byte[] data;
            if (login.Result == 0) { data = Encoding.ASCII.GetBytes(login.Session); Transform(data, sid, seconds, millis); }
            else data = Encoding.ASCII.GetBytes(login.Result == ChannelMismatch ? "AccountClientMismatch" :
                login.Result == TicketRefused ? "SteamTicketRefused" : "InvalidCredentials");
            byte[] reply = new byte[22 + data.Length];
            reply[4] = 7; reply[5] = 14;
            BitConverter.GetBytes(login.Result).CopyTo(reply, 8);
            BitConverter.GetBytes(login.UserId).CopyTo(reply, 12);
            BitConverter.GetBytes((ushort)data.Length).CopyTo(reply, 20);
            data.CopyTo(reply, 22);
            return reply;
        }

        /// <summary>
        /// base64(SHA-512(base64(SHA-512(UTF-8 password)) + sid + seconds + millis as decimal text)),
        /// the inner text taken as Latin-1.
        /// </summary>
        private static string ClientHash(string password, uint sid, uint seconds, uint millis)
        {
            using (SHA512 sha512 = SHA512.Create())
            {
                string passwordHash = Convert.ToBase64String(sha512.ComputeHash(new UTF8Encoding(false).GetBytes(password)));
                string material = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{3}", passwordHash, sid, seconds, millis);
                return Convert.ToBase64String(sha512.ComputeHash(Latin.GetBytes(material)));
            }
        }

        /// <summary>
        /// Twofish in output feedback, so the same call encodes and decodes. The 32-byte key is 23..54
        /// with bytes 4,5,6 = sid bits 0,16,8; 8,9,12,13 = seconds bits 0,16,8,24; 14,15 = millis bits
        /// 0,8. The first feedback block is 182, 181, ... 167; each keystream block is the previous
        /// one encrypted again, and a last partial block uses the first bytes of its keystream.
        /// </summary>
        private static void Transform(byte[] bytes, uint sid, uint seconds, uint millis)
        {
            byte[] key = Enumerable.Range(23, 32).Select(value => (byte)value).ToArray();
            key[4] = (byte)sid; key[5] = (byte)(sid >> 16); key[6] = (byte)(sid >> 8);
            key[8] = (byte)seconds; key[9] = (byte)(seconds >> 16); key[12] = (byte)(seconds >> 8); key[13] = (byte)(seconds >> 24);
            key[14] = (byte)millis; key[15] = (byte)(millis >> 8);
            TwofishEngine twofish = new TwofishEngine();
            twofish.Init(true, new KeyParameter(key));
            byte[] feedback = Enumerable.Range(0, 16).Select(value => (byte)(182 - value)).ToArray();
            for (int offset = 0; offset < bytes.Length; offset += 16)
            {
                byte[] block = new byte[16];
                twofish.ProcessBlock(feedback, 0, block, 0);
                for (int index = 0; index < Math.Min(16, bytes.Length - offset); index++) bytes[offset + index] ^= block[index];
                feedback = block;
            }
        }

        private static async Task<byte[]> ReadFrame(Stream stream)
        {
            byte[] header = await ReadExact(stream, 4).ConfigureAwait(false);
            if (header[0] != 13 || header[1] != 240) throw new IOException("Not a login frame.");
            return await ReadExact(stream, BitConverter.ToUInt16(header, 2)).ConfigureAwait(false);
        }

        private static async Task<byte[]> ReadExact(Stream stream, int length)
        {
            byte[] buffer = new byte[length];
            for (int offset = 0; offset < length;)
            {
                int read = await stream.ReadAsync(buffer, offset, length - offset).ConfigureAwait(false);
                if (read == 0) throw new IOException("The client disconnected.");
                offset += read;
            }
            return buffer;
        }

        /// <summary>Frames are 13, 240, the payload length (2 bytes, little-endian) and the payload.</summary>
        private static async Task WriteFrame(Stream stream, byte[] payload)
        {
            byte[] message = new byte[payload.Length + 4];
            message[0] = 13; message[1] = 240;
            BitConverter.GetBytes(checked((ushort)payload.Length)).CopyTo(message, 2);
            payload.CopyTo(message, 4);
            await stream.WriteAsync(message, 0, message.Length).ConfigureAwait(false);
        }

        public static int Main(string[] args)
        {
            const int port = 12000;
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: mono LoginServer.exe name:password:channel ...   (channel: official or steam)");
                return 2;
            }
            LoginServer server;
            try { server = new LoginServer(port, args); }
            catch (ArgumentException error) { Console.Error.WriteLine(error.Message); return 2; }
            server.Answered += login => Console.WriteLine("{0} via {1}: result 0x{2:x}{3}", login.Name, login.Channel, login.Result,
                login.Ticket == null ? "" : ", ticket " + login.Ticket);
            try { server.Start(); }
            catch (SocketException error) { Console.Error.WriteLine(error.Message); return 1; }
            Console.WriteLine("Login server stand-in listening on 127.0.0.1:{0} for {1}. Ctrl+C stops it.", port,
                string.Join(", ", server.accounts.Select(account => account.Name + " (" + account.Channel + ")")));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
