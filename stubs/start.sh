#!/usr/bin/env bash
# The README's start command: builds when needed, brings the private network and every stand-in up
# (stubs/up.sh) and starts Program.exe in the manager PC's namespace with NM_FTP_HOST pointing at the FTP
# stand-in, in a working folder of its own (RUN_DIR, default ~/lorvelix-run), under xvfb-run when there is
# no display, with the USB stick and SD card stand-ins (NM_HMI_USB_TEST, NM_HMI_SD_TEST) under $STATE.
# Program options pass through: stubs/start.sh -port=18090 -apkdir=/some/folder
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
exe=$root/bin/Debug/net48/Program.exe
if [ ! -f "$exe" ] || [ -n "$(find src Program.csproj App.config -newer "$exe" | head -n 1)" ]; then
    dotnet build Program.csproj -nologo -v q || exit 1
fi
export LAN=${LAN:-lx} NET=${NET:-10.77.0}
export STATE=/tmp/$LAN-stand-ins NM_HMI_PASS=${NM_HMI_PASS:-hmi-stand-in}
stubs/up.sh down >/dev/null 2>&1
stubs/up.sh up || exit 1
run=${RUN_DIR:-$HOME/lorvelix-run}
mkdir -p "$run"
cd "$run"
x=""
[ -z "${DISPLAY:-}" ] && x="xvfb-run -a"
# The USB stick: a folder bind-mounted on itself, so it is a drive of its own; the SD card: a 2 GB file.
usb=$STATE/usb card=$STATE/sdcard.img
mkdir -p "$usb"
[ -f "$card" ] || truncate -s 2G "$card"
ip netns exec "$LAN-pc" env NM_FTP_HOST=127.0.0.1:10021 NM_HMI_USB_TEST="$usb" NM_HMI_SD_TEST="$card" \
    sh -c 'mount --bind "$NM_HMI_USB_TEST" "$NM_HMI_USB_TEST" && exec "$@"' sh $x mono "$exe" "$@"
rc=$?
"$root/stubs/up.sh" down >/dev/null 2>&1
exit $rc
