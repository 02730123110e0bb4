#!/bin/bash
# Stand-in do certificado digital A1 do emitente (ICP-Brasil), que esta máquina não tem: cria um
# certificado de teste autoassinado, com a chave privada, e o põe no repositório "MY" do usuário
# no Mono (~/.config/.mono/certs/My, mais o link MY, porque o programa abre a store "MY" e o Mono
# diferencia maiúsculas). O programa o acha pelo assunto, do appSetting Certificado
# ("CN=Garlavel Teste"). Pode rodar de novo: se o certificado já está lá, só confere o link.
set -e

ASSUNTO="/CN=Garlavel Teste"
NOME="CN=Garlavel Teste"
SENHA="garlavel"
STORE="$HOME/.config/.mono/certs"

for comando in openssl certmgr; do
    command -v "$comando" > /dev/null || { echo "Falta o comando $comando (pacotes openssl e mono-devel)." >&2; exit 1; }
done

if ! certmgr -list -c My 2> /dev/null | grep -q "Subject Name:[[:space:]]*$NOME\$"; then
    pasta=$(mktemp -d)
    trap 'rm -rf "$pasta"' EXIT
    openssl req -x509 -newkey rsa:2048 -sha256 -days 3650 -nodes \
        -subj "$ASSUNTO" \
        -addext "keyUsage=critical,digitalSignature,nonRepudiation,keyEncipherment" \
        -addext "extendedKeyUsage=clientAuth,emailProtection" \
        -keyout "$pasta/garlavel.key" -out "$pasta/garlavel.crt" 2> /dev/null
    # O Mono só lê PKCS#12 com 3DES e MAC SHA-1 (não o AES que o OpenSSL 3 usa por padrão).
    openssl pkcs12 -export -name "Garlavel Teste" \
        -inkey "$pasta/garlavel.key" -in "$pasta/garlavel.crt" -out "$pasta/garlavel.pfx" \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout "pass:$SENHA"
    certmgr -add -c -p "$SENHA" My "$pasta/garlavel.pfx" > /dev/null
    certmgr -importKey -c -p "$SENHA" My "$pasta/garlavel.pfx" > /dev/null
    echo "Certificado [$NOME] instalado em $STORE/My."
else
    echo "Certificado [$NOME] já instalado em $STORE/My."
fi

# A store "MY" do programa é a pasta My do Mono.
if [ ! -e "$STORE/MY" ]; then
    ln -s My "$STORE/MY"
fi
