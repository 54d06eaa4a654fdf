#!/usr/bin/env bash
# Builds the setup and runs its tests on this Linux machine's Windows stand-in (stubs/).
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/windows/prepare.sh
# The release payloads and app stand-ins that the job tests install; 1.1.0 is signed and
# published on the release host stand-in.
bash stubs/payload.sh 1.0.0 >/dev/null
bash stubs/release/publish.sh 1.1.0 >/dev/null
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" dotnet test tests/ZALSALIO.SimKit.Setup.Tests
