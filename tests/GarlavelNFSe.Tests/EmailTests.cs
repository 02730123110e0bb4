/*
 * Checks the E-MAIL command against a local SMTP server that is started for each test on a free
 * port and saves every message as an .eml file. CriarNota seeds the note's PDF and XML and points
 * the database at that port. The tests then parse the .eml to compare recipients, subject, HTML
 * body and attachment bytes. Error cases go through ExecutarFechandoMensagens and check that the
 * status and the mailbox stay unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Garlavel.Tests
{
    /// <summary>
    /// Comando E-MAIL (envio direto): a nota autorizada 104 (número 57) vai com o PDF e o XML da
    /// pasta da nota ao servidor SMTP de teste (stubs/smtp), que grava cada mensagem num .eml.
    /// </summary>
    public class EmailTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own mailbox and never
        /// sees messages from another test.
        /// </summary>
        readonly string fCaixa = Path.Combine(Path.GetTempPath(), "garlavel-testes", "emails-" + Guid.NewGuid().ToString("N"));
        readonly int fPorta;
        readonly Process fSmtp;

        public EmailTests()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped before
            // the server starts so that the server can take that port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            fPorta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            fSmtp = Process.Start(new ProcessStartInfo("bash", string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(Ambiente.Raiz, "stubs", "smtp", "iniciar.sh"), fCaixa, fPorta)) { UseShellExecute = false });
            // Blocks until a TCP connection succeeds, so no test runs before the server listens.
            // It throws TimeoutException after 30 seconds.
            Ambiente.Aguardar(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", fPorta))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 30);
        }

        public void Dispose()
        {
            if (!fSmtp.HasExited)
            {
                fSmtp.Kill();
            }
        }

        [Theory]
        [InlineData(false, "cliente11@exemplo.com.br, nfe.cliente11@exemplo.com.br")]
        [InlineData(true, "cliente11@exemplo.com.br")]
        public void EmailEnviaPdfEXmlAoClienteEMarcaStatus8(bool semEmailNfe, string destinatarios)
        {
            string pdf, xml;
            string banco = CriarNota(out pdf, out xml);
            if (semEmailNfe)
            {
                // A consulta põe o Email no lugar do Email_NFE nulo: o endereço vai uma vez só.
                Ambiente.Consultar(banco, "UPDATE Tabela_Cli SET Email_NFE = NULL WHERE Codigo = 11");
            }

            string resposta = Ambiente.Executar(Ambiente.Linha(banco, 104, "E-MAIL", 1));

            Assert.Equal("104;OK;Processo finalizado com sucesso!", resposta);
            // The error cases below expect the status to stay at 4.
            Assert.Equal("8", Ambiente.Consultar(banco, "SELECT StatusNFe FROM Tabela_Nota1 WHERE Link = 104"));
            string eml = File.ReadAllText(Directory.GetFiles(fCaixa, "*.eml").Single());
            // The header lists every RCPT TO address. With both client fields set, Email and
            // Email_NFE appear in that order.
            Assert.Contains("X-RcptTo: " + destinatarios + "\r\n", eml);
            // The first four characters of the PDF name are the year. For a file named
            // <year>00000000057.pdf, the subject must end in <year>/57.
            Assert.Equal("EXEMPLO SERVIÇOS POA - NFSe " + Path.GetFileName(pdf).Substring(0, 4) + "/57", Assunto(eml));
            Dictionary<string, byte[]> partes = Partes(eml);
            Assert.Contains("Destinatário: METALÚRGICA EXEMPLO LTDA", Encoding.UTF8.GetString(partes["text/html"]));
            Assert.Equal(File.ReadAllBytes(pdf), partes[Path.GetFileName(pdf)]);
            Assert.Equal(File.ReadAllBytes(xml), partes[Path.GetFileName(xml)]);
        }

        [Theory]
        [InlineData("pdf", "104;ERRO;Não foi possível encontrar o PDF da nota de serviço {0}.")]
        [InlineData("xml", "104;ERRO;Não foi possível encontrar o XML da nota de serviço {1}.")]
        [InlineData("host", "104;ERRO;Não é possível enviar o e-mail, as configurações de envio direto estão incompletas ou inválidas:\n - Host: Não informado!")]
        [InlineData("porta", "104;ERRO;Não é possível enviar o e-mail, as configurações de envio direto estão incompletas ou inválidas:\n - Porta: [abc] Inválida!")]
        public void EmailSemAnexoOuHostRespondeErroSemMudarStatus(string falta, string esperado)
        {
            string pdf, xml;
            string banco = CriarNota(out pdf, out xml);
            if (falta == "host" || falta == "porta")
            {
                Ambiente.Consultar(banco, falta == "host" ? "UPDATE Tabela_Config SET Email_Host = ''" : "UPDATE Tabela_Config SET Email_Port = 'abc'");
            }
            else
            {
                File.Delete(falta == "pdf" ? pdf : xml);
            }

            string resposta = ExecutarFechandoMensagens(Ambiente.Linha(banco, 104, "E-MAIL", 1));

            // The {0} and {1} placeholders take the full paths of the seeded files, so the message
            // must name the exact missing file.
            Assert.Equal(string.Format(esperado, pdf, xml), resposta);
            Assert.Equal("4", Ambiente.Consultar(banco, "SELECT StatusNFe FROM Tabela_Nota1 WHERE Link = 104"));
            Assert.Empty(Directory.GetFiles(fCaixa, "*.eml"));
        }

        /// <summary>
        /// Banco da unidade 1 com o servidor SMTP de teste e o PDF e o XML da nota 104 na pasta dela.
        /// </summary>
        string CriarNota(out string pdf, out string xml)
        {
            string banco = Ambiente.CriarBanco(1);
            Ambiente.Consultar(banco, "UPDATE Tabela_Config SET Email_Port = '" + fPorta + "'");
            DateTime dia = DateTime.Parse(Ambiente.Consultar(banco, "SELECT Dia FROM Tabela_Nota1 WHERE Link = 104"));
            string pasta = Path.Combine(Path.GetDirectoryName(banco), "XML", "NFSe", dia.ToString("yyyy-MM"));
            Directory.CreateDirectory(pasta);
            pdf = Path.Combine(pasta, dia.ToString("yyyy") + "00000000057.pdf");
            xml = Path.ChangeExtension(pdf, ".xml");
            File.WriteAllText(pdf, "%PDF-1.4 DANFSE 57");
            File.WriteAllText(xml, "<CompNfse><Numero>57</Numero></CompNfse>");
            return banco;
        }

        /// <summary>
        /// Executa confirmando (Enter) as mensagens do programa, que param o modo serviço até o OK;
        /// devolve a resposta inteira, que pode ter mais de uma linha.
        /// </summary>
        static string ExecutarFechandoMensagens(string linha)
        {
            using (ManualResetEvent fim = new ManualResetEvent(false))
            {
                // Polls every 500 ms until fim is set, pressing Enter on each visible window
                // titled exactly Garlavel NFS-e. Without this thread the program waits on its
                // message box and Executar times out.
                Thread fechar = new Thread(() =>
                {
                    while (!fim.WaitOne(500))
                    {
                        foreach (string janela in Ambiente.Rodar("xdotool", "search --onlyvisible --name \"^Garlavel NFS-e$\"", false).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            Ambiente.Rodar("xdotool", string.Format("windowfocus --sync {0} key Return", janela), false);
                        }
                    }
                });
                fechar.Start();
                try
                {
                    Ambiente.Executar(linha);
                    // Executar returns only the last line, so the file is read again here.
                    // Dropping its first line and joining the rest with \n rebuilds messages that
                    // span lines, such as the Host error.
                    return string.Join("\n", File.ReadAllLines(Path.Combine(Ambiente.PastaNFSe, "Nota.rsp")).Skip(1));
                }
                finally
                {
                    fim.Set();
                    // Setting fim before Join ends the polling loop at its next WaitOne, so the
                    // thread does not outlive the call.
                    fechar.Join();
                }
            }
        }

        static string Assunto(string eml)
        {
            // Assunto em UTF-8 "Q" (RFC 2047), como o SmtpClient o codifica.
            string q = Regex.Match(eml, @"^Subject: =\?utf-8\?Q\?(.*)\?=\r$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
            // Each token is either =XX, turned into that byte, or a single character, with _ read
            // as a space. For example, =C3=87 gives the two UTF-8 bytes of Ç. Only uppercase hex
            // is matched.
            byte[] bytes = Regex.Matches(q, "=[0-9A-F]{2}|.").Cast<Match>().Select(m => m.Length == 3 ? Convert.ToByte(m.Value.Substring(1), 16) : (byte)(m.Value == "_" ? ' ' : m.Value[0])).ToArray();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Partes base64 da mensagem, pelo nome do anexo ou, no corpo, pelo tipo.
        /// </summary>
        static Dictionary<string, byte[]> Partes(string eml)
        {
            Dictionary<string, byte[]> partes = new Dictionary<string, byte[]>();
            // Matches a Content-Type line followed directly by a base64 Content-Transfer-Encoding
            // line, an optional attachment file name and a blank line. The body runs up to the
            // next '-', which never occurs in base64, so it stops at the MIME boundary. Parts
            // whose headers come in another order are not found.
            foreach (Match parte in Regex.Matches(eml, @"content-type: ([^;\r]+)[^\r]*\r\ncontent-transfer-encoding: base64\r\n(?:content-disposition: attachment; filename=([^\r]+)\r\n)?\r\n([^-]+)", RegexOptions.IgnoreCase))
            {
                string nome = parte.Groups[2].Success ? parte.Groups[2].Value : parte.Groups[1].Value;
                // A repeated name overwrites the earlier part. Line breaks in the body pass
                // because Convert.FromBase64String skips whitespace.
                partes[nome] = Convert.FromBase64String(parte.Groups[3].Value);
            }
            return partes;
        }
    }
}
