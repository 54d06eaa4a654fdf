#!/usr/bin/env bash
# Prepares this Linux machine to run the Windows setup under Mono, standing in for Windows:
# installs Debian's mono-complete, xvfb, gcc and osslsigncode when missing, builds libkernel32.so,
# libdwmapi.so and libwintrust.so, maps them over kernel32.dll, dwmapi.dll and wintrust.dll in
# ~/.mono/config, and links /? to / so that \\?\ long paths resolve with MONO_IOMAP=all. Safe to
# run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
need=()
command -v mono >/dev/null && command -v mcs >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
command -v gcc >/dev/null || need+=(gcc libc6-dev)
command -v openssl >/dev/null && command -v curl >/dev/null || need+=(openssl curl ca-certificates)
command -v osslsigncode >/dev/null || need+=(osslsigncode)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
mkdir -p "$here/bin"
gcc -shared -fPIC -O2 -Wall -o "$here/bin/libkernel32.so" "$here/kernel32.c"
gcc -shared -fPIC -O2 -Wall -o "$here/bin/libdwmapi.so" "$here/dwmapi.c"
gcc -shared -fPIC -O2 -Wall -o "$here/bin/libwintrust.so" "$here/wintrust.c"
mkdir -p "$HOME/.mono"
cat > "$HOME/.mono/config" <<CONFIG
<configuration>
  <dllmap dll="i:kernel32.dll">
    <dllentry dll="$here/bin/libkernel32.so" name="CreateFile" target="CreateFileW"/>
    <dllentry dll="$here/bin/libkernel32.so" name="DeviceIoControl" target="DeviceIoControl"/>
    <dllentry dll="$here/bin/libkernel32.so" name="GetFinalPathNameByHandle" target="GetFinalPathNameByHandleW"/>
  </dllmap>
  <dllmap dll="i:dwmapi.dll" target="$here/bin/libdwmapi.so"/>
  <dllmap dll="i:wintrust.dll" target="$here/bin/libwintrust.so"/>
</configuration>
CONFIG
[ -e "/?" ] || ln -s / "/?"
chmod +x "$here/WindowsPowerShell/v1.0/powershell.exe"
