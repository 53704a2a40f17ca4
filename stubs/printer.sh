#!/bin/sh
# Stand-in for the manager PC's printer: CUPS with printer-driver-cups-pdf as the default printer
# "PDF". Mono's print preview needs an installed printer, and what the program prints lands as a
# PDF file in cups-pdf's output folder (~/PDF of the printing user, /root/PDF for root).
# Idempotent: starts cupsd only when it is not running, adds the printer only when it is missing.
# Run it inside the PC namespace: ip netns exec <prefix>-pc stubs/printer.sh
set -eu
pgrep -x cupsd >/dev/null || cupsd
i=0
until lpstat -r 2>/dev/null | grep -q "is running"; do
    i=$((i + 1)); [ $i -gt 50 ] && { echo "cupsd did not start" >&2; exit 1; }
    sleep 0.1
done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -E
lpadmin -d PDF
lpstat -d
