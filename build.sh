#!/usr/bin/env bash
# Builds the library, its example, the program, the stand-ins in stubs/ and the tests.
# "build.sh test" then runs the tests under Mono inside Xvfb with two screens, with a fresh
# registry folder (MONO_REGISTRY_PATH) and the stand-ins of stubs/ on PATH and LD_LIBRARY_PATH.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cd "$here"
dotnet build UsbWall.slnx -c Release -nologo -v q
gcc -shared -fPIC -O2 -o stubs/user32/libuser32.so stubs/user32/user32.c -lX11 -lXinerama
if [ "${1:-}" = test ]; then
  export MONO_REGISTRY_PATH=$(mktemp -d)
  export PATH="$here/stubs/bin:$PATH" LD_LIBRARY_PATH="$here/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
  xvfb-run -a -s "-screen 0 1280x1024x24 -screen 1 800x600x24 +xinerama -noreset" \
    mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/ChromiumConcept.Tests/bin/Release/net48/ChromiumConcept.Tests.dll -parallel none
fi
