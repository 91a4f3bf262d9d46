// Stand-in for the distribution server (ZALRINEX_DISTRIBUTION_URL, http://203.0.113.10:3001, and its
// presence socket on port 8000 of the same host), as far as the launcher uses it: the language patch
// check and update (LanguagePatches), the launcher update feed (Updates.Check), the community content
// that LauncherWindow.PublicContent relays, the online orchard and the online count
// (LauncherWindow.Presence). It is not that server: it has no routes and no answers of its own. It
// serves the files of the folder given at its start on 127.0.0.1: a GET of a path answers the file at
// that path below the folder, with a content type from the extension, and anything else is a 404. On
// /presence of the presence port it takes WebSocket connections and sends every connected client
// {"action":"online","body":N}, N the number of presence sockets connected now, at each connect and
// each change. Mono's HttpListener never completes a WebSocket upgrade, so that side is a TcpListener
// with the handshake and frames of RFC 6455. Tests host it in-process; Main runs it on its own:
//   mono DistributionServer.exe FOLDER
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

namespace BraraVex.Stubs
{
    internal sealed class DistributionServer
    {
        private static readonly Encoding Latin = Encoding.GetEncoding(28591);
        private readonly string folder;
        private readonly int port, presencePort;
        private readonly HttpListener files = new HttpListener();
        private readonly List<Client> clients = new List<Client>();
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private TcpListener presence;
        private Task serving, accepting;

        private sealed class Client { public TcpClient Socket; public NetworkStream Stream; }

        /// <summary>Each request as "METHOD path" with the status it was answered with.</summary>
        public event Action<string, int> Served;

        /// <summary>The number of presence sockets, at each connect and each change.</summary>
        public event Action<int> Online;

        /// <summary>Serves folder on port; the presence socket listens on presencePort (0: any free port).</summary>
        public DistributionServer(string folder, int port, int presencePort = 8000)
        {
            this.folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            this.port = port;
            this.presencePort = presencePort;
        }

        public void Start()
        {
            files.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            files.Start();
            // No ReuseAddress: under Mono it lets a second server share a port that is in use.
            presence = new TcpListener(IPAddress.Loopback, presencePort);
            presence.Start();
            serving = Task.Run(() => Accept(files.GetContextAsync, Answer));
            accepting = Task.Run(() => Accept(presence.AcceptTcpClientAsync, socket => { _ = Converse(socket); }));
        }

        public void Stop()
        {
            if (stopping.IsCancellationRequested) return;
            stopping.Cancel();
            if (files.IsListening) files.Close();
            presence?.Stop();
            try { Task.WaitAll(new[] { serving, accepting }.Where(task => task != null).ToArray(), TimeSpan.FromSeconds(5)); }
            catch (AggregateException) { }
        }

        /// <summary>Takes what accept gives until the server stops, and serves each on a task of its own.</summary>
        private async Task Accept<T>(Func<Task<T>> accept, Action<T> serve)
        {
            while (!stopping.IsCancellationRequested)
            {
                T next;
                try { next = await accept().ConfigureAwait(false); }
                catch (Exception) when (stopping.IsCancellationRequested) { return; }
                catch (Exception error) when (error is HttpListenerException || error is SocketException) { continue; }
                _ = Task.Run(() => serve(next));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            try
            {
                // A new connection per request, so that no pooled connection outlives a stopped server.
                response.KeepAlive = false;
                string file = context.Request.HttpMethod == "GET" ? Find(path) : null;
                response.StatusCode = file != null ? 200 : context.Request.HttpMethod == "GET" ? 404 : 405;
                if (file != null)
                    using (FileStream input = File.OpenRead(file))
                    {
                        string extension = Path.GetExtension(file).ToLowerInvariant();
                        response.ContentType = extension == "" ? "application/json; charset=utf-8" :
                            extension == ".webp" ? "image/webp" : System.Web.MimeMapping.GetMimeMapping(file);
                        response.ContentLength64 = input.Length;
                        input.CopyTo(response.OutputStream);
                    }
                Served?.Invoke(context.Request.HttpMethod + " " + path, response.StatusCode);
                response.Close();
            }
            catch (Exception error) when (error is IOException || error is HttpListenerException ||
                error is UnauthorizedAccessException || error is ObjectDisposedException) { response.Abort(); }
        }

        /// <summary>The file at path below the folder, or null for a path outside it, a folder or a missing file.</summary>
        private string Find(string path)
        {
            string full;
            try { full = Path.GetFullPath(Path.Combine(folder, path.TrimStart('/'))); }
            catch (Exception error) when (error is ArgumentException || error is NotSupportedException || error is IOException) { return null; }
            return full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full) ? full : null;
        }

        private async Task Converse(TcpClient socket)
        {
            Client client = new Client { Socket = socket, Stream = socket.GetStream() };
            // Closing ends any pending read.
            using (socket)
            using (stopping.Token.Register(socket.Close))
            {
                try
                {
                    if (!await Handshake(client.Stream).ConfigureAwait(false)) return;
                    Change(client, true);
                    try { while (await Frame(client).ConfigureAwait(false)) { } }
                    finally { Change(client, false); }
                }
                catch (Exception error) when (error is IOException || error is SocketException || error is ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Reads the request up to its empty line. A GET of /presence with an Upgrade to websocket and a
        /// Sec-WebSocket-Key is answered with 101 and the key's accept value; any other request with
        /// 404 (another path) or 400, and false.
        /// </summary>
        private static async Task<bool> Handshake(NetworkStream stream)
        {
            string[] start = (await ReadLine(stream).ConfigureAwait(false)).Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line; (line = await ReadLine(stream).ConfigureAwait(false)).Length > 0;)
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string key, upgrade;
            bool found = start.Length == 3 && start[0] == "GET" && start[1].Split('?')[0] == "/presence";
            bool accepted = found && headers.TryGetValue("Sec-WebSocket-Key", out key) && headers.TryGetValue("Upgrade", out upgrade) &&
                upgrade.IndexOf("websocket", StringComparison.OrdinalIgnoreCase) >= 0;
            string reply = !found ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n" :
                !accepted ? "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n" :
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " +
                Accept(headers["Sec-WebSocket-Key"]) + "\r\n\r\n";
            byte[] bytes = Latin.GetBytes(reply);
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            return accepted;
        }

        /// <summary>base64(SHA-1(key + the GUID of RFC 6455)).</summary>
        private static string Accept(string key)
        {
            using (SHA1 sha1 = SHA1.Create())
                return Convert.ToBase64String(sha1.ComputeHash(Latin.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        }

        /// <summary>
        /// Adds or removes a client and sends every connected client the count, all under one lock so
        /// that the counts arrive in the order of the changes. A client that cannot be written to is
        /// closed; its reader then removes it.
        /// </summary>
        private void Change(Client client, bool connected)
        {
            lock (clients)
            {
                if (connected) clients.Add(client);
                else if (!clients.Remove(client)) return;
                byte[] message = Encoding.UTF8.GetBytes("{\"action\":\"online\",\"body\":" + clients.Count.ToString(CultureInfo.InvariantCulture) + "}");
                foreach (Client each in clients)
                    try { Send(each, 1, message); }
                    catch (Exception error) when (error is IOException || error is ObjectDisposedException) { each.Socket.Close(); }
                Online?.Invoke(clients.Count);
            }
        }

        /// <summary>
        /// Reads one client frame (masked, shorter than 126 bytes, as the launcher sends them): a close
        /// is answered with a close of the same status (and false, the client is gone); other frames
        /// are read and dropped.
        /// </summary>
        private static async Task<bool> Frame(Client client)
        {
            byte[] header = await ReadExact(client.Stream, 2).ConfigureAwait(false);
            int length = header[1] & 127;
            if ((header[1] & 128) == 0 || length >= 126) throw new IOException("Not a client frame.");
            byte[] mask = await ReadExact(client.Stream, 4).ConfigureAwait(false);
            byte[] payload = await ReadExact(client.Stream, length).ConfigureAwait(false);
            for (int index = 0; index < payload.Length; index++) payload[index] ^= mask[index % 4];
            if ((header[0] & 15) != 8) return true;
            Send(client, 8, payload.Take(2).ToArray());
            return false;
        }

        /// <summary>One unmasked final frame; payloads shorter than 126 bytes.</summary>
        private static void Send(Client client, int opcode, byte[] payload)
        {
            byte[] frame = new byte[2 + payload.Length];
            frame[0] = (byte)(0x80 | opcode);
            frame[1] = (byte)payload.Length;
            payload.CopyTo(frame, 2);
            lock (client) client.Stream.Write(frame, 0, frame.Length);
        }

        private static async Task<string> ReadLine(Stream stream)
        {
            List<byte> line = new List<byte>();
            for (byte[] one = new byte[1]; line.Count == 0 || line[line.Count - 1] != '\n';)
            {
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0) throw new IOException("No request line.");
                line.Add(one[0]);
            }
            return Latin.GetString(line.ToArray()).TrimEnd('\r', '\n');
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

        public static int Main(string[] args)
        {
            const int port = 3001;
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: mono DistributionServer.exe FOLDER   (FOLDER: an existing folder to serve)");
                return 2;
            }
            DistributionServer server = new DistributionServer(args[0], port);
            server.Served += (request, status) => Console.WriteLine("{0}: {1}", request, status);
            server.Online += count => Console.WriteLine("presence: {0} connected", count);
            try { server.Start(); }
            catch (Exception error) when (error is HttpListenerException || error is SocketException) { Console.Error.WriteLine(error.Message); return 1; }
            Console.WriteLine("Distribution server stand-in serving {0} on http://127.0.0.1:{1}, presence on ws://127.0.0.1:8000/presence. Ctrl+C stops it.",
                server.folder, port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
