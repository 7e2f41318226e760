#!/usr/bin/env bash
# Builds the program, its library, the tests and stubs/winscard, then runs the tests under Xvfb on
# the stand-ins in stubs/.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -Wall -O2 -o stubs/winscard/libwinscard.so stubs/winscard/winscard.c
dotnet build tests/TimeRecoderClient.Tests
export LD_LIBRARY_PATH="$PWD/stubs/winscard"
export ALSA_CONFIG_PATH="/usr/share/alsa/alsa.conf:$PWD/stubs/asound.conf"
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/TimeRecoderClient.Tests/bin/Debug/net48/TimeRecoderClient.Tests.dll
