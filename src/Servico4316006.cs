/*
 * Issues a service invoice (NFS-e) for the record identified by LinkPrincipal. Autorizar picks the
 * certificate, asks for a batch and posts it to RecepcionarLoteRpsService. The batch comes from
 * comporNfseEnvio_Lote, which loads one database row, validates it, maps it into a single-RPS
 * EnviarLoteRpsEnvio, checks the serialized XML against an XSD file and, in production mode, calls
 * Assinar. Assinar signs the InfRps element with NFSeService.CurrentCertificado and copies the
 * signature into the batch. Each step reports through InfoResult or ItemResult objects whose
 * Sucesso, Codigo and Mensagem are copied upward, and failures before the web call are written
 * back to the note through DbNFSe.
 */
namespace Garlavel
{
    using Db;
    using HNFSe_4316006_Remessa;
    using Servicos;
    using System;
    using System.Data;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// Reads LinkPrincipal, LinkSecundario and CodigoCidade from ServicoBase, so each instance
    /// works on the note state set up by the base constructor.
    /// </summary>
    public class Servico4316006 : ServicoBase
    {
        public Servico4316006(Garlavel.Servicos.Servico servicoBase) : base(servicoBase)
        {
        }

        /// <summary>
        /// Runs certificate selection, XML composition with schema check and signing, then the web
        /// service call. The returned result carries the outcome of that call, and stays a failure
        /// when the call is skipped.
        /// </summary>
        public InfoResult Autorizar()
        {
            // result is replaced only when the web call is attempted. Every early return uses
            // another object, so a skipped run falls through to the end with Sucesso false.
            InfoResult result = new InfoResult {
                Sucesso = false
            };
            DbNFSe db = new DbNFSe();
            InfoResult fim = new InfoResult {
                Sucesso = false
            };
            // Outside project mode the run always processes. In project mode a test form returns
            // the action, and any value other than Processar skips the whole block below.
            Garlavel.Servicos.FormHomologacao.Acoes homologacao = Garlavel.Servicos.FormHomologacao.Acoes.Processar;
            if (Program.IsProject)
            {
                homologacao = new Garlavel.Servicos.FormHomologacao().Testes(FormStatus.GetOwnerForm());
            }

            ItemResult<EnviarLoteRpsEnvio> lote = null;
            ItemResult<EnviarLoteRpsEnvioResponse> response = null;
            if (homologacao == Garlavel.Servicos.FormHomologacao.Acoes.Processar)
            {
                // The certificate step runs first. Its failure is stored as the note error and
                // ends the run before any XML is built.
                InfoResult certif = this.InicializarCertificado();
                if (!certif.Sucesso)
                {
                    fim.Codigo = certif.Codigo;
                    fim.Mensagem = certif.Mensagem;
                    fim.Sucesso = certif.Sucesso;
                    db.Update_NFSe_Erro(base.LinkPrincipal, fim.ToString());
                    this.ShowMess("Erro ao selecionar o certificado...");
                    return fim;
                }
                this.ShowMess("Gerando xml para autorização...");
                // A true return from EditaDescricao is treated as a user cancel. It produces a
                // failed batch, which then takes the same reset path as a composition error.
                if (this.EditaDescricao())
                {
                    lote = new ItemResult<EnviarLoteRpsEnvio> {
                        Sucesso = false,
                        Mensagem = "Emissão cancelada pelo usuário!"
                    };
                }
                else
                {
                    // true selects production mode, so the batch is also schema-checked and signed
                    // before it is returned.
                    lote = this.comporNfseEnvio_Lote(true);
                }

                if (!lote.Sucesso)
                {
                    // A failed batch resets the note to RPS_NaoProcessado with its returned fields
                    // cleared, so it can be tried again, and the batch error is stored.
                    db.Update_Dados_Nota(base.LinkPrincipal, RpsStatus.RPS_NaoProcessado, null, null, null, null, null);
                    db.Update_NFSe_Erro(base.LinkPrincipal, lote.ToString());
                    return lote.ToInfoResult();
                }
                this.ShowMess("Autorizando nota...");
                // Any exception from the service call becomes a failed result carrying the full
                // exception text instead of propagating to the caller.
                try
                {
                    response = new ItemResult<EnviarLoteRpsEnvioResponse>();
                    response.Dados = new RecepcionarLoteRpsService().EnviarLoteRpsEnvio(lote.Dados);
                    response.Sucesso = true;
                }
                catch (Exception exception)
                {
                    response = new ItemResult<EnviarLoteRpsEnvioResponse> {
                        Mensagem = "Erro ao autorizar a NFSe: " + exception.ToString(),
                        Sucesso = false
                    };
                }
                // The outcome reported here is whatever response.ToInfoResult() yields; nothing in
                // this method writes the service reply to the database.
                result = response.ToInfoResult();
            }
            if (result.Sucesso)
            {
                this.ShowMess("Nota autorizada com sucesso...");
                return result;
            }
            this.ShowMess("Nota não autorizada.");
            return result;
        }

        /// <summary>
        /// Returns an ItemResult whose Dados is assigned right after the XSD file check, so only a
        /// missing schema leaves it null. Failure codes are ERRO-SCHEMA, ERRO-DB for a failed query
        /// or no row, the ValidarCamposNota code, ERRO-VALIDA-SCHEMA, or the code from Assinar.
        /// With producao false no signature is made.
        /// </summary>
        private ItemResult<EnviarLoteRpsEnvio> comporNfseEnvio_Lote(bool producao = true)
        {
            ItemResult<EnviarLoteRpsEnvio> result = new ItemResult<EnviarLoteRpsEnvio> {
                Sucesso = true
            };
            String caminhoArquivoXSD = GetCaminhoArquivoXSD();
            // The XSD path is checked before any database access, so a missing schema fails
            // without a query; the message shows the full path.
            if (!File.Exists(caminhoArquivoXSD))
            {
                result.Codigo = "ERRO-SCHEMA";
                result.Mensagem = String.Format("Arquivo de Schema da NFS-e ({0}) não foi encontrado.", Path.GetFullPath(caminhoArquivoXSD));
                result.Sucesso = false;
                return result;
            }
            EnviarLoteRpsEnvio envioStruct = new EnviarLoteRpsEnvio();
            result.Dados = envioStruct;
            DbNFSe db = new DbNFSe();
            // A successful query with zero rows is turned into a failure here. When more rows come
            // back, only the first is used.
            ItemResult<DataTable> dados = db.ConsultaDadosNFSeAutorizacao(base.LinkPrincipal, producao);
            if (dados.Sucesso && dados.Dados.Rows.Count == 0)
            {
                dados.Mensagem = "Link não encontrado na base de dados.";
                dados.Sucesso = false;
            }
            if (dados.Sucesso)
            {
                DataRow item = dados.Dados.Rows[0];
                InfoResult valida = this.ValidarCamposNota(item);
                if (valida.Sucesso)
                {
                    // The batch always holds exactly one RPS, which Assinar later reads as
                    // ListaRps[0].
                    tcRps rps = new tcRps();
                    envioStruct.LoteRps = new tcLoteRps();
                    envioStruct.LoteRps.ListaRps = new tcRps[] { rps };

                    rps.InfRps = new tcInfRps();
                    rps.InfRps.IdentificacaoRps = new tcIdentificacaoRps();
                    // The RPS number is the primary link itself, and the Id prefixes it with lote:
                    // a link of 1234 gives Numero 1234 and Id lote1234.
                    rps.InfRps.IdentificacaoRps.Numero = base.LinkPrincipal.ToString();
                    rps.InfRps.IdentificacaoRps.Serie = "A";
                    rps.InfRps.IdentificacaoRps.Tipo = 1;
                    rps.InfRps.DataEmissao = item.Field<DateTime>("Dia");
                    rps.InfRps.Id = "lote" + base.LinkPrincipal.ToString();
                    rps.InfRps.Prestador = new tcIdentificacaoPrestador();
                    rps.InfRps.Prestador.Cnpj = Program.Lic.CNPJ;
                    rps.InfRps.Prestador.InscricaoMunicipal = StringUtil.SomenteNumeros(item["UN_InscricaoMunicipal"].ToString());
                    rps.InfRps.Status = 1;
                    rps.InfRps.Tomador = new tcDadosTomador();
                    rps.InfRps.Tomador.Endereco = new tcEndereco();
                    // An unidentified customer gets a fixed placeholder name and address, the
                    // service city code and an empty identification, since this branch reads no
                    // customer data from the row.
                    if (base.IsClienteNaoIdentificado(base.LinkPrincipal))
                    {
                        rps.InfRps.Tomador.RazaoSocial = "NAO INFORMADO";
                        tcDadosTomador tomador = rps.InfRps.Tomador;
                        tomador.Endereco.Endereco = "-";
                        tomador.Endereco.Bairro = "-";
                        tomador.Endereco.CodigoMunicipio = base.CodigoCidade;
                        tomador.Endereco.CodigoMunicipioSpecified = true;
                        tomador.Endereco.Cep = "00000000";
                        tomador.Endereco.Uf = "RS";
                        tomador.Endereco.Numero = "-";
                        tomador.Endereco.Complemento = "-";
                        tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    }
                    else
                    {
                        rps.InfRps.Tomador.RazaoSocial = StringUtil.SemAcentos(item["Nome"].ToString());
                        rps.InfRps.Tomador.Endereco.Endereco = StringUtil.SemAcentos(item["Endereco_Logradouro"].ToString());
                        rps.InfRps.Tomador.Endereco.Bairro = StringUtil.SemAcentos(item["Bairro"].ToString());
                        // int.Parse needs a numeric Codigo_Cidade; any other text throws out of
                        // this method, which has no catch around it.
                        rps.InfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(item["Codigo_Cidade"].ToString());
                        rps.InfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                        rps.InfRps.Tomador.Endereco.Cep = StringUtil.SomenteNumeros(item["Cep"].ToString());
                        rps.InfRps.Tomador.Endereco.Uf = item["Uf"].ToString();
                        rps.InfRps.Tomador.Endereco.Numero = item["Endereco_Numero"].ToString();
                        // An empty complement is sent as a single dot rather than as an empty
                        // value.
                        rps.InfRps.Tomador.Endereco.Complemento = (item["Endereco_Complemento"].ToString() == string.Empty) ? "." : StringUtil.SemAcentos(item["Endereco_Complemento"].ToString());
                        // Contact data is sent only with an e-mail and at least one phone of 10 or
                        // more digits. The landline is preferred when it passed the length test,
                        // otherwise the mobile is sent.
                        if (!string.IsNullOrEmpty(item["Email"].ToString()) && ((ServicoBase.GetSomentoUmTelefone(item["Telefone"].ToString()).Length >= 10) || (ServicoBase.GetSomentoUmTelefone(item["Celular"].ToString()).Length >= 10)))
                        {
                            rps.InfRps.Tomador.Contato = new tcContato();
                            rps.InfRps.Tomador.Contato.Email = item["Email"].ToString();
                            if (ServicoBase.GetSomentoUmTelefone(item["Telefone"].ToString()).Length < 10)
                            {
                                rps.InfRps.Tomador.Contato.Telefone = ServicoBase.GetSomentoUmTelefone(item["Celular"].ToString());
                            }
                            else
                            {
                                rps.InfRps.Tomador.Contato.Telefone = ServicoBase.GetSomentoUmTelefone(item["Telefone"].ToString());
                            }
                        }
                        rps.InfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                        // A company CNPJ wins over the personal Cic, which goes into the Cpf field.
                        if (!string.IsNullOrEmpty(item["CNPJ"].ToString()))
                        {
                            rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj {
                                Cnpj = item["CNPJ"].ToString()
                            };
                        }
                        else
                        {
                            rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj {
                                Cpf = item["Cic"].ToString()
                            };
                        }
                        // ToUpper makes the IM test case-insensitive. When it matches, the RG text
                        // passed through SomenteNumeros becomes the customer's municipal
                        // registration.
                        if (item["RG"].ToString().ToUpper().Contains("IM"))
                        {
                            rps.InfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = StringUtil.SomenteNumeros(item["RG"].ToString());
                        }
                    }

                    rps.InfRps.Servico = new tcDadosServico();
                    rps.InfRps.Servico.CodigoMunicipio = base.CodigoCidade;
                    rps.InfRps.Servico.CodigoTributacaoMunicipio = StringUtil.SomenteNumeros(item["Codigo"].ToString());
                    rps.InfRps.Servico.Discriminacao = StringUtil.SemAcentos(item["Descricao"].ToString());
                    // CNAE is sent only when the column has text.
                    if (!string.IsNullOrEmpty(item["CNAE"].ToString()))
                    {
                        rps.InfRps.Servico.CodigoCnae = StringUtil.SomenteNumeros(item["CNAE"].ToString());
                    }
                    rps.InfRps.Servico.ItemListaServico = this.FormatarServicoLista(item["Lista_Servico"].ToString());
                    rps.InfRps.Servico.Valores = new tcValores();
                    rps.InfRps.Servico.Valores.ValorServicos = DecimalUtil.ToDecimal(item["Valor"]);
                    // PIS, COFINS and INSS are set, with their Specified flag, only when above
                    // zero. IR is always flagged, even at zero, and CSLL is always sent as zero.
                    if (DecimalUtil.ToDecimal(item["Valor_PIS"]) > 0M)
                    {
                        rps.InfRps.Servico.Valores.ValorPis = DecimalUtil.ToDecimal(item["Valor_PIS"]);
                        rps.InfRps.Servico.Valores.ValorPisSpecified = true;
                    }
                    if (DecimalUtil.ToDecimal(item["Valor_COFINS"]) > 0M)
                    {
                        rps.InfRps.Servico.Valores.ValorCofins = DecimalUtil.ToDecimal(item["Valor_COFINS"]);
                        rps.InfRps.Servico.Valores.ValorCofinsSpecified = true;
                    }
                    rps.InfRps.Servico.Valores.ValorIr = DecimalUtil.ToDecimal(item["IR"]);
                    rps.InfRps.Servico.Valores.ValorIrSpecified = true;
                    if (DecimalUtil.ToDecimal(item["INSS"]) > 0M)
                    {
                        rps.InfRps.Servico.Valores.ValorInss = DecimalUtil.ToDecimal(item["INSS"]);
                        rps.InfRps.Servico.Valores.ValorInssSpecified = true;
                    }
                    rps.InfRps.Servico.Valores.ValorCsll = new decimal(0);
                    rps.InfRps.Servico.Valores.ValorCsllSpecified = true;
                    // Simples Nacional comes from the global configuration, not from the row.
                    // Under it, ISS value and rate are sent only for a positive rate; otherwise
                    // both Specified flags are cleared. Outside it, both are always sent, and a
                    // null rate becomes 0.
                    if (Config.Atual.SimplesNacional)
                    {
                        rps.InfRps.OptanteSimplesNacional = 1;
                        // A null rate counts as 0 here.
                        if (DecimalUtil.ToDecimal(item["Aliquota_ISS"]) > 0M)
                        {
                            rps.InfRps.Servico.Valores.ValorIss = DecimalUtil.ToDecimal(item["Valor_ISS"]);
                            rps.InfRps.Servico.Valores.ValorIssSpecified = true;
                            rps.InfRps.Servico.Valores.Aliquota = item.IsNull("Aliquota_ISS") ? 0M : Convert.ToDecimal(item["Aliquota_ISS"]);
                            rps.InfRps.Servico.Valores.AliquotaSpecified = true;
                        }
                        else
                        {
                            rps.InfRps.Servico.Valores.ValorIssSpecified = false;
                            rps.InfRps.Servico.Valores.AliquotaSpecified = false;
                        }
                    }
                    else
                    {
                        rps.InfRps.OptanteSimplesNacional = 2;
                        rps.InfRps.Servico.Valores.ValorIss = DecimalUtil.ToDecimal(item["Valor_ISS"]);
                        rps.InfRps.Servico.Valores.ValorIssSpecified = true;
                        rps.InfRps.Servico.Valores.Aliquota = item.IsNull("Aliquota_ISS") ? 0M : Convert.ToDecimal(item["Aliquota_ISS"]);
                        rps.InfRps.Servico.Valores.AliquotaSpecified = true;
                    }
                    if (DecimalUtil.ToDecimal(item["Rateio_Retencao"]) > 0M)
                    {
                        rps.InfRps.Servico.Valores.IssRetido = 2;
                    }
                    else
                    {
                        rps.InfRps.Servico.Valores.IssRetido = 2;
                    }
                    // A replaced RPS is declared only when LinkSecundario is positive and DbNFSe
                    // confirms it exists. It reuses series A and type 1 from the RPS built above,
                    // so a secondary link of 1200 yields RpsSubstituido Numero 1200.
                    if (((base.LinkSecundario > 0) && new DbNFSe().Teste_ExisteLink(base.LinkSecundario)))
                    {
                        rps.InfRps.RpsSubstituido = new tcIdentificacaoRps();
                        rps.InfRps.RpsSubstituido.Numero = base.LinkSecundario.ToString();
                        rps.InfRps.RpsSubstituido.Serie = "A";
                        rps.InfRps.RpsSubstituido.Tipo = 1;
                    }

                    // The XML is serialized from the finished structure under the service
                    // namespace, and the same namespace is passed to the schema validation.
                    String xml = XmlUtil.GetXML(envioStruct, "http://www.betha.com.br/e-nota-contribuinte-ws");

                    String errosXml = null;
                    // An exception thrown while validating is stored as error text, so it fails
                    // the batch the same way as schema violations. A null or empty string means
                    // the XML passed.
                    try
                    {
                        errosXml = XmlUtil.Validar(new StringReader(xml), caminhoArquivoXSD, "http://www.betha.com.br/e-nota-contribuinte-ws");
                    }
                    catch (Exception e)
                    {
                        errosXml = e.ToString();
                    }

                    if (producao)
                    {
                        if (string.IsNullOrEmpty(errosXml))
                        {
                            // Signing happens only after a clean schema check, and its Codigo,
                            // Mensagem and Sucesso become the batch result.
                            InfoResult fr = this.Assinar(envioStruct);

                            result.Codigo = fr.Codigo;
                            result.Mensagem = fr.Mensagem;
                            result.Sucesso = fr.Sucesso;
                        }
                        else
                        {
                            result.Codigo = "ERRO-VALIDA-SCHEMA";
                            result.Mensagem = errosXml;
                            result.Sucesso = false;
                        }
                    }
                    else
                    {
                        // Outside production the batch is reported as generated without signing,
                        // and errosXml is not consulted.
                        result.Codigo = "OK";
                        result.Mensagem = "Lote gerado com sucesso!";
                        result.Sucesso = true;
                    }
                }
                else
                {
                    // A failed field validation is passed up unchanged.
                    result.Codigo = valida.Codigo;
                    result.Mensagem = valida.Mensagem;
                    result.Sucesso = valida.Sucesso;
                }
            }
            else
            {
                result.Codigo = "ERRO-DB";
                result.Mensagem = dados.Mensagem;
                result.Sucesso = false;
            }
            return result;
        }

        /// <summary>
        /// Signs the first RPS of the batch. The certificate must already be loaded in
        /// NFSeService.CurrentCertificado. When it is null the result is ERRO-CERTIFICADO, and the
        /// message tells a missing certificate name apart from a name that failed to load.
        /// </summary>
        public InfoResult Assinar(EnviarLoteRpsEnvio envio)
        {
            InfoResult result = new InfoResult();
            result.Sucesso = true;
            AssinaturaDigital digital = new AssinaturaDigital();
            if (NFSeService.CurrentCertificado == null)
            {
                result.Codigo = "ERRO-CERTIFICADO";
                if (string.IsNullOrEmpty(NFSeService.Certificado))
                {
                    result.Mensagem = "Nenhum certificado informado!";
                }
                else
                {
                    result.Mensagem = string.Format("Erro ao carregar o certificado [{0}]", NFSeService.Certificado);
                }
                result.Sucesso = false;
                return result;
            }
            // Only ListaRps[0] is serialized here, and InfRps is the element handed to the signer.
            string xml = XmlUtil.GetXML(envio.LoteRps.ListaRps[0], "http://www.betha.com.br/e-nota-contribuinte-ws");
            // A return of 0 from AssinaturaDigital.Assinar is the success case. Any other value
            // yields ERRO-ASSINA-RPS with the component's mensagemResultado.
            if (digital.Assinar(xml, "InfRps", NFSeService.CurrentCertificado) == 0)
            {
                xml = digital.XMLStringAssinado;
                // The signed XML is parsed back into a tcRps only to take its Signature, which is
                // stored on envio.Signature; the rest of the parsed object is discarded.
                tcRps local = XmlUtil.GetObject<tcRps>(xml, false);
                envio.Signature = local.Signature;
                return result;
            }
            result.Codigo = "ERRO-ASSINA-RPS";
            result.Mensagem = digital.mensagemResultado;
            result.Sucesso = false;
            return result;
        }
    }
}
