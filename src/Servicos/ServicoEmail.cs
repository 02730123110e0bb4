/*
 * Sends the PDF and XML of one NFS-e to the customer's registered addresses, using settings read
 * from Config.Atual. Processar runs first. When the mode is Direto it checks the SMTP settings,
 * then loads the note's row through DbNFSe, builds the two file paths and the recipient list, and
 * calls EnviarEmail. EnviarEmail checks that both files exist and builds an HTML body and a
 * subject. It then either opens a prepared Outlook item through COM late binding or sends directly
 * with SmtpClient. Failures come back in an InfoResult and are also shown in message boxes; only a
 * successful result updates the note's status.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Garlavel;
using System.Windows.Forms;
using System.Net.Mail;
using System.Reflection;

namespace Garlavel.Servicos
{
    [OpeID("E-MAIL")]
    public class ServicoEmail : Servico
    {
        /// <summary>
        /// Returns failure without touching the database when the direct-send settings are
        /// incomplete. Otherwise the result comes from the lookup or from EnviarEmail.
        /// </summary>
        public override InfoResult Processar()
        {
            this.ShowMess("Enviando e-mail...");

            // Only the Direto mode is validated up front; the Outlook modes go straight to the
            // lookup.
            if (Config.Atual.EnvioEmail == Config.ModoEmails.Direto)
            {
                List<string> erros = new List<string>();
                if (string.IsNullOrEmpty(Config.Atual.Email_Host))
                {
                    erros.Add("Host: Não informado!");
                }
                if (string.IsNullOrEmpty(Config.Atual.Email_Port))
                {
                    erros.Add("Porta: Não informada!");
                }
                else
                {
                    // The port must parse as an integer, because EnviarEmail later converts it
                    // with Convert.ToInt32: "587" passes, while "58a" adds an error.
                    int porta = 0;
                    if (!int.TryParse(Config.Atual.Email_Port, out porta))
                    {
                        erros.Add(string.Format("Porta: [{0}] Inválida!", Config.Atual.Email_Port));
                    }
                }
                if (string.IsNullOrEmpty(Config.Atual.Email_Usuario))
                {
                    erros.Add("Usuário: Não informado!");
                }
                // A password is required only when authentication is turned on.
                if (Config.Atual.Email_Autenticacao)
                {
                    if (string.IsNullOrEmpty(Config.Atual.Email_Senha))
                    {
                        erros.Add("Senha: Não informada!");
                    }
                }
                // Every problem goes into one message, for example "...:\n - Host: Não
                // informado!\n - Porta: Não informada!" when both are missing.
                if (erros.Count > 0)
                {
                    string msg = "Não é possível enviar o e-mail, as configurações de envio direto estão incompletas ou inválidas:\n - ";
                    msg += string.Join("\n - ", erros.ToArray()); 
                    MessageErro(msg);
                    HideMess();
                    return new InfoResult { Sucesso = false, Mensagem = msg };
                }
            }
            
            InfoResult ret = new InfoResult { Sucesso = true };


            // Only the first row of the result is used below.
            ItemResult<DataTable> dadosNfse = new Db.DbNFSe().ConsultaDadosParaEmail(LinkPrincipal);
            // The issuer address is passed to EnviarEmail as titulo, so it becomes the start of
            // the subject.
            string emissorEmail = new Db.DbNFSe().ConsultaEmissor_Email();

            if (dadosNfse.Sucesso && dadosNfse.Dados.Rows.Count > 0)
            {
                DateTime dataEmissao = Convert.ToDateTime(dadosNfse.Dados.Rows[0]["Dia"]);
                // The file name is the year of Dia followed by Numero padded to 11 digits, so
                // Numero 42 gives YYYY00000000042.pdf. The XML name below follows the same
                // pattern.
                string arquivoPdf = GetCaminhoArquivoPdf(string.Format("{0:yyyy}{1:00000000000}.pdf", dadosNfse.Dados.Rows[0]["Dia"], dadosNfse.Dados.Rows[0]["Numero"]), dataEmissao);
                string arquivoXml = GetCaminhoArquivoXml(string.Format("{0:yyyy}{1:00000000000}.xml", dadosNfse.Dados.Rows[0]["Dia"], dadosNfse.Dados.Rows[0]["Numero"]), dataEmissao);

                // Email and Email_NFE are both collected. An empty value, or a second value equal
                // to the first, adds nothing.
                List<string> emails = new List<string>();
                if (!string.IsNullOrEmpty(dadosNfse.Dados.Rows[0]["Email"].ToString()))
                {
                    emails.Add(dadosNfse.Dados.Rows[0]["Email"].ToString());
                }
                // Email_NFE falls back to Email in the query, so an address already added is skipped.
                if (!string.IsNullOrEmpty(dadosNfse.Dados.Rows[0]["Email_NFE"].ToString()) && !emails.Contains(dadosNfse.Dados.Rows[0]["Email_NFE"].ToString()))
                {
                    emails.Add(dadosNfse.Dados.Rows[0]["Email_NFE"].ToString());
                }
                // The addresses are joined with ';', one of the separators that EnviarEmail splits
                // on.
                string emailsCliente = string.Join(";", emails.ToArray());
                if (string.IsNullOrEmpty(emailsCliente.Trim()))
                {
                    MessageErro("Destinatário sem e-mail cadastrado!");
                    ret.Sucesso = false;
                }
                else
                {
                    // In the Outlook modes a successful result only means that the message window
                    // was shown, not that the e-mail was sent.
                    ret = EnviarEmail(emissorEmail, emailsCliente, dadosNfse.Dados.Rows[0]["Nome"].ToString(), Convert.ToInt32(dadosNfse.Dados.Rows[0]["Numero"]), Convert.ToDecimal(dadosNfse.Dados.Rows[0]["Valor"]), (DateTime)dadosNfse.Dados.Rows[0]["Dia"], arquivoPdf, arquivoXml);
                    // A failure shows a warning with the reason, followed by a generic error box
                    // from the else branch below.
                    if (!ret.Sucesso)
                    {
                        MessageBox.Show("E-mail não enviado: " + ret.Mensagem, "Garlavel NFS-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    if (ret.Sucesso)
                    {
                        // Status 8 is written only after a successful result.
                        new Db.DbNFSe().Update_NFSe_Status(LinkPrincipal, 8);
                        ShowMess("E-mail enviado com sucesso!");
                    }
                    else
                    {
                        ShowMess("Erro ao enviar e-mail.");
                        MessageErro("Erro ao enviar e-mail.");
                    }
                }
            }
            else
            {
                // This covers a failed query or a query that returned no rows.
                ret = dadosNfse.ToInfoResult();
            }
            

            // Every path that reaches here hides the progress message; the early validation return
            // hides it on its own.
            HideMess();
       
            return ret;
        }
        /// <summary>
        /// Attaches the PDF and the XML, and checks again for the host and port because this method
        /// is public and can be called without Processar. It returns success unchanged when the
        /// mode is neither an Outlook mode nor Direto.
        /// </summary>
        public InfoResult EnviarEmail(string titulo, string email, string destinatario, int numero, decimal valor, DateTime emissao, string arquivoPdf, string arquivoXml, int handle = 0)
        {
            InfoResult ret = new InfoResult { Sucesso = true };
            // Both files must exist before any mail object is built, so a missing file never opens
            // Outlook or connects to the server.
            if (!ArquivoUtil.ExisteArquivo(arquivoPdf))
            {
                ret.Sucesso = false;
                ret.Mensagem = string.Format("Não foi possível encontrar o PDF da nota de serviço {0}.", arquivoPdf);
                return ret;
            }

            if (!ArquivoUtil.ExisteArquivo(arquivoXml))
            {
                ret.Sucesso = false;
                ret.Mensagem = string.Format("Não foi possível encontrar o XML da nota de serviço {0}.", arquivoXml);
                return ret;
            }
            if (!ArquivoUtil.ExisteArquivo(arquivoXml))
            {
                ret.Sucesso = false;
                ret.Mensagem = string.Format("Não foi possível encontrar o XML da nota de serviço {0}.", arquivoXml);
                return ret;
            }

            string mensagem = null;

            List<string> anexos = new List<string>();
            anexos.Add(arquivoPdf);
            anexos.Add(arquivoXml);
 
            // {4:yyyy}/{2} shows the number as year/number. The value uses digit grouping and two
            // decimals, for example 1234.5 becomes 1,234.50, with the separators set by the
            // current culture.
            mensagem = string.Format(@"
<p>Seguem no anexo o XML com nota fiscal de serviço eletrônica enviada para a prefeitura.
<br>
Remetente:  {0}
<br>
Destinatário: {1}
<br>
Número NFS-e: {4:yyyy}/{2}
<br>
Valor: R$ {3:###,###,##0.00}
<br>
Data Emissão: {4:dd/MM/yyyy}</p>
<p>NFS-e emitida por <a href=""http://www.vendor.example/"">Garlavel-Gestão Comercial</a></p>"
                , Program.Lic.Nome, destinatario, numero, valor, emissao);
            // The subject is titulo followed by " - NFSe YYYY/numero".
            string titulo2 = string.Format(titulo + " - NFSe {0:yyyy}/{1}", emissao, numero);



            // Both Outlook modes use the same COM automation path.
            if (Config.Atual.EnvioEmail == Config.ModoEmails.Outlook || Config.Atual.EnvioEmail == Config.ModoEmails.OutlookExpress)
            {
                try
                {
                    //Abrir o outlook para visualizar o text...
                    Type t1 = Type.GetTypeFromProgID("Outlook.Application");
                    object o1 = Activator.CreateInstance(t1);
                    // CreateItem with 0 asks the Outlook object model for a mail item.
                    object mailitem = t1.InvokeMember("CreateItem", BindingFlags.InvokeMethod, null, o1, new object[] { 0 });
                    mailitem.GetType().InvokeMember("To", BindingFlags.SetProperty, null, mailitem, new object[] { email });
                    mailitem.GetType().InvokeMember("Subject", BindingFlags.SetProperty, null, mailitem, new object[] { titulo2 });
                    mailitem.GetType().InvokeMember("HTMLBody", BindingFlags.SetProperty, null, mailitem, new object[]{mensagem});
                    if (anexos != null)
                    {
                        if (anexos.Count > 0)
                        {
                            object attachs = mailitem.GetType().InvokeMember("Attachments", BindingFlags.GetProperty, null, mailitem, null);

                            foreach (string attacharq in anexos)
                            {
                                attachs.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, attachs, new object[] { attacharq });
                            }
                        }
                    }

                    // Display with false (0) opens the item without blocking; the user reviews it
                    // and sends it from Outlook.
                    mailitem.GetType().InvokeMember("Display", BindingFlags.InvokeMethod, null, mailitem, new object[] { 0 });
                    mailitem = null;
                    o1 = null;
                }
                catch (Exception ex)
                {
                    // Any COM failure lands here, including a machine without Outlook, where the
                    // ProgID lookup yields null and CreateInstance throws.
                    ret.Sucesso = false;
                    ret.Mensagem = "Erro ao tentar enviar e-mail pelo Outlook (" + ex.Message + ")";
                }
            }
            else if (Config.Atual.EnvioEmail == Config.ModoEmails.Direto)
            {

                // Formatting through "{0}" turns a null setting into an empty string, so null and
                // empty are both rejected.
                if (string.IsNullOrEmpty(string.Format("{0}", Config.Atual.Email_Host)))
                {
                    ret.Sucesso = false;
                    ret.Mensagem = "[Host] para envio de e-mail não cadastrado!";
                    return ret;
                }

                if (string.IsNullOrEmpty(string.Format("{0}", Config.Atual.Email_Port)))
                {
                    ret.Sucesso = false;
                    ret.Mensagem = "[Porta] para envio de e-mail não cadastrada!";
                    return ret;
                }
                //Envio de email direto...
                SmtpClient client = new System.Net.Mail.SmtpClient(Config.Atual.Email_Host, Convert.ToInt32(Config.Atual.Email_Port));
                // With authentication on, the stored user and password are used. Without it,
                // SmtpClient sends the default credentials of the logged-on user.
                if (Config.Atual.Email_Autenticacao)
                {
                    client.UseDefaultCredentials = false;
                    client.Credentials = new System.Net.NetworkCredential(Config.Atual.Email_Usuario, Config.Atual.Email_Senha);
                }
                else
                {
                    client.UseDefaultCredentials = true;
                }

                MailMessage m = new MailMessage();
                // Email_Usuario is used as the sender address, so it must be a valid e-mail
                // address; MailAddress runs outside the try below.
                m.From = new MailAddress(Config.Atual.Email_Usuario);
                // Splits on ';' or ',' and drops empty parts, so "a@x;;b@y" gives two recipients.
                foreach (string emailDest in email.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    m.To.Add(emailDest);
                }

                m.Subject = titulo2;
                m.Body = mensagem;
                m.IsBodyHtml = true;
                m.Attachments.Add(new Attachment(arquivoPdf));
                m.Attachments.Add(new Attachment(arquivoXml));

                try
                {
                    try
                    {
                        // SSL is enabled whatever port is configured.
                        client.EnableSsl = true;
                        // A send failure is caught and reported in the result instead of
                        // propagating to Processar.
                        client.Send(m);
                    }
                    catch (Exception ex)
                    {
                        ret.Sucesso = false;
                        ret.Mensagem = string.Format("Erro ao tentar enviar e-mail direto ({0})", ex.Message);
                    }
                }
                finally
                {
                    // Disposing the message also releases the attachment files it opened.
                    m.Dispose();
                }

            }


            return ret;
        }
        /// <summary>
        /// Shows an error box with the same caption as the warning in Processar.
        /// </summary>
        private void MessageErro(string texto)
        {
            MessageBox.Show(texto, "Garlavel NFS-e", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
