#!/usr/bin/env bash
# Builds everything and runs the tests under Mono inside Xvfb. Usage: bash tests/run.sh
set -euo pipefail
cd "$(dirname "$0")/.."
if [ -f stubs/win32/build.sh ]; then bash stubs/win32/build.sh; fi
dotnet build tests/CalveLor.Tests.csproj -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
# The tests' pipes, sign-in settings, logs and server certificate stay in a folder of this run.
scratch=$(mktemp -d); trap 'rm -rf "$scratch"' EXIT
export TMPDIR=$scratch HOME=$scratch LD_LIBRARY_PATH="$PWD/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# Mono maps kernel32.dll to its own process, so the kernel32 stand-in is preloaded.
if [ -f stubs/win32/libkernel32.so ]; then export LD_PRELOAD="$PWD/stubs/win32/libkernel32.so${LD_PRELOAD:+:$LD_PRELOAD}"; fi
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" tests/bin/Debug/net48/CalveLor.Tests.dll -parallel none -noshadow "$@"
