#!/usr/bin/env bash
# Makes a self-signed device certificate whose subject is the serial number given, and adds it to
# the current user's personal store ("My"), where the JobServer client looks for it. A serial that
# already has one is left as it is. Needs openssl and Mono's certmgr.
set -euo pipefail
serial="$1"
if certmgr -list -c My 2>/dev/null | grep -q "CN=$serial\$"; then
  exit 0
fi
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$serial" -keyout "$dir/device.key" -out "$dir/device.pem" 2>/dev/null
openssl x509 -in "$dir/device.pem" -outform DER -out "$dir/device.cer"
certmgr -add -c My "$dir/device.cer" >/dev/null
