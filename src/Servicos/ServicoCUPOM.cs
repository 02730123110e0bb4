/*
 * Prints an authorised note on a receipt printer. Processar first reads the printer settings from
 * the [Cupom] section of the PDV ini file into the f-fields, then checks the note status, loads
 * the note data, and hands ImpCupom the lines built by MontarLinhas. All layout helpers append to
 * a list of strings and share fColunas, so CarregarImpressora must run first for the line width to
 * match the printer. Quebrar wraps text on spaces, Centralizar centres it, and Valor right-aligns
 * a value against its label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Garlavel.Db;
using Garlavel.Garlavel_Util;

namespace Garlavel.Servicos
{
    /// <summary>
    /// Imprime a nota na impressora de cupom.
    /// </summary>
    [OpeID("CUPOM")]
    public class ServicoCUPOM : Servico
    {
        #region Impressora

        /// <summary>
        /// Seção do arquivo PDV (PDV10.ini / PDV11.ini, na pasta do banco) com a impressora de cupom.
        /// </summary>
        private const string SECAO_CUPOM = "Cupom";

        /// <summary>
        /// These defaults apply when the ini lacks a key. fColunas falls back to 48 whenever the
        /// file gives zero, a negative number or a value that does not parse.
        /// </summary>
        private int fModelo = 0;
        private string fImpressora = string.Empty;
        private string fPorta = string.Empty;
        private int fColunas = 48;

        /// <summary>
        /// Lê modelo (código de ImpCupom), impressora, porta e colunas da seção [Cupom] do arquivo PDV.
        /// </summary>
        private InfoResult CarregarImpressora()
        {
            string arquivo = Path.Combine(Caminho, UtilFormulario.Func_Get_Nome_Arq_PDV_INI());
            if (!File.Exists(arquivo))
            {
                return new InfoResult { Sucesso = false, Mensagem = string.Format("O arquivo de configuração da impressora [{0}] não foi encontrado.", arquivo) };
            }

            string secao = string.Empty;
            // Encoding.Default reads the ini in the system's ANSI code page.
            foreach (string linha in File.ReadAllLines(arquivo, Encoding.Default))
            {
                string texto = linha.Trim();
                // A bracketed line switches the current section. Keys are kept only while inside
                // [Cupom], compared without regard to case.
                if (texto.StartsWith("[") && texto.EndsWith("]"))
                {
                    secao = texto.Substring(1, texto.Length - 2).Trim();
                    continue;
                }
                int igual = texto.IndexOf('=');
                // Lines are skipped if they have no '=', start with '=' (index 0), start with ';'
                // as comments, or belong to another section.
                if (igual <= 0 || texto.StartsWith(";") || !secao.Equals(SECAO_CUPOM, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Keys are upper-cased so "Modelo" and "MODELO" match. The split is at the first
                // '=' only, so a value may itself contain '='.
                string chave = texto.Substring(0, igual).Trim().ToUpper();
                string valor = texto.Substring(igual + 1).Trim();
                if (chave == "MODELO")
                {
                    // A value that does not parse makes TryParse store 0 in the field.
                    int.TryParse(valor, out fModelo);
                }
                else if (chave == "IMPRESSORA")
                {
                    fImpressora = valor;
                }
                else if (chave == "PORTA")
                {
                    fPorta = valor;
                }
                else if (chave == "COLUNAS")
                {
                    int.TryParse(valor, out fColunas);
                }
            }
            if (fColunas <= 0)
            {
                fColunas = 48;
            }
            return new InfoResult { Sucesso = true };
        }

        #endregion

        public override InfoResult Processar()
        {
            ShowMess("Imprimindo cupom...");
            try
            {
                // The printer settings load before any database access, so a missing ini fails
                // without querying the note.
                InfoResult impressora = CarregarImpressora();
                if (!impressora.Sucesso)
                {
                    return impressora;
                }

                int? status = new DbNFSe().ConsultaStatusNFSe(LinkPrincipal);
                // A note with no status, or a status outside STATUS_AUTORIZADOS, is refused with
                // the not-authorised message.
                if (!status.HasValue || !STATUS_AUTORIZADOS.Contains(status.Value))
                {
                    return new InfoResult { Sucesso = false, Mensagem = Program.MSG_Nota_Nao_Autorizada };
                }

                // The using block calls ItemResult.Dispose, which disposes the NotaInfo if it
                // implements IDisposable.
                using (ItemResult<NotaInfo> nota = new DbNFSe().ConsultaDadosNFSeDANFE(LinkPrincipal, CodigoCidade, Modo, SuporteServicosAgrupados()))
                {
                    if (!nota.Sucesso)
                    {
                        return nota.ToInfoResult();
                    }

                    // ImpCupom receives the model code, printer name, port and width read from the
                    // ini, together with the finished lines.
                    InfoResult result = ImpCupom.Imprimir(fModelo, fImpressora, fPorta, fColunas, MontarLinhas(nota.Dados));
                    // Alguns modelos devolvem a falha sem mensagem; sem ela o comando ficaria sem resposta.
                    if (!result.Sucesso && string.IsNullOrEmpty(result.Mensagem))
                    {
                        // The message names the printer, or the port when no printer name was
                        // configured.
                        result.Mensagem = string.Format("Não foi possível imprimir na impressora [{0}].", string.IsNullOrEmpty(fImpressora) ? fPorta : fImpressora);
                    }
                    return result;
                }
            }
            finally
            {
                // The finally block hides the progress message on every return and also when an
                // exception is thrown.
                HideMess();
            }
        }

        #region Layout

        /// <summary>
        /// Monta o cupom em linhas de no máximo fColunas caracteres: prestador, nota, tomador,
        /// serviço, valores, outras informações e o endereço de consulta da nota.
        /// </summary>
        private List<string> MontarLinhas(NotaInfo nota)
        {
            List<string> linhas = new List<string>();
            // The separator is a full row of dashes, exactly fColunas wide.
            string separador = new string('-', fColunas);

            Centralizar(linhas, nota.PrestadorRazaoSocial);
            if (!string.IsNullOrEmpty(nota.PrestadorFantasia))
            {
                Centralizar(linhas, nota.PrestadorFantasia);
            }
            Quebrar(linhas, string.Format("CNPJ: {0}  IM: {1}", nota.PrestadorCNPJ, nota.PrestadorInscricaoMunicipal));
            Quebrar(linhas, nota.PrestadorEndereco);
            Quebrar(linhas, string.Format("{0}/{1}  Fone: {2}", nota.PrestadorCidade, nota.PrestadorUF, nota.PrestadorTelefone));
            linhas.Add(separador);

            Centralizar(linhas, "NOTA FISCAL DE SERVIÇOS ELETRÔNICA");
            Centralizar(linhas, "NFS-e");
            linhas.Add(Valor("Número:", nota.Numero));
            linhas.Add(Valor("Emissão:", nota.DataEmissao.ToString("dd/MM/yyyy HH:mm")));
            linhas.Add(Valor("Competência:", nota.DataCompetencia.ToString("dd/MM/yyyy")));
            linhas.Add(Valor("Código de verificação:", nota.CodigoVerificacao));
            linhas.Add(separador);

            linhas.Add("TOMADOR DO SERVIÇO");
            Quebrar(linhas, nota.TomadorRazaoSocial);
            Quebrar(linhas, "CPF/CNPJ: " + nota.TomadorCNPJ);
            Quebrar(linhas, nota.TomadorEndereco);
            Quebrar(linhas, string.Format("{0}/{1}", nota.TomadorCidade, nota.TomadorUF));
            Quebrar(linhas, "E-mail: " + nota.TomadorEmail);
            linhas.Add(separador);

            linhas.Add("SERVIÇO");
            Quebrar(linhas, nota.SubItemServicoDescricao);
            Quebrar(linhas, nota.GetServicoDescricao());
            linhas.Add(separador);

            linhas.Add(Valor("Valor dos serviços R$", nota.ValorServicos));
            linhas.Add(Valor("Base de cálculo do ISS R$", nota.ValorBaseISS));
            linhas.Add(Valor("Alíquota do ISS %", nota.AliquotaISS));
            linhas.Add(Valor("Valor do ISS R$", nota.ValorISS));
            Retencao(linhas, "Retenção PIS R$", nota.ValorRetencaoPIS);
            Retencao(linhas, "Retenção COFINS R$", nota.ValorRetencaoCOFINS);
            Retencao(linhas, "Retenção IR R$", nota.ValorRetencaoIR);
            Retencao(linhas, "Retenção INSS R$", nota.ValorRetencaoINSS);
            Retencao(linhas, "ISS retido R$", nota.ValorRetencaoISS);
            linhas.Add(Valor("Valor líquido R$", nota.ValorLiquido));
            linhas.Add(separador);

            if (!string.IsNullOrEmpty(nota.OutrasInformacoes))
            {
                Quebrar(linhas, nota.OutrasInformacoes);
            }
            if (nota.ListaTributosAproximados.Length > 0)
            {
                linhas.Add("Tributos aproximados:");
                foreach (string tributo in nota.ListaTributosAproximados)
                {
                    Quebrar(linhas, tributo);
                }
            }
            if (!string.IsNullOrEmpty(nota.LinkImpressaoChaveAcesso))
            {
                linhas.Add("Consulte a autenticidade em:");
                Quebrar(linhas, nota.LinkImpressaoChaveAcesso);
            }
            return linhas;
        }

        /// <summary>
        /// A withholding line is printed only when its value is above zero, so a note without
        /// withholdings gets no zero lines.
        /// </summary>
        private void Retencao(List<string> linhas, string rotulo, decimal valor)
        {
            if (valor > 0)
            {
                linhas.Add(Valor(rotulo, valor));
            }
        }

        private string Valor(string rotulo, decimal valor)
        {
            // N2 with pt-BR uses dots for thousands and a comma for decimals, so 1234.5 prints as
            // "1.234,50".
            return Valor(rotulo, valor.ToString("N2", new CultureInfo("pt-BR")));
        }

        /// <summary>
        /// Rótulo à esquerda e valor à direita; se não couberem juntos, o rótulo é cortado.
        /// </summary>
        private string Valor(string rotulo, string valor)
        {
            valor = valor ?? string.Empty;
            // This is the room left for the label after the value and one space. For example, at
            // 48 columns, "Número:" (7) with "123" gives espaco 44, the label fits, and the value
            // is padded to 40 for a 48-character line.
            int espaco = Math.Max(fColunas - valor.Length - 1, 0);
            if (rotulo.Length > espaco)
            {
                rotulo = rotulo.Substring(0, espaco);
            }
            // A value of 47 or more characters leaves espaco 0 and an empty label. The final
            // Substring then cuts the line to fColunas, trimming the end of the value.
            return (rotulo + " " + valor.PadLeft(fColunas - rotulo.Length - 1)).Substring(0, fColunas);
        }

        private void Centralizar(List<string> linhas, string texto)
        {
            List<string> partes = new List<string>();
            Quebrar(partes, texto);
            foreach (string parte in partes)
            {
                // Padding to (width + length) / 2 centres the text, with the odd column on the
                // right. For example, "NFS-e" (5) at 48 columns pads to 26, which puts 21 spaces
                // before it.
                linhas.Add(parte.PadLeft((fColunas + parte.Length) / 2));
            }
        }

        /// <summary>
        /// Quebra o texto em linhas de fColunas caracteres, nos espaços quando possível.
        /// </summary>
        private void Quebrar(List<string> linhas, string texto)
        {
            // Carriage returns are dropped and each '\n' starts a new paragraph. A null text adds
            // nothing, and a blank paragraph adds no line.
            foreach (string paragrafo in (texto ?? string.Empty).Replace("\r", "").Split('\n'))
            {
                string resto = paragrafo.Trim();
                while (resto.Length > fColunas)
                {
                    // The search runs backward from index fColunas, so a space just after the
                    // first fColunas characters still counts as a break. Without a usable space,
                    // the cut is made exactly at fColunas; for example, a 50-letter word becomes
                    // lines of 48 and 2.
                    int corte = resto.LastIndexOf(' ', fColunas);
                    if (corte <= 0)
                    {
                        corte = fColunas;
                    }
                    linhas.Add(resto.Substring(0, corte).TrimEnd());
                    // The remainder is trimmed at its start so the next line never begins with the
                    // space where the break was made.
                    resto = resto.Substring(corte).TrimStart();
                }
                if (resto.Length > 0)
                {
                    linhas.Add(resto);
                }
            }
        }

        #endregion
    }
}
