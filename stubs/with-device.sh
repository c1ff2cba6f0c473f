#!/usr/bin/env bash
# Runs a command beside the stand-ins for the serial device and Windows' device manager:
# a socat pseudo-terminal at /tmp/scratch_link-ttyV0 that echoes what it receives, the ioctl shim
# that lets SerialPort.Open work on it, and the WMI file that lists it as a USB serial device.
# DEVICE_PID gives the device's process, so that a test can pause it.
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
link=/tmp/scratch_link-ttyV0
gcc -shared -fPIC -o "$stubs/ptyshim.so" "$stubs/ptyshim.c" -ldl
socat "pty,raw,echo=0,link=$link" exec:cat &
device=$!
trap 'kill $device 2>/dev/null' EXIT
while [ ! -e "$link" ]; do sleep 0.1; done
export WMI_STUB_FILE="$stubs/wmi.json" LD_PRELOAD="$stubs/ptyshim.so" DEVICE_PID=$device
"$@"
