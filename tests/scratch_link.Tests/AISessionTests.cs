/*
 * Drives the /ai path end to end through a JSON-RPC client. A page message must show in the chat
 * window, and a reply typed there must reach the page and the history. Errors must take the
 * converter's form, and getVersion must list its fields in order.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace scratch_link.Tests
{
    public class AISessionTests
    {
        [Fact]
        public void SendMessage_ShowsInWindow_AndTypedReplyReachesClient()
        {
            using (var client = RpcClient.Connect("/ai"))
            {
                Assert.Equal(0, (int)client.Call("sendMessage", new { message = "hello there" })["result"]);

                var form = TestServer.Form;
                // Controls belong to the window's thread, so they are read and clicked through
                // Invoke; Contains is used because each appended line ends in a newline.
                string history = (string)form.Invoke(new Func<string>(() => form.Controls["textBoxHistory"].Text));
                Assert.Contains("hello there", history);

                form.Invoke(new Action(() =>
                {
                    form.Controls["textBoxReply"].Text = "hi from the operator";
                    ((Button)form.Controls["buttonSend"]).PerformClick();
                }));
                Assert.Equal("hi from the operator", (string)client.Notification("onReceiveMessage")["message"]);

                var entries = (JArray)client.Call("getHistory")["result"];
                Assert.Equal(new[] { "user_message:hello there", "ai_message:hi from the operator" },
                    entries.Select(e => e["type"] + ":" + e["content"]));
            }
        }

        [Fact]
        public void Errors_AreWrittenByTheConverter()
        {
            using (var client = RpcClient.Connect("/ai"))
            {
                var error = (JObject)client.Call("setModel", new { model = " " })["error"];
                // The converter names properties by StringTable, which gives "#" and the id, so
                // code and data are looked up as "#15422" and "#15434"; -32602 is InvalidParams.
                Assert.Equal(-32602, (int)error["#15422"]);
                Assert.Equal("模型名称不能为空", (string)error["#15434"]);

                error = (JObject)client.Call("noSuchMethod")["error"];
                // ToObject goes through the converter's ReadJson because of the attribute on
                // JsonRpcException.
                var exception = error.ToObject<JsonRpcException>();
                Assert.Equal(-32601, exception.Code);
                Assert.Equal("noSuchMethod", exception.JsonRpcData);
            }
        }

        [Fact]
        public void GetVersion_GivesProtocolServiceAndModel()
        {
            using (var client = RpcClient.Connect("/ai"))
            {
                var version = (JObject)client.Call("getVersion")["result"];
                // Session.GetVersion gives only protocol, so service and model come from the /ai
                // session; Equal on the names also checks their order.
                Assert.Equal(new[] { "protocol", "service", "model" }, version.Properties().Select(p => p.Name));
                Assert.Equal("ai", (string)version["service"]);
                Assert.Equal("zh-CN", (string)version["model"]);
            }
        }
    }
}
