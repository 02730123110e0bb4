# Stand-in: servidor SMTP do cliente (Tabela_Config.Email_Host/Email_Port), que esta máquina não
# tem. Usa o aiosmtpd do Debian em 127.0.0.1, com STARTTLS e login (AUTH) obrigatórios, e grava
# cada mensagem recebida em PASTA/NNNN.eml, com o envelope nos cabeçalhos X-MailFrom e X-RcptTo,
# e um resumo na saída. O contexto TLS é montado aqui, e não pelo "python3 -m aiosmtpd", porque o
# SmtpClient do Mono só oferece TLS 1.0 (SslProtocols.Default), que o padrão do Python recusa.
# Uso: /usr/bin/python3 servidor.py PASTA PORTA CERTIFICADO CHAVE USUARIO SENHA
import asyncio
import email
import email.policy
import os
import ssl
import sys

from aiosmtpd.smtp import SMTP, AuthResult


class Recebedor:
    def __init__(self, pasta):
        self.pasta = pasta
        os.makedirs(pasta, exist_ok=True)

    async def handle_DATA(self, server, session, envelope):
        cabecalho = "X-MailFrom: {}\r\nX-RcptTo: {}\r\n".format(envelope.mail_from, ", ".join(envelope.rcpt_tos))
        numero = len([n for n in os.listdir(self.pasta) if n.endswith(".eml")]) + 1
        arquivo = os.path.join(self.pasta, "{:04d}.eml".format(numero))
        with open(arquivo + ".tmp", "wb") as saida:
            saida.write(cabecalho.encode() + envelope.original_content)
        os.replace(arquivo + ".tmp", arquivo)
        mensagem = email.message_from_bytes(envelope.original_content, policy=email.policy.default)
        anexos = [parte.get_filename() for parte in mensagem.iter_attachments()]
        print("{}: de {} para {}, assunto [{}], anexos {}".format(arquivo, envelope.mail_from, envelope.rcpt_tos, mensagem["Subject"], anexos), flush=True)
        return "250 Message accepted for delivery"


def main(pasta, porta, certificado, chave, usuario, senha):
    contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    contexto.minimum_version = ssl.TLSVersion.TLSv1
    contexto.set_ciphers("DEFAULT:@SECLEVEL=0")
    contexto.load_cert_chain(certificado, chave)
    login = (usuario.encode(), senha.encode())

    def conferir(server, session, envelope, mecanismo, dados):
        return AuthResult(success=(dados.login, dados.password) == login)

    recebedor = Recebedor(pasta)
    loop = asyncio.new_event_loop()
    loop.run_until_complete(loop.create_server(
        lambda: SMTP(recebedor, tls_context=contexto, require_starttls=True, authenticator=conferir, auth_required=True),
        "127.0.0.1", int(porta)))
    print("SMTP em 127.0.0.1:{}, mensagens em {}".format(porta, pasta), flush=True)
    loop.run_forever()


if __name__ == "__main__":
    main(*sys.argv[1:7])
