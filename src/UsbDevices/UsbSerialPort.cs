using System;
using System.Management;

namespace UsbDevices
{
    /// <summary>
    /// A serial port of a USB device, as Windows' device manager lists it.
    /// </summary>
    internal class UsbSerialPort
    {
        public string PortName { get; }

        public string FriendlyName { get; }

        private UsbSerialPort(string portName, string friendlyName)
        {
            PortName = portName;
            FriendlyName = friendlyName;
        }

        /// <summary>
        /// The first serial port whose USB device id holds VID_vid and PID_pid, in any case; a blank
        /// vid or pid matches any. Null when none matches or the query fails.
        /// </summary>
        internal static UsbSerialPort GetFirstPort(string vid, string pid)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_PnPEntity WHERE ClassGuid='{4D36E978-E325-11CE-BFC1-08002BE10318}'"))
                {
                    foreach (var device in searcher.Get())
                    {
                        var deviceId = device["DeviceID"]?.ToString() ?? "";
                        if (!HasId(deviceId, "VID_", vid) || !HasId(deviceId, "PID_", pid)) continue;

                        // The name ends in the port in brackets, for example "USB Serial Device (COM3)".
                        var name = device["Name"]?.ToString() ?? "";
                        int open = name.LastIndexOf('(');
                        int close = name.LastIndexOf(')');
                        if (open < 0 || close < open) continue;

                        return new UsbSerialPort(name.Substring(open + 1, close - open - 1), name);
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static bool HasId(string deviceId, string prefix, string value)
        {
            return string.IsNullOrWhiteSpace(value)
                || deviceId.IndexOf(prefix + value.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
