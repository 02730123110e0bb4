#!/bin/sh
# Stand-in: cria, a partir do texto SQL desta pasta, os arquivos de dados que o ERP Garlavel
# entregaria ao programa, como bancos SQLite (o provedor stubs/BancoAccess os abre no lugar do
# Access/Jet):
#   DESTINO/GARLAVEL.MDB              banco do ERP (banco.sql); é o 1º parâmetro do programa
#   DESTINO/Dlls/ListaServicos.dll    lista de serviços, lida na pasta Dlls ao lado do banco
#   DESTINO/IBPTax.dll                tributos aproximados, lido ao lado do executável: DESTINO
#                                     deve ser a pasta do GarlavelNFS-e.exe (senão copie-o para lá)
#   DESTINO/PDV10.ini                 impressora de cupom, lida na pasta do banco
# Arquivos existentes são substituídos. UNIDADE (opcional) grava Tabela_Config.Minha_UN, a
# unidade da cidade a rodar (1 Porto Alegre ... 8 ambiente nacional; ver banco.sql).
# Uso: criar.sh DESTINO [UNIDADE]
set -e

if [ -z "$1" ]; then
    echo "uso: $0 DESTINO [UNIDADE]" >&2
    exit 2
fi
DESTINO=$1
UNIDADE=$2
AQUI=$(cd "$(dirname "$0")" && pwd)

case "$UNIDADE" in
    ''|[1-8]) ;;
    *) echo "UNIDADE deve ser de 1 a 8" >&2; exit 2 ;;
esac

criar() {
    # $1 arquivo SQL, $2 arquivo de destino; monta num temporário e troca no fim.
    rm -f "$2.tmp"
    sqlite3 -bail "$2.tmp" < "$1"
    rm -f "$2" "$2-journal" "$2-wal" "$2-shm"
    mv "$2.tmp" "$2"
}

mkdir -p "$DESTINO/Dlls"
criar "$AQUI/banco.sql" "$DESTINO/GARLAVEL.MDB"
criar "$AQUI/ListaServicos.sql" "$DESTINO/Dlls/ListaServicos.dll"
criar "$AQUI/IBPTax.sql" "$DESTINO/IBPTax.dll"
cp "$AQUI/PDV10.ini" "$DESTINO/PDV10.ini"

if [ -n "$UNIDADE" ]; then
    sqlite3 -bail "$DESTINO/GARLAVEL.MDB" "UPDATE Tabela_Config SET Minha_UN = $UNIDADE;"
fi
