/*
 * Drives the /serialport session of the server against the echoing device and checks discovery,
 * connecting, writing, the streaming of received bytes and the error answers. Each test opens its
 * own RpcClient. Error answers are read from the "#15422" field as JSON-RPC codes (-32602 invalid
 * params, -32600 invalid request) or from the "#15434" field as text. The device's process id and
 * the WMI file come from the DEVICE_PID and WMI_STUB_FILE environment variables. libc's kill
 * pauses and resumes the device, and the ioctl shim reports the modem lines the session set.
 * Received collects didReceiveData notifications into text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace scratch_link.Tests
{
    /// <summary>
    /// Runs beside the device stand-ins of stubs/with-device.sh: the WMI file lists an echoing
    /// pseudo-terminal as a USB serial device with VID 1A86 and PID 7523.
    /// </summary>
    public class SerialPortSessionTests
    {
        [Fact]
        public void Discover_ReportsTheDevice_AndRefusesMissingFilters()
        {
            using (var client = RpcClient.Connect("/serialport"))
            {
                Assert.Null(client.Call("discover", new { filters = new[] { new { vid = "1A86", pid = "7523" } } })["error"]);
                // The peripheral arrives as a notification after the discover call has returned.
                var peripheral = client.Notification("didDiscoverPeripheral");
                Assert.Equal("/tmp/scratch_link-ttyV0", (string)peripheral["portName"]);
                Assert.Equal("USB-SERIAL CH340 (/tmp/scratch_link-ttyV0)", (string)peripheral["name"]);
                Assert.Equal(0, (int)peripheral["comNumber"]);

                // An empty params object and a filter holding only an unknown key both get -32602.
                Assert.Equal(-32602, (int)client.Call("discover", new { })["error"]["#15422"]);
                Assert.Equal(-32602, (int)client.Call("discover", new { filters = new[] { new { other = "1" } } })["error"]["#15422"]);
            }
        }

        [Fact]
        public void ConnectedDevice_StreamsWhatItSendsBack()
        {
            using (var client = RpcClient.Connect("/serialport"))
            {
                // Before connect, a write is answered with device_not_opened.
                Assert.Equal("device_not_opened", (string)client.Call("write", new { message = "early" })["error"]["#15434"]);

                Assert.Null(client.Call("connect", new { name = "/tmp/scratch_link-ttyV0" })["error"]);
                Assert.Null(client.Call("startNotifications")["error"]);

                // The result is the number of bytes written, and the device echoes them back as
                // didReceiveData.
                Assert.Equal(5, (int)client.Call("write", new { message = "hello" })["result"]);
                Assert.Equal("hello", Received(client, 5));

                // A pause longer than the 500 ms read timeout must not end the stream.
                Thread.Sleep(1200);
                // With encoding "base64" the message is decoded first, so the 5 bytes of "again"
                // come back.
                client.Call("write", new { message = Convert.ToBase64String(Encoding.UTF8.GetBytes("again")), encoding = "base64" });
                Assert.Equal("again", Received(client, 5));
                // The hex encoding is refused as invalid params.
                Assert.Equal(-32602, (int)client.Call("write", new { message = "6869", encoding = "hex" })["error"]["#15422"]);

                // A filter with vid alone gets past the parameter check here, and the call is
                // refused only because a device is open.
                Assert.Equal("device_already_opened", (string)client.Call("discover", new { filters = new[] { new { vid = "1A86" } } })["error"]["#15434"]);

                Assert.Null(client.Call("stopNotifications")["error"]);
                Thread.Sleep(1000);
                client.Call("write", new { message = "quiet" });
                // The result is null only if no didReceiveData comes within 1.5 s, so any echo of
                // "quiet" reaching the client fails the test.
                Assert.Null(client.Notification("didReceiveData", TimeSpan.FromSeconds(1.5)));
            }
        }

        [Fact]
        public void Connect_RefusesADeviceThatReportsAnError()
        {
            // Error code 10 means the device cannot start; only 0 is a working device.
            var wmiFile = Environment.GetEnvironmentVariable("WMI_STUB_FILE");
            var failing = Path.GetTempFileName();
            // Only the exact text "\"ConfigManagerErrorCode\": 0" is swapped; if the file spells
            // it any other way, nothing changes.
            File.WriteAllText(failing, File.ReadAllText(wmiFile).Replace("\"ConfigManagerErrorCode\": 0", "\"ConfigManagerErrorCode\": 10"));
            // The variable is process-wide, so the finally block restores it for the tests that
            // follow.
            Environment.SetEnvironmentVariable("WMI_STUB_FILE", failing);
            try
            {
                using (var client = RpcClient.Connect("/serialport"))
                {
                    // Connecting to the failing device is answered with -32600.
                    Assert.Equal(-32600, (int)client.Call("connect", new { name = "/tmp/scratch_link-ttyV0" })["error"]["#15422"]);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_STUB_FILE", wmiFile);
            }
        }

        [Fact]
        public void Connect_SetsTheRequestedControlLines()
        {
            using (var client = RpcClient.Connect("/serialport"))
            {
                Assert.Null(client.Call("connect", new { name = "/tmp/scratch_link-ttyV0", dtr = true, rts = false })["error"]);
                // The mask keeps only the two lines. DTR 0x002 set and RTS 0x004 clear give 0x002,
                // while both set would give 0x006 and fail.
                Assert.Equal(TIOCM_DTR, ModemLines() & (TIOCM_DTR | TIOCM_RTS));
            }
        }

        [Fact]
        public void Write_AfterATimedOutWrite_StillReachesTheDevice()
        {
            // The process id of the echoing device, which kill pauses and resumes.
            int device = int.Parse(Environment.GetEnvironmentVariable("DEVICE_PID"));
            using (var client = RpcClient.Connect("/serialport"))
            {
                client.Call("connect", new { name = "/tmp/scratch_link-ttyV0" });
                client.Call("startNotifications");

                // A paused device stops taking bytes, so a write larger than the terminal's buffer
                // runs past the 2000 ms write timeout.
                kill(device, SIGSTOP);
                try
                {
                    // The call still answers with the full length of 200000 bytes.
                    Assert.Equal(200000, (int)client.Call("write", new { message = new string('A', 200000) })["result"]);
                    // Waits past the write timeout while the device is still paused.
                    Thread.Sleep(4000);
                }
                finally
                {
                    // Resumed in the finally block, so a failed assertion does not leave the
                    // device stopped for later tests.
                    kill(device, SIGCONT);
                }

                client.Call("write", new { message = "after" });
                var text = new StringBuilder();
                // The echoed 'A's are read here too. The loop stops only once the text ends in
                // "after", which shows the later write reached the device.
                while (!text.ToString().EndsWith("after"))
                {
                    text.Append(Received(client, 1));
                }
            }
        }

        /// <summary>
        /// Bit values of the modem lines and the signal numbers passed to kill.
        /// </summary>
        private const int TIOCM_DTR = 0x002, TIOCM_RTS = 0x004, SIGCONT = 18, SIGSTOP = 19;

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        // "__Internal" looks the names up in the whole process, so ioctl is the shim's.
        [DllImport("__Internal")]
        private static extern int open(string path, int flags);

        [DllImport("__Internal")]
        private static extern int ioctl(int fd, UIntPtr request, out int lines);

        [DllImport("__Internal")]
        private static extern int close(int fd);

        /// <summary>
        /// The device's modem lines as the ioctl shim holds them; it answers for any file that
        /// refuses modem-line requests, /dev/null too.
        /// </summary>
        private static int ModemLines()
        {
            // Flags 0 opens the file read-only; only the descriptor is needed for the ioctl.
            int fd = open("/dev/null", 0);
            try
            {
                // ioctl returns 0 on success and writes the lines into lines.
                Assert.Equal(0, ioctl(fd, (UIntPtr)0x5415u, out int lines));
                return lines;
            }
            finally
            {
                close(fd);
            }
        }

        /// <summary>
        /// Reads didReceiveData notifications until at least count bytes have come, then decodes
        /// them as UTF-8. The last notification can push the total past count.
        /// </summary>
        private static string Received(RpcClient client, int count)
        {
            var bytes = new List<byte>();
            while (bytes.Count < count)
            {
                var data = client.Notification("didReceiveData");
                // If no data arrives within the 10 s default, the test fails.
                Assert.NotNull(data);
                // Each element is cast to string and parsed, so numeric values such as 104 become
                // bytes.
                bytes.AddRange(data["data"].Select(b => byte.Parse((string)b)));
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
