#!/usr/bin/env bash
# Stand-in task server: local CA (trusted by the machine), server certificate and /etc/hosts names; run as root, idempotent.
set -euo pipefail
data=${1:?usage: setup-host.sh <data folder>}
[ -f "$data/users.xml" ] || { echo "no $data/users.xml" >&2; exit 1; }
[ "$(id -u)" = 0 ] || { echo "run as root" >&2; exit 1; }
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
	apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q ca-certificates openssl
fi
ca=/usr/local/share/taskserver-stub
tls=$data/.tls
mkdir -p "$ca" "$tls"
chmod 700 "$ca" "$tls"
echo '*' > "$tls/.gitignore"
# The login host plus every <domain> of users.xml, without port, IP addresses left out.
names=$( { echo www.service-host.example; grep -o '<domain>[^<]*</domain>' "$data/users.xml" | sed 's/<[^>]*>//g; s/[[:space:]]//g; s/:[0-9]*$//'; } \
	| tr 'A-Z' 'a-z' | grep -v '^[0-9.]*$' | sort -u)
if [ ! -f "$ca/ca.key" ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=TaskServer stand-in CA" -keyout "$ca/ca.key" -out "$ca/ca.crt" \
		-addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
fi
if ! cmp -s "$ca/ca.crt" /usr/local/share/ca-certificates/taskserver-stub-ca.crt; then
	cp "$ca/ca.crt" /usr/local/share/ca-certificates/taskserver-stub-ca.crt
	update-ca-certificates >/dev/null 2>&1
fi
san="IP:127.0.0.1$(printf ',DNS:%s' $names)"
if [ "$(cat "$tls/san" 2>/dev/null)" != "$san" ] || ! openssl verify -CAfile "$ca/ca.crt" "$tls/server.crt" >/dev/null 2>&1; then
	openssl req -new -newkey rsa:2048 -nodes -subj "/CN=www.service-host.example" -keyout "$tls/server.key" -out "$tls/server.csr" 2>/dev/null
	openssl x509 -req -in "$tls/server.csr" -CA "$ca/ca.crt" -CAkey "$ca/ca.key" -CAcreateserial -CAserial "$ca/ca.srl" -days 825 \
		-out "$tls/server.crt" -extfile <(printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san") 2>/dev/null
	chmod 600 "$tls/server.key"
	rm -f "$tls/server.csr"
	echo "$san" > "$tls/san"
fi
for n in $names; do
	grep -Eq "^127\.0\.0\.1[[:space:]](.*[[:space:]])?${n//./\\.}([[:space:]]|$)" /etc/hosts || echo "127.0.0.1 $n" >> /etc/hosts
done
echo "CA /usr/local/share/ca-certificates/taskserver-stub-ca.crt trusted; $tls/server.crt for" $names
