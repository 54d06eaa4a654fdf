#!/usr/bin/env bash
# Stands in for the Sim Kit release build: for a version, builds the app stand-in
# (stubs/desktop), the uninstaller (this project as ZALSALIO.SimKit.Uninstall), placeholder
# host, connector installer, connector dll and integration entry, zips them in the layout that
# InstallEngine.Stage requires, and builds the setup of that version with the payload embedded.
# Usage: payload.sh <x.y.z>  ->  stubs/out/<x.y.z>/payload.zip and stubs/out/<x.y.z>/setup/
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
version=${1:?usage: payload.sh <x.y.z>}
project="$here/../src/ZALSALIO.SimKit.Setup.csproj"
out="$here/out/$version"
layout="$out/layout"
rm -rf "$out"
mkdir -p "$layout/desktop/resources/ZALSALIO.SimKit.Host" "$layout/desktop/resources/ZALSALIO.SimKit.Desktop" "$layout/connector"
printf '[assembly: System.Reflection.AssemblyVersion("%s")]\n' "$version" > "$out/version.cs"
mcs -nologo -target:winexe -r:System.Windows.Forms -r:System.Drawing -r:System.Web.Extensions \
  -out:"$layout/desktop/ZALSALIO Sim Kit.exe" "$here/desktop/SimKitApp.cs" "$out/version.cs"
build() {
  dotnet build "$project" -nologo -v:q -c Release -p:Version="$version" \
    -p:IntermediateOutputPath="obj/stubs/$version/$1/" "${@:3}" -o "$2" >/dev/null
}
build uninstall "$out/uninstall" -p:AssemblyName=ZALSALIO.SimKit.Uninstall
cp "$out/uninstall/ZALSALIO.SimKit.Uninstall.exe" "$layout/desktop/resources/"
echo "host placeholder $version" > "$layout/desktop/resources/ZALSALIO.SimKit.Host/ZALSALIO.SimKit.Host.exe"
echo "connector installer placeholder $version" > "$layout/desktop/resources/ZALSALIO.SimKit.Connector.Install.exe"
echo "// integration entry placeholder $version" > "$layout/desktop/resources/ZALSALIO.SimKit.Desktop/installer-integration-entry.cjs"
echo "connector placeholder $version" > "$layout/connector/ZALSALIO.SimKit.Connector.dll"
printf '%s\n' "$version" > "$layout/VERSION.txt"
(cd "$layout" && python3 -c 'import os, sys, zipfile
with zipfile.ZipFile(sys.argv[1], "w", zipfile.ZIP_DEFLATED) as archive:
    for folder, _, files in sorted(os.walk(".")):
        for name in sorted(files):
            path = os.path.join(folder, name)[2:]
            archive.write(path, path)' "$out/payload.zip")
build setup "$out/setup" -p:Payload="$out/payload.zip"
echo "$out/setup/ZALSALIO.SimKit.Setup.exe"
