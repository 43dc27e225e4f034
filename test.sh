#!/usr/bin/env bash
# Builds the program and its stand-ins, then runs the tests under Xvfb, with Mono's trust store and the
# stand-in assemblies and the thread-pool size (see run.sh) that the tests' own process needs.
set -euo pipefail
repo=$(cd "$(dirname "$0")" && pwd)
bash "$repo/stubs/setup.sh"
rm -rf "$repo/build/runs"
export XDG_CONFIG_HOME=$repo/build/xdg MONO_PATH=$repo/build/stubs MONO_THREADS_PER_CPU=16
xvfb-run -a -s "-screen 0 1024x768x24 -noreset" dotnet test "$repo/tests/WebBootstrapper.Tests" -c Release
