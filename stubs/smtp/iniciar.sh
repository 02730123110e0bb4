#!/bin/bash
# Stand-in do servidor SMTP do cliente (Tabela_Config.Email_Host/Email_Port, o e-mail direto do
# comando E-MAIL): inicia stubs/smtp/servidor.py (aiosmtpd do Debian) em 127.0.0.1:PORTA, que grava
# as mensagens em PASTA. Na primeira vez cria o certificado do servidor (nome 127.0.0.1) e o põe
# entre as raízes confiáveis do usuário no Mono (cert-sync --user; o SmtpClient confere a cadeia
# e o nome, e o programa não troca a validação). Usuário e senha são os do banco de demonstração.
# Uso: bash stubs/smtp/iniciar.sh PASTA [PORTA]   (fica em primeiro plano)
set -e
AQUI=$(cd "$(dirname "$0")" && pwd)
PASTA=${1:?uso: iniciar.sh PASTA [PORTA]}
PORTA=${2:-8025}
CERT=${XDG_CONFIG_HOME:-$HOME/.config}/garlavel-smtp

if [ ! -f "$CERT/servidor.crt" ]; then
    mkdir -p "$CERT"
    # Assunto único: o cert-sync apaga a raiz nova se já houver outra com o mesmo assunto.
    openssl req -x509 -newkey rsa:2048 -sha256 -days 3650 -nodes \
        -subj "/CN=127.0.0.1/O=Garlavel SMTP $(date +%s)" \
        -addext "subjectAltName=DNS:127.0.0.1,IP:127.0.0.1" \
        -keyout "$CERT/servidor.key" -out "$CERT/servidor.crt" 2> /dev/null
fi
# O Mono (BTLS) procura as raízes do usuário pelo hash do assunto.
RAIZ=${XDG_CONFIG_HOME:-$HOME/.config}/.mono/new-certs/Trust/$(openssl x509 -hash -noout -in "$CERT/servidor.crt").0
if [ "$(openssl x509 -fingerprint -noout -in "$CERT/servidor.crt")" != "$(openssl x509 -fingerprint -noout -in "$RAIZ" 2> /dev/null)" ]; then
    cert-sync --quiet --user "$CERT/servidor.crt"
fi
exec /usr/bin/python3 -W ignore::DeprecationWarning "$AQUI/servidor.py" "$PASTA" "$PORTA" "$CERT/servidor.crt" "$CERT/servidor.key" nfse@exemplo.com.br senha123
