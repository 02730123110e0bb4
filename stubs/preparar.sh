#!/bin/bash
# Prepara esta máquina para rodar o programa: instala o que falta, compila o programa (Release),
# os stand-ins e põe ao lado do exe o que o Windows teria (provedor do banco, configuração desta
# máquina, IBPTax.dll) e o certificado de teste no repositório do Mono.
set -e
RAIZ=$(cd "$(dirname "$0")/.." && pwd)
EXE_DIR=$RAIZ/src/bin/Release/net48

bash "$RAIZ/stubs/instalar.sh"
dotnet build "$RAIZ/src/GarlavelNFSe.csproj" -c Release -nologo -v q > /dev/null
dotnet build "$RAIZ/stubs/BancoAccess/BancoAccess.csproj" -c Release -nologo -v q -o "$EXE_DIR" > /dev/null
dotnet build "$RAIZ/stubs/Prefeituras/Prefeituras.csproj" -c Release -nologo -v q > /dev/null
for dll in winspool MP2032 DarumaFrameWork; do
    gcc -shared -fPIC -O2 -o "$EXE_DIR/lib$dll.so" "$RAIZ/stubs/impressoras/$dll.c"
done
cp "$RAIZ/stubs/GarlavelNFS-e.exe.config" "$EXE_DIR/"
temp=$(mktemp -d)
bash "$RAIZ/stubs/banco/criar.sh" "$temp" > /dev/null
cp "$temp/IBPTax.dll" "$EXE_DIR/"
rm -rf "$temp"
bash "$RAIZ/stubs/certificado/criar.sh" > /dev/null
