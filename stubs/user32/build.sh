#!/bin/sh
# Builds the RedrawWindow stand-in next to the client: build.sh OUTPUT_DIR (the folder of SysaNix.exe).
# Writes libsysanix-user32.so there and adds the user32 dllmap to SysaNix.exe.config (the one the
# build made, or the one here when there is none).
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:?usage: build.sh OUTPUT_DIR}
mkdir -p "$out"
cc -shared -fPIC -O2 -o "$out/libsysanix-user32.so" "$here/RedrawWindow.c" -L/usr/lib -Wl,--no-as-needed -lMonoSupportW -Wl,-rpath,/usr/lib
config="$out/SysaNix.exe.config"
if [ ! -f "$config" ]; then cp "$here/SysaNix.exe.config" "$config"
elif ! grep -q 'libsysanix-user32.so' "$config"; then
  sed -i 's|</configuration>|  <dllmap dll="user32.dll" target="libsysanix-user32.so" os="!windows"/>\n</configuration>|' "$config"
fi
