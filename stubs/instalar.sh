#!/bin/bash
# Instala, quando faltam, os pacotes Debian que o programa precisa para rodar nesta máquina
# (Mono no lugar do .NET Framework, Xvfb no lugar da tela, sqlite3 para o banco de demonstração,
# gcc para as impressoras simuladas, aiosmtpd como servidor de e-mail, fontes DejaVu para o
# DANFSE e poppler-utils para os testes lerem o PDF).
set -e
faltando=0
for comando in mono certmgr xvfb-run sqlite3 gcc openssl xauth xdotool pdftotext; do
    command -v "$comando" > /dev/null || faltando=1
done
/usr/bin/python3 -c "import aiosmtpd" 2> /dev/null || faltando=1
[ -e /usr/lib/libgdiplus.so ] || faltando=1
[ -e /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf ] || faltando=1
if [ "$faltando" = 1 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq mono-complete xvfb xauth xdotool libgdiplus sqlite3 python3-aiosmtpd gcc openssl fonts-dejavu-core poppler-utils > /dev/null
fi
