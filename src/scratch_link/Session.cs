using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace scratch_link
{
    /// <summary>
    /// One WebSocket connection speaking JSON-RPC 2.0. Subclasses answer the calls of their path.
    /// </summary>
    public class Session : IDisposable
    {
        private const string JsonRpcVersion = "2.0";

        private readonly IWebSocketConnection _webSocket;

        /// <summary>
        /// The calls of one session run one at a time, in arrival order.
        /// </summary>
        private readonly SemaphoreSlim _callLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The stand-in server has no per-connection buffers, so the sizes are not used here.
        /// </summary>
        protected Session(IWebSocketConnection webSocket, int bufferSize, int maxMessageSize)
        {
            _webSocket = webSocket;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _webSocket.Close();
            }
        }

        /// <summary>
        /// A binary message carries the same JSON-RPC text, encoded as UTF-8.
        /// </summary>
        public Task OnBinary(byte[] message)
        {
            return OnMessage(Encoding.UTF8.GetString(message));
        }

        public async Task OnMessage(string message)
        {
            await _callLock.WaitAsync();
            try
            {
                await HandleMessage(message);
            }
            catch (Exception e)
            {
                Logger.Add("evt=session.message err=" + e.Message);
            }
            finally
            {
                _callLock.Release();
            }
        }

        private async Task HandleMessage(string message)
        {
            JObject request;
            try
            {
                request = JObject.Parse(message);
            }
            catch (JsonException)
            {
                await SendResponse(null, null, JsonRpcException.InvalidRequest("Unparsable JSON-RPC message"));
                return;
            }

            // A message without a method is a response to a notification; there is nothing to answer.
            var method = request["method"]?.ToString();
            if (method == null)
            {
                return;
            }

            // A request without an id is a notification and gets no response.
            var id = request["id"];
            Func<JToken, JsonRpcException, Task> completion = (result, error) =>
                id == null ? Task.CompletedTask : SendResponse(id, result, error);

            try
            {
                await DidReceiveCall(method, request["params"] as JObject, completion);
            }
            catch (JsonRpcException e)
            {
                await completion(null, e);
            }
            catch (Exception e)
            {
                await completion(null, JsonRpcException.ApplicationError(e.Message));
            }
        }

        private Task SendResponse(JToken id, JToken result, JsonRpcException error)
        {
            var response = new JObject
            {
                ["jsonrpc"] = JsonRpcVersion,
                ["id"] = id
            };
            if (error != null)
            {
                response["error"] = JToken.FromObject(error);
            }
            else
            {
                response["result"] = result;
            }

            return _webSocket.Send(response.ToString(Formatting.None));
        }

        protected virtual async Task DidReceiveCall(string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion)
        {
            switch (method)
            {
                case "getVersion":
                    await completion(GetVersion(), null);
                    break;
                default:
                    throw JsonRpcException.MethodNotFound(method);
            }
        }

        protected virtual JObject GetVersion()
        {
            return new JObject
            {
                ["protocol"] = "1.0"
            };
        }

        /// <summary>
        /// Sends a notification to the page. Every caller passes no completion, so no response is awaited.
        /// </summary>
        protected void SendRemoteRequest(string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion = null)
        {
            var request = new JObject
            {
                ["jsonrpc"] = JsonRpcVersion,
                ["method"] = method,
                ["params"] = parameters
            };
            _webSocket.Send(request.ToString(Formatting.None));
        }
    }
}
