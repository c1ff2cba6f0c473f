using System;
using System.Windows.Forms;
using Fleck;
using SerialBridge;

namespace scratch_link
{
    internal static class Program
    {
        internal const int Port = 20111;

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var form = new FormAIChat();
            using (Start(form, "ws://127.0.0.1:" + Port))
            {
                // Closing the chat window ends the loop; the server stops with it.
                Application.Run(form);
            }
        }

        /// <summary>
        /// Loads the log configuration, hands the chat window to the AI sessions and starts the
        /// server: /serialport and /ai get a new session per connection, any other path is closed.
        /// </summary>
        internal static WebSocketServer Start(FormAIChat form, string location)
        {
            Logger.SetLog4NetConfiguration();
            AISession.SetFormAIChat(form);

            var server = new WebSocketServer(location);
            server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    Session session;
                    switch (socket.ConnectionInfo.Path)
                    {
                        case "/serialport":
                            session = new SerialPortSession(socket);
                            break;
                        case "/ai":
                            session = new AISession(socket);
                            break;
                        default:
                            socket.Close();
                            return;
                    }

                    socket.OnMessage = message => _ = session.OnMessage(message);
                    socket.OnBinary = message => _ = session.OnBinary(message);
                    socket.OnClose = () => session.Dispose();
                };
            });
            return server;
        }
    }
}
