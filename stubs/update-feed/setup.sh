#!/usr/bin/env bash
# Sets up this machine (as root, Debian) for the update feed stand-in, server.py. Safe to run again.
# - makes a local CA and a vendor.example certificate (kept in /var/lib/meltefen-update-feed) and
#   adds the CA to the system trust store (ca-certificates), which .NET on Linux uses;
# - points vendor.example at this machine with an /etc/hosts entry;
# - installs sw_vers (the stand-in for macOS /usr/bin/sw_vers) as /usr/bin/sw_vers.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state=/var/lib/meltefen-update-feed
mkdir -p "$state"
cd "$state"
if [[ ! -f ca.crt ]]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=MelteFen update feed stand-in CA" \
        -keyout ca.key -out ca.crt 2>/dev/null
fi
if [[ ! -f vendor.example.crt ]]; then
    openssl req -newkey rsa:2048 -nodes -subj "/CN=vendor.example" -keyout vendor.example.key -out vendor.example.csr 2>/dev/null
    printf 'subjectAltName=DNS:vendor.example\nextendedKeyUsage=serverAuth\n' > vendor.example.ext
    openssl x509 -req -in vendor.example.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 \
        -extfile vendor.example.ext -out vendor.example.crt 2>/dev/null
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/meltefen-update-feed.crt; then
    cp ca.crt /usr/local/share/ca-certificates/meltefen-update-feed.crt
    update-ca-certificates >/dev/null
fi
grep -qE '^127\.0\.0\.1[[:space:]]+vendor\.example$' /etc/hosts || echo '127.0.0.1 vendor.example' >> /etc/hosts
install -m 755 "$here/sw_vers" /usr/bin/sw_vers
