/*
 * Bridges a websocket JSON-RPC session to a serial port on Windows. The "discover", "connect",
 * "startNotifications", "stopNotifications" and "write" requests arrive through DidReceiveCall.
 * Connect opens the named port in one of two ways: through SerialPort when WMI lists a working
 * device for the name, or through a raw CreateFile handle set up with DCB and timeout calls.
 * Either way it keeps one Stream. Writes go into a bounded queue that a background pump task
 * drains; a read loop started by startNotifications raises SerialDataReceived, whose handler
 * forwards the bytes as didReceiveData. ClosePort tears everything down and runs before each
 * connect, after a failed connect and on Dispose.
 */
using DataEncoding;
using Fleck;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Linq;
using scratch_link;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UsbDevices;

namespace SerialBridge
{
    internal class SerialPortSession : Session
    {
        /// <summary>
        /// Raw handle from CreateFile; stays null when the SerialPort path is used, which makes
        /// SetHandshakeParams in ClosePort do nothing.
        /// </summary>
        private SafeFileHandle fd;
        /// <summary>
        /// The one stream both background loops use: SerialPort.BaseStream or a FileStream over fd.
        /// </summary>
        private Stream stream;
        private SerialPort comPort;

        /// <summary>
        /// Holds at most 256 pending buffers; replaced on each connect and set to null by
        /// ClearWriteQueue.
        /// </summary>
        private BlockingCollection<byte[]> writeQueue;
        private CancellationTokenSource writePumpCts;
        private Task writePumpTask;

        private bool debugEnabled = false;
        /// <summary>
        /// Set true only as the last step of a successful connect, so any failure before it leaves
        /// the session closed.
        /// </summary>
        private bool isOpenned = false;

        /// <summary>
        /// Gate for the read loop; cleared by stop requests, ClosePort and read errors.
        /// </summary>
        private bool isReading = false;
        private CancellationTokenSource readCts;
        private Task readTask;

        /// <summary>
        /// Subscribed to OnSerialData during connect; raised from the read task's thread.
        /// </summary>
        private event EventHandler<byte[]> SerialDataReceived;

        /// <summary>
        /// Used with fixed Win32 access, share, disposition and flag values in ConnectAsync.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetCommState(SafeFileHandle hFile, ref DeviceControlBlock lpDCB);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCommState(SafeFileHandle hFile, ref DeviceControlBlock lpDCB);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCommTimeouts(SafeFileHandle hFile, ref CommTimeouts lpCommTimeouts);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetupComm(SafeFileHandle hFile, uint dwInQueue, uint dwOutQueue);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PurgeComm(SafeFileHandle hFile, uint dwFlags);

        /// <summary>
        /// Raises or lowers DTR and RTS immediately, apart from the DCB settings.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool EscapeCommFunction(SafeFileHandle hFile, uint dwFunc);

        internal SerialPortSession(IWebSocketConnection connection)
            : base(connection, 4096, 1048576)
        {
            this.debugEnabled = IsDebugEnabled();
        }

        private bool IsDebugEnabled()
        {
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            var tag = "evt=serial_sess.dispose";
            if (this.debugEnabled)
            {
                Logger.Add(tag);
            }

            base.Dispose(disposing);

            // Cleared before ClosePort so OnSerialData drops any data still in flight.
            this.isOpenned = false;

            try
            {
                // Close failures are only logged, so Dispose itself never throws from here.
                ClosePort();
            }
            catch (Exception e)
            {
                Logger.Add(tag + " err=" + e.Message);
            }
        }

        protected override async Task DidReceiveCall(string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion)
        {
            var tag = "evt=serial_sess.web.request";
            if (this.debugEnabled)
            {
                Logger.Add($"{tag} method={method} params={parameters}");
            }

            try
            {
                switch (method)
                {
                    case "discover":
                        Discover(parameters);
                        await completion(null, null);
                        break;

                    case "connect":
                        await ConnectAsync(parameters);
                        await completion(null, null);
                        break;

                    case "startNotifications":
                        await StartNotificationsAsync(parameters);
                        await completion(null, null);
                        break;

                    case "stopNotifications":
                        await StopNotificationsAsync(parameters);
                        await completion(null, null);
                        break;

                    case "write":
                        // The result returned to the client is the number of bytes queued.
                        await completion(await WriteDataAsync(parameters), null);
                        break;

                    default:
                        // Any other method name is handed to the base session.
                        await base.DidReceiveCall(method, parameters, completion);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Add($"{tag} err=" + ex.Message);
                // Rethrown so the caller's error handling builds the JSON-RPC reply.
                throw;
            }
        }

        private void Discover(JObject args)
        {
            if (this.debugEnabled)
            {
                Logger.Add("evt=serial.discover.args");
            }

            // Discovery is refused while a port is open.
            if (this.isOpenned)
            {
                throw JsonRpcException.InvalidRequest("device_already_opened");
            }

            // A missing, non-array or empty "filters" value is rejected before any scan.
            var filters = args["filters"]?.ToObject<JArray>();
            if (filters == null || filters.Count < 1)
            {
                throw JsonRpcException.InvalidParams("Missing/invalid 'filters' parameter.");
            }

            var filterList = filters.Select(filter => new COMScanFilter(filter)).ToList();
            // A single bad filter rejects the whole request.
            if (filterList.Any(filter => filter.IsEmpty))
            {
                throw JsonRpcException.InvalidParams("Filter values must be in 0..65535");
            }

            foreach (var filter in filterList)
            {
                // Each filter yields at most one peripheral, so two filters matching the same port
                // report it twice.
                var item = UsbSerialPort.GetFirstPort(filter.VID, filter.PID);
                if (item != null)
                {
                    int comNumber = 0;
                    // For example "com7" becomes "COM7", then "7", then 7; a name without a number
                    // leaves comNumber at 0.
                    int.TryParse(item.PortName.ToUpper().Replace("COM", ""), out comNumber);

                    var obj = new JObject
                    {
                        { "name", new JValue(item.FriendlyName ?? item.PortName) },
                        { "comNumber", new JValue(comNumber) },
                        { "portName", new JValue(item.PortName) },
                    };

                    SendRemoteRequest("didDiscoverPeripheral", obj);
                }
            }
        }

        private async Task ConnectAsync(JObject args)
        {
            var tag = "evt=serial.connect";
            if (this.debugEnabled)
            {
                Logger.Add($"{tag}.args");
            }

            try
            {
                // Any earlier port, pump and reader are closed first, so reconnecting never leaks
                // a handle.
                ClosePort();

                var name = args["name"]?.ToObject<string>();
                // Null means the request gave no value: the SerialPort path then uses false, while
                // the raw path keeps the driver's current line setting.
                var dtr = args["dtr"]?.ToObject<bool?>();
                var rts = args["rts"]?.ToObject<bool?>();
                if (string.IsNullOrWhiteSpace(name))
                {
                    Logger.Add($"{tag} missing_param_name");
                    throw JsonRpcException.InvalidRequest("Missing/invalid 'name' parameter.");
                }

                // Defaults to 115200 when "baudRate" is absent or null.
                uint baudRate = args["baudRate"]?.ToObject<uint?>() ?? 115200;

                // WMI decides the path: a working device whose name contains "(name)" is opened
                // with SerialPort, anything else through CreateFile.
                if (IsDeviceRegisteredInRegistry(name))
                {
                    if (this.debugEnabled)
                    {
                        Logger.Add($"{tag} open_legacy name={name}");
                    }

                    // Fixed 8 data bits, no parity, one stop bit and no handshake; only the baud
                    // rate and the lines come from the request.
                    this.comPort = new SerialPort(name, (int)baudRate, Parity.None, 8, StopBits.One)
                    {
                        Handshake = Handshake.None,
                        DtrEnable = dtr ?? false,
                        RtsEnable = rts ?? false,
                        ReadTimeout = 500,
                        WriteTimeout = 2000
                    };

                    this.comPort.Open();
                    // With fd null, ClosePort relies on the SerialPort close rather than handle
                    // calls.
                    this.fd = null;
                    this.stream = this.comPort.BaseStream;
                }
                else
                {
                    // The raw path accepts only names the system lists as serial ports.
                    if (!IsKnownSerialPort(name))
                    {
                        Logger.Add($"{tag} unknown_port name={name}");
                        throw JsonRpcException.InvalidRequest("Missing/invalid 'name' parameter.");
                    }

                    var devicePath = NormalizeDevicePath(name);
                    // Opens for read and write with no sharing and open-existing, and with the
                    // overlapped flag that matches isAsync on the FileStream below.
                    this.fd = CreateFile(
                        devicePath,
                        0xC0000000,
                        0,
                        IntPtr.Zero,
                        3,
                        0x40000000 | 0x00000080,
                        IntPtr.Zero);

                    if (this.fd == null || this.fd.IsInvalid)
                    {
                        int err = Marshal.GetLastWin32Error();
                        throw new Exception($"Failed to create serial at '{name}'. err={err}");
                    }

                    ConfigurePort(this.fd, baudRate, rts, dtr);

                    // Sets the requested lines at once, on top of the DCB settings.
                    if (rts.HasValue || dtr.HasValue)
                    {
                        SetHandshakeParams(this.fd, rts, dtr);
                    }

                    this.stream = new FileStream(this.fd, FileAccess.ReadWrite, bufferSize: 4096, isAsync: true);
                }

                // Removing before adding keeps exactly one subscription across repeated connects.
                this.SerialDataReceived -= OnSerialData;
                this.SerialDataReceived += OnSerialData;

                this.writeQueue = new BlockingCollection<byte[]>(boundedCapacity: 256);
                this.writePumpCts = new CancellationTokenSource();
                // The pump receives this connect's token, so a later ClearWriteQueue can stop it.
                this.writePumpTask = Task.Run(() => WriteQueuePump(this.writePumpCts.Token));

                this.isOpenned = true;
            }
            catch (Exception ex)
            {
                Logger.Add($"{tag} err=" + ex.Message);
                // A connect that fails part way releases what it opened, such as the handle.
                ClosePort();
                throw;
            }
        }

        private void OnSerialData(object sender, byte[] data)
        {
            // Data arriving after close or before connect finishes is dropped.
            if (this.stream == null || !this.isOpenned)
            {
                return;
            }

            if (data == null || data.Length == 0)
            {
                return;
            }

            int offset = 0;
            while (offset < data.Length)
            {
                // Splits into messages of at most 512 bytes; 1200 bytes go out as 512, 512 and
                // 176.
                int count = Math.Min(512, data.Length - offset);
                var chunk = new byte[count];
                Buffer.BlockCopy(data, offset, chunk, 0, count);
                offset += count;

                if (this.debugEnabled)
                {
                    var hex = BitConverter.ToString(chunk).Replace('-', ' ');
                    Logger.Add(string.Format("evt=serial.read len={0} data={1}", count, hex));
                }

                var obj = new JObject
                {
                    { "data", new JArray(chunk.Select(b => b.ToString()).ToArray()) },
                };

                SendRemoteRequest("didReceiveData", obj);
            }
        }

        private void ClearWriteQueue()
        {
            try
            {
                // Marks the queue complete, so a write racing with close sees IsAddingCompleted
                // and is refused.
                this.writeQueue?.CompleteAdding();
            }
            catch { }

            try
            {
                // Cancels the pump; its loop sees the cancel and the cancelled Take().
                this.writePumpCts?.Cancel();
            }
            catch { }

            // With the field null, later writes fail with write_queue_closed until the next
            // connect.
            this.writeQueue = null;
        }

        private async Task StartNotificationsAsync(JObject args)
        {
            var tag = "evt=serial.startNotifications";
            if (this.debugEnabled)
            {
                Logger.Add(tag);
            }

            // A second start while reading is a no-op that still reports success.
            if (this.isReading)
            {
                return;
            }

            // Without an open stream nothing starts, and the request still completes without
            // error.
            if (this.stream == null)
            {
                return;
            }

            this.isReading = true;
            this.readCts = new CancellationTokenSource();
            // Each start gets a new token source, which StopRead or a stop request cancels.
            this.readTask = Task.Run(() => SerialReadAsync(this.readCts.Token));
        }

        private async Task StopNotificationsAsync(JObject args)
        {
            var tag = "evt=serial.stopNotifications";
            if (this.debugEnabled)
            {
                Logger.Add(tag);
            }

            // Clearing the flag also ends the loop at its next check, even if the cancel arrives
            // late.
            this.isReading = false;
            this.readCts?.Cancel();
        }

        private async Task<JToken> WriteDataAsync(JObject parameters)
        {
            var tag = "evt=serial.write";

            // Writes before connect, or after close, fail as application errors.
            if (this.stream == null || !this.isOpenned)
            {
                var reason = "device_not_opened";
                Logger.Add(reason);
                throw JsonRpcException.ApplicationError(reason);
            }

            var data = EncodingHelpers.DecodeBuffer(parameters);
            if (data.Length == 0)
            {
                // An empty payload returns 0 and queues nothing.
                return 0;
            }

            if (this.debugEnabled)
            {
                var hex = BitConverter.ToString(data).Replace('-', ' ');
                Logger.Add(tag + " data=" + hex);
            }

            if (this.writeQueue == null || this.writeQueue.IsAddingCompleted)
            {
                throw JsonRpcException.ApplicationError("write_queue_closed");
            }

            // TryAdd does not wait; with 256 buffers pending the write is refused rather than
            // blocking the request.
            if (!this.writeQueue.TryAdd(data))
            {
                throw JsonRpcException.ApplicationError("write_queue_full");
            }

            // Queued, not yet written: a later write error is only logged by the pump.
            return data.Length;
        }

        private async Task SerialReadAsync(CancellationToken token)
        {
            // One buffer is reused for every read of this loop.
            var buffer = new byte[4096];

            while (this.isReading && !token.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token ends the await with OperationCanceledException. After
                    // the read timeout a read gives zero bytes (Windows) or throws TimeoutException
                    // (Mono), and either just loops again.
                    var len = await this.stream.ReadAsync(buffer, 0, buffer.Length, token);
                    if (len > 0)
                    {
                        // Copied out because the next read overwrites the shared buffer.
                        var data = new byte[len];
                        Buffer.BlockCopy(buffer, 0, data, 0, len);
                        // Handlers run on this task, so each chunk is sent before the next read
                        // starts.
                        this.SerialDataReceived?.Invoke(this, data);
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // A read error, such as an unplugged device, ends reading and clears isReading,
                    // so a later startNotifications starts it again.
                    Logger.Add("evt=serial.read err=" + ex.Message);
                    this.isReading = false;
                    break;
                }
            }
        }

        private async Task WriteQueuePump(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    byte[] data;

                    try
                    {
                        // Blocks until a buffer arrives or the token is cancelled.
                        data = this.writeQueue.Take(token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    if (data == null || data.Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        // Buffers are written one at a time in queue order, each awaited before
                        // the next Take.
                        await this.stream.WriteAsync(data, 0, data.Length, token);
                    }
                    catch (Exception ex) when (ex is IOException || ex is TimeoutException)
                    {
                        // A failed or timed-out write loses only its own buffer; the pump goes on
                        // with the next one.
                        Logger.Add("evt=serial.write err=" + ex.Message);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void StopRead()
        {
            // Does nothing when no reader is running, so ClosePort can call it at any time.
            if (!this.isReading)
            {
                return;
            }

            this.isReading = false;
            this.readCts?.Cancel();
        }

        private void ClosePort()
        {
            // Stop reading and the write pump
            StopRead();
            // Readers and the pump are stopped before the stream is disposed under them.
            ClearWriteQueue();

            // Disposed only after the cancels above, which used these sources.
            readCts?.Dispose();
            readCts = null;

            writePumpCts?.Dispose();
            writePumpCts = null;

            // Close .NET SerialPort if any
            try
            {
                comPort?.Close();
                comPort?.Dispose();
            }
            catch { }
            finally
            {
                // Cleared even when Close or Dispose threw, so the next connect starts fresh.
                comPort = null;
            }

            // Drop control lines, then close underlying stream and handle
            try
            {
                // Lowers DTR and RTS on the raw handle before it closes; for the SerialPort path
                // fd is null and this does nothing.
                SetHandshakeParams(fd, false, false);
                stream?.Dispose();
            }
            catch { }
            finally
            {
                stream = null;
            }

            try
            {
                // For the raw path the FileStream above may already own and close this handle;
                // disposing again is wrapped in its own try.
                fd?.Dispose();
            }
            catch { }
            finally
            {
                fd = null;
            }

            // Reset last so the session reads as closed only after everything is released.
            isOpenned = false;
        }

        // Normalize device paths for CreateFile:
        // - "COM3" -> "\\.\COM3"
        // - "\\.\COM10" stays as-is
        private static string NormalizeDevicePath(string name)
        {
            // Already prefixed
            if (name.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase))
                return name;

            // Only unprefixed names are trimmed: " COM3 " becomes "\\.\COM3".
            return @"\\.\" + name.Trim();
        }

        // Only names listed by the system as serial ports may be opened
        private static bool IsKnownSerialPort(string name)
        {
            // A prefixed name is stripped before comparing, so "\\.\com10" matches a listed
            // "COM10" regardless of case.
            var portName = name.Trim();
            if (portName.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase))
                portName = portName.Substring(4);

            return SerialPort.GetPortNames()
                .Any(p => string.Equals(p.Trim(), portName, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsDeviceRegisteredInRegistry(string comPortName)
        {
            try
            {
                // Asks WMI for Plug and Play entities of one device setup class, given by the
                // GUID.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_PnPEntity WHERE ClassGuid='{4D36E978-E325-11CE-BFC1-08002BE10318}'"))
                {
                    foreach (var device in searcher.Get())
                    {
                        var name = device["Name"]?.ToString() ?? "";
                        // Matching on the parenthesised name keeps "COM1" from matching "Device
                        // (COM10)".
                        if (name.IndexOf("(" + comPortName + ")", StringComparison.OrdinalIgnoreCase) < 0) continue;

                        var status = device["ConfigManagerErrorCode"]?.ToString() ?? "";
                        // Only an error code of exactly 0 means a working device.
                        if (status == "0")
                        {
                            // The first working match ends the search; a matched device with any
                            // other code is passed over.
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Mirrors the Win32 DCB for GetCommState and SetCommState, so field order and sizes must
        /// not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceControlBlock
        {
            public uint DCBLength;
            public uint BaudRate;
            public uint Flags;
            public ushort Reserved;
            public ushort XonLimit;
            public ushort XoffLimit;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public char XonChar;
            public char XoffChar;
            public char ErrorChar;
            public char EofChar;
            public char EventChar;
            public ushort Reserved2;
        }

        /// <summary>
        /// Mirrors the Win32 COMMTIMEOUTS structure, all values in milliseconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CommTimeouts
        {
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        }

        private static void ConfigurePort(SafeFileHandle handle, uint baudRate, bool? rtsControl, bool? dtrControl)
        {
            const uint PURGE_TXCLEAR = 0x0004;
            const uint PURGE_RXCLEAR = 0x0008;
            const uint PURGE_TXABORT = 0x0001;
            const uint PURGE_RXABORT = 0x0002;

            // Asks for 64 KiB driver input and output queues; the result is not checked.
            SetupComm(handle, 65536, 65536);

            // Configure serial parameters
            var dcb = new DeviceControlBlock();
            dcb.DCBLength = (uint)Marshal.SizeOf(typeof(DeviceControlBlock));

            // Reads the current state first, so fields not set below keep the driver's values.
            if (!GetCommState(handle, ref dcb))
            {
                int err = Marshal.GetLastWin32Error();
                throw new Exception($"GetCommState error. err={err}");
            }

            dcb.BaudRate = baudRate;
            dcb.ByteSize = 8;
            dcb.Parity = 0;      // No parity
            dcb.StopBits = 0;    // 1 stop bit

            // Sets binary mode and clears CTS, DSR and XON/XOFF flow control, so no handshake can
            // stall the data.
            uint flags = dcb.Flags;
            flags |= 0x00000001;        // fBinary
            flags &= ~0x00000004u;      // fOutxCtsFlow
            flags &= ~0x00000008u;      // fOutxDsrFlow
            flags &= ~0x00000080u;      // fTXContinueOnXoff
            flags &= ~0x00000100u;      // fOutX
            flags &= ~0x00000200u;      // fInX

            if (dtrControl.HasValue)
            {
                flags &= ~0x00000030u; // dtr control off
                // DTR control is the two-bit field at bits 4 and 5; true stores 1 (enable), giving
                // 0x10, and false stores 0 (disable).
                flags |= (dtrControl.Value ? 1u : 0u) << 4;
            }

            if (rtsControl.HasValue)
            {
                flags &= ~0x00003000u;  // rts control off
                // RTS control is the two-bit field at bits 12 and 13; true gives 0x1000 (enable)
                // and false gives 0 (disable).
                flags |= (rtsControl.Value ? 1u : 0u) << 12;
            }
            dcb.Flags = flags;

            if (!SetCommState(handle, ref dcb))
            {
                int err = Marshal.GetLastWin32Error();
                throw new Exception($"SetCommState error. err={err}");
            }

            // A read ends when 50 ms pass between bytes or after 200 ms in total, so an idle read
            // returns zero bytes; a write times out after 2000 ms.
            CommTimeouts timeouts = new CommTimeouts
            {
                ReadIntervalTimeout = 50,
                ReadTotalTimeoutMultiplier = 0,
                ReadTotalTimeoutConstant = 200,
                WriteTotalTimeoutMultiplier = 0,
                WriteTotalTimeoutConstant = 2000
            };

            if (!SetCommTimeouts(handle, ref timeouts))
            {
                int err = Marshal.GetLastWin32Error();
                throw new Exception($"SetCommTimeouts error. err={err}");
            }

            // Discards stale buffered bytes and aborts pending I/O before streaming starts; the
            // result is not checked.
            PurgeComm(handle, PURGE_TXCLEAR | PURGE_RXCLEAR | PURGE_TXABORT | PURGE_RXABORT);
        }

        private static void SetHandshakeParams(SafeFileHandle handle, bool? rtsControl, bool? dtrControl)
        {
            const uint SETDTR = 5;
            const uint CLRDTR = 6;
            const uint SETRTS = 3;
            const uint CLRRTS = 4;

            // Returns quietly on a null, invalid or closed handle, which lets ClosePort call it on
            // the SerialPort path.
            if (handle == null || handle.IsInvalid || handle.IsClosed)
            {
                return;
            }

            try
            {
                if (dtrControl.HasValue)
                {
                    // The escape codes used are 5 and 6 to set or clear DTR and 3 and 4 for RTS,
                    // and their results are not checked.
                    EscapeCommFunction(handle, dtrControl.Value ? SETDTR : CLRDTR);
                }

                if (rtsControl.HasValue)
                {
                    EscapeCommFunction(handle, rtsControl.Value ? SETRTS : CLRRTS);
                }
            }
            catch
            {
            }
        }
    }
}
