#!/usr/bin/env bash
# Installs what Rebirth.exe needs here, builds it with its stand-ins and runs it under Mono.
#   ./run.sh test                      builds and runs the tests
#   ./run.sh desktop [CLIENT VERSION]  starts the launcher as a player does; the update server offers CLIENT as VERSION
#   ./run.sh core                      starts Rebirth.exe --core as a host program does
set -euo pipefail
cd "$(dirname "$0")"
out=$PWD/.build app=$PWD/src/bin/Debug/net48
mkdir -p "$out/path/WindowsPowerShell/v1.0"
if ! command -v mono >/dev/null || ! command -v Xvfb >/dev/null || ! command -v python3 >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete libgdiplus xvfb python3
fi
[ -x "$out/pwsh/pwsh" ] || dotnet tool install --tool-path "$out/pwsh" PowerShell --version 7.6.10
# Mono starts the launcher's WindowsPowerShell\v1.0\powershell.exe by that literal name, then with slashes.
ln -sf "$out/pwsh/pwsh" "$out/path/WindowsPowerShell/v1.0/powershell.exe"
ln -sf "$out/pwsh/pwsh" "$out/path/WindowsPowerShell\\v1.0\\powershell.exe"
gcc -shared -fPIC -Wl,-soname,libshell32.so -o "$out/libshell32.so" stubs/windows.c
# The update server's certificate, made once a machine and trusted by the system and by Mono's store.
cert=/usr/local/share/ca-certificates/launcher-updates.example.crt key=/etc/ssl/private/launcher-updates.example.key
if [ ! -f "$key" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=launcher-updates.example \
        -addext subjectAltName=DNS:launcher-updates.example -keyout "$key" -out "$cert" 2>/dev/null
    update-ca-certificates >/dev/null 2>&1
fi
grep -q ' launcher-updates.example$' /etc/hosts || echo '127.0.0.1 launcher-updates.example' >> /etc/hosts
export LD_PRELOAD=$out/libshell32.so PATH=$out/path:$PATH
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1024x768x24 2>/dev/null &   # ends at once where :99 is already served
    sleep 2
    export DISPLAY=:99
fi
trap 'kill $(jobs -p) 2>/dev/null || true' EXIT
serve() {   # the update server offering client folder $1 as version $2, once it listens
    python3 stubs/update-server.py "$1" "$2" "$out" "$cert" "$key" &
    while kill -0 $! 2>/dev/null && ! (: </dev/tcp/127.0.0.1/443) 2>/dev/null; do sleep 0.2; done
}
case "${1:-}" in
test)
    serve stubs/client 1.1.0
    XDG_DATA_HOME=$(mktemp -d) dotnet test tests/Rebirth.Tests
    ;;
desktop)
    serve "${2:-stubs/client}" "${3:-1.1.0}"
    dotnet build src/Rebirth.csproj
    rm -rf "$app/client" && cp -r stubs/client "$app/client"
    mono "$app/Rebirth.exe"
    ;;
core)
    dotnet build src/Rebirth.csproj
    REBIRTH_INSTALL_ROOT=$PWD/stubs mono "$app/Rebirth.exe" --core
    ;;
*) sed -n 3,5p "$0"; exit 2 ;;
esac
