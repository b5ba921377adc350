#!/usr/bin/env bash
# Setup for the local stand-in server (stubs/server): run as root, no input, safe to repeat.
# Points every server host the programs name at 127.0.0.1 (/etc/hosts), makes a local CA and a
# server certificate for those hosts with openssl, and trusts the CA system-wide (the system
# store is what .NET on Linux and curl read). The server reads the certificate from
# $STUB_CA_DIR/server.crt and server.key.
set -euo pipefail

CA_DIR="${STUB_CA_DIR:-/var/lib/local-stub-ca}"
HOSTS=(
	# CyroBex
	api.voicehub.example api.velbedex.example api.velbedex.ru api.assistant.example
	# Melvalin
	api.melvalin.com api1.melvalin.com api.melvalin.example api1.melvalin.example
)

if [ "$(id -u)" -ne 0 ]; then
	echo "setup.sh: run as root" >&2
	exit 1
fi

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssl ca-certificates >/dev/null
fi

# Hosts file: append only the names not yet mapped to 127.0.0.1.
for h in "${HOSTS[@]}"; do
	if ! grep -Eq "^[[:space:]]*127\.0\.0\.1([[:space:]]+[^#[:space:]]+)*[[:space:]]+${h//./\\.}([[:space:]]|$)" /etc/hosts; then
		echo "127.0.0.1 $h" >> /etc/hosts
	fi
done

mkdir -p "$CA_DIR"
chmod 700 "$CA_DIR"
cd "$CA_DIR"

if [ ! -s ca.key ] || [ ! -s ca.crt ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 \
		-keyout ca.key -out ca.crt -subj "/CN=Local stand-in CA" \
		-addext "basicConstraints=critical,CA:TRUE" \
		-addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
	rm -f server.crt
fi

# Server certificate: remade when missing, when the host list changed or when it no longer
# verifies against the CA.
names="$(printf '%s\n' "${HOSTS[@]}")"
if [ ! -s server.crt ] || [ ! -s server.key ] || [ "$(cat names.txt 2>/dev/null)" != "$names" ] \
	|| ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1; then
	san="$(printf 'DNS:%s,' "${HOSTS[@]}")"
	printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
		"${san%,}" > server.ext
	openssl req -new -newkey rsa:2048 -nodes -keyout server.key -out server.csr \
		-subj "/CN=${HOSTS[0]}" 2>/dev/null
	openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial \
		-days 825 -sha256 -extfile server.ext -out server.crt 2>/dev/null
	rm -f server.csr
	printf '%s' "$names" > names.txt
fi
chmod 600 ca.key server.key

# Trust the CA system-wide.
trusted=/usr/local/share/ca-certificates/local-stub-ca.crt
if ! cmp -s ca.crt "$trusted" || ! grep -q "$(sed -n 2p ca.crt)" /etc/ssl/certs/ca-certificates.crt; then
	cp ca.crt "$trusted"
	update-ca-certificates >/dev/null 2>&1
fi

echo "setup.sh: hosts mapped to 127.0.0.1, certificate $CA_DIR/server.crt (key server.key), CA trusted"
