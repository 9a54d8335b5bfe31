#!/usr/bin/env bash
# Points the host names the program calls (relay.example, updates.example, wallpapers.example)
# at this machine: a local certificate authority that Mono trusts, one certificate for the three
# names (kept in stubs/certs/, which git ignores) and /etc/hosts entries for 127.0.0.1, where
# stubs/serve.py answers. Run as root; running it again changes nothing.
set -euo pipefail
cd "$(dirname "$0")"
names=(relay.example updates.example wallpapers.example)
mkdir -p certs
if [ ! -f certs/server.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=evveZo stand-in CA" \
    -keyout certs/ca.key -out certs/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=${names[0]}" -keyout certs/server.key -out certs/server.csr 2>/dev/null
  printf 'subjectAltName=%s\n' "$(printf 'DNS:%s,' "${names[@]}" | sed 's/,$//')" > certs/names.ext
  openssl x509 -req -in certs/server.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial -days 3650 \
    -extfile certs/names.ext -out certs/server.crt 2>/dev/null
fi
if ! cmp -s certs/ca.crt /usr/local/share/ca-certificates/evvezo-standin.crt; then
  cp certs/ca.crt /usr/local/share/ca-certificates/evvezo-standin.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
for name in "${names[@]}"; do
  grep -q "^127\.0\.0\.1 $name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
