/*
 * Reads and updates the note tables (Tabela_Nota1 for the note, Tabela_Nota2 for its items) for
 * service-invoice (NFS-e) work, all through DbSql connections that each method opens and disposes
 * itself. The authorization, cancellation and DANFE queries build their SQL by string formatting,
 * filling in the link plus column expressions built by Con_IIf and Con_IsNull. They then patch the
 * result rows with codes from ListaServicos.dll and tax rates from IBPTax.dll, both opened as
 * databases through DbSql. Update methods write the status, number, protocol and verification code
 * back by link. Tipo_Impressao 5 marks the notes that CalculaNumeroNFSe numbers from.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Garlavel.Db
{
    public class DbNFSe
    {
        /// <summary>
        /// Sets servico.CNPJ and servico.MinhaUN from the business unit named in Tabela_Config. If
        /// the join returns no row, it falls back to the licence CNPJ with unit 0. The return value
        /// is true on every path, so callers cannot detect the fallback from it.
        /// </summary>
        public bool CarregaDadosParaServico(Servicos.Servico servico)
        {
            bool ok = true;

            using (var cBase = new DbSql())
            {
                string sql = "SELECT Tabela_Unidade_Negocio.CNPJ, Tabela_Config.Minha_UN FROM Tabela_Config INNER JOIN Tabela_Unidade_Negocio ON Tabela_Config.Minha_UN = Tabela_Unidade_Negocio.Codigo";
                using (var dt = cBase.Fill(sql))
                {
                    // The INNER JOIN gives no row when Minha_UN points to no unit, so that case
                    // takes the fallback branch too. int.Parse assumes Minha_UN holds a whole
                    // number whenever a row is found.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        servico.CNPJ = dt.Rows[0]["CNPJ"].ToString();
                        servico.MinhaUN = int.Parse(dt.Rows[0]["Minha_UN"].ToString());
                    }
                    else
                    {
                        servico.CNPJ = Program.Lic.CNPJ;
                        servico.MinhaUN = 0;
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// Returns the date, number, client name, both e-mail columns and value of one note for the
        /// e-mail step. There is no try/catch here, so anything FillResult throws reaches the
        /// caller, unlike the authorization and cancellation queries.
        /// </summary>
        public ItemResult<DataTable> ConsultaDadosParaEmail(int link)
        {
            var r = new ItemResult<DataTable>();
            r.Sucesso = true;

            using (var cBase = new DbSql())
            {
                string sql = "SELECT Tabela_Nota1.Dia, Tabela_Nota1.Numero, Tabela_Cli.Nome, Tabela_Cli.Email, {1} AS Email_NFE, Tabela_Nota1.Valor FROM Tabela_Nota1\r\nLEFT JOIN Tabela_Cli ON Tabela_Nota1.Cliente = Tabela_Cli.Codigo\r\nWHERE Tabela_Nota1.Link = {0}";
                // Placeholder {1} is filled before the query runs with a Con_IIf expression over
                // Con_IsNull of Email_NFE, choosing between Tabela_Cli.Email and
                // Tabela_Cli.Email_NFE. Email_NFE is the column returned for sending.
                sql = string.Format(sql, link, cBase.Con_IIf(cBase.Con_IsNull("Tabela_Cli.Email_NFE", false), "Tabela_Cli.Email", "Tabela_Cli.Email_NFE"));

                // The result from FillResult replaces the ItemResult created above, so Sucesso
                // ends up as FillResult reports it.
                r = cBase.FillResult(sql);
            }


            return r;
        }

        /// <summary>
        /// Returns one row per note item (Nota2 LEFT JOIN), carrying the note, unit, client and
        /// product columns needed to build an authorization request. producao only controls the
        /// CNAE default applied after the query.
        /// </summary>
        public ItemResult<DataTable> ConsultaDadosNFSeAutorizacao(int link, bool producao = true)
        {
            var r = new ItemResult<DataTable>()
            {
                Sucesso = true
            };

            #region sql

            // In an interpolated string a doubled brace becomes a single literal brace. After
            // interpolation the text therefore holds {0}, {1} and {2}, which string.Format on the
            // next lines fills with the link, the description expression and the e-mail
            // expression. Writing single braces here would make the compiler treat them as
            // interpolation holes.
            string sql = $"SELECT \t\r\n\tTabela_Nota1.Link\r\n\t,Tabela_Nota1.Numero\r\n\t,Tabela_Nota1.Serie\r\n\t,Tabela_Nota1.Dia\r\n\t,Tabela_Unidade_Negocio.InscricaoMunicipal AS UN_InscricaoMunicipal\r\n\t,Tabela_Unidade_Negocio.Telefones AS UN_Telefone\r\n\t,Tabela_Unidade_Negocio.Email AS UN_Email\r\n\t,Tabela_Unidade_Negocio.CNAE\r\n\t,Tabela_Cli.Endereco_Logradouro\r\n\t,Tabela_Cli.Endereco_Numero\r\n\t,Tabela_Cli.Endereco_Complemento\r\n\t,Tabela_Cli.Bairro\r\n\t,Tabela_Cli.Cidade\r\n\t,Tabela_Cli.Codigo_Cidade\r\n\t,Tabela_Cli.Cep\r\n\t,Tabela_Cli.Uf\t\r\n\t,Tabela_Cli.CNPJ\r\n\t,Tabela_Cli.Cic\r\n\t,Tabela_Cli.RG\r\n\t,Tabela_Cli.Nome\r\n\t,Tabela_Cli.Fantasia\r\n\t,{{2}} AS Email\r\n\t,Tabela_Cli.Telefone\r\n\t,Tabela_Cli.Celular\r\n\t,{{1}} AS Descricao\r\n\t,Tabela_Nota1.Valor\r\n\t,Tabela_Nota1.Valor_ISS\r\n\t,Tabela_Nota1.Valor_PIS\r\n\t,Tabela_Nota1.Valor_COFINS\r\n\t,Tabela_Nota1.IR\r\n\t,Tabela_Nota1.ProtocoloNFe\r\n\t,Tabela_Nota2.Codigo\t\r\n\t,Tabela_Pro.Lista_Servico\r\n\t,Tabela_Pro.Aliquota_ISS\r\n\t,0 AS INSS\r\n\t,Tabela_Nota2.Rateio_Retencao\r\n    ,Tabela_Pro.Descricao_reduzida\r\n\t,Tabela_Nota1.ChaveNFe\r\n\tFROM (((Tabela_Nota1\r\nLEFT JOIN Tabela_Nota2 ON Tabela_Nota1.Link = Tabela_Nota2.Link)\r\nLEFT JOIN Tabela_Unidade_Negocio ON Tabela_Nota1.Unidade_negocio = Tabela_Unidade_Negocio.Codigo)\r\nLEFT JOIN Tabela_Cli ON Tabela_Nota1.Cliente = Tabela_Cli.Codigo)\r\nLEFT JOIN Tabela_Pro ON Tabela_Nota2.Codigo = Tabela_Pro.Codigo\r\nWHERE Tabela_Nota1.Link = {{0}}";

            #endregion sql

            try
            {
                using (DbSql cBase = new DbSql())
                {
                    // The Descricao column is Tabela_Pro.Descricao or the note's DadosAdicionais,
                    // depending on Con_IsNull of DadosAdicionais.
                    string descricao = cBase.Con_IIf(cBase.Con_IsNull("Tabela_Nota1.DadosAdicionais", false), "Tabela_Pro.Descricao", "Tabela_Nota1.DadosAdicionais");
                    sql = string.Format(sql, link, descricao, cBase.Con_IIf(cBase.Con_IsNull("Tabela_Cli.Email_NFE", false), "Tabela_Cli.Email", "Tabela_Cli.Email_NFE"));

                    r = cBase.FillResult(sql);
                }
            }
            catch (Exception ex)
            {
                r.Codigo = "ERRO-DB";
                r.Mensagem = ex.Message;
                r.Sucesso = false;
            }

            // Only the first row is patched. When its product's Descricao_reduzida is non-empty
            // and found in Tabela_Servicos of ListaServicos.dll, that value replaces the item
            // Codigo in the returned table. The database is not changed.
            if (r.Sucesso && r.Dados.Rows.Count > 0 && !string.IsNullOrEmpty(r.Dados.Rows[0]["Descricao_reduzida"].ToString()) && ValidaCodigoServicoDll(r.Dados.Rows[0]["Descricao_reduzida"].ToString()))
            {
                r.Dados.Rows[0]["Codigo"] = r.Dados.Rows[0]["Descricao_reduzida"].ToString();
            }

            // & binds tighter than &&, so this reads (!producao & r.Sucesso) && Rows.Count > 0 &&
            // CNAE empty. Because both sides of & are bool, the result matches &&, and the later
            // clauses still run only after Sucesso is known true, which keeps r.Dados from being
            // touched on failure. Outside production an empty CNAE on the first row is replaced
            // with the fixed value.
            if(!producao & r.Sucesso && r.Dados.Rows.Count > 0 && string.IsNullOrEmpty(r.Dados.Rows[0]["CNAE"].ToString()))
            {
                r.Dados.Rows[0]["CNAE"] = "7557756";
            }

            return r;
        }

        /// <summary>
        /// Fetches the note number, date, protocol, unit municipal registration and unit city code
        /// used for cancellation. The Nota2 join repeats these note-level values once per item.
        /// </summary>
        public ItemResult<DataTable> ConsultaDadosNFSeCancelamento(int link)
        {
            var r = new ItemResult<DataTable>()
            {
                Sucesso = true
            };

            #region sql

            string sql = $"SELECT \t\r\n\tTabela_Nota1.Link\r\n\t,Tabela_Nota1.Numero\t\r\n\t,Tabela_Nota1.Dia\t\r\n\t,Tabela_Nota1.ProtocoloNFe\t\r\n\t,Tabela_Unidade_Negocio.InscricaoMunicipal AS UN_InscricaoMunicipal\t\r\n\t,Tabela_Unidade_Negocio.Codigo_Cidade\r\n\tFROM (Tabela_Nota1\r\nLEFT JOIN Tabela_Nota2 ON Tabela_Nota1.Link = Tabela_Nota2.Link)\r\nLEFT JOIN Tabela_Unidade_Negocio ON Tabela_Nota1.Unidade_negocio = Tabela_Unidade_Negocio.Codigo\r\nWHERE Tabela_Nota1.Link = {{0}}";

            #endregion sql

            // The verbatim-interpolated string has no holes, so its doubled braces are already
            // single and this Format call fills {0} with the link.
            sql = string.Format(sql, link);

            try
            {
                using (DbSql cBase = new DbSql())
                {
                    r = cBase.FillResult(sql);
                }
            }
            catch (Exception ex)
            {
                r.Codigo = "ERRO-DB";
                r.Mensagem = ex.Message;
                r.Sucesso = false;
            }

            return r;
        }

        /// <summary>
        /// Chooses the DANFE data builder. The grouped variant yields one service entry per
        /// list-service item; the normal one reads the note from its first joined row.
        /// </summary>
        public ItemResult<NotaInfo> ConsultaDadosNFSeDANFE(int link, int codigoCidade, Servicos.Modos modo, bool agrupada = false)
        {
            if (agrupada)
            {
                return ConsultaDadosNFSeDANFE_Agrupada(link, codigoCidade, modo);
            }
            else
            {
                return ConsultaDadosNFSeDANFE_Normal(link, codigoCidade, modo);
            }
        }

        /// <summary>
        /// Builds a NotaInfo for printing one note from a single query row plus licence data. The
        /// result starts as failed with "Consulta não processada!" and becomes successful only
        /// after every field has been filled.
        /// </summary>
        private ItemResult<NotaInfo> ConsultaDadosNFSeDANFE_Normal(int link, int codigoCidade, Servicos.Modos modo)
        {
            var r = new ItemResult<NotaInfo>()
            {
                Sucesso = false,
                Mensagem = "Consulta não processada!"
            };

            using (DbSql cBase = new DbSql())
            {
                #region sql

                // Placeholders: {0} link, {1} tomador document, {2} service description, {3}
                // e-mail. The Tabela_Status.Referencia = 'ListaServico' test in WHERE drops any
                // row whose product has no matching list-service status. A note without such an
                // item therefore returns no row and gets the "not found" message below.
                string sql = "SELECT\r\n\tTabela_Nota1.Numero\r\n\t,Tabela_Nota1.DataTxNfe AS DataEmissao\r\n\t,Tabela_Nota1.Dia AS DataCompetencia\r\n\t,Tabela_Nota1.ChaveNFe AS CodigoVerificacao\r\n\t,'' AS PrestadorCNPJ\r\n\t,'' AS PrestadorRazaoSocial\r\n\t,Tabela_Unidade_Negocio.InscricaoMunicipal AS PrestadorInscricaoMunicipal\r\n\t,'' AS PrestadorEndereco\r\n\t,'' AS PrestadorCidade\r\n\t,Tabela_Unidade_Negocio.Telefones AS PrestadorTelefone\r\n\t,'' AS PrestadorUF\r\n\t,Tabela_Unidade_Negocio.email AS PrestadorEmail\t\r\n\t,Tabela_Cli.CIC\r\n\t,{1} AS TomadorCNPJ\r\n\t,Tabela_Cli.Nome AS TomadorRazaoSocial\r\n\t,Tabela_Cli.RG AS TomadorInscricaoMunicipal\r\n\t,Tabela_Cli.IE AS TomadorInscricaoEstadual\r\n\t,Tabela_Cli.Endereco_Logradouro AS TomadorEndereco\r\n\t,Tabela_Cli.Cidade AS TomadorCidade\r\n\t,Tabela_Cli.Telefone AS TomadorTelefone\r\n\t,Tabela_Cli.Celular AS TomadorCelular\r\n\t,Tabela_Cli.Bairro AS TomadorBairro\r\n\t,Tabela_Cli.CEP AS TomadorCEP\r\n\t,Tabela_Cli.Uf AS TomadorUF\r\n\t,Tabela_Cli.Fantasia AS TomadorFantasia\r\n\t,{3} AS TomadorEmail\t\r\n\t,Tabela_Cli.Endereco_Complemento AS TomadorComplemento\r\n\t,Tabela_Cli.Endereco_Numero AS TomadorNumero\r\n\t\r\n\t,{2} AS ServicoDescricao\r\n\t\r\n\t,Tabela_Nota2.Codigo AS CodigoTributacaoMunicipal\r\n\t,Tabela_Status.Descricao AS CodigoTributacaoMunicipalDescricao\r\n\t,Tabela_Pro.Lista_Servico AS SubItemListaServicos\r\n\t,Tabela_Status.Descricao AS SubItemListaServicosDescricao\r\n\t,Tabela_Unidade_Negocio.Codigo_Cidade AS MunicipioIncidenciaISSQN\r\n\t,Tabela_Unidade_Negocio.Fantasia AS PrestadorFantasia\r\n\t,Tabela_Unidade_Negocio.IE AS PrestadorInscricaoEstadual\r\n\t,Tabela_Notas.Natureza AS NaturezaOperacao\r\n\t,'' AS RegimeEspecial\r\n\t\r\n\t,Tabela_Nota1.Valor AS ValorServicos\r\n\t,Tabela_Nota1.Desconto AS ValorDescontos\r\n\t,0 AS ValorISSRF\r\n\t,0 AS ValorDeducoes\r\n\t,0 AS ValorDescontoIncondicionado\r\n\t,Tabela_Nota2.Base_ISS AS ValorBaseISS\r\n\t,Tabela_Nota2.Aliquota_ISS AS AliquotaISS\r\n\t,Tabela_Nota2.Valor_ISS AS ValorISS\r\n\t,Tabela_Nota1.Retencao_PIS AS ValorRetencaoPIS\r\n\t,Tabela_Nota1.Retencao_COFINS AS ValorRetencaoCOFINS\r\n\t,Tabela_Nota1.Retencao_Previdencia AS ValorRetencaoINSS\r\n\t,Tabela_Nota1.IR AS ValorRetencaoIR\r\n\t,0 AS ValorRetencaoTotal\t\r\n\t,'' AS OutrasInformacoesS\r\n\t,Tabela_Nota2.Rateio_Retencao\r\n\t\r\nFROM (((((Tabela_Nota1\r\nLEFT JOIN Tabela_Nota2 ON Tabela_Nota1.Link = Tabela_Nota2.Link)\r\nLEFT JOIN Tabela_Cli ON Tabela_Nota1.Cliente = Tabela_Cli.Codigo)\r\nLEFT JOIN Tabela_Pro ON Tabela_Nota2.Codigo = Tabela_Pro.Codigo)\r\nLEFT JOIN Tabela_Unidade_Negocio ON Tabela_Nota1.Unidade_negocio = Tabela_Unidade_Negocio.Codigo)\r\nLEFT JOIN Tabela_Notas ON Tabela_Nota1.Tipo_Nota = Tabela_Notas.Codigo)\r\nLEFT JOIN Tabela_Status ON Tabela_Pro.Lista_Servico = Tabela_Status.Codigo\r\nWHERE Tabela_Nota1.Link = {0} AND Tabela_Status.Referencia = 'ListaServico'";

                // Same query as above except that it omits the PrestadorFantasia column. This is
                // why reading that column is guarded by Program.ehproject further down.
                string sql_ProjectFin = "SELECT\r\n\tTabela_Nota1.Numero\r\n\t,Tabela_Nota1.DataTxNfe AS DataEmissao\r\n\t,Tabela_Nota1.Dia AS DataCompetencia\r\n\t,Tabela_Nota1.ChaveNFe AS CodigoVerificacao\r\n\t,'' AS PrestadorCNPJ\r\n\t,'' AS PrestadorRazaoSocial\r\n\t,Tabela_Unidade_Negocio.InscricaoMunicipal AS PrestadorInscricaoMunicipal\r\n\t,'' AS PrestadorEndereco\r\n\t,'' AS PrestadorCidade\r\n\t,Tabela_Unidade_Negocio.Telefones AS PrestadorTelefone\r\n\t,'' AS PrestadorUF\r\n\t,Tabela_Unidade_Negocio.email AS PrestadorEmail\t\r\n\t,Tabela_Cli.CIC\r\n\t,{1} AS TomadorCNPJ\r\n\t,Tabela_Cli.Nome AS TomadorRazaoSocial\r\n\t,Tabela_Cli.RG AS TomadorInscricaoMunicipal\r\n\t,Tabela_Cli.IE AS TomadorInscricaoEstadual\r\n\t,Tabela_Cli.Endereco_Logradouro AS TomadorEndereco\r\n\t,Tabela_Cli.Cidade AS TomadorCidade\r\n\t,Tabela_Cli.Telefone AS TomadorTelefone\r\n\t,Tabela_Cli.Celular AS TomadorCelular\r\n\t,Tabela_Cli.Bairro AS TomadorBairro\r\n\t,Tabela_Cli.CEP AS TomadorCEP\r\n\t,Tabela_Cli.Uf AS TomadorUF\r\n\t,Tabela_Cli.Fantasia AS TomadorFantasia\r\n\t,{3} AS TomadorEmail\t\r\n\t,Tabela_Cli.Endereco_Complemento AS TomadorComplemento\r\n\t,Tabela_Cli.Endereco_Numero AS TomadorNumero\r\n\t\r\n\t,{2} AS ServicoDescricao\r\n\t\r\n\t,Tabela_Nota2.Codigo AS CodigoTributacaoMunicipal\r\n\t,Tabela_Status.Descricao AS CodigoTributacaoMunicipalDescricao\r\n\t,Tabela_Pro.Lista_Servico AS SubItemListaServicos\r\n\t,Tabela_Status.Descricao AS SubItemListaServicosDescricao\r\n\t,Tabela_Unidade_Negocio.Codigo_Cidade AS MunicipioIncidenciaISSQN\r\n\t,Tabela_Unidade_Negocio.IE AS PrestadorInscricaoEstadual\r\n\t,Tabela_Notas.Natureza AS NaturezaOperacao\r\n\t,'' AS RegimeEspecial\r\n\t\r\n\t,Tabela_Nota1.Valor AS ValorServicos\r\n\t,Tabela_Nota1.Desconto AS ValorDescontos\r\n\t,0 AS ValorISSRF\r\n\t,0 AS ValorDeducoes\r\n\t,0 AS ValorDescontoIncondicionado\r\n\t,Tabela_Nota2.Base_ISS AS ValorBaseISS\r\n\t,Tabela_Nota2.Aliquota_ISS AS AliquotaISS\r\n\t,Tabela_Nota2.Valor_ISS AS ValorISS\r\n\t,Tabela_Nota1.Retencao_PIS AS ValorRetencaoPIS\r\n\t,Tabela_Nota1.Retencao_COFINS AS ValorRetencaoCOFINS\r\n\t,Tabela_Nota1.Retencao_Previdencia AS ValorRetencaoINSS\r\n\t,Tabela_Nota1.IR AS ValorRetencaoIR\r\n\t,0 AS ValorRetencaoTotal\t\r\n\t,'' AS OutrasInformacoesS\r\n\t,Tabela_Nota2.Rateio_Retencao\r\n\t\r\nFROM (((((Tabela_Nota1\r\nLEFT JOIN Tabela_Nota2 ON Tabela_Nota1.Link = Tabela_Nota2.Link)\r\nLEFT JOIN Tabela_Cli ON Tabela_Nota1.Cliente = Tabela_Cli.Codigo)\r\nLEFT JOIN Tabela_Pro ON Tabela_Nota2.Codigo = Tabela_Pro.Codigo)\r\nLEFT JOIN Tabela_Unidade_Negocio ON Tabela_Nota1.Unidade_negocio = Tabela_Unidade_Negocio.Codigo)\r\nLEFT JOIN Tabela_Notas ON Tabela_Nota1.Tipo_Nota = Tabela_Notas.Codigo)\r\nLEFT JOIN Tabela_Status ON Tabela_Pro.Lista_Servico = Tabela_Status.Codigo\r\nWHERE Tabela_Nota1.Link = {0} AND Tabela_Status.Referencia = 'ListaServico'";


                string projectname = Program.ehproject ? sql_ProjectFin : sql;

                #endregion sql

                try
                {
                    string descricao = cBase.Con_IIf(cBase.Con_IsNull("Tabela_Nota1.DadosAdicionais", false), "Tabela_Pro.Descricao", "Tabela_Nota1.DadosAdicionais");
                    // The tomador document is Tabela_Cli.CIC or Tabela_Cli.CNPJ, chosen by Con_IIf
                    // over Con_IsNull of CNPJ. The CIC column selected separately decides below
                    // which formatter is applied.
                    projectname = string.Format(projectname, link, cBase.Con_IIf(cBase.Con_IsNull("Tabela_Cli.CNPJ", false), "Tabela_Cli.CIC", "Tabela_Cli.CNPJ"), descricao, cBase.Con_IIf(cBase.Con_IsNull("Tabela_Cli.Email_NFE", false), "Tabela_Cli.Email", "Tabela_Cli.Email_NFE"));

                    using (var dt = cBase.FillResult(projectname))
                    {
                        if (dt.Sucesso && dt.Dados.Rows.Count > 0)
                        {
                            r.Dados = new NotaInfo();
                            // The list-service code is saved before ConsultaServicoDll may
                            // overwrite the SubItemListaServicos cell, so the value as stored in
                            // the database is kept.
                            r.Dados.SubItemServicoCodigo_Original = dt.Dados.Rows[0]["SubItemListaServicos"].ToString();

                            // The lookup uses the item's product code (CodigoTributacaoMunicipal).
                            // When ListaServicos.dll is missing or has no such code, scd is null
                            // and the database descriptions stay as they are.
                            var scd = ConsultaServicoDll(dt.Dados.Rows[0]["CodigoTributacaoMunicipal"].ToString());
                            if (scd != null)
                            {
                                dt.Dados.Rows[0]["CodigoTributacaoMunicipalDescricao"] = scd.Item2;

                                if (!string.IsNullOrEmpty(scd.Item3))
                                {
                                    // The parent code loses its dots and dashes and becomes an
                                    // int, so "14.01" is stored as 1401. A leading zero is lost,
                                    // for example "01.05" becomes 105. A code with letters makes
                                    // Convert.ToInt32 throw, and the catch below turns that into a
                                    // failed result.
                                    dt.Dados.Rows[0]["SubItemListaServicos"] = Convert.ToInt32(scd.Item3.Replace(".", "").Replace("-", ""));
                                }

                                if (!string.IsNullOrEmpty(scd.Item4))
                                {
                                    dt.Dados.Rows[0]["SubItemListaServicosDescricao"] = scd.Item4;
                                }
                            }

                            r.Dados.CodigoCidade = codigoCidade;
                            r.Dados.Link = link;
                            // A null DataTxNfe becomes default(DateTime), and a null Dia then
                            // falls back to that emission date.
                            r.Dados.DataEmissao = dt.Dados.Rows[0].Field<DateTime?>("DataEmissao") ?? new DateTime();
                            r.Dados.DataCompetencia = dt.Dados.Rows[0].Field<DateTime?>("DataCompetencia") ?? r.Dados.DataEmissao;
                            r.Dados.Numero = dt.Dados.Rows[0]["Numero"].ToString();
                            r.Dados.CodigoVerificacao = dt.Dados.Rows[0]["CodigoVerificacao"].ToString();
                            // The provider's identity and address come from Program.Lic. Only the
                            // municipal registration, phone, e-mail, fantasy name and state
                            // registration come from the note's business unit.
                            r.Dados.PrestadorCNPJ = StringUtil.FormatarCNPJ(Program.Lic.CNPJ);
                            r.Dados.PrestadorRazaoSocial = Program.Lic.Nome;
                            r.Dados.PrestadorInscricaoMunicipal = dt.Dados.Rows[0]["PrestadorInscricaoMunicipal"].ToString();
                            r.Dados.PrestadorBairro = Program.Lic.Bairro;
                            r.Dados.PrestadorLogradouro = Program.Lic.Endereco;
                            r.Dados.PrestadorEndereco = Program.Lic.Endereco +
                                                        " - Bairro " + Program.Lic.Bairro +
                                                        " - Cep: " + StringUtil.FormatarCEP(Program.Lic.CEP);
                            r.Dados.PrestadorCEP = StringUtil.FormatarCEP(Program.Lic.CEP);


                            r.Dados.PrestadorTelefone = Program.Lic.Telefone;
                            r.Dados.PrestadorCidade = Program.Lic.Cidade;
                            r.Dados.PrestadorUF = Program.Lic.UF;
                            // GetSomentoUmEmail is applied to the unit's e-mail field, so a field
                            // holding several addresses contributes one to the document.
                            r.Dados.PrestadorEmail = Servicos.Servico.GetSomentoUmEmail(dt.Dados.Rows[0]["PrestadorEmail"].ToString());

                            if (!Program.ehproject)
                            {
                                r.Dados.PrestadorFantasia = dt.Dados.Rows[0]["PrestadorFantasia"].ToString();
                            }

                            r.Dados.PrestadorInscricaoEstadual = dt.Dados.Rows[0]["PrestadorInscricaoEstadual"].ToString();
                            r.Dados.MunicipioIncidenciaISSQN = dt.Dados.Rows[0]["MunicipioIncidenciaISSQN"].ToString();

                            // Homologation mode puts the test-environment notice in
                            // OutrasInformacoes. A description containing '|' further down can
                            // still replace it.
                            if (modo == Servicos.Modos.Homologacao)
                            {
                                r.Dados.OutrasInformacoes = "NFS-e gerada em ambiente de teste. NÃO TEM VALOR JURÍDICO NEM FISCAL.";
                            }
                            else
                            {
                                r.Dados.OutrasInformacoes = "";
                            }

                            // Complement and number receive a ", " prefix only when present. With
                            // "Rua A", number "10" and complement "Sala 2" the address below reads
                            // "Rua A, 10, Sala 2 - Bairro ...", with the number before the
                            // complement.
                            string tomadorComplemento = dt.Dados.Rows[0]["TomadorComplemento"].ToString();
                            if (!string.IsNullOrEmpty(tomadorComplemento))
                            {
                                tomadorComplemento = ", " + tomadorComplemento;
                            }

                            string tomadorNumero = dt.Dados.Rows[0]["TomadorNumero"].ToString();
                            if (!string.IsNullOrEmpty(tomadorNumero))
                            {
                                tomadorNumero = ", " + tomadorNumero;
                            }

                            // An empty CIC means the client is a company, so the document is
                            // formatted as CNPJ. Otherwise it is formatted as CPF.
                            if (string.IsNullOrEmpty(dt.Dados.Rows[0]["CIC"].ToString().Trim()))
                            {
                                r.Dados.TomadorCNPJ = StringUtil.FormatarCNPJ(dt.Dados.Rows[0]["TomadorCNPJ"].ToString());
                            }
                            else
                            {
                                r.Dados.TomadorCNPJ = StringUtil.FormatarCPF(dt.Dados.Rows[0]["TomadorCNPJ"].ToString());
                            }
                            r.Dados.TomadorRazaoSocial = dt.Dados.Rows[0]["TomadorRazaoSocial"].ToString();
                            r.Dados.TomadorInscricaoMunicipal = dt.Dados.Rows[0]["TomadorInscricaoMunicipal"].ToString().ToUpper();
                            // The RG field doubles as a municipal registration only when its
                            // upper-cased text contains "IM". For example "im 4521" gives "4521";
                            // any other RG leaves the field empty.
                            if (r.Dados.TomadorInscricaoMunicipal.Contains("IM"))
                            {
                                r.Dados.TomadorInscricaoMunicipal = StringUtil.SomenteNumeros(r.Dados.TomadorInscricaoMunicipal);
                            }
                            else
                            {
                                r.Dados.TomadorInscricaoMunicipal = string.Empty;
                            }

                            r.Dados.TomadorInscricaoEstadual = dt.Dados.Rows[0]["TomadorInscricaoEstadual"].ToString();
                            r.Dados.TomadorEndereco = dt.Dados.Rows[0]["TomadorEndereco"].ToString() + tomadorNumero + tomadorComplemento +
                                                      " - Bairro " + dt.Dados.Rows[0]["TomadorBairro"].ToString() +
                                                      " - Cep: " + StringUtil.FormatarCEP(dt.Dados.Rows[0]["TomadorCEP"].ToString());
                            r.Dados.TomadorCidade = dt.Dados.Rows[0]["TomadorCidade"].ToString();
                            r.Dados.TomadorBairro = dt.Dados.Rows[0]["TomadorBairro"].ToString();
                            r.Dados.TomadorCEP = dt.Dados.Rows[0]["TomadorCEP"].ToString();
                            r.Dados.TomadorLogradouro = dt.Dados.Rows[0]["TomadorEndereco"].ToString();
                            r.Dados.TomadorComplemento = dt.Dados.Rows[0]["TomadorComplemento"].ToString();
                            r.Dados.TomadorNumero = dt.Dados.Rows[0]["TomadorNumero"].ToString();
                            r.Dados.TomadorFantasia = dt.Dados.Rows[0]["TomadorFantasia"].ToString();

                            // Phone priority is Telefone, then Celular, then the text "Não
                            // informado". formataTelefone may also return that text for short
                            // numbers.
                            if (!string.IsNullOrEmpty(dt.Dados.Rows[0]["TomadorTelefone"].ToString()))
                            {
                                r.Dados.TomadorTelefone = formataTelefone(Servicos.Servico.GetSomentoUmTelefone(dt.Dados.Rows[0]["TomadorTelefone"].ToString(), false, false));
                            }
                            else if (!string.IsNullOrEmpty(dt.Dados.Rows[0]["TomadorCelular"].ToString()))
                            {
                                r.Dados.TomadorTelefone = formataTelefone(Servicos.Servico.GetSomentoUmTelefone(dt.Dados.Rows[0]["TomadorCelular"].ToString(), false, false));
                            }
                            else
                            {
                                r.Dados.TomadorTelefone = "Não informado";
                            }

                            if (!string.IsNullOrEmpty(dt.Dados.Rows[0]["TomadorEmail"].ToString()))
                            {
                                r.Dados.TomadorEmail = Servicos.Servico.GetSomentoUmEmail(dt.Dados.Rows[0]["TomadorEmail"].ToString());
                            }
                            else
                            {
                                r.Dados.TomadorEmail = "Não informado";
                            }

                            r.Dados.TomadorUF = dt.Dados.Rows[0]["TomadorUF"].ToString();
                            // Shown as "code / description", with the description from
                            // ListaServicos.dll when the lookup above succeeded.
                            r.Dados.CodigoTributacaoMunicipal = string.Format("{0} / {1}", dt.Dados.Rows[0]["CodigoTributacaoMunicipal"].ToString(), dt.Dados.Rows[0]["CodigoTributacaoMunicipalDescricao"].ToString());
                            string s = dt.Dados.Rows[0]["SubItemListaServicos"].ToString();
                            // The code is padded to four characters and a dot is placed after the
                            // first two. 1401 becomes "14.01", 105 becomes " 1.05", and an empty
                            // value becomes "  .  ". Any characters past the fourth are dropped.
                            s = s.PadLeft(4, ' ');
                            s = s.Substring(0, 2) + "." + s.Substring(2, 2);
                            r.Dados.SubItemServicoDescricao = string.Format("{0} / {1}", s, dt.Dados.Rows[0]["SubItemListaServicosDescricao"].ToString());
                            r.Dados.ServicoDescricao = dt.Dados.Rows[0]["ServicoDescricao"].ToString();
                            r.Dados.Codigo = dt.Dados.Rows[0]["CodigoTributacaoMunicipal"].ToString();

                            // Text after the first '|' in the description becomes
                            // OutrasInformacoes, replacing the homologation notice.
                            // "Consultoria|Pedido 12" gives "Consultoria" and "Pedido 12". Any
                            // further '|' segments are discarded.
                            if (r.Dados.ServicoDescricao.Contains('|'))
                            {
                                string[] d = r.Dados.ServicoDescricao.Split('|');
                                r.Dados.ServicoDescricao = d[0];
                                r.Dados.OutrasInformacoes = d[1];
                            }

                            // This fixed text is used whatever NaturezaOperacao the query
                            // returned.
                            r.Dados.NaturezaOperacao = "Tributação no município";

                            // Service value and federal retentions are note-level columns, so they
                            // are read from the first row instead of being summed over items.
                            r.Dados.ValorServicos = Utils.DecimalUtil.ToDecimal(dt.Dados.Rows[0]["ValorServicos"]);
                            r.Dados.ValorRetencaoCOFINS = Utils.DecimalUtil.ToDecimal(dt.Dados.Rows[0]["ValorRetencaoCOFINS"]);
                            r.Dados.ValorRetencaoPIS = Utils.DecimalUtil.ToDecimal(dt.Dados.Rows[0]["ValorRetencaoPIS"]);
                            r.Dados.ValorRetencaoIR = Utils.DecimalUtil.ToDecimal(dt.Dados.Rows[0]["ValorRetencaoIR"]);
                            r.Dados.ValorRetencaoINSS = Utils.DecimalUtil.ToDecimal(dt.Dados.Rows[0]["ValorRetencaoINSS"]);

                            r.Dados.ValorISSRF = Utils.DecimalUtil.ToDecimal(dt.Dados.Rows[0]["ValorISSRF"]);
                            // The query returns one row per item, so the base is the sum of theirs.
                            r.Dados.ValorBaseISS = dt.Dados.AsEnumerable().Sum(rw => Utils.DecimalUtil.ToDecimal(rw["ValorBaseISS"]));
                            // Rate, ISS value and the withheld ISS (Rateio_Retencao) are read from
                            // the first item row only, while the base above is summed.
                            r.Dados.AliquotaISS = Utils.DecimalUtil.ToDecimal(dt.Dados.Rows[0]["AliquotaISS"]);
                            r.Dados.ValorISS = Utils.DecimalUtil.ToDecimal(dt.Dados.Rows[0]["ValorISS"]);
                            r.Dados.ValorRetencaoISS = Utils.DecimalUtil.ToDecimal(dt.Dados.Rows[0]["Rateio_Retencao"]);

                            // The approximate-tax lookup uses the list-service code without its
                            // dot, for example "1401", and the full service value.
                            r.Dados.ListaTributosAproximados = getListaTributosAproximados(s.Replace(".", ""), r.Dados.ValorServicos);

                            r.Sucesso = true;
                            r.Mensagem = string.Empty;
                        }
                        else
                        {
                            // No row, or a failed FillResult, leaves Dados null and reports the
                            // link as the RPS number in the message.
                            r.Codigo = "ERRO-DB";
                            r.Sucesso = false;
                            r.Mensagem = string.Format("Não foram encontrados dados para a RPS nº {0}", link);
                        }
                    }
                }
                catch (Exception ex)
                {
                    r.Sucesso = false;
                    // The full exception text, stack trace included, goes into Mensagem; Codigo is
                    // not set on this path.
                    r.Mensagem = ex.ToString();
                }
            }

            return r;
        }

        /// <summary>
        /// Builds a NotaInfo where the query groups the note's items by list-service item. Each
        /// group becomes a ServicoInfo with its products, and the monetary totals are the sums over
        /// the groups.
        /// </summary>
        private ItemResult<NotaInfo> ConsultaDadosNFSeDANFE_Agrupada(int link, int codigoCidade, Servicos.Modos modo)
        {
            var r = new ItemResult<NotaInfo>()
            {
                Sucesso = false,
                Mensagem = "Consulta não processada!"
            };

            #region sql

            // Each group's retentions are prorated as note retention / note value * group value.
            // For example, PIS 6.50 on a note of 1000 whose group sums 400 gives 2.60. {1} and {3}
            // appear both in SELECT and in GROUP BY, and string.Format replaces every occurrence
            // of an index. The grouping expression therefore always matches the selected one.
            string sql = "SELECT\r\n\t {1} AS TomadorCNPJ\r\n\t,{2} AS ServicoDescricao\r\n\t,{3} AS TomadorEmail\r\n\t,Tabela_Nota1.Numero\r\n\t,Tabela_Nota1.DataTxNfe AS DataEmissao\r\n\t,Tabela_Nota1.Dia AS DataCompetencia\r\n\t,Tabela_Nota1.ChaveNFe AS CodigoVerificacao\t\t\r\n\t,Tabela_Nota1.Retencao_PIS / Tabela_Nota1.Valor * SUM(Tabela_Nota2.Valor) AS ValorRetencaoPIS\r\n\t,Tabela_Nota1.Retencao_COFINS / Tabela_Nota1.Valor * SUM(Tabela_Nota2.Valor) AS ValorRetencaoCOFINS\r\n\t,Tabela_Nota1.Retencao_Previdencia / Tabela_Nota1.Valor * SUM(Tabela_Nota2.Valor) AS ValorRetencaoINSS\t\r\n\t,Tabela_Unidade_Negocio.InscricaoMunicipal AS PrestadorInscricaoMunicipal\t\t\r\n\t,Tabela_Unidade_Negocio.Telefones AS PrestadorTelefone\t\r\n\t,Tabela_Unidade_Negocio.email AS PrestadorEmail\t\r\n\t,Tabela_Unidade_Negocio.Codigo_Cidade AS MunicipioIncidenciaISSQN\t\t\r\n\t,Tabela_Cli.CIC\t\r\n\t,Tabela_Cli.Nome AS TomadorRazaoSocial\r\n\t,Tabela_Cli.RG AS TomadorInscricaoMunicipal\r\n\t,Tabela_Cli.IE AS TomadorInscricaoEstadual\r\n\t,Tabela_Cli.Endereco_Logradouro AS TomadorEndereco\r\n\t,Tabela_Cli.Cidade AS TomadorCidade\r\n\t,Tabela_Cli.Telefone AS TomadorTelefone\r\n\t,Tabela_Cli.Celular AS TomadorCelular\r\n\t,Tabela_Cli.Bairro AS TomadorBairro\r\n\t,Tabela_Cli.CEP AS TomadorCEP\r\n\t,Tabela_Cli.Uf AS TomadorUF\t\r\n\t,Tabela_Cli.Endereco_Complemento AS TomadorComplemento\r\n\t,Tabela_Cli.Endereco_Numero AS TomadorNumero\r\n\t\r\n\t,Tabela_Notas.Natureza AS NaturezaOperacao\r\n\r\n\t,MAX(Tabela_Nota2.Codigo) AS CodigoTributacaoMunicipal\r\n\t,Tabela_Status.Descricao AS CodigoTributacaoMunicipalDescricao\r\n\t,Tabela_Status.Descricao AS SubItemListaServicosDescricao\t\r\n\t,Tabela_Pro.Lista_Servico AS SubItemListaServicos\r\n\t,Tabela_Pro.Lista_Servico\r\n\t\r\n\t,SUM(Tabela_Nota2.Valor) AS ValorServicos\t\r\n\t,SUM(Tabela_Nota2.Base_ISS) AS ValorBaseISS\r\n\t,AVG(Tabela_Nota2.Aliquota_ISS) AS AliquotaISS\r\n\t,SUM(Tabela_Nota2.Valor_ISS) AS ValorISS\t\r\n\t,SUM(Tabela_Nota2.Rateio_Retencao) AS Valor_Rateio_Retencao\r\n\t\r\nFROM (((((Tabela_Nota1\r\nLEFT JOIN Tabela_Nota2 ON Tabela_Nota1.Link = Tabela_Nota2.Link)\r\nLEFT JOIN Tabela_Cli ON Tabela_Nota1.Cliente = Tabela_Cli.Codigo)\r\nLEFT JOIN Tabela_Pro ON Tabela_Nota2.Codigo = Tabela_Pro.Codigo)\r\nLEFT JOIN Tabela_Unidade_Negocio ON Tabela_Nota1.Unidade_negocio = Tabela_Unidade_Negocio.Codigo)\r\nLEFT JOIN Tabela_Notas ON Tabela_Nota1.Tipo_Nota = Tabela_Notas.Codigo)\r\nLEFT JOIN Tabela_Status ON Tabela_Pro.Lista_Servico = Tabela_Status.Codigo\r\nWHERE Tabela_Nota1.Link = {0} AND Tabela_Status.Referencia = 'ListaServico'\r\nGROUP BY \r\n\tTabela_Nota1.Numero\r\n\t,Tabela_Nota1.DataTxNfe\r\n\t,Tabela_Nota1.Dia \r\n\t,Tabela_Nota1.ChaveNFe \r\n\t,Tabela_Nota1.Valor\r\n\t,Tabela_Nota1.Retencao_PIS\r\n\t,Tabela_Nota1.Retencao_COFINS\r\n\t,Tabela_Nota1.Retencao_Previdencia\r\n\t,Tabela_Unidade_Negocio.InscricaoMunicipal \r\n\t,Tabela_Unidade_Negocio.Telefones\r\n\t,Tabela_Unidade_Negocio.email\r\n\t,Tabela_Unidade_Negocio.Codigo_Cidade\r\n\t,Tabela_Cli.CIC\r\n\t,Tabela_Nota1.DadosAdicionais\r\n\t,Tabela_Cli.Nome\r\n\t,Tabela_Cli.RG\r\n\t,Tabela_Cli.IE\r\n\t,Tabela_Cli.Endereco_Logradouro\r\n\t,Tabela_Cli.Cidade\r\n\t,Tabela_Cli.Telefone\r\n\t,Tabela_Cli.Celular\r\n\t,Tabela_Cli.Bairro\r\n\t,Tabela_Cli.CEP\r\n\t,Tabela_Cli.Uf\r\n\t,Tabela_Cli.Endereco_Complemento\r\n\t,Tabela_Cli.Endereco_Numero\r\n\t,Tabela_Notas.Natureza\t\t\r\n\t,Tabela_Status.Descricao\r\n\t,Tabela_Pro.Lista_Servico\t\r\n\t,{1}\t\r\n\t,{3}";
            #endregion sql

            using (DbSql cBase = new DbSql())
            {
                try
                {
                    // The product description is wrapped in MAX because Tabela_Pro.Descricao is
                    // not a GROUP BY column. DadosAdicionais is grouped, so it can be used
                    // directly.
                    string descricao = cBase.Con_IIf(cBase.Con_IsNull("Tabela_Nota1.DadosAdicionais", false), "MAX(Tabela_Pro.Descricao)", "Tabela_Nota1.DadosAdicionais");

                    sql = string.Format(sql
                        , link
                        , cBase.Con_IIf(cBase.Con_IsNull("Tabela_Cli.CNPJ", false), "Tabela_Cli.CIC", "Tabela_Cli.CNPJ")
                        , descricao
                        , cBase.Con_IIf(cBase.Con_IsNull("Tabela_Cli.Email_NFE", false), "Tabela_Cli.Email", "Tabela_Cli.Email_NFE"));

                    using (var dt = cBase.FillResult(sql))
                    {
                        if (dt.Sucesso && dt.Dados.Rows.Count > 0)
                        {
                            r.Dados = new NotaInfo();
                            r.Dados.SubItemServicoCodigo_Original = dt.Dados.Rows[0]["SubItemListaServicos"].ToString();

                            // The shared cBase connection is passed to the product lookup, so each
                            // group's products are read on the same open connection inside this
                            // using block.
                            foreach (DataRow rw in dt.Dados.Rows)
                            {
                                r.Dados.Servicos.Add(new ServicoInfo()
                                {
                                    Descricao = StringUtil.SemAcentos(rw["ServicoDescricao"].ToString()),
                                    Codigo = rw["SubItemListaServicos"].ToString(),
                                    Aliquota = Utils.DecimalUtil.ToDecimal(rw["AliquotaISS"]),
                                    Produtos = ConsultaListaProdutosPeloItemListaServicos(cBase, link, rw["Lista_Servico"].ToString())
                                });
                            }

                            // Only the first grouped row receives the ListaServicos.dll override,
                            // and the note-level fields other than the values are read from it.
                            var scd = ConsultaServicoDll(dt.Dados.Rows[0]["CodigoTributacaoMunicipal"].ToString());
                            if (scd != null)
                            {
                                dt.Dados.Rows[0]["CodigoTributacaoMunicipalDescricao"] = scd.Item2;

                                if (!string.IsNullOrEmpty(scd.Item3))
                                {
                                    dt.Dados.Rows[0]["SubItemListaServicos"] = Convert.ToInt32(scd.Item3.Replace(".", "").Replace("-", ""));
                                }

                                if (!string.IsNullOrEmpty(scd.Item4))
                                {
                                    dt.Dados.Rows[0]["SubItemListaServicosDescricao"] = scd.Item4;
                                }
                            }

                            // From here the header fields are filled exactly as in the non-grouped
                            // builder, reading the first grouped row. The provider fantasy name
                            // and state registration are not set on this path.
                            r.Dados.CodigoCidade = codigoCidade;
                            r.Dados.Link = link;
                            r.Dados.DataEmissao = dt.Dados.Rows[0].Field<DateTime?>("DataEmissao") ?? new DateTime();
                            r.Dados.DataCompetencia = dt.Dados.Rows[0].Field<DateTime?>("DataCompetencia") ?? r.Dados.DataEmissao;
                            r.Dados.Numero = dt.Dados.Rows[0]["Numero"].ToString();
                            r.Dados.CodigoVerificacao = dt.Dados.Rows[0]["CodigoVerificacao"].ToString();
                            r.Dados.PrestadorCNPJ = StringUtil.FormatarCNPJ(Program.Lic.CNPJ);
                            r.Dados.PrestadorRazaoSocial = Program.Lic.Nome;
                            r.Dados.PrestadorInscricaoMunicipal = dt.Dados.Rows[0]["PrestadorInscricaoMunicipal"].ToString();
                            r.Dados.PrestadorBairro = Program.Lic.Bairro;
                            r.Dados.PrestadorLogradouro = Program.Lic.Endereco;
                            r.Dados.PrestadorEndereco = Program.Lic.Endereco +
                                                        " - Bairro " + Program.Lic.Bairro +
                                                        " - Cep: " + StringUtil.FormatarCEP(Program.Lic.CEP);
                            r.Dados.PrestadorCEP = StringUtil.FormatarCEP(Program.Lic.CEP);

                            r.Dados.PrestadorTelefone = Program.Lic.Telefone;
                            r.Dados.PrestadorCidade = Program.Lic.Cidade;
                            r.Dados.PrestadorUF = Program.Lic.UF;
                            r.Dados.PrestadorEmail = Servicos.Servico.GetSomentoUmEmail(dt.Dados.Rows[0]["PrestadorEmail"].ToString());
                            r.Dados.MunicipioIncidenciaISSQN = dt.Dados.Rows[0]["MunicipioIncidenciaISSQN"].ToString();

                            if (modo == Servicos.Modos.Homologacao)
                            {
                                r.Dados.OutrasInformacoes = "NFS-e gerada em ambiente de teste. NÃO TEM VALOR JURÍDICO NEM FISCAL.";
                            }
                            else
                            {
                                r.Dados.OutrasInformacoes = "";
                            }

                            string tomadorComplemento = dt.Dados.Rows[0]["TomadorComplemento"].ToString();
                            if (!string.IsNullOrEmpty(tomadorComplemento))
                            {
                                tomadorComplemento = ", " + tomadorComplemento;
                            }

                            string tomadorNumero = dt.Dados.Rows[0]["TomadorNumero"].ToString();
                            if (!string.IsNullOrEmpty(tomadorNumero))
                            {
                                tomadorNumero = ", " + tomadorNumero;
                            }

                            if (string.IsNullOrEmpty(dt.Dados.Rows[0]["CIC"].ToString().Trim()))
                            {
                                r.Dados.TomadorCNPJ = StringUtil.FormatarCNPJ(dt.Dados.Rows[0]["TomadorCNPJ"].ToString());
                            }
                            else
                            {
                                r.Dados.TomadorCNPJ = StringUtil.FormatarCPF(dt.Dados.Rows[0]["TomadorCNPJ"].ToString());
                            }
                            r.Dados.TomadorRazaoSocial = dt.Dados.Rows[0]["TomadorRazaoSocial"].ToString();
                            r.Dados.TomadorInscricaoMunicipal = dt.Dados.Rows[0]["TomadorInscricaoMunicipal"].ToString().ToUpper();
                            if (r.Dados.TomadorInscricaoMunicipal.Contains("IM"))
                            {
                                r.Dados.TomadorInscricaoMunicipal = StringUtil.SomenteNumeros(r.Dados.TomadorInscricaoMunicipal);
                            }
                            else
                            {
                                r.Dados.TomadorInscricaoMunicipal = string.Empty;
                            }

                            r.Dados.TomadorInscricaoEstadual = dt.Dados.Rows[0]["TomadorInscricaoEstadual"].ToString();
                            r.Dados.TomadorEndereco = dt.Dados.Rows[0]["TomadorEndereco"].ToString() + tomadorNumero + tomadorComplemento +
                                                      " - Bairro " + dt.Dados.Rows[0]["TomadorBairro"].ToString() +
                                                      " - Cep: " + StringUtil.FormatarCEP(dt.Dados.Rows[0]["TomadorCEP"].ToString());
                            r.Dados.TomadorCidade = dt.Dados.Rows[0]["TomadorCidade"].ToString();
                            r.Dados.TomadorBairro = dt.Dados.Rows[0]["TomadorBairro"].ToString();
                            r.Dados.TomadorCEP = dt.Dados.Rows[0]["TomadorCEP"].ToString();
                            r.Dados.TomadorLogradouro = dt.Dados.Rows[0]["TomadorEndereco"].ToString();
                            r.Dados.TomadorComplemento = dt.Dados.Rows[0]["TomadorComplemento"].ToString();
                            r.Dados.TomadorNumero = dt.Dados.Rows[0]["TomadorNumero"].ToString();

                            if (!string.IsNullOrEmpty(dt.Dados.Rows[0]["TomadorTelefone"].ToString()))
                            {
                                r.Dados.TomadorTelefone = formataTelefone(Servicos.Servico.GetSomentoUmTelefone(dt.Dados.Rows[0]["TomadorTelefone"].ToString(), false, false));
                            }
                            else if (!string.IsNullOrEmpty(dt.Dados.Rows[0]["TomadorCelular"].ToString()))
                            {
                                r.Dados.TomadorTelefone = formataTelefone(Servicos.Servico.GetSomentoUmTelefone(dt.Dados.Rows[0]["TomadorCelular"].ToString(), false, false));
                            }
                            else
                            {
                                r.Dados.TomadorTelefone = "Não informado";
                            }

                            if (!string.IsNullOrEmpty(dt.Dados.Rows[0]["TomadorEmail"].ToString()))
                            {
                                r.Dados.TomadorEmail = Servicos.Servico.GetSomentoUmEmail(dt.Dados.Rows[0]["TomadorEmail"].ToString());
                            }
                            else
                            {
                                r.Dados.TomadorEmail = "Não informado";
                            }

                            r.Dados.TomadorUF = dt.Dados.Rows[0]["TomadorUF"].ToString();
                            r.Dados.CodigoTributacaoMunicipal = string.Format("{0} / {1}", dt.Dados.Rows[0]["CodigoTributacaoMunicipal"].ToString(), dt.Dados.Rows[0]["CodigoTributacaoMunicipalDescricao"].ToString());
                            string s = dt.Dados.Rows[0]["SubItemListaServicos"].ToString();
                            s = s.PadLeft(4, ' ');
                            s = s.Substring(0, 2) + "." + s.Substring(2, 2);
                            // Only the grouped builder stores the dotted code separately in
                            // SubItemServicoCodigo, besides the "code / description" text.
                            r.Dados.SubItemServicoCodigo = s;
                            r.Dados.SubItemServicoDescricao = string.Format("{0} / {1}", s, dt.Dados.Rows[0]["SubItemListaServicosDescricao"].ToString());
                            r.Dados.ServicoDescricao = dt.Dados.Rows[0]["ServicoDescricao"].ToString();
                            r.Dados.Codigo = dt.Dados.Rows[0]["CodigoTributacaoMunicipal"].ToString();

                            if (r.Dados.ServicoDescricao.Contains('|'))
                            {
                                string[] d = r.Dados.ServicoDescricao.Split('|');
                                r.Dados.ServicoDescricao = d[0];
                                r.Dados.OutrasInformacoes = d[1];
                            }

                            r.Dados.NaturezaOperacao = "Tributação no município";

                            // The values of the note are the sums of its list-service groups.
                            r.Dados.ValorServicos = dt.Dados.AsEnumerable().Sum(rw => Utils.DecimalUtil.ToDecimal(rw["ValorServicos"]));
                            r.Dados.ValorRetencaoCOFINS = dt.Dados.AsEnumerable().Sum(rw => Utils.DecimalUtil.ToDecimal(rw["ValorRetencaoCOFINS"]));
                            r.Dados.ValorRetencaoPIS = dt.Dados.AsEnumerable().Sum(rw => Utils.DecimalUtil.ToDecimal(rw["ValorRetencaoPIS"]));
                            r.Dados.ValorRetencaoINSS = dt.Dados.AsEnumerable().Sum(rw => Utils.DecimalUtil.ToDecimal(rw["ValorRetencaoINSS"]));

                            r.Dados.ValorBaseISS = dt.Dados.AsEnumerable().Sum(rw => Utils.DecimalUtil.ToDecimal(rw["ValorBaseISS"]));
                            // The rate shown is the first group's average item rate, not a figure
                            // weighted over all groups.
                            r.Dados.AliquotaISS = Utils.DecimalUtil.ToDecimal(dt.Dados.Rows[0]["AliquotaISS"]);
                            r.Dados.ValorISS = dt.Dados.AsEnumerable().Sum(rw => Utils.DecimalUtil.ToDecimal(rw["ValorISS"]));
                            // Withheld ISS is the sum of every group's summed Rateio_Retencao.
                            r.Dados.ValorRetencaoISS = dt.Dados.AsEnumerable().Sum(rw => Utils.DecimalUtil.ToDecimal(rw["Valor_Rateio_Retencao"]));

                            r.Dados.ListaTributosAproximados = getListaTributosAproximados(s.Replace(".", ""), r.Dados.ValorServicos);

                            r.Sucesso = true;
                            r.Mensagem = string.Empty;
                        }
                        else
                        {
                            r.Codigo = "ERRO-DB";
                            r.Sucesso = false;
                            r.Mensagem = string.Format("Não foram encontrados dados para a RPS nº {0}", link);
                        }
                    }
                }
                catch (Exception ex)
                {
                    r.Sucesso = false;
                    r.Mensagem = ex.ToString();
                }
            }

            return r;
        }

        /// <summary>
        /// Returns the product descriptions of a note's items whose product maps to a list-service
        /// status. A non-empty itemLista narrows them to one status code. An empty itemLista gives
        /// the products of all such items.
        /// </summary>
        private string[] ConsultaListaProdutosPeloItemListaServicos(DbSql cBase, int link, string itemLista = "")
        {
            string sql = @"SELECT Tabela_Pro.Codigo, Tabela_Pro.Descricao FROM (Tabela_Nota2
LEFT JOIN Tabela_Pro ON Tabela_Nota2.Codigo = Tabela_Pro.Codigo)
LEFT JOIN Tabela_Status ON Tabela_Pro.Lista_Servico = Tabela_Status.Codigo
WHERE Link = {0} AND Tabela_Status.Referencia = 'ListaServico'";

            if (!string.IsNullOrEmpty(itemLista))
            {
                // The item filter is appended before the final Format, so the only placeholder
                // left for that call is {0}, the link. itemLista is inserted unquoted, so it must
                // be a value the SQL accepts as a code literal.
                sql += string.Format(" AND Tabela_Status.Codigo = {0}", itemLista);
            }

            sql = string.Format(sql, link);

            List<string> produtos = new List<string>();
            using (DataTable dt = cBase.Fill(sql))
            {
                // A null table, or one without columns, gives an empty array instead of an
                // exception.
                if(dt != null && dt.Columns.Count > 0)
                {
                    foreach(DataRow rw in dt.Rows)
                    {
                        produtos.Add(rw["Descricao"].ToString());
                    }
                }
            }
            return produtos.ToArray();
        }

        /// <summary>
        /// Returns one row per list-service code with its average rate and total value. The grouped
        /// MAX description is then replaced by all product descriptions in that group, joined with
        /// ", ", for example "Consultoria, Suporte". The rewrite happens on the in-memory table
        /// only.
        /// </summary>
        public DataTable ConsultaDadosEmissaoServicosIPM(int link)
        {
            string sql = @"SELECT Tabela_Status.Codigo, MAX(Tabela_Pro.Descricao) AS Descritivo, AVG(Tabela_Nota2.Aliquota_ISS) AS AliquotaISS, SUM(Tabela_Nota2.Valor) AS Total FROM (Tabela_Nota2
LEFT JOIN Tabela_Pro ON Tabela_Nota2.Codigo = Tabela_Pro.Codigo)
LEFT JOIN Tabela_Status ON Tabela_Pro.Lista_Servico = Tabela_Status.Codigo
WHERE Link = {0} AND Tabela_Status.Referencia = 'ListaServico'
GROUP BY Tabela_Status.Codigo";

            sql = string.Format(sql, link);

            DataTable dt = null;
            using (DbSql cBase = new DbSql())
            {
                dt = cBase.Fill(sql);

                foreach(DataRow rw in dt.Rows)
                {
                    // The lookup runs inside the using block because it needs the still-open cBase
                    // connection.
                    rw["Descritivo"] = string.Join(", ", ConsultaListaProdutosPeloItemListaServicos(cBase, link, rw["Codigo"].ToString()));
                }
            }

            return dt;
        }

        /// <summary>
        /// Groups the note's items by product code and short description, returning the average
        /// rate and total per product. Outside Program.ehproject, each Codigo is swapped for its
        /// Descricao_reduzida when ListaServicos.dll knows that value.
        /// </summary>
        public DataTable ConsultaDadosEmissaoServicosAMBIENTENACIONAL(int link)
        {
            string sql = @"SELECT Tabela_Pro.Codigo,Tabela_Pro.Descricao_reduzida, MAX(Tabela_Pro.Descricao) AS Descritivo,
AVG(Tabela_Nota2.Aliquota_ISS) AS AliquotaISS, SUM(Tabela_Nota2.Valor) AS Total FROM (Tabela_Nota2
LEFT JOIN Tabela_Pro ON Tabela_Nota2.Codigo = Tabela_Pro.Codigo)
WHERE Link = {0} GROUP BY Tabela_Pro.Codigo,Tabela_Pro.Descricao_reduzida";

            sql = string.Format(sql, link);

            DataTable dt = null;
            using (DbSql cBase = new DbSql())
            {
                dt = cBase.Fill(sql);
            }

            if(!Program.ehproject && dt.Rows.Count > 0)
            {
                foreach(DataRow d in dt.Rows)
                {
                    if(!string.IsNullOrEmpty(d["Descricao_reduzida"].ToString()) && ValidaCodigoServicoDll(d["Descricao_reduzida"].ToString()))
                    {
                        d["Codigo"] = d["Descricao_reduzida"].ToString();
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Tells whether a code exists in Tabela_Servicos of ListaServicos.dll, a file in a "Dlls"
        /// folder beside DbSql.ArquivoPadrao that DbSql opens as a database. A missing file counts
        /// as not found.
        /// </summary>
        private bool ValidaCodigoServicoDll(string codigo)
        {
            string file = DbSql.ArquivoPadrao;
            file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), "Dlls");
            file = Path.Combine(file, "ListaServicos.dll");
            if (File.Exists(file))
            {
                using (DbSql cb = new DbSql(file))
                {
                    // Single quotes in the code are doubled so the value stays inside its SQL
                    // string literal.
                    string sql = string.Format("SELECT Codigo FROM Tabela_Servicos WHERE Codigo = '{0}'", codigo.Replace("'", "''"));

                    using (DataTable dt = cb.Fill(sql))
                    {
                        if (dt.Rows.Count > 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Retorno: Código Tributação Mucipal / Descricao, Item Lista de Serviço / Descrição
        /// </summary>
        private Tuple<string, string, string, string> ConsultaServicoDll(string codigo)
        {
            string file = DbSql.ArquivoPadrao;
            file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), "Dlls");
            file = Path.Combine(file, "ListaServicos.dll");
            Tuple<string, string, string, string> ret = null;
            if (File.Exists(file))
            {
                using (DbSql cb = new DbSql(file))
                {
                    string sql = @"SELECT 
Tabela_Servicos.Codigo AS CodigoTributacaoMunicipio, Tabela_Servicos.Descricao AS CodigoTributacaoMunicipioDescricao,
Pai.Codigo AS ItemListaServico,
Pai.Descricao AS ItemListaServicoDescricao
  FROM Tabela_Servicos 
LEFT JOIN Tabela_Servicos AS Pai ON Tabela_Servicos.Pai = Pai.Codigo
WHERE Tabela_Servicos.Codigo = '{0}'";

                    sql = string.Format(sql, codigo.Replace("'", "''"));
                    using (DataTable dt = cb.Fill(sql))
                    {
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            ret = new Tuple<string, string, string, string>(
                                dt.Rows[0]["CodigoTributacaoMunicipio"].ToString(),
                                dt.Rows[0]["CodigoTributacaoMunicipioDescricao"].ToString(),
                                dt.Rows[0]["ItemListaServico"].ToString(),
                                dt.Rows[0]["ItemListaServicoDescricao"].ToString()
                            );
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Looks up a list-service item in Tabela_Lista and returns "code - description", or an
        /// empty string when the file, table or code is missing.
        /// </summary>
        public string ConsultaServicoDll_DBSeller(string codigo)
        {
            string file = DbSql.ArquivoPadrao;
            file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), "Dlls");
            file = Path.Combine(file, "ListaServicos.dll");

            if (File.Exists(file))
            {
                using (DbSql cb = new DbSql(file))
                {
                    if (cb.TabelaExiste("Tabela_Lista"))
                    {
                        // The code is re-dotted to the table's format: "105" becomes "1.05" and
                        // "1401" becomes "14.01". Codes of any other length after removing dots
                        // are searched as they are.
                        codigo = codigo.Replace(".", "");

                        if (codigo.Length == 3)
                        {
                            codigo = codigo.Substring(0, 1) + "." + codigo.Substring(1, 2);
                        }
                        else if (codigo.Length == 4)
                        {
                            codigo = codigo.Substring(0, 2) + "." + codigo.Substring(2, 2);
                        }

                        string sql = string.Format("SELECT Codigo, Descricao FROM Tabela_Lista WHERE Codigo = '{0}'", codigo.Replace("'", "''"));

                        using (DataTable dt = cb.Fill(sql))
                        {
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                return string.Format("{0} - {1}", dt.Rows[0]["Codigo"], dt.Rows[0]["Descricao"]);
                            }
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Normalises a phone number. Input shorter than 10 characters, punctuation included, gives
        /// "Não informado". Otherwise leading zeros and the characters ( ) space . - are removed.
        /// </summary>
        private string formataTelefone(string telefone)
        {
            if (telefone.Length >= 10)
            {
                telefone = telefone.TrimStart('0');
                telefone = telefone.Replace("(", "").Replace(")", "").Replace(" ", "").Replace(".", "").Replace("-", "");

                // Ten digits are formatted as a landline and eleven as a mobile. "011 3333-4444"
                // becomes "1133334444" and then "(11) 3333-4444". Other lengths are returned
                // cleaned but unformatted. Leftover non-digit characters make long.Parse throw.
                if (telefone.Length == 10)
                {
                    long v = long.Parse(telefone);
                    telefone = v.ToString("(00) 0000-0000");
                }
                else if (telefone.Length == 11)
                {
                    telefone = long.Parse(telefone).ToString("(00) 00000-0000");
                }
            }
            else
            {
                telefone = "Não informado";
            }

            return telefone;
        }

        /// <summary>
        /// Reads the city code of the business unit in Config.Atual.MinhaUN. int.Parse requires a
        /// numeric scalar result.
        /// </summary>
        public int ConsultaCodigoMunicipio()
        {
            int i = 0;
            using (DbSql cBase = new DbSql())
            {
                string sql = string.Format("SELECT Codigo_Cidade FROM Tabela_Unidade_Negocio WHERE Codigo = {0}", Config.Atual.MinhaUN);
                i = int.Parse(cBase.ExecuteScalar(sql).ToString());
            }
            return i;
        }

        public string ConsultaInscricaoMunicipal()
        {
            string s = string.Empty;
            using (DbSql cBase = new DbSql())
            {
                string sql = string.Format("SELECT InscricaoMunicipal FROM Tabela_Unidade_Negocio WHERE Codigo = {0}", Config.Atual.MinhaUN);
                s = cBase.ExecuteScalar(sql).ToString();
            }
            return s;
        }

        /// <summary>
        /// Next NFS-e number: the highest Numero among notes marked Tipo_Impressao 5, plus one, so
        /// 41 gives 42. With no such note, MAX is NULL, NULL + 1 stays NULL, and the method returns
        /// 0.
        /// </summary>
        public int CalculaNumeroNFSe()
        {
            int numero = 0;
            using (DbSql cBase = new DbSql())
            {
                string sql = "SELECT MAX(Numero) + 1 FROM Tabela_Nota1 WHERE Tipo_Impressao = 5";
                object obj = cBase.ExecuteScalar(sql);
                if (obj != null && obj != DBNull.Value)
                {
                    numero = int.Parse(obj.ToString());
                }
            }
            return numero;
        }

        /// <summary>
        /// Updates one note after a transmission step. Only the given parameters become SET
        /// clauses, except ChaveNFe, which is cleared whenever codigoVerificacao is null. A new
        /// number is copied to the linked item, ledger, cash-flow and service-order rows.
        /// </summary>
        public InfoResult Update_Dados_Nota(int link, Servicos.RpsStatus status = Servicos.RpsStatus.Manter, int? numero = null, string protocolo = null, string codigoVerificacao = null, DateTime? emissao = null, string outrasInformacoes = null, string serie = null)
        {
            var iResult = new InfoResult()
            {
                Sucesso = true,
                Codigo = "OK",
                Mensagem = "Nota atualizada com sucesso!"
            };

            using (var cBase = new DbSql())
            {
                List<string> collumns = new List<string>();
                // Every update through this method marks the note with Tipo_Impressao 5, which is
                // the filter CalculaNumeroNFSe uses.
                collumns.Add("Tipo_Impressao = 5");

                #region setando colunas da tabela

                if (numero.HasValue)
                {
                    collumns.Add(string.Format("Numero = {0}", numero));
                }

                if (protocolo != null)
                {
                    collumns.Add(string.Format("ProtocoloNFe = '{0}'", protocolo.Replace("'", "''")));
                }

                if (codigoVerificacao == null)
                {
                    collumns.Add("ChaveNFe = NULL");
                }
                else
                {
                    collumns.Add(string.Format("ChaveNFe = '{0}'", codigoVerificacao.Replace("'", "''")));
                }

                if (emissao.HasValue)
                {
                    collumns.Add(string.Format("DataTxNfe = {0}", cBase.Con_DataHora(emissao.Value)));
                }

                if (status == Servicos.RpsStatus.Manter)
                {
                    // Manter still writes StatusNFe, using Con_COALESCE so that a NULL status
                    // becomes 0 and any other value is kept.
                    collumns.Add(string.Format("StatusNFe = {0}", cBase.Con_COALESCE("StatusNFe", "0")));
                }
                else
                {
                    if (status == Servicos.RpsStatus.RPS_NaoProcessado)
                    {
                        // Going back to "not processed" also clears the stored protocol.
                        collumns.Add("ProtocoloNFe = NULL");
                    }

                    collumns.Add(string.Format("StatusNFe = {0}", Convert.ToInt32(status)));
                }

                // Additional data and series are written only for a processed NFS-e and only when
                // non-empty.
                if ((status == Servicos.RpsStatus.NFSe_Processada) && !string.IsNullOrEmpty(outrasInformacoes))
                {
                    collumns.Add(string.Format("DadosAdicionais = '{0}'", outrasInformacoes.Replace("'", "''")));
                }

                if ((status == Servicos.RpsStatus.NFSe_Processada) && !string.IsNullOrEmpty(serie))
                {
                    collumns.Add(string.Format("Serie = '{0}'", serie.Replace("'", "''")));
                }
                #endregion

                // Example result: "UPDATE Tabela_Nota1 SET Tipo_Impressao = 5, Numero = 42,
                // ChaveNFe = NULL, StatusNFe = ... WHERE Link = 7".
                string sql = string.Format("UPDATE Tabela_Nota1 SET {1} WHERE Link = {0}", link, string.Join(", ", collumns.ToArray()));

                int ret = 0;

                try
                {
                    // ret counts only rows touched by the Tabela_Nota1 update. The follow-up
                    // updates may affect zero rows without changing the result.
                    ret = cBase.ExecuteNonQuery(sql);

                    if (numero.HasValue)
                    {
                        sql = string.Format("UPDATE Tabela_Nota2 SET Numero = {1} WHERE Link = {0}", link, numero);
                        cBase.ExecuteNonQuery(sql);

                        sql = string.Format("UPDATE Tabela_Caderno SET Num_NF = {1} WHERE Link = {0}", link, numero);
                        cBase.ExecuteNonQuery(sql);

                        sql = string.Format("UPDATE Tabela_Fluxo SET Numero = {1} WHERE Link = {0}", link, numero);
                        cBase.ExecuteNonQuery(sql);

                        // Service orders are matched by the note's Dia, an unnumbered NumeroNF of
                        // 0 and the current unit, not by link. Every such order on that date
                        // receives the number.
                        if (cBase.TabelaExiste("Tabela_OS"))
                        {
                            sql = string.Format("SELECT Dia FROM Tabela_Nota1 WHERE Link = {0}", link);
                            object o = cBase.ExecuteScalar(sql);
                            if (o != null && o != DBNull.Value)
                            {
                                DateTime dataNota = (DateTime)o;
                                sql = string.Format("UPDATE Tabela_OS SET NumeroNF = {0} WHERE Data_Nota = {1} AND NumeroNF = 0 AND Unidade_Negocio = {2}", numero, cBase.Con_DataHora(dataNota), cBase.IdUnidadeAtual);
                                cBase.ExecuteNonQuery(sql);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If a follow-up statement throws, the result reports failure although the
                    // statements before it have already run.
                    iResult.Sucesso = false;
                    iResult.Codigo = "ERRO-DB";
                    iResult.Mensagem = ex.Message;
                }

                // An update that found no note with this link is also reported as a failure.
                if (iResult.Sucesso && ret == 0)
                {
                    iResult.Codigo = "ERRO-DB";
                    iResult.Mensagem = "Os dados da nota não foram atualizados!";
                    iResult.Sucesso = false;
                }
            }

            return iResult;
        }

        /// <summary>
        /// Returns the stored StatusNFe, or null when the row, value or text is missing.
        /// </summary>
        public int? ConsultaStatusNFSe(int link)
        {
            int? i = null;
            using (DbSql cBase = new DbSql())
            {
                string sql = string.Format("SELECT StatusNFe FROM Tabela_Nota1 WHERE Link = {0}", link);
                object obj = cBase.ExecuteScalar(sql);
                if (obj != null && obj != DBNull.Value && obj.ToString() != string.Empty)
                {
                    i = int.Parse(obj.ToString());
                }
            }
            return i;
        }

        /// <summary>
        /// Marks the note as cancelled: StatusNFe 5, Situacao false, the given message in ErroNFe
        /// and Data_Inclusao set to now. A null or empty message is replaced by the default text.
        /// </summary>
        public InfoResult Update_NFSe_Cancelamento(int link, string ErroNFe = "Cancelamento de NFS-e homologado")
        {
            var iResult = new InfoResult()
            {
                Sucesso = true,
                Codigo = "OK",
                Mensagem = "Nota atualizada com sucesso!"
            };

            if (string.IsNullOrEmpty(ErroNFe))
            {
                ErroNFe = "Cancelamento de NFS-e homologado";
            }


            using (var cBase = new DbSql())
            {
                string sql = string.Format("UPDATE Tabela_Nota1 SET StatusNFe = 5, Situacao = {2}, ErroNFe = '{3}', Data_Inclusao = {0} WHERE Link = {1}"
                    , cBase.Con_DataHora(DateTime.Now, false, false)
                    , link
                    , cBase.Con_Boolean(false)
                    , ErroNFe.Replace("'", "''"));

                int ret = 0;

                try
                {
                    ret = cBase.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    iResult.Sucesso = false;
                    iResult.Codigo = "ERRO-DB";
                    iResult.Mensagem = ex.Message;
                }

                if (iResult.Sucesso && ret == 0)
                {
                    iResult.Codigo = "ERRO-DB";
                    iResult.Mensagem = "Os dados da nota não foram atualizados!";
                    iResult.Sucesso = false;
                }
            }

            return iResult;
        }

        /// <summary>
        /// Sets Tipo_Impressao 5 and the given status. On failure only Sucesso and Mensagem change
        /// and Codigo stays "OK", so callers must check Sucesso.
        /// </summary>
        public InfoResult Update_NFSe_Status(int link, int status)
        {
            var iResult = new InfoResult()
            {
                Sucesso = true,
                Codigo = "OK",
                Mensagem = "Nota atualizada com sucesso!"
            };


            using (var cBase = new DbSql())
            {
                string sql = string.Format("UPDATE Tabela_Nota1 SET Tipo_Impressao = 5, StatusNFe = {0}, Data_Inclusao = {1} WHERE Link = {2}"
                    , status
                    , cBase.Con_DataHora(DateTime.Now, false, false)
                    , link);

                int ret = 0;

                try
                {
                    ret = cBase.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    iResult.Sucesso = false;
                    iResult.Mensagem = ex.Message;
                }

                if (iResult.Sucesso && ret == 0)
                {
                    iResult.Sucesso = false;
                    iResult.Mensagem = "Os dados da nota não foram atualizados!";
                }
            }

            return iResult;
        }

        /// <summary>
        /// Writes the error text, or NULL when erro is null, into ErroNFe through ExecuteScalar.
        /// Failures are shown in a MessageBox instead of being returned.
        /// </summary>
        public void Update_NFSe_Erro(int link, string erro)
        {
            using (var cBase = new DbSql())
            {
                try
                {
                    cBase.ExecuteScalar(string.Format("UPDATE Tabela_Nota1 SET ErroNFe = {1} WHERE Link = {0}", link, erro == null ? "NULL" : string.Format("'{0}'", erro.Replace("'", "''"))));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        /// <summary>
        /// True only when the note has both a verification code and a protocol and StatusNFe equals
        /// 4. Errors are shown in a MessageBox and give false.
        /// </summary>
        public bool Teste_NotaTransmitida(int link)
        {
            bool ok = false;
            using (DbSql cBase = new DbSql())
            {
                try
                {
                    object o = cBase.ExecuteScalar(string.Format("SELECT 1 FROM Tabela_Nota1 WHERE NOT ChaveNFe IS NULL AND NOT ProtocoloNFe IS NULL AND StatusNFe = 4 AND Link = {0} ", link));
                    if (o != null && o != DBNull.Value && Convert.ToInt32(o) == 1)
                    {
                        ok = true;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }

            return ok;
        }

        /// <summary>
        /// True when a protocol exists but no verification code, whatever the status.
        /// </summary>
        public bool Teste_NotaTransmitidaComErros(int link)
        {
            bool ok = false;
            using (DbSql cBase = new DbSql())
            {
                object o = cBase.ExecuteScalar(string.Format("SELECT 1 FROM Tabela_Nota1 WHERE ChaveNFe IS NULL AND NOT ProtocoloNFe IS NULL AND Link = {0} ", link));
                if (o != null && o != DBNull.Value && Convert.ToInt32(o) == 1)
                {
                    ok = true;
                }
            }

            return ok;
        }

        public string ConsultaProtocolo(int link)
        {
            using (DbSql cBase = new DbSql())
            {
                object o = cBase.ExecuteScalar(string.Format("SELECT ProtocoloNFe FROM Tabela_Nota1 WHERE Link = {0} ", link));
                if (o != null && o != DBNull.Value && !string.IsNullOrEmpty(o.ToString()))
                {
                    return o.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the product description of one item of the note. Without ORDER BY, TOP 1 gives
        /// whichever item row the database returns first.
        /// </summary>
        public string ConsultaDescricao(int link)
        {
            using (DbSql cBase = new DbSql())
            {
                object o = cBase.ExecuteScalar(string.Format(@"SELECT TOP 1 Tabela_Pro.Descricao FROM Tabela_Nota2 
LEFT JOIN Tabela_Pro ON Tabela_Nota2.Codigo = Tabela_Pro.Codigo
WHERE Tabela_Nota2.Link = {0} ", link));
                if (o != null && o != DBNull.Value && !string.IsNullOrEmpty(o.ToString()))
                {
                    return o.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// With grouped-service support the note's DadosAdicionais is ignored, and the result is
        /// the comma-joined product names of all list-service items instead.
        /// </summary>
        public string ConsultaDadosAdicionais(int link, bool suportaServicosAgrupados = false)
        {
            using (DbSql cBase = new DbSql())
            {
	            if(suportaServicosAgrupados)
	            {
		            return string.Join(", ", ConsultaListaProdutosPeloItemListaServicos(cBase, link));
	            }

                object o = cBase.ExecuteScalar(string.Format("SELECT DadosAdicionais FROM Tabela_Nota1 WHERE Link = {0} ", link));
                if (o != null && o != DBNull.Value && !string.IsNullOrEmpty(o.ToString()))
                {
                    return o.ToString();
                }
            }

            return string.Empty;
        }
        public ItemResult<DataTable> ConsultaNumeroSerieNota2(int link)
        {
            var r = new ItemResult<DataTable>();
            r.Sucesso = true;

            using (var cBase = new DbSql())
            {
                string sql;


                // Returns one Numero_Serie row per item of the note.
                sql = sql = string.Format("SELECT Numero_Serie FROM TABELA_NOTA2 WHERE Tabela_Nota2.Link = {0}", link);

                r = cBase.FillResult(sql);
            }


            return r;
        }

        /// <summary>
        /// Reads rate and ISS value from the first item row. Both outputs stay 0 when there is no
        /// row or the column is NULL.
        /// </summary>
        public void ConsultaDadosNFSeISS(int link, out decimal aliquotaISS, out decimal valorISS)
        {
            aliquotaISS = valorISS = 0;

            using (DbSql cBase = new DbSql())
            {
                string sql = string.Format("SELECT Aliquota_ISS, Valor_ISS FROM Tabela_Nota2 WHERE Link = {0}", link);

                ItemResult<DataTable> r = cBase.FillResult(sql);
                if (r.Sucesso && r.Dados.Rows.Count > 0)
                {
                    if (!r.Dados.Rows[0].IsNull("Aliquota_ISS"))
                    {
                        aliquotaISS = Convert.ToDecimal(r.Dados.Rows[0]["Aliquota_ISS"]);
                    }

                    if (!r.Dados.Rows[0].IsNull("Valor_ISS"))
                    {
                        valorISS = Convert.ToDecimal(r.Dados.Rows[0]["Valor_ISS"]);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the same rate and value to every item of the note, then the value to the note.
        /// Any exception is discarded silently, so the caller cannot tell whether either update
        /// ran.
        /// </summary>
        public void Update_NFSe_ISS(int link, decimal aliquotaISS, decimal valorISS)
        {
            using (DbSql cBase = new DbSql())
            {
                try
                {
                    string sql = string.Format("UPDATE Tabela_Nota2 SET Aliquota_ISS = {0}, Valor_ISS = {1} WHERE Link = {2}", cBase.Con_Valor(aliquotaISS), cBase.Con_Valor(valorISS), link);
                    cBase.ExecuteNonQuery(sql);

                    sql = string.Format("UPDATE Tabela_Nota1 SET Valor_ISS = {0} WHERE Link = {1}", cBase.Con_Valor(valorISS), link);
                    cBase.ExecuteNonQuery(sql);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sets the date on the note and on all of its items. A failure in the second update leaves
        /// only the note changed, and the error is shown in a MessageBox.
        /// </summary>
        public void Update_NFSe_Emissao(int link, DateTime data)
        {
            using (DbSql cBase = new DbSql())
            {
                try
                {
                    string sql = string.Format("UPDATE Tabela_Nota1 SET Dia = {0} WHERE Link = {1}", cBase.Con_DataHora(data), link);
                    cBase.ExecuteNonQuery(sql);

                    sql = string.Format("UPDATE Tabela_Nota2 SET Dia = {0} WHERE Link = {1}", cBase.Con_DataHora(data), link);
                    cBase.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }

        }

        public bool Teste_ExisteLink(int link)
        {
            bool ok = false;
            using (var cBase = new DbSql())
            {
                string sql = string.Format("SELECT Link FROM Tabela_Nota1 WHERE Link = {0}", link);
                object o = cBase.ExecuteScalar(sql);
                if (o != null && o != DBNull.Value)
                {
                    ok = true;
                }
            }

            return ok;
        }

        public void Update_NFSe_DadosAdicionais(int link, string dadosAdicionais)
        {
            using (var cBase = new DbSql())
            {
                // Con_Texto formats the text for SQL, and Data_Inclusao is set to today's date.
                string sql = string.Format("UPDATE Tabela_Nota1 SET DadosAdicionais = {0}, Data_Inclusao = {1} WHERE Link = {2};",
                    cBase.Con_Texto(dadosAdicionais), cBase.Con_DataHora(DateTime.Today, false, false), link);
                cBase.ExecuteNonQuery(sql);
            }
        }

        /// <summary>
        /// Returns "CFOP - Natureza", or an empty string when the note or its CFOP is missing.
        /// </summary>
        public string ConsultaDescricaoCFOP(int link)
        {
            using (var cBase = new DbSql())
            {
                string sql = @"SELECT Tabela_Nota1.CFOP, Tabela_Notas.Natureza FROM Tabela_Nota1
LEFT JOIN Tabela_Notas ON Tabela_Nota1.Tipo_Nota = Tabela_Notas.Codigo
WHERE Tabela_Nota1.Link = {0}";
                sql = string.Format(sql, link);

                using (DataTable dt = cBase.Fill(sql))
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        if (string.IsNullOrEmpty(dt.Rows[0]["CFOP"].ToString()))
                        {
                            return string.Empty;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(dt.Rows[0]["Natureza"].ToString()))
                            {
                                // Without a registered nature, a CFOP beginning with "5" reads "NO
                                // ESTADO" and any other reads "FORA DO ESTADO". For example 5933
                                // gives "5933 - PRESTAÇÃO DE SERVIÇO NO ESTADO".
                                dt.Rows[0]["Natureza"] = "PRESTAÇÃO DE SERVIÇO " + (dt.Rows[0]["CFOP"].ToString().StartsWith("5") ? "NO ESTADO" : "FORA DO ESTADO");
                            }
                            return string.Format("{0} - {1}", dt.Rows[0]["CFOP"], dt.Rows[0]["Natureza"]);
                        }
                    }
                }
            }

            return string.Empty;
        }

        public string ConsultaNome(int link)
        {
            using (var cBase = new DbSql())
            {
                string sql = @"SELECT Tabela_Cli.Nome FROM Tabela_Nota1
LEFT JOIN Tabela_Cli ON Tabela_Nota1.Cliente = Tabela_Cli.Codigo
WHERE Tabela_Nota1.Link = {0}";
                sql = string.Format(sql, link);

                object o = cBase.ExecuteScalar(sql);

                // Only null is tested. A missing client comes back as DBNull, whose ToString is
                // "", so that case also returns an empty string.
                if (o != null)
                {
                    return o.ToString();
                }
            }

            return string.Empty;
        }

        public DataTable ConsultaCliente(int link)
        {
            using (var cBase = new DbSql())
            {
                string sql = @"SELECT Tabela_Cli.Nome, Tabela_Cli.Cic, Tabela_Cli.CNPJ FROM Tabela_Nota1
LEFT JOIN Tabela_Cli ON Tabela_Nota1.Cliente = Tabela_Cli.Codigo
WHERE Tabela_Nota1.Link = {0}";
                sql = string.Format(sql, link);

                // The table outlives the disposed connection and belongs to the caller.
                return cBase.Fill(sql);
            }
        }

        public int ConsultaTemaFuncionario(int codigo)
        {
            using (var cBase = new DbSql())
            {
                string sql = string.Format("SELECT Tabela_Fun.TemaGarlavel FROM Tabela_Fun WHERE Codigo = {0}", codigo);

                object o = cBase.ExecuteScalar(sql);

                if (o != null && o != DBNull.Value)
                {
                    return Convert.ToInt32(o);
                }
            }

            // When the employee or its TemaGarlavel value is missing, the fixed value 2899 is
            // returned.
            return 2899;
        }

        public string ConsultaTipoNota(int link)
        {
            string tipoNota = string.Empty;
            using (var cBase = new DbSql())
            {
                string sql = @"SELECT  Tabela_Notas.Descricao FROM Tabela_Notas
INNER JOIN Tabela_Nota1 ON Tabela_Notas.Codigo = Tabela_Nota1.Tipo_Nota
WHERE Tabela_Nota1.Link = {0}";

                object o = cBase.ExecuteScalar(string.Format(sql, link));

                if (o != null && o != DBNull.Value)
                {
                    tipoNota = o.ToString();
                }
            }

            return tipoNota;
        }

        /// <summary>
        /// Next RPS number, kept in column NFSe of Tabela_NF, which is added as INT when absent.
        /// Stored 41 gives 42, and a NULL or empty table gives 1. With atualizar the new value is
        /// written back, otherwise the method only reads ahead. If the column still does not exist
        /// after the ALTER, it returns 0.
        /// </summary>
        public int CalcularNumeroRPs(bool atualizar = true)
        {
            int numero = 0;
            using (DbSql cBase = new DbSql())
            {
                if (!cBase.CampoExiste("Tabela_NF", "NFSe"))
                {
                    cBase.ExecuteNonQuery("ALTER TABLE Tabela_NF ADD COLUMN NFSe INT");
                }

                if (cBase.CampoExiste("Tabela_NF", "NFSe"))
                {
                    // No WHERE clause: the value is read from the first row returned, and the
                    // UPDATE below writes it to every row of Tabela_NF.
                    object o = cBase.ExecuteScalar("SELECT NFSe FROM Tabela_NF");
                    if (o == null || o == DBNull.Value)
                    {
                        numero = 1;
                    }
                    else
                    {
                        numero = Convert.ToInt32(o) + 1;
                    }

                    if (atualizar)
                    {
                        cBase.ExecuteNonQuery("UPDATE Tabela_NF SET NFSe = " + numero.ToString());
                    }
                }
            }
            return numero;
        }

        /// <summary>
        /// Authorization data with items grouped by list-service item and ISSQN taxation code, one
        /// row per group. Values are summed per group and IR is prorated as described above. The
        /// same code and CNAE patches as the non-grouped query follow.
        /// </summary>
        public ItemResult<DataTable> ConsultaDadosNFSeAutorizacaoAgrupada(int link, bool producao = true)
        {
            var r = new ItemResult<DataTable>()
            {
                Sucesso = true
            };

            // Braces are doubled for the same reason as in the non-grouped query. IR is taken in
            // proportion to the grouped items, as Nota1.IR / Nota1.Valor * SUM(item values). For
            // example, IR 15 on a note of 1000 with items summing 400 gives 6.
            string sql = $"SELECT \t\r\n\t {{1}} AS Descricao\r\n\t,{{2}} AS Email\r\n\t,Tabela_Nota1.Link\r\n\t,Tabela_Nota1.Numero\r\n\t,Tabela_Nota1.Serie\r\n\t,Tabela_Nota1.Dia\r\n\t,Tabela_Nota1.ProtocoloNFe\r\n\t,Tabela_Unidade_Negocio.InscricaoMunicipal AS UN_InscricaoMunicipal\r\n\t,Tabela_Unidade_Negocio.Telefones AS UN_Telefone\r\n\t,Tabela_Unidade_Negocio.Email AS UN_Email\r\n\t,Tabela_Unidade_Negocio.CNAE\r\n\t,Tabela_Cli.Endereco_Logradouro\r\n\t,Tabela_Cli.Endereco_Numero\r\n\t,Tabela_Cli.Endereco_Complemento\r\n\t,Tabela_Cli.Bairro\r\n\t,Tabela_Cli.Cidade\r\n\t,Tabela_Cli.Codigo_Cidade\r\n\t,Tabela_Cli.Cep\r\n\t,Tabela_Cli.Uf\t\r\n\t,Tabela_Cli.CNPJ\r\n\t,Tabela_Cli.Cic\r\n\t,Tabela_Cli.RG\r\n\t,Tabela_Cli.Nome\r\n\t,Tabela_Cli.Fantasia\t\r\n\t,Tabela_Cli.Telefone\r\n\t,Tabela_Cli.Celular\t\r\n\t,Tabela_Pro.Lista_Servico\r\n\t,Tabela_Pro.Codigo_Tributacao_ISSQN\r\n\t,SUM(Tabela_Nota2.Valor) AS Valor\r\n\t,SUM(Tabela_Nota2.Valor_ISS) AS Valor_ISS\r\n\t,SUM(Tabela_Nota2.Valor_PIS) AS Valor_PIS\r\n\t,SUM(Tabela_Nota2.Valor_COFINS) AS Valor_COFINS\r\n\t,Tabela_Nota1.IR / Tabela_Nota1.Valor * SUM(Tabela_Nota2.Valor) AS IR\r\n\t,SUM(Tabela_Nota2.Rateio_Retencao) AS Rateio_Retencao\t\r\n\t,MAX(Tabela_Nota2.Codigo) AS Codigo\t\t\r\n\t,MAX(Tabela_Pro.Descricao_reduzida) AS Descricao_reduzida\r\n\t,MAX(Tabela_Pro.Aliquota_ISS) AS Aliquota_ISS\t\r\n\tFROM (((Tabela_Nota1\r\nLEFT JOIN Tabela_Nota2 ON Tabela_Nota1.Link = Tabela_Nota2.Link)\r\nLEFT JOIN Tabela_Unidade_Negocio ON Tabela_Nota1.Unidade_negocio = Tabela_Unidade_Negocio.Codigo)\r\nLEFT JOIN Tabela_Cli ON Tabela_Nota1.Cliente = Tabela_Cli.Codigo)\r\nLEFT JOIN Tabela_Pro ON Tabela_Nota2.Codigo = Tabela_Pro.Codigo\r\nWHERE Tabela_Nota1.Link = {{0}}\r\nGROUP BY \r\n\tTabela_Nota1.Link\r\n\t,Tabela_Nota1.Numero\r\n\t,Tabela_Nota1.Serie\r\n\t,Tabela_Nota1.Dia\r\n\t,Tabela_Nota1.ProtocoloNFe\r\n\t,Tabela_Nota1.IR\r\n\t,Tabela_Nota1.DadosAdicionais\r\n\t,Tabela_Nota1.Valor\r\n\t,Tabela_Unidade_Negocio.InscricaoMunicipal\r\n\t,Tabela_Unidade_Negocio.Telefones\r\n\t,Tabela_Unidade_Negocio.Email\r\n\t,Tabela_Unidade_Negocio.CNAE\r\n\t,Tabela_Cli.Endereco_Logradouro\r\n\t,Tabela_Cli.Endereco_Numero\r\n\t,Tabela_Cli.Endereco_Complemento\r\n\t,Tabela_Cli.Bairro\r\n\t,Tabela_Cli.Cidade\r\n\t,Tabela_Cli.Codigo_Cidade\r\n\t,Tabela_Cli.Cep\r\n\t,Tabela_Cli.Uf\t\r\n\t,Tabela_Cli.CNPJ\r\n\t,Tabela_Cli.Cic\r\n\t,Tabela_Cli.RG\r\n\t,Tabela_Cli.Nome\r\n\t,Tabela_Cli.Fantasia\t\r\n\t,Tabela_Cli.Telefone\r\n\t,Tabela_Cli.Celular\r\n\t,Tabela_Pro.Lista_Servico\t\r\n\t,Tabela_Pro.Codigo_Tributacao_ISSQN\r\n\t,Tabela_Cli.Email_NFE\r\n\t,Tabela_Cli.Email";


            try
            {
                using (DbSql cBase = new DbSql())
                {
                    // MAX is needed because the product description is not grouped. Email_NFE and
                    // Email are listed in GROUP BY because the e-mail expression refers to them.
                    string descricao = cBase.Con_IIf(cBase.Con_IsNull("Tabela_Nota1.DadosAdicionais", false), "MAX(Tabela_Pro.Descricao)", "Tabela_Nota1.DadosAdicionais");
                    sql = string.Format(sql, link, descricao, cBase.Con_IIf(cBase.Con_IsNull("Tabela_Cli.Email_NFE", false), "Tabela_Cli.Email", "Tabela_Cli.Email_NFE"));

                    r = cBase.FillResult(sql);
                }
            }
            catch (Exception ex)
            {
                r.Codigo = "ERRO-DB";
                r.Mensagem = ex.Message;
                r.Sucesso = false;
            }

            // As in the non-grouped query, only the first group's Codigo is swapped for a short
            // description known to ListaServicos.dll.
            if (r.Sucesso && r.Dados.Rows.Count > 0 && !string.IsNullOrEmpty(r.Dados.Rows[0]["Descricao_reduzida"].ToString()) && ValidaCodigoServicoDll(r.Dados.Rows[0]["Descricao_reduzida"].ToString()))
            {
                r.Dados.Rows[0]["Codigo"] = r.Dados.Rows[0]["Descricao_reduzida"].ToString();
            }

            if(!producao & r.Sucesso && r.Dados.Rows.Count > 0 && string.IsNullOrEmpty(r.Dados.Rows[0]["CNAE"].ToString()))
            {
                r.Dados.Rows[0]["CNAE"] = "7557756";
            }

            return r;
        }

        /// <summary>
        /// Issuer name for e-mails, using the current unit's first non-empty value among Fantasia,
        /// Descricao and Razao_Social. The literal "PROJECT" is returned when none is set or the
        /// row is missing.
        /// </summary>
        public string ConsultaEmissor_Email()
        {
            using (var cBase = new DbSql())
            {
                DataTable dt = cBase.Fill(string.Format("SELECT Fantasia, Descricao, Razao_Social FROM Tabela_Unidade_Negocio WHERE Codigo = {0}", cBase.IdUnidadeAtual));
                // Checking for exactly three columns guards the by-name reads that follow.
                if (dt != null && dt.Rows.Count > 0 && dt.Columns.Count == 3)
                {
                    if (!string.IsNullOrEmpty(dt.Rows[0]["Fantasia"].ToString()))
                    {
                        return dt.Rows[0]["Fantasia"].ToString();
                    }
                    if (!string.IsNullOrEmpty(dt.Rows[0]["Descricao"].ToString()))
                    {
                        return dt.Rows[0]["Descricao"].ToString();
                    }
                    if (!string.IsNullOrEmpty(dt.Rows[0]["Razao_Social"].ToString()))
                    {
                        return dt.Rows[0]["Razao_Social"].ToString();
                    }
                }
            }
            return "PROJECT";
        }

        /// <summary>
        /// Builds the approximate-tax lines from TBL_IBPT in IBPTax.dll, found beside the running
        /// assembly, taking the row for the code with Tabela = 2. A missing file or row gives an
        /// empty array.
        /// </summary>
        private string[] getListaTributosAproximados(string codigo, decimal valor)
        {
            List<string> tributosAproximados = new List<string>();

            string file = System.IO.Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "IBPTax.dll");
            if (File.Exists(file))
            {
                ItemResult<DataTable> r;
                using (DbSql cBase = new DbSql(file))
                {
                    r = cBase.FillResult(string.Format("SELECT * FROM TBL_IBPT WHERE Codigo = {0} AND Tabela = 2", codigo));
                }
                if (r.Sucesso && r.Dados.Rows.Count > 0)
                {
                    // A rate column that is missing or zero adds no line. With valor 1000 and
                    // aliqNac 13.45, the line is "Federal: R$ 134.50 (13.45% )". The amounts are
                    // rounded to two decimals and formatted with the current culture.
                    decimal fed = r.Dados.Columns.Contains("aliqNac") ? Utils.DecimalUtil.ToDecimal(r.Dados.Rows[0]["aliqNac"]) : 0;
                    if (fed > 0)
                    {
                        tributosAproximados.Add(string.Format("Federal: R$ {1:0.00} ({0:0.##}% )", fed, decimal.Round((valor * fed / 100), 2)));
                    }

                    decimal est = r.Dados.Columns.Contains("aliqEst") ? Utils.DecimalUtil.ToDecimal(r.Dados.Rows[0]["aliqEst"]) : 0;
                    if (est > 0)
                    {
                        tributosAproximados.Add(string.Format("Estadual: R$ {1:0.00} ({0:0.##}%)", est, decimal.Round((valor * est / 100), 2)));
                    }

                    decimal mun = r.Dados.Columns.Contains("aliqMun") ? Utils.DecimalUtil.ToDecimal(r.Dados.Rows[0]["aliqMun"]) : 0;
                    if (mun > 0)
                    {
                        tributosAproximados.Add(string.Format("Municipal: R$ {1:0.00} ({0:0.##}%)", mun, decimal.Round((valor * mun / 100), 2)));
                    }
                }
            }

            return tributosAproximados.ToArray();
        }
    }
}
