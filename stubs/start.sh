#!/usr/bin/env bash
# The README's start command: builds when needed, brings the private network and every stand-in up
# (stubs/up.sh) and starts Program.exe in the manager PC's namespace with NM_FTP_HOST pointing at the FTP
# stand-in, in a working folder of its own (RUN_DIR, default ~/lorvelix-run), under xvfb-run when there is
# no display. Program options pass through: stubs/start.sh -port=18090 -apkdir=/some/folder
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
ip netns exec "$LAN-pc" env NM_FTP_HOST=127.0.0.1:10021 ${DISPLAY:+DISPLAY=$DISPLAY} $x mono "$exe" "$@"
rc=$?
"$root/stubs/up.sh" down >/dev/null 2>&1
exit $rc
