#!/bin/sh
# Builds the Windows API stand-in (win32.c -> stubs/.run/libwin32.so) and stubs/.run/mono-config:
# a copy of /etc/mono/config that maps kernel32, user32, crypt32 and ole32 to the stand-in by its
# absolute path, so LD_LIBRARY_PATH only helps tools that load it by name. XTest clicks use
# libXtst.so.6 when present. Needs gcc, libx11-dev, libxss-dev, libssl-dev. Run the launcher with
#   MONO_CONFIG=<repo>/stubs/.run/mono-config LD_LIBRARY_PATH=<repo>/stubs/.run mono VALVINIX.exe
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=$(mkdir -p "$here/../.run" && cd "$here/../.run" && pwd)
gcc -shared -fPIC -O2 -o "$run/libwin32.so" "$here/win32.c" -lX11 -lXss -lcrypto -ldl -lpthread
lib="$run/libwin32.so"
# /etc/mono/config with its kernel32 block (which maps to Mono itself) replaced by the stand-in
sed -e "/<dllmap dll=\"i:kernel32.dll\">/,/<\/dllmap>/d" \
    -e "s|</configuration>|$(for d in kernel32 user32 crypt32 ole32; do printf '\\t<dllmap dll="i:%s.dll" target="%s" os="!windows"/>\\n' $d "$lib"; done)</configuration>|" \
    /etc/mono/config > "$run/mono-config"
grep -q "i:kernel32.dll\" target=" "$run/mono-config"
echo "win32 stand-in: MONO_CONFIG=$run/mono-config LD_LIBRARY_PATH=$run"
