#!/bin/bash
# Stand-in for the remote hosts' public certificates and DNS: makes a local CA and one server
# certificate for every host name the code calls, trusts the CA (system store, which .NET reads, and
# Mono's store through ca-certificates-mono), and maps the names to 127.0.0.1.
# Run as root; running it again changes nothing. The stub server reads /etc/formastub/server.{crt,key}.
set -euo pipefail

HOSTS="developer.api.autodesk.com app.autodeskforma.eu app.autodeskforma.com forma.aus.autodesk.com api.userprofile.autodesk.com sentry.example help.vendor.example vendor.example www.food4rhino.com"
DIR=/etc/formastub
CA_NAME=formastub-local-ca

missing=""
for p in openssl ca-certificates ca-certificates-mono; do
	dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

mkdir -p "$DIR"
cd "$DIR"

if [ ! -f ca.crt ] || [ ! -f ca.key ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.crt \
		-subj "/CN=Forma stub local CA" \
		-addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
	rm -f server.crt
fi

# The server certificate is made again when it is missing or does not cover every host name.
for h in $HOSTS; do
	if [ ! -f server.crt ] || ! openssl x509 -in server.crt -noout -checkhost "$h" | grep -q "does match"; then
		rm -f server.crt
	fi
done
if [ ! -f server.crt ]; then
	san=$(echo "$HOSTS" | sed 's/\([^ ]*\)/DNS:\1/g; s/ /,/g')
	openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr -subj "/CN=developer.api.autodesk.com"
	printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san" > server.ext
	openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 -extfile server.ext -out server.crt
	rm -f server.csr server.ext
fi
chmod 600 ca.key server.key

if ! cmp -s ca.crt /usr/local/share/ca-certificates/$CA_NAME.crt; then
	cp ca.crt /usr/local/share/ca-certificates/$CA_NAME.crt
	update-ca-certificates
fi

line="127.0.0.1 $HOSTS # formastub"
if ! grep -qxF "$line" /etc/hosts; then
	sed -i '/# formastub$/d' /etc/hosts
	echo "$line" >> /etc/hosts
fi
