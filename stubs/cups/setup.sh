#!/usr/bin/env bash
# Stand-in for the Mac printing host: sets up Debian's CUPS the way MacCupsBackend finds macOS's.
# Run as root; idempotent. Installs cups-daemon and cups-client, the ioreg and usb backend stand-ins
# beside it, makes cupsd listen on /private/var/run/cupsd and creates the raw queue ZD621 for a
# USB Zebra ZD621 203 dpi. The printer stand-in writes each job to PRINTED (one file per job).
# Debian's libcups.so.2 is linked at /usr/lib/libcups.2.dylib: it stands in for the Mac's libcups,
# which MacCupsJobReader loads there to read a job's queue status.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
PRINTED=/var/spool/zd621
SERIAL=D4J000TEST01
if ! command -v cupsd >/dev/null || ! command -v lpadmin >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends cups-daemon cups-client
fi
install -m 0755 "$here/ioreg" /usr/sbin/ioreg
install -m 0700 "$here/usb" /usr/lib/cups/backend/usb
ln -sf "/usr/lib/$(uname -m)-linux-gnu/libcups.so.2" /usr/lib/libcups.2.dylib
mkdir -p "$PRINTED" /private/var/run
grep -qx 'Listen /private/var/run/cupsd' /etc/cups/cupsd.conf || echo 'Listen /private/var/run/cupsd' >> /etc/cups/cupsd.conf
if ! lpstat -h /private/var/run/cupsd -r | grep -q "is running"; then
    cupsd
    for _ in $(seq 50); do lpstat -h /private/var/run/cupsd -r | grep -q "is running" && break; sleep 0.2; done
fi
lpadmin -h /private/var/run/cupsd -p ZD621 -E -m raw -D 'Zebra ZD621 (stand-in)' \
    -v "usb://Zebra%20Technologies/ZTC%20ZD621-203dpi%20ZPL?serial=$SERIAL"
cupsenable -h /private/var/run/cupsd ZD621
cupsaccept -h /private/var/run/cupsd ZD621
echo "CUPS on /private/var/run/cupsd, queue ZD621, jobs written to $PRINTED"
