#!/bin/bash
# Builds the program, the stand-ins in stubs/ and the tests, then runs every test under Mono in a
# display of its own, with a temporary HOME, XDG_DATA_HOME and MONO_REGISTRY_PATH.
set -e
cd "$(dirname "$0")/.."
make -s -C stubs
dotnet build tests -c Release -nologo -v q
runner=$(dotnet msbuild tests -getProperty:XunitConsole48Path)
prova=$(mktemp -d)
trap 'rm -rf "$prova"' EXIT
HOME=$prova/home XDG_DATA_HOME=$prova/dati MONO_REGISTRY_PATH=$prova/registro \
    LD_LIBRARY_PATH=$PWD/stubs LD_PRELOAD=$PWD/stubs/libkernel32.so PATH=$PWD/stubs:$PATH \
    xvfb-run -a mono "$runner" tests/bin/Release/net48/PuliziaPC.Tests.dll -parallel none
