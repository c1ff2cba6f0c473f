/*
 * Serves an AI chat client over a WebSocket using JSON-RPC 2.0. Each incoming call is sent by
 * method name to a handler that checks parameters, updates session state and answers through the
 * completion callback. User messages and outgoing AI messages go into one per-session list, which
 * getHistory returns and clearHistory empties. A single static chat form is shared by all
 * sessions: sendMessage shows the text there and hands the form this session, and the public
 * SendMessageToClient pushes text back to the client as an onReceiveMessage call. Model and key
 * changes are confirmed to the client with a "notification" call.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading.Tasks;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace scratch_link
{
    /// <summary>
    /// AI对话WebSocket会话
    /// 协议：JSON-RPC 2.0
    /// </summary>
    public class AISession : Session
    {
        /// <summary>
        /// 日志开关
        /// </summary>
        private readonly bool _logging = false;
        
        /// <summary>
        /// 消息队列（暂存接收到的消息）
        /// </summary>
        private readonly List<JObject> _messageQueue;
        
        /// <summary>
        /// 当前模型
        /// </summary>
        private string _model;
        
        /// <summary>
        /// API 密钥
        /// </summary>
        private string _apiKey;
        
        /// <summary>
        /// 静态引用 FormAIChat 窗体
        /// </summary>
        private static FormAIChat _formAIChat;
        
        /// <summary>
        /// 构造函数
        /// </summary>
        internal AISession(IWebSocketConnection webSocket) 
            : base(webSocket, 4096, 1048576) // 设置缓冲区大小
        {
            // "zh-CN" here also picks the reply language in BuildReply; any other model string
            // gives English text.
            _model = "zh-CN";
            // This default key stays until a setApiKey call supplies a non-blank value.
            _apiKey = "FFfWfFRJ9Le4/bQIEUYwXDmvB84+ngvNkJ/dKG6MJ7bBoIt0e0gmGdQO7RvVrtRb";
            // InitializeLogging returns false, so every _logging-guarded log line stays off;
            // unguarded Logger.Add calls still run.
            _logging = InitializeLogging();
            _messageQueue = new List<JObject>();
        }
        
        /// <summary>
        /// 设置 FormAIChat 窗体实例
        /// </summary>
        public static void SetFormAIChat(FormAIChat form)
        {
            // Because the field is static, this replaces the form for every live session at once.
            _formAIChat = form;
            if (_formAIChat != null)
            {
                // The form starts with no session attached; it gets one only when a sendMessage
                // call arrives on some session.
                _formAIChat.SetAISession(null);
            }
        }
        
        /// <summary>
        /// 初始化日志
        /// </summary>
        private bool InitializeLogging()
        {
            return false; // 日志记录已禁用
        }
        
        /// <summary>
        /// 释放资源
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The base session is disposed first; the local queue and the form link are cleared
            // afterwards, and only on an explicit dispose.
            base.Dispose(disposing);
            
            if (disposing)
            {
                // 清理消息队列
                _messageQueue.Clear();
                
                // 清除FormAIChat中的引用
                if (_formAIChat != null && _formAIChat.AISession == this)
                {
                    // _formAIChat is static and shared by every session, so the form is detached
                    // only when it holds this session.
                    _formAIChat.SetAISession(null);
                }
            }
        }
        
        #region JSON-RPC 2.0
        
        /// <summary>
        /// 处理从AI模型客户端收到的JSON-RPC请求
        /// </summary>
        protected override async Task DidReceiveCall(string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion)
        {
            // 在聊天窗体中显示收到的JSON-RPC请求
            string requestInfo = "方法: " + method + ", 参数: " + (parameters?.ToString() ?? "无");
            // Every call, unknown ones included, is shown on the form before dispatch; with no
            // form set, the null-conditional skips it.
            _formAIChat?.AddReceivedMessage("收到JSON-RPC请求: " + requestInfo);
            
            switch (method)
            {
                case "sendMessage":
                    // Validation failures throw inside the handler, so completion is never reached
                    // for them and the exception leaves this method.
                    JToken result = await HandleSendMessage(parameters);
                    await completion(result, null);
                    break;
                case "setModel":
                    await HandleSetModel(parameters);
                    await completion(null, null);
                    break;
                case "setApiKey":
                    await HandleSetApiKey(parameters);
                    await completion(null, null);
                    break;
                case "clearHistory":
                    ClearHistory();
                    await completion(null, null);
                    break;
                case "getHistory":
                    // The history is serialized in insertion order, mixing "user_message" and
                    // "ai_message" entries, each with content and a timestamp to the second.
                    await completion(JToken.FromObject(_messageQueue), null);
                    break;
                case "ping":
                    await completion("pong", null);
                    _formAIChat?.AddReceivedMessage("已响应心跳请求");
                    break;
                default:
                    // Method names not listed above fall through to the base Session's handling.
                    await base.DidReceiveCall(method, parameters, completion);
                    break;
            }
        }
        
        /// <summary>
        /// 处理发送消息
        /// </summary>
        private async Task<JToken> HandleSendMessage(JObject parameters)
        {
            if (_logging)
            {
                Logger.Add($"HandleSendMessage - Parameters: {parameters.ToString()}");
            }
            
            // A missing key gives null and whitespace-only text counts as empty, so both are
            // rejected as invalid parameters before anything is queued.
            string message = parameters["message"]?.ToString();
            if (string.IsNullOrWhiteSpace(message))
            {
                throw JsonRpcException.InvalidParams("消息内容不能为空");
            }
            
            // 将用户消息添加到消息队列
            var userMessage = new JObject
            {
                ["type"] = "user_message",
                ["content"] = message,
                ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // The message is queued before the form is touched, so getHistory includes it even if
            // a later step fails.
            _messageQueue.Add(userMessage);
            
            // 将用户消息添加到FormAIChat的接收信息框
            _formAIChat?.AddReceivedMessage(message);
            
            try
            {
                // 让FormAIChat通过当前会话发送回复
                _formAIChat?.SetAISession(this);
                // The result is the integer 0, turned into a JToken implicitly; the call returns
                // without waiting for any reply text.
                return 0;
            }
            catch (Exception ex)
            {
                string error = "处理消息时出错: " + ex.Message;
                Logger.Add("HandleSendMessage发生错误: " + error);
                throw JsonRpcException.ApplicationError(error);
            }
        }
        
        /// <summary>
        /// 根据用户消息生成回复
        /// </summary>
        private async Task<string> BuildReply(string userMessage)
        {
            // Each reply waits 500 ms before it is built.
            await Task.Delay(500);
            
            // Matching ignores case because the text is lowered first: "Say HELLO" contains
            // "hello" and gets the greeting. The greeting is checked before help, so "hello, help"
            // also gets the greeting.
            if (userMessage.ToLower().Contains("你好") || userMessage.ToLower().Contains("hello"))
            {
                return _model == "zh-CN"
                    ? "你好！有什么可以帮您的吗？"
                    : "Hello! How can I help you?";
            }
            
            if (userMessage.ToLower().Contains("帮助") || userMessage.ToLower().Contains("help"))
            {
                return _model == "zh-CN"
                    ? "您可以直接输入问题，我会尽力回答。"
                    : "You can type your question and I will do my best to answer.";
            }
            
            // Any other text is quoted back inside the reply; for example, "abc" with the default
            // model gives the Chinese echo containing "abc".
            return _model == "zh-CN"
                ? "收到您的消息: \"" + userMessage + "\"。这是来自AI助手的回复。"
                : "Received your message: \"" + userMessage + "\". This is a response from the AI Assistant.";
        }
        
        /// <summary>
        /// 处理清除历史记录
        /// </summary>
        private void ClearHistory()
        {
            // 清除消息队列
            _messageQueue.Clear();
            Logger.Add("历史记录已清除");
            
            // 通过JSON-RPC通知客户端历史记录已清除
            var notificationParams = new JObject
            {
                ["type"] = "clearHistory_result",
                ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // The client is told after the list is emptied, with type "clearHistory_result" and
            // the time of clearing.
            SendRemoteRequest("notification", notificationParams, null);
        }
        
        /// <summary>
        /// 主动向客户端发送消息
        /// </summary>
        /// <param name="message">要发送的消息</param>
        public void SendMessageToClient(string message)
        {
            try
            {
                // 将消息添加到消息队列
                var serverMessage = new JObject
                {
                    ["type"] = "ai_message",
                    ["content"] = message,
                    ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                _messageQueue.Add(serverMessage);
                
                // 通过JSON-RPC发送消息给客户端
                var notificationParams = new JObject
                {
                    ["message"] = message,
                    ["timestamp"] = serverMessage["timestamp"],
                    ["model"] = this._model
                };
                SendRemoteRequest("onReceiveMessage", notificationParams, null);
                
                if (_logging)
                {
                    Logger.Add($"主动发送消息: {message}");
                }
            }
            catch (Exception ex)
            {
                Logger.Add($"SendMessageToClient出错: {ex.Message}");
                // The error is logged and rethrown unchanged, so the caller still sees the
                // original exception even though the message is already queued.
                throw;
            }
        }
        
        /// <summary>
        /// 获取版本信息
        /// </summary>
        protected override JObject GetVersion()
        {
            JObject version = base.GetVersion();
            // JObject.Add throws if the key already exists, so the base version object must not
            // already carry "service" or "model".
            version.Add("service", "ai");
            version.Add("model", _model);
            return version;
        }
        
        /// <summary>
        /// 处理设置模型
        /// </summary>
        private async Task HandleSetModel(JObject parameters)
        {
            string model = parameters["model"]?.ToString();
            // A blank or missing name is rejected and the current model stays as it was.
            if (!string.IsNullOrWhiteSpace(model))
            {
                // 更新当前模型
                this._model = model;
                Logger.Add($"模型已切换为: {this._model}");
                
                // 通过JSON-RPC通知客户端模型已更新
                var notificationParams = new JObject
                {
                    ["type"] = "setModel_result",
                    ["model"] = this._model,
                    ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                SendRemoteRequest("notification", notificationParams, null);
            }
            else
            {
                throw JsonRpcException.InvalidParams("模型名称不能为空");
            }
        }
        
        /// <summary>
        /// 处理设置API Key
        /// </summary>
        private async Task HandleSetApiKey(JObject parameters)
        {
            string apiKey = parameters["apiKey"]?.ToString();
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                // 更新当前API Key
                this._apiKey = apiKey;
                // At most the first four characters are logged: "abcdef" logs "abcd...", while
                // "ab" logs "ab..." because Math.Min keeps Substring within the key length.
                Logger.Add($"API Key已更新: {this._apiKey.Substring(0, Math.Min(4, this._apiKey.Length))}...");
                
                // 通过JSON-RPC通知客户端API Key已更新
                var notificationParams = new JObject
                {
                    ["type"] = "setApiKey_result",
                    ["apiKey"] = this._apiKey,
                    ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                SendRemoteRequest("notification", notificationParams, null);
            }
            else
            {
                throw JsonRpcException.InvalidParams("API Key不能为空");
            }
        }
        #endregion
    }
}
