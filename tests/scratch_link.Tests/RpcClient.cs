/*
 * Gives the tests a running server and a JSON-RPC client for it. TestServer's static constructor
 * runs once, on first use, such as RpcClient.Connect reading Location. It starts the chat window
 * on its own STA thread, waits until the window is shown, then starts the WebSocket server with
 * it. RpcClient sends requests with rising ids and registers each id before sending. A background
 * receive loop hands each response to its waiting call by id and queues every message that carries
 * a method as a notification. Parallel test runs are turned off, so tests take turns on the one
 * server at its fixed port.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Fleck;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace scratch_link.Tests
{
    /// <summary>
    /// The server as the start sets it up, with its chat window running on a window thread.
    /// </summary>
    internal static class TestServer
    {
        internal static readonly string Location = "ws://127.0.0.1:20112";

        internal static readonly FormAIChat Form;

        internal static readonly WebSocketServer Server;

        static TestServer()
        {
            var shown = new ManualResetEventSlim();
            var form = new FormAIChat();
            form.Shown += (sender, e) => shown.Set();
            // Background, so the window's message loop does not keep the test process alive.
            var thread = new Thread(() => Application.Run(form)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Program.Start runs only after the form is shown, so the server is never handed a
            // window that is not yet up.
            shown.Wait();
            Form = form;
            Server = Program.Start(form, Location);
        }
    }

    /// <summary>
    /// A JSON-RPC 2.0 client on one WebSocket path: calls wait for their response, and
    /// notifications are kept in arrival order.
    /// </summary>
    internal sealed class RpcClient : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly ClientWebSocket _socket = new ClientWebSocket();
        /// <summary>
        /// Pending calls by request id; the receive loop removes each entry as it completes it.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> _calls = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private readonly BlockingCollection<JObject> _notifications = new BlockingCollection<JObject>();
        private int _lastId;

        internal static RpcClient Connect(string path)
        {
            var client = new RpcClient();
            client._socket.ConnectAsync(new Uri(TestServer.Location + path), CancellationToken.None).Wait(Timeout);
            Task.Run(client.ReceiveLoop);
            return client;
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[65536];
            while (_socket.State == WebSocketState.Open)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult result;
                // A message larger than the 64 KiB buffer arrives in several pieces, which are
                // joined until EndOfMessage.
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);
                // A close frame ends the loop, as happens after Dispose.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                var message = JObject.Parse(text.ToString());
                if (message["method"] != null)
                {
                    _notifications.Add(message);
                }
                else if (_calls.TryRemove((int)message["id"], out var call))
                {
                    call.SetResult(message);
                }
            }
        }

        /// <summary>
        /// The whole response: its "result" or its "error".
        /// </summary>
        internal JObject Call(string method, object parameters = null)
        {
            // Ids start at 1 and rise by one per call.
            int id = Interlocked.Increment(ref _lastId);
            var call = new TaskCompletionSource<JObject>();
            // Registered before sending, so a response that comes back at once still finds its
            // call.
            _calls[id] = call;
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
            if (parameters != null)
            {
                request["params"] = JObject.FromObject(parameters);
            }
            _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(request.ToString())), WebSocketMessageType.Text, true, CancellationToken.None).Wait(Timeout);
            // After 10 s without a response the test fails, naming the method.
            Assert.True(call.Task.Wait(Timeout), "no response to " + method);
            return call.Task.Result;
        }

        /// <summary>
        /// The params of the next notification of that method, or null when none comes in time.
        /// </summary>
        internal JObject Notification(string method, TimeSpan? wait = null)
        {
            var deadline = DateTime.UtcNow + (wait ?? Timeout);
            // The time left is recomputed after each take, so the whole search stays within one
            // deadline. With a wait of 1.5 s and an empty queue, TryTake waits 1.5 s, fails, and
            // null is returned.
            for (var left = deadline - DateTime.UtcNow; left > TimeSpan.Zero; left = deadline - DateTime.UtcNow)
            {
                if (!_notifications.TryTake(out var notification, left))
                {
                    break;
                }
                // Notifications of other methods are taken off the queue and dropped, so a later
                // search will not see them.
                if ((string)notification["method"] == method)
                {
                    return (JObject)notification["params"];
                }
            }
            return null;
        }

        public void Dispose()
        {
            _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(Timeout);
        }
    }
}
