/*
 * Wraps a Servico so that subclasses can reuse its link, mode and city values, and forwards
 * message display, description editing, XSD path lookup and phone formatting to it. The
 * constructor copies four values into public settable properties and keeps the reference, so those
 * properties can later differ from the source Servico. Certificate checks and note-row validation
 * both report through InfoResult: Sucesso, plus Codigo and Mensagem, which are left unset on
 * success.
 */
using Garlavel;
using Garlavel.Servicos;
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Garlavel
{
    public class ServicoBase
    {
        /// <summary>
        /// Every forwarding method uses this reference. The constructor reads from its argument
        /// before storing it, so a null Servico throws there.
        /// </summary>
        private Servico fServicoBase;

        public ServicoBase(Servico servicoBase)
        {
            this.LinkPrincipal = servicoBase.LinkPrincipal;
            this.LinkSecundario = servicoBase.LinkSecundario;
            this.Modo = servicoBase.Modo;
            this.CodigoCidade = servicoBase.CodigoCidade;
            this.fServicoBase = servicoBase;
        }

        public int LinkPrincipal { get; set; }
        public int LinkSecundario { get; set; }
        public int CodigoCidade { get; set; }
        public Modos Modo { get; set; }

        protected void ShowMess(string mensagem)
        {
            fServicoBase.ShowMess(mensagem);
        }

        protected void HideMess()
        {
            fServicoBase.HideMess();
        }

        /// <summary>
        /// Checks only that the static current certificate is set. It does not load or validate the
        /// certificate.
        /// </summary>
        protected InfoResult InicializarCertificado()
        {
            if (NFSeService.CurrentCertificado == null)
            {
                return new InfoResult { Sucesso = false, Codigo = "ERRO-CERTIFICADO", Mensagem = "Nenhum certificado informado!" };
            }

            return new InfoResult { Sucesso = true };
        }

        protected bool EditaDescricao()
        {
            return fServicoBase.EditaDescricao();
        }

        protected string GetCaminhoArquivoXSD()
        {
            return fServicoBase.GetCaminhoArquivoXSD(false);
        }

        protected bool IsClienteNaoIdentificado(int link)
        {
            return Servico.IsClienteNaoIdentificado(link);
        }

        protected static string GetSomentoUmTelefone(string telefone)
        {
            return Servico.GetSomentoUmTelefone(telefone, false, false);
        }

        /// <summary>
        /// The code is left-padded to at least three characters and a dot is put before the last
        /// two. For example, "1401" becomes "14.01" and "5" becomes "005", then "0.05".
        /// </summary>
        protected string FormatarServicoLista(string codigo)
        {
            if (string.IsNullOrEmpty(codigo))
            {
                return string.Empty;
            }

            codigo = codigo.PadLeft(3, '0');
            return codigo.Substring(0, codigo.Length - 2) + "." + codigo.Substring(codigo.Length - 2, 2);
        }

        /// <summary>
        /// Collects every problem before returning, so a single result lists all of them, each on
        /// its own indented line.
        /// </summary>
        protected InfoResult ValidarCamposNota(DataRow row)
        {
            var erros = new List<string>();

            if (string.IsNullOrEmpty(row["UN_InscricaoMunicipal"].ToString().Replace(" ", "").Trim()))
            {
                erros.Add("Inscrição Municipal do Emitente não está cadastrada");
            }

            string UN_Telefone = Garlavel.Servicos.Servico.GetSomentoUmTelefone(row["UN_Telefone"].ToString(), false, false);

            // Only the digit count of the row's raw phone is tested here. When it has fewer than
            // 10 digits, the license phone is used instead.
            if (StringUtil.SomenteNumeros(row["UN_Telefone"].ToString()).Length < 10)
            {
                UN_Telefone = Garlavel.Servicos.Servico.GetSomentoUmTelefone(Program.Lic.Telefone, false, false);
            }

            // This length test applies to the formatted value from either source. The message then
            // depends on whether the row's own phone was empty.
            if (UN_Telefone.Length != 10 && UN_Telefone.Length != 11)
            {
                if (string.IsNullOrEmpty(row["UN_Telefone"].ToString()))
                {
                    erros.Add("Telefone do Emitente não está cadastrado");
                }
                else
                {
                    erros.Add(string.Format("Telefone [{0}] do Emitente é inválido", UN_Telefone));
                }
            }

            var cidadesExceptions = new[] { 4314902, 4307708 };
            // The destination address fields are required only for these two city codes, and only
            // when the main link is not an unidentified customer.
            if (cidadesExceptions.Contains(CodigoCidade) && !IsClienteNaoIdentificado(LinkPrincipal))
            {
                if (string.IsNullOrEmpty(row["Cep"].ToString().Trim()))
                {
                    erros.Add("Cep do destinatário é inválido");
                }

                if (string.IsNullOrEmpty(row["Endereco_Logradouro"].ToString().Trim()))
                {
                    erros.Add("Endereço do destinatário é inválido");
                }

                if (string.IsNullOrEmpty(row["Bairro"].ToString().Trim()))
                {
                    erros.Add("Bairro do destinatário é inválido");
                }

                if (string.IsNullOrEmpty(row["Cidade"].ToString().Trim()))
                {
                    erros.Add("Cidade do destinatário é inválida");
                }

                if (string.IsNullOrEmpty(row["Codigo_Cidade"].ToString().Trim()))
                {
                    erros.Add("Código IBGE do destinatário é inválido");
                }

                if (string.IsNullOrEmpty(row["Uf"].ToString().Trim()))
                {
                    erros.Add("UF do destinatário é inválido");
                }
            }

            if (string.IsNullOrEmpty(Program.Lic.CNPJ))
            {
                erros.Add("CNPJ da Licença de uso da NFS-e não está gravado.");
            }
            else if (Program.Lic.CNPJ.Length != 14)
            {
                erros.Add("CNPJ da Licença de uso da NFS-e não está gravado errado.");
            }

            // Starts as a success. Any collected error turns it into the ERROS result with the
            // joined message.
            var result = new InfoResult { Sucesso = true };

            if (erros.Count > 0)
            {
                result.Mensagem = "Inconsistências no cadastro do destinatário da nota:\n  " + string.Join("\n  ", erros.ToArray());
                result.Codigo = "ERROS";
                result.Sucesso = false;
            }

            return result;
        }
    }
}
