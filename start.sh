#!/usr/bin/env bash
# Starts the setup here as a user would on Windows: prepares the stand-ins, builds the setup of
# a version (default the project's) with its stand-in payload and runs it under Mono, under
# xvfb-run when no display is set. Usage: start.sh [x.y.z] [setup arguments…]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
version=$(sed -n 's:.*<Version>\(.*\)</Version>.*:\1:p' "$here/src/ZALSALIO.SimKit.Setup.csproj")
if [[ ${1:-} =~ ^[0-9]+\.[0-9]+\.[0-9]+$ ]]; then version=$1; shift; fi
bash "$here/stubs/windows/prepare.sh"
setup=$(bash "$here/stubs/payload.sh" "$version")
export MONO_IOMAP=all
# The PowerShell stand-in is found relative to the working folder (--configure-lan-updates).
cd "$here/stubs/windows"
if [ -n "${DISPLAY:-}" ]; then exec mono "$setup" "$@"; fi
exec xvfb-run -a -s "-screen 0 1024x768x24" mono "$setup" "$@"
