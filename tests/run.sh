#!/usr/bin/env bash
# Builds the program and its tests, brings the stand-ins up (stubs/up.sh) and runs every test inside the
# manager PC's private namespace under Xvfb, in a scratch working folder.   bash tests/run.sh [xunit options]
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build tests/Tests.csproj -nologo -v q || exit 1
export LAN=${LAN:-lx} NET=${NET:-10.77.0}
export STATE=/tmp/$LAN-stand-ins NM_HMI_PASS=${NM_HMI_PASS:-hmi-stand-in}
stubs/up.sh down >/dev/null 2>&1
stubs/up.sh up || exit 1
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
work=$(mktemp -d)
(cd "$work" && ip netns exec "$LAN-pc" env NM_FTP_HOST=127.0.0.1:10021 NM_TEST_HMI="$NET.2" NM_TEST_TERM="$NET.3" \
    NM_TEST_SERVER="$STATE/server" xvfb-run -a mono "$runner" "$root/tests/bin/Debug/net48/Tests.dll" "$@")
rc=$?
stubs/up.sh down >/dev/null 2>&1
rm -rf "$work"
exit $rc
