#!/bin/sh
# Stand-in for the CalveLor central server (not in this repository): makes and trusts its certificate once, builds it
# when needed and starts it in the foreground.
# usage: stubs/CalveLorServer/start.sh <state.json> <adminPassword> [port=47831] [updateFolder]
set -e
[ $# -ge 2 ] || { echo "usage: $0 <state.json> <adminPassword> [port=47831] [updateFolder]" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
# One certificate per user, shared by every checkout: cert-sync --user leaves the store holding only the file it is given.
certs=$HOME/.calvelor-server
if [ ! -f "$certs/server.pfx" ]; then
  mkdir -p "$certs"
  # Mono's validation does not match a name against an IP entry, so 127.0.0.1 is also given as a DNS name.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost,DNS:127.0.0.1" \
    -keyout "$certs/server.key" -out "$certs/server.pem" 2>/dev/null
  # cert-sync makes the user store equal to the file; a run that removes an older CN=127.0.0.1 does not add the
  # new one, the second run does.
  cert-sync --user --quiet "$certs/server.pem" && cert-sync --user --quiet "$certs/server.pem"
  openssl pkcs12 -export -in "$certs/server.pem" -inkey "$certs/server.key" -out "$certs/server.pfx.tmp" -passout pass: \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  mv "$certs/server.pfx.tmp" "$certs/server.pfx"
fi
exe=$here/bin/Debug/net48/CalveLorServer.exe
if [ ! -f "$exe" ] || [ -n "$(find "$here" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$exe")" ]; then
  dotnet build "$here/CalveLorServer.csproj" -nologo -v q >&2
fi
exec mono "$exe" "$1" "$certs/server.pfx" "$2" ${3:+"$3"} ${4:+"$4"}
