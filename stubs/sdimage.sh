#!/usr/bin/env bash
# Stand-in for the company server's HMI SD install image (a whole Raspberry Pi card image with the HMI
# program in a slot, which HmiSdCard writes to a blank card): a small raw image of random bytes with the
# HMI program stand-in (stubs/hmi/WCMD as 1.9.2) at the start of its slot, gzipped, and the version.json
# HmiSdCard.Find reads beside it in <variant>/image/ (file, size, sha256, rawSize, built, hmi, minCardGb,
# slotOffset, slotSize), every value read from the files.        stubs/sdimage.sh <root>
set -eu
here=$(cd "$(dirname "$0")" && pwd)
root=${1:?usage: $0 <root>}
d="$root/HDD1/FIRMWARE/VALVE/TEST_TOOL/RaspberryPi/WCMD/raspi4/image"
MiB=1048576 OFF=1048576 SLOT=1048576
mkdir -p "$d"
rm -f "$d"/*
raw=$(mktemp)
trap 'rm -f "$raw"' EXIT

head -c $((4 * MiB)) /dev/urandom >"$raw"
dd if=/dev/zero of="$raw" bs=$MiB seek=$((OFF / MiB)) count=$((SLOT / MiB)) conv=notrunc status=none
if [ -f "$here/hmi/WCMD" ]; then
    sed -e "s/^VERSION=.*/VERSION=1.9.2/" -e "s/^VARIANT=.*/VARIANT=raspi4/" "$here/hmi/WCMD" |
        dd of="$raw" bs=$MiB seek=$((OFF / MiB)) conv=notrunc status=none
fi
# the HMI version is the one the program in the slot says it is ("" when there is none)
hmi=$(dd if="$raw" bs=$MiB skip=$((OFF / MiB)) count=$((SLOT / MiB)) status=none | tr -d '\0' | sed -n 's/^VERSION=//p' | head -n1)

built=$(date -r "$raw" +%F)
f="hmi-raspi4-$built.img.gz"
gzip -9n <"$raw" >"$d/$f"
cat >"$d/version.json" <<JSON
{
  "file": "$f",
  "size": $(stat -c %s "$d/$f"),
  "sha256": "$(sha256sum "$d/$f" | cut -d' ' -f1)",
  "rawSize": $(stat -c %s "$raw"),
  "built": "$built",
  "hmi": "$hmi",
  "minCardGb": 1,
  "slotOffset": $OFF,
  "slotSize": $SLOT
}
JSON
