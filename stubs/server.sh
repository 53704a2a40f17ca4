#!/usr/bin/env bash
# Stand-in for the company server's folder (served by stubs/ftp.py): lays out <root> as the code's paths
# expect -- the HMI package WCMD_1.10.0.sqfs (stubs/hmi/WCMD with its VERSION and VARIANT lines replaced)
# and its version.json for raspi4 and comfilepi (HmiUpdate.ServerDir), the terminal app (a small file
# standing in for the APK) and its version.json (CombiApk.ServerDir), then the SD install image through
# stubs/sdimage.sh when it exists. Sizes and SHA-256 are computed from the files.   stubs/server.sh <root>
set -eu
here=$(cd "$(dirname "$0")" && pwd)
root=${1:?usage: $0 <root>}
HMI_VER=1.10.0
APK_CODE=21 APK_NAME=2.1.0

size() { stat -c %s "$1"; }
sha() { sha256sum "$1" | cut -d' ' -f1; }

for variant in raspi4 comfilepi; do
    d="$root/HDD1/FIRMWARE/VALVE/TEST_TOOL/RaspberryPi/WCMD/$variant"
    f="WCMD_$HMI_VER.sqfs"
    mkdir -p "$d"
    rm -f "$d"/WCMD_*.sqfs
    sed -e "s/^VERSION=.*/VERSION=$HMI_VER/" -e "s/^VARIANT=.*/VARIANT=$variant/" "$here/hmi/WCMD" >"$d/$f"
    cat >"$d/version.json" <<JSON
{
  "version": "$HMI_VER",
  "file": "$f",
  "size": $(size "$d/$f"),
  "sha256": "$(sha "$d/$f")",
  "notes": {
    "ko": "HMI $HMI_VER ($variant): 시험용 서버 판입니다.\n자체 시험(--selftest)을 지원합니다.",
    "en": "HMI $HMI_VER ($variant): the stand-in server's build.\nSupports the self test (--selftest)."
  }
}
JSON
done

d="$root/HDD1/FIRMWARE/VALVE/TEST_TOOL/Android/Combi"
f="combi_$APK_NAME.apk"
mkdir -p "$d"
rm -f "$d"/*.apk
{ printf 'PK\003\004'; head -c 300000 < <(yes "COMBI monitor app stand-in $APK_NAME ($APK_CODE)"); } >"$d/$f"
cat >"$d/version.json" <<JSON
{
  "versionCode": $APK_CODE,
  "versionName": "$APK_NAME",
  "file": "$f",
  "size": $(size "$d/$f"),
  "sha256": "$(sha "$d/$f")"
}
JSON

if [ -f "$here/sdimage.sh" ]; then bash "$here/sdimage.sh" "$root"; fi
echo "$root"
