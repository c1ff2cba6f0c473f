// Stand-in for the Fleck WebSocket server, which NuGet does not serve here. It has only the members
// that scratch_link calls: a server on a ws:// address that hands each connection, with its request
// path, to a callback. It does the RFC 6455 handshake itself and hands the framing on to
// System.Net.WebSockets.WebSocketProtocol.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    /// <summary>
    /// Fleck's connection info also carries the origin, host, headers, cookies and client address;
    /// this one has only the request path.
    /// </summary>
    public interface IWebSocketConnectionInfo
    {
        string Path { get; }
    }

    /// <summary>
    /// Fleck's connection also has OnError and ping and pong members, which this one lacks.
    /// </summary>
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }

        Action OnClose { get; set; }

        Action<string> OnMessage { get; set; }

        Action<byte[]> OnBinary { get; set; }

        IWebSocketConnectionInfo ConnectionInfo { get; }

        Task Send(string message);

        Task Send(byte[] message);

        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        private readonly TcpListener _listener;

        public WebSocketServer(string location)
        {
            var uri = new Uri(location);
            _listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            _listener.Start();
            Task.Run(() => AcceptLoop(config));
        }

        private async Task AcceptLoop(Action<IWebSocketConnection> config)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                var _ = Task.Run(() => new WebSocketConnection(client).Run(config));
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    internal class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private readonly TcpClient _client;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private WebSocket _socket;

        public Action OnOpen { get; set; }

        public Action OnClose { get; set; }

        public Action<string> OnMessage { get; set; }

        public Action<byte[]> OnBinary { get; set; }

        public IWebSocketConnectionInfo ConnectionInfo => this;

        public string Path { get; private set; }

        internal WebSocketConnection(TcpClient client)
        {
            _client = client;
        }

        internal async Task Run(Action<IWebSocketConnection> config)
        {
            using (_client)
            {
                var stream = _client.GetStream();
                if (!await Handshake(stream))
                {
                    return;
                }

                _socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                config(this);
                OnOpen?.Invoke();
                try
                {
                    // Receive errors are dropped here, whereas Fleck reports them through OnError
                    // before closing.
                    await ReceiveLoop();
                }
                catch (Exception)
                {
                    // the peer went away without a close frame
                }
                OnClose?.Invoke();
            }
        }

        /// <summary>
        /// Reads the HTTP upgrade request and answers 101, or 400 when it is no WebSocket request.
        /// </summary>
        private async Task<bool> Handshake(Stream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                if (await stream.ReadAsync(one, 0, 1) == 0)
                {
                    return false;
                }
                head.Append((char)one[0]);
            }

            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var requestLine = lines[0].Split(' ');
            string key = null;
            foreach (var line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                {
                    key = line.Substring(colon + 1).Trim();
                }
            }

            string response;
            // Only the RFC 6455 key handshake is accepted, and Sec-WebSocket-Version and
            // subprotocols are ignored; Fleck also speaks older drafts and negotiates
            // subprotocols.
            if (requestLine.Length < 3 || requestLine[0] != "GET" || key == null)
            {
                response = "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n";
            }
            else
            {
                Path = requestLine[1];
                string accept;
                using (var sha1 = SHA1.Create())
                {
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
                }
                response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                    + "Sec-WebSocket-Accept: " + accept + "\r\n\r\n";
            }

            var bytes = Encoding.ASCII.GetBytes(response);
            await stream.WriteAsync(bytes, 0, bytes.Length);
            return Path != null;
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            while (true)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (_socket.State == WebSocketState.CloseReceived)
                    {
                        await Sending(() => _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None));
                    }
                    return;
                }

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var data = message.ToArray();
                message.SetLength(0);
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    OnMessage?.Invoke(Encoding.UTF8.GetString(data));
                }
                else
                {
                    OnBinary?.Invoke(data);
                }
            }
        }

        public Task Send(string message)
        {
            return Send(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text);
        }

        public Task Send(byte[] message)
        {
            return Send(message, WebSocketMessageType.Binary);
        }

        private Task Send(byte[] message, WebSocketMessageType type)
        {
            return Sending(() => _socket.SendAsync(new ArraySegment<byte>(message), type, true, CancellationToken.None));
        }

        /// <summary>
        /// A WebSocket takes one send at a time, so sends from several threads wait their turn.
        /// </summary>
        private async Task Sending(Func<Task> send)
        {
            await _sendLock.WaitAsync();
            try
            {
                await send();
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Sends the close frame; the connection ends when the peer answers it.
        /// </summary>
        public void Close()
        {
            if (_socket != null && _socket.State == WebSocketState.Open)
            {
                var _ = Sending(() => _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None));
            }
        }
    }
}
