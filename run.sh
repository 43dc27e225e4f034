#!/usr/bin/env bash
# Starts WebBootstrapper under Mono on a stand-in Windows (see README): ./run.sh [PROFILE] [ARGUMENTS...]
# PROFILE: win10 (default), win10-nonet, win8, win7, win7-nonet ("-nonet": .NET 4.8 missing).
# Windows 7's installed updates: STANDIN_HOTFIXES (default: all four). The exit code is the program's.
set -uo pipefail
repo=$(cd "$(dirname "$0")" && pwd)
build=$repo/build
profile=${1:-win10}
shift $(($# > 0 ? 1 : 0))
[ -f "$build/certs/proxy.crt" ] || bash "$repo/stubs/setup.sh" || exit 1

# A scratch Windows: HKLM in MONO_REGISTRY_PATH, HKCU under HOME, the working folder for the downloads.
run=${WB_RUN_DIR:-$(mktemp -d /tmp/webbootstrapper.XXXXXX)}
key() { # KEY PATH (lower case, as Mono stores it), then NAME TYPE VALUE triples
  local dir=$run/registry/LocalMachine/$1
  mkdir -p "$dir"
  shift
  {
    echo "<values>"
    while [ $# -gt 0 ]; do echo "<value name=\"$1\" type=\"$2\">$3</value>"; shift 3; done
    echo "</values>"
  } > "$dir/values.xml"
}
windows=software/microsoft/windows\ nt/currentversion
case $profile in
  win10*) key "$windows" CurrentMajorVersionNumber int 10 CurrentMinorVersionNumber int 0 CurrentBuildNumber string 19045 ;;
  win8*) key "$windows" CurrentVersion string 6.2 CurrentBuildNumber string 9200 ;;
  win7*) key "$windows" CurrentVersion string 6.1 CurrentBuildNumber string 7601 ;;
  *) echo "unknown profile: $profile" >&2; exit 2 ;;
esac
case $profile in
  *-nonet) ;;
  *) key "software/microsoft/net framework setup/ndp/v4/full" Release int 528040 Servicing int 0 ;;
esac
mkdir -p "$run/home"

export MONO_REGISTRY_PATH=$run/registry HOME=$run/home XDG_CONFIG_HOME=$build/xdg
export LD_LIBRARY_PATH=$build/stubs MONO_PATH=$build/stubs PATH=$repo/stubs/bin:$PATH
export STANDIN_HOTFIXES=${STANDIN_HOTFIXES-KB4490628 KB4474419 KB4457144 KB3140245}
# Mono's WebClient waits on thread-pool work, so with the pool's default minimum (one thread a core) the
# meta proxy's first ping misses its one-second limit while the pool grows.
export MONO_THREADS_PER_CPU=16

started=()
if [ -z "${DISPLAY:-}" ]; then
  Xvfb -displayfd 3 -screen 0 1024x768x24 3>"$run/display" 2>/dev/null &
  started+=($!)
  until [ -s "$run/display" ]; do sleep 0.1; done
  export DISPLAY=:$(cat "$run/display")
fi
port=$(grep -o '127\.0\.0\.1:[0-9]*' "$repo/src/WebBootstrapper/MetaData/metaServers.json" | head -1 | cut -d: -f2)
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  python3 "$repo/stubs/metaproxy.py" "$build/www" "$port" "$build/certs/proxy.crt" "$build/certs/proxy.key" 2>/dev/null &
  started+=($!)
  until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done
fi

cd "$run"
LD_PRELOAD=$build/stubs/libbrowser.so mono "${WB_EXE:-$repo/src/WebBootstrapper/bin/Release/net48/WebBootstrapper.exe}" "$@"
rc=$?
[ ${#started[@]} -eq 0 ] || kill "${started[@]}"
exit $rc
