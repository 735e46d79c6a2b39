#!/bin/sh
# Starts the stand-ins for the hosts this machine lacks (each stand-in file says what it stands in for):
# the stand-in CA and server certificate (made once, trusted system-wide and in Mono), /etc/hosts
# lines for the seed directory's names, the stand-in game and the Windows API library, the
# stand-in server (background, log in stubs/.run/server.log), and an install folder
# stubs/.run/install/ holding VALVINIX.exe and a launcher.json that points at the stand-ins.
# Usage: stubs/start.sh [path/to/VALVINIX.exe]      (needs root for the CA and /etc/hosts)
# Progress goes to stderr; stdout is the environment to run the launcher with:
#   eval "$(stubs/start.sh /tmp/build/VALVINIX.exe)"
# Safe to run again: it rebuilds, restarts the server and keeps the CA and the install's settings.
set -e
S=$(cd "$(dirname "$0")" && pwd)
R="$S/.run"
say() { echo "start.sh: $*" >&2; }
mkdir -p "$R"
SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo

# 1. stand-in CA and the server certificate for *.gameworld.example and *.chat-relay.example
# (the CA gets a name of its own each time: Mono files trusted CAs by subject hash, so a new CA of
# the same name would be dropped with the old one)
if [ ! -f "$R/ca.crt" ] || [ ! -f "$R/server.crt" ]; then
  say "making the stand-in CA and server certificate"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$R/ca.key" -out "$R/ca.crt" \
    -subj "/CN=VALVINIX stand-in test CA $(date +%s)" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout "$R/server.key" -out "$R/server.csr" -subj "/CN=gameworld.example" 2>/dev/null
  printf 'subjectAltName=DNS:*.gameworld.example,DNS:*.chat-relay.example\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' > "$R/server.ext"
  openssl x509 -req -in "$R/server.csr" -CA "$R/ca.crt" -CAkey "$R/ca.key" -CAcreateserial -days 825 \
    -extfile "$R/server.ext" -out "$R/server.crt" 2>/dev/null
fi
# trust it (update-ca-certificates; the ca-certificates-mono hook syncs Mono's store)
if ! cmp -s "$R/ca.crt" /usr/local/share/ca-certificates/valvinix-stand-in-ca.crt; then
  say "trusting the stand-in CA"
  $SUDO cp "$R/ca.crt" /usr/local/share/ca-certificates/valvinix-stand-in-ca.crt
  $SUDO update-ca-certificates >&2
fi

# 2. /etc/hosts: every name of the seed directory → 127.0.0.1 (block marked "valvinix-stub")
NAMES=$(sed -n 's/.*{"id":"\([^"]*\)","ko":"[^"]*","mode".*/\1.gameworld.example/p' "$S/server/data/realms.json" | tr '\n' ' ')
LINE="127.0.0.1 ${NAMES}hub.chat-relay.example # valvinix-stub"
if ! grep -qxF "$LINE" /etc/hosts; then
  say "mapping the stand-in names in /etc/hosts"
  { grep -v '# valvinix-stub$' /etc/hosts; echo "$LINE"; } > "$R/hosts"
  $SUDO sh -c "cat '$R/hosts' > /etc/hosts"     # in place: /etc/hosts may be a mount
fi

# 3. the stand-in game and the Windows API stand-in
say "building the stand-in game"
dotnet build "$S/game/Game.csproj" -nologo -v q -o "$R/game" -p:BaseIntermediateOutputPath="$R/obj/game/" >&2
if [ -f "$S/win32/build.sh" ]; then say "building the Windows API stand-in"; sh "$S/win32/build.sh" >&2; fi

# 4. the download folder: the seed game files and the stand-in game exe (fresh each start)
rm -rf "$R/dl/live/files"; mkdir -p "$R/dl/live/files" "$R/launcher"
cp -r "$S/server/data/game/." "$R/dl/live/files/"
cp "$R/game/Dreadwend.exe" "$R/dl/live/files/Dreadwend.exe"

# 5. the stand-in server, in the background
say "building the stand-in server"
dotnet build "$S/server/Server.csproj" -nologo -v q -o "$R/srv" -p:BaseIntermediateOutputPath="$R/obj/server/" >&2
if [ -f "$R/server.pid" ] && kill "$(cat "$R/server.pid")" 2>/dev/null; then say "stopping the previous server"; sleep 1; fi
cd "$S/server"
STUBS_DIR="$S" nohup dotnet "$R/srv/Server.dll" >> "$R/server.log" 2>&1 < /dev/null &
echo $! > "$R/server.pid"
cd - > /dev/null
i=0
until curl -fs -o /dev/null http://127.0.0.1:18080/launcher.json; do
  i=$((i+1)); [ $i -lt 60 ] || { say "the server did not answer; see $R/server.log"; exit 1; }; sleep 0.5
done
curl -fs -o /dev/null https://ember1.gameworld.example:18443/v1/health || say "warning: https://ember1.gameworld.example:18443 does not answer over trusted TLS"
say "server up (pid $(cat "$R/server.pid")): http://127.0.0.1:18080 and https://*.gameworld.example:18443"

# 6. the install folder with the launcher and a launcher.json that points at the stand-ins
EXE=${1:-${LAUNCHER_EXE:-}}
mkdir -p "$R/install"
if [ -n "$EXE" ]; then cp "$EXE" "$R/install/VALVINIX.exe"; else say "no launcher given: $R/install/VALVINIX.exe left as it is"; fi
[ -f "$R/install/launcher.json" ] || cat > "$R/install/launcher.json" <<JSON
{
  "site_url": "http://127.0.0.1:18080",
  "api_url": "http://127.0.0.1:18080",
  "login_url": "http://127.0.0.1:18080",
  "dl_url": "http://127.0.0.1:18080/dl",
  "branch": "live",
  "realm": "",
  "last_play": 0,
  "lang": ""
}
JSON

# 7. the environment for mono VALVINIX.exe (stubs/win32/build.sh writes .run/mono-config and .run/libwin32.so)
[ -f "$R/mono-config" ] && echo "export MONO_CONFIG=\"$R/mono-config\""
echo "export LD_LIBRARY_PATH=\"$R\${LD_LIBRARY_PATH:+:\$LD_LIBRARY_PATH}\""
echo "export PATH=\"$S/bin:\$PATH\""
