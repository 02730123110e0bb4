#!/bin/bash
# Comando de início nesta máquina (Linux/Mono): faz o papel do ERP Garlavel, que chama o
# GarlavelNFS-e.exe com um argumento (campos separados por ';') ou com INICIAR (modo serviço).
# Compila o programa e os stand-ins, prepara os bancos de demonstração (um por unidade de
# negócio, em $GARLAVEL_DADOS/UN<n>/GARLAVEL.MDB), a configuração desta máquina e o certificado
# de teste, e roda o programa sob Xvfb.
# Uso: bash stubs/iniciar.sh '<argumento>'   |   bash stubs/iniciar.sh INICIAR
set -e
RAIZ=$(cd "$(dirname "$0")/.." && pwd)
DADOS=${GARLAVEL_DADOS:-$HOME/garlavel}
EXE_DIR=$RAIZ/src/bin/Release/net48
export MONO_IOMAP=all

bash "$RAIZ/stubs/instalar.sh"
dotnet build "$RAIZ/src/GarlavelNFSe.csproj" -c Release -nologo -v q > /dev/null
dotnet build "$RAIZ/stubs/BancoAccess/BancoAccess.csproj" -c Release -nologo -v q -o "$EXE_DIR" > /dev/null
cp "$RAIZ/stubs/GarlavelNFS-e.exe.config" "$EXE_DIR/"
for n in 1 2 3 4 5 6 7 8; do
    [ -f "$DADOS/UN$n/GARLAVEL.MDB" ] || bash "$RAIZ/stubs/banco/criar.sh" "$DADOS/UN$n" $n
done
cp "$DADOS/UN1/IBPTax.dll" "$EXE_DIR/"
bash "$RAIZ/stubs/certificado/criar.sh" > /dev/null

xvfb-run -a -s "-screen 0 1280x1024x24" mono "$EXE_DIR/GarlavelNFS-e.exe" "$@"
