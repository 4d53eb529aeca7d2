#!/usr/bin/env bash
# Start on Linux, in place of a double-click on Windows: builds when needed, compiles the
# stand-in for wininet.dll, gives the current user the Internet Settings key that every Windows
# profile has, then runs the program under Mono.
set -e
cd "$(dirname "$0")/.."
[ -f bin/NasProxyToggle.exe ] || dotnet build NasProxyToggle.csproj -c Release -o bin >&2
cc -shared -fPIC -o bin/libwininet.so stubs/wininet.c
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/internet settings"
exec mono bin/NasProxyToggle.exe
