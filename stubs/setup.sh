#!/bin/sh
# Sets up the printer host's stand-ins on this machine (run as root):
# starts cupsd when it is not running, installs the labelfile backend (the label printer),
# adds two queues on it - Etykieciarka (the default) and Biurowa - each appending its jobs to
# $STUB_PRINTERS/<queue>.out, and builds libwinspool.drv.so (raw printing) into /usr/local/lib.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${STUB_PRINTERS:-/tmp/stub-printers}

running() { lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; }
if ! running; then
    mkdir -p /run/cups
    cupsd
    for i in $(seq 50); do running && break; sleep 0.2; done
fi

# 0700: cupsd runs such a backend as root, so it can write anywhere.
install -m 0700 "$here/labelfile" /usr/lib/cups/backend/labelfile
mkdir -p "$out"
for q in Etykieciarka Biurowa; do
    touch "$out/$q.out"
    lpadmin -p "$q" -E -v "labelfile:$out/$q.out"
done
lpadmin -d Etykieciarka

gcc -shared -fPIC -O2 -Wall -o /usr/local/lib/libwinspool.drv.so "$here/winspool.c" -lcups
ldconfig
lpstat -p -d
