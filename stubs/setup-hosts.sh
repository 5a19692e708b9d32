#!/bin/sh
# Stand-in setup for the fixed HTTPS addresses Field Atlas calls (EDDN, EDSM, Inara, EDAstro,
# Canonn, the Solo update channel and the shared cloud feed): points their names at 127.0.0.1 in
# /etc/hosts and makes a local certificate authority plus one certificate for all of them, used by
# stubs/server/services.mjs and trusted by the system store and by Mono.
# Run as root; running it again changes nothing that is still valid.
# Writes: $STUB_CERT_DIR (default /etc/field-atlas-stubs)/{ca.pem,ca.key,cert.pem,key.pem}
set -eu
NAMES="eddn.edcd.io www.edsm.net inara.cz edastro.com us-central1-canonn-api-236217.cloudfunctions.net solo-updates.example cloud-feed.example"
DIR=${STUB_CERT_DIR:-/etc/field-atlas-stubs}
[ "$(id -u)" = 0 ] || { echo "setup-hosts.sh: run as root" >&2; exit 1; }

# /etc/hosts may be a bind mount, so it is rewritten in place rather than replaced.
tmp=$(mktemp)
grep -v '# field-atlas-stubs$' /etc/hosts > "$tmp" || true
echo "127.0.0.1 $NAMES # field-atlas-stubs" >> "$tmp"
cat "$tmp" > /etc/hosts
rm -f "$tmp"

missing=""
command -v openssl >/dev/null || missing="$missing openssl"
command -v update-ca-certificates >/dev/null || missing="$missing ca-certificates"
if command -v mono >/dev/null && ! dpkg -s ca-certificates-mono >/dev/null 2>&1; then missing="$missing ca-certificates-mono"; fi
if [ -n "$missing" ]; then apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $missing; fi

mkdir -p "$DIR"
umask 077
if [ ! -s "$DIR/ca.key" ] || [ ! -s "$DIR/ca.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=Field Atlas local stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$DIR/ca.key" -out "$DIR/ca.pem" 2>/dev/null
  rm -f "$DIR/cert.pem"
fi

# The server certificate is issued again when it is missing, not signed by this CA, close to
# expiry or lacking one of the names.
fresh=1
if [ -s "$DIR/cert.pem" ] && [ -s "$DIR/key.pem" ] && openssl verify -CAfile "$DIR/ca.pem" "$DIR/cert.pem" >/dev/null 2>&1 \
    && openssl x509 -in "$DIR/cert.pem" -noout -checkend 2592000 >/dev/null; then
  fresh=0
  for name in $NAMES; do
    openssl x509 -in "$DIR/cert.pem" -noout -checkhost "$name" | grep -q "does match" || fresh=1
  done
fi
if [ "$fresh" = 1 ]; then
  san=$(for name in $NAMES; do printf 'DNS:%s,' "$name"; done)IP:127.0.0.1
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectKeyIdentifier=hash\nauthorityKeyIdentifier=keyid,issuer\n' "$san" > "$DIR/cert.ext"
  openssl req -new -newkey rsa:2048 -nodes -subj "/CN=eddn.edcd.io" -keyout "$DIR/key.pem" -out "$DIR/cert.csr" 2>/dev/null
  openssl x509 -req -sha256 -days 825 -in "$DIR/cert.csr" -CA "$DIR/ca.pem" -CAkey "$DIR/ca.key" \
    -set_serial "0x$(openssl rand -hex 16)" -extfile "$DIR/cert.ext" -out "$DIR/cert.pem" 2>/dev/null
  rm -f "$DIR/cert.csr" "$DIR/cert.ext"
fi
chmod 755 "$DIR"; chmod 644 "$DIR/ca.pem" "$DIR/cert.pem"; chmod 600 "$DIR/ca.key" "$DIR/key.pem"

# Trust the CA system-wide; the ca-certificates-mono hook syncs Mono's store, and cert-sync is run
# as well to be sure.
cp "$DIR/ca.pem" /usr/local/share/ca-certificates/field-atlas-stubs-ca.crt
chmod 644 /usr/local/share/ca-certificates/field-atlas-stubs-ca.crt
update-ca-certificates >/dev/null
if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt; fi
openssl verify -CAfile /etc/ssl/certs/ca-certificates.crt "$DIR/cert.pem"
echo "setup-hosts.sh: names point at 127.0.0.1; certificate and key in $DIR"
