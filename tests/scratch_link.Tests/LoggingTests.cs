/*
 * Checks two logging paths: that Logger writes a line into the file its log4net configuration
 * names, and that LogFileUploader posts a log file to an HTTP endpoint and reports success, a
 * missing file and a server error. The logger test runs Logger inside a separate AppDomain. The
 * line goes in and the appender's file path comes out through domain data, and the file is read
 * only after the domain is unloaded. The upload tests use OneRequestServer, a loopback listener
 * that answers one request with a chosen status and body and hands back the body it received.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using log4net;
using log4net.Appender;
using Xunit;

namespace scratch_link.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void Add_WritesIntoTheConfiguredFile()
        {
            // Logger reads its configuration from the base directory plus a file name. The program's
            // base directory ends in a separator, but the test host's lacks it, so the logger runs in
            // a domain whose base directory is the program's.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar };
            var domain = AppDomain.CreateDomain("logging", null, setup);
            // A fresh Guid makes the line unique, so an entry an earlier run left in the same file
            // cannot satisfy the check.
            var line = "logging test " + Guid.NewGuid();
            domain.SetData("line", line);
            domain.DoCallBack(AddLine);
            // The path must be read before Unload, since the domain's data goes with it.
            var file = (string)domain.GetData("file");
            AppDomain.Unload(domain);

            Assert.Contains(line, File.ReadAllText(file));
        }

        /// <summary>
        /// Static, so DoCallBack can run it in the other domain without carrying an instance
        /// across; it sees only that domain's data.
        /// </summary>
        private static void AddLine()
        {
            Logger.SetLog4NetConfiguration();
            Logger.Add((string)AppDomain.CurrentDomain.GetData("line"));
            // Single fails the test unless the configuration holds exactly one file appender.
            AppDomain.CurrentDomain.SetData("file", LogManager.GetRepository(typeof(Logger).Assembly).GetAppenders().OfType<FileAppender>().Single().File);
        }

        [Fact]
        public async Task Upload_PostsTheFileAsMultipartField()
        {
            var file = Path.Combine(Path.GetTempPath(), "scratch_link-upload.log");
            File.WriteAllText(file, "uploaded log line");
            using (var server = new OneRequestServer(200, "{\"name\":\"scratch_link-upload.log\"}"))
            {
                var result = await new LogFileUploader(server.Url).UploadLogFileAsync(file);

                Assert.True(result.Success);
                Assert.Equal("{\"name\":\"scratch_link-upload.log\"}", result.Response);
                // Body completes once the server has answered, so it is awaited only after the
                // upload has returned.
                string body = await server.Body;
                // The pattern accepts the field name and the file name with or without quotes in
                // the multipart header.
                Assert.Matches("name=\"?file\"?; filename=\"?scratch_link-upload.log\"?", body);
                Assert.Contains("uploaded log line", body);
            }
        }

        [Fact]
        public async Task Upload_ReportsMissingFileAndServerError()
        {
            var missing = await new LogFileUploader("http://127.0.0.1:9").UploadLogFileAsync("/nonexistent/scratch_link.log");
            Assert.False(missing.Success);
            Assert.Equal("文件不存在", missing.Message);

            var file = Path.GetTempFileName();
            using (var server = new OneRequestServer(500, ""))
            {
                var failed = await new LogFileUploader(server.Url).UploadLogFileAsync(file);
                Assert.False(failed.Success);
                // InternalServerError is the HttpStatusCode name of the 500 the server sends.
                Assert.Contains("InternalServerError", failed.Message);
            }
        }

        /// <summary>
        /// A loopback HTTP server that answers one POST to /api/upload and keeps its body.
        /// </summary>
        private sealed class OneRequestServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            internal string Url { get; }

            internal Task<string> Body { get; }

            internal OneRequestServer(int status, string answer)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                // Port 0 lets the system pick a free port, and the probe is stopped so
                // HttpListener can bind that port.
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // HttpListener prefixes must end in a slash.
                _listener.Prefixes.Add(Url + "/api/upload/");
                _listener.Start();
                Body = Task.Run(async () =>
                {
                    var context = await _listener.GetContextAsync();
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    // The status is set before the body is written, because writing starts the
                    // response.
                    context.Response.StatusCode = status;
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                    return body;
                });
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
