#!/usr/bin/env bash
# Lays out a legacy SimHub install for the migration (stand-in, no real SimHub): the SimHubWPF.exe
# stand-in, ZALSALIO.SimKit.version and the legacy ZALSALIO.SimKit.Host/ and
# ZALSALIO.SimKit.OverlayHost/ folders. Usage: legacy.sh <folder> [legacy version, default 0.9.0]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=${1:?usage: legacy.sh <folder> [version]}
mkdir -p "$root/ZALSALIO.SimKit.Host" "$root/ZALSALIO.SimKit.OverlayHost"
mcs -nologo -target:winexe -r:System.Windows.Forms -r:System.Drawing -out:"$root/SimHubWPF.exe" "$here/SimHubWPF.cs"
printf '%s' "${2:-0.9.0}" > "$root/ZALSALIO.SimKit.version"
echo "legacy host placeholder" > "$root/ZALSALIO.SimKit.Host/ZALSALIO.SimKit.Host.exe"
echo "legacy overlay host placeholder" > "$root/ZALSALIO.SimKit.OverlayHost/ZALSALIO.SimKit.OverlayHost.exe"
