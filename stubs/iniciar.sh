#!/bin/bash
# Comando de início nesta máquina (Linux/Mono): faz o papel do ERP Garlavel, que chama o
# GarlavelNFS-e.exe com um argumento (campos separados por ';') ou com INICIAR (modo serviço).
# Prepara a máquina (stubs/preparar.sh), os bancos de demonstração (um por unidade de negócio,
# em $GARLAVEL_DADOS/UN<n>/GARLAVEL.MDB, padrão ~/garlavel) e o servidor das prefeituras
# (stubs/Prefeituras em 127.0.0.1:8090), e roda o programa na tela de $DISPLAY ou, sem ela, sob Xvfb.
# Uso: bash stubs/iniciar.sh '<argumento>'   |   bash stubs/iniciar.sh INICIAR
set -e
RAIZ=$(cd "$(dirname "$0")/.." && pwd)
DADOS=${GARLAVEL_DADOS:-$HOME/garlavel}
EXE_DIR=$RAIZ/src/bin/Release/net48
export MONO_IOMAP=all

bash "$RAIZ/stubs/preparar.sh"
for n in 1 2 3 4 5 6 7 8; do
    [ -f "$DADOS/UN$n/GARLAVEL.MDB" ] || bash "$RAIZ/stubs/banco/criar.sh" "$DADOS/UN$n" $n
done
if ! (exec 3<> /dev/tcp/127.0.0.1/8090) 2> /dev/null; then
    mkdir -p "$DADOS/prefeituras"
    nohup mono "$RAIZ/stubs/Prefeituras/bin/Release/net48/Prefeituras.exe" http://127.0.0.1:8090/ "$DADOS/prefeituras" > "$DADOS/prefeituras.log" 2>&1 &
fi
# Servidor SMTP de teste (stubs/smtp) do e-mail direto: mensagens em $DADOS/emails.
if ! (exec 3<> /dev/tcp/127.0.0.1/8025) 2> /dev/null; then
    nohup bash "$RAIZ/stubs/smtp/iniciar.sh" "$DADOS/emails" 8025 > "$DADOS/smtp.log" 2>&1 &
fi

if [ -n "$DISPLAY" ]; then
    mono "$EXE_DIR/GarlavelNFS-e.exe" "$@"
else
    xvfb-run -a -s "-screen 0 1280x1024x24" mono "$EXE_DIR/GarlavelNFS-e.exe" "$@"
fi
