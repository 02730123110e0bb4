#!/bin/bash
# Comando de testes do README: instala o que falta, compila o programa, os stand-ins e os testes,
# e roda os testes xunit no Mono, sob Xvfb (os testes abrem janelas do programa).
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/instalar.sh
export MONO_IOMAP=all
dotnet build tests/GarlavelNFSe.Tests -c Release -nologo -v q
xvfb-run -a mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/GarlavelNFSe.Tests/bin/Release/net48/GarlavelNFSe.Tests.dll -noshadow
