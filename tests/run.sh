#!/bin/bash
# Comando de testes do README: instala o que falta, compila o programa, os stand-ins e os testes,
# e roda os testes xunit no Mono, sob Xvfb (os testes abrem o programa e as janelas dele).
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/preparar.sh
export MONO_IOMAP=all
dotnet build tests/GarlavelNFSe.Tests -c Release -nologo -v q
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/GarlavelNFSe.Tests/bin/Release/net48/GarlavelNFSe.Tests.dll -noshadow "$@"
