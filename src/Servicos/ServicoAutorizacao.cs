/*
 * Issues an electronic service invoice for the record named by LinkPrincipal and, once it is
 * authorized, hands off to printing. Processar checks the stored status, then routes to one flow
 * per city or to the national environment. Each flow reads the note from DbNFSe, lets the user
 * edit the description, builds the request XML, validates it against the schema from
 * GetCaminhoArquivoXSD, signs it and sends it. The outcome is written back through
 * Update_Dados_Nota, and a returned invoice is saved as XML under GetCaminhoArquivoXml. The
 * national flow needs gerar_Xml_NFSe_Autorizacao_AN to run before the reply is handled, because it
 * fills the SerieNFSe field read there.
 */
using Newtonsoft;
using Newtonsoft.Json.Linq;
using Garlavel;
using Garlavel.Db;
using Garlavel.Utils;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace Garlavel.Servicos
{
    /// <summary>
    /// Servico subclass whose Processar override is the entry point. The attribute ties the class
    /// to the operation key TRANSMITIR. The public static helpers (the two GZIP methods and
    /// getListaTributosAproximados_AN) need no instance state. Every other method reads
    /// LinkPrincipal, CodigoCidade and the shared DbNFSe data for that one note.
    /// </summary>
    [OpeID("TRANSMITIR")]
    public class ServicoAutorizacao : Servico
    {
        /// <summary>
        /// Turns any cell or object into a decimal and treats missing data as zero. Null, DBNull
        /// and an empty string all give 0. Anything else goes through Convert.ToDecimal, so text is
        /// parsed with the current culture and text that is not a number throws instead of falling
        /// back to 0. Every money field in the compose methods is read through this delegate.
        /// </summary>
        private Func<object, decimal> toDecimal = (value) =>
        {
            decimal resultado = 0;
            if (value != null && value != DBNull.Value && value.ToString() != string.Empty)
            {
                resultado = Convert.ToDecimal(value);
            }
            return resultado;
        };

        /// <summary>
        /// Text goes to UTF-8 bytes, is gzip-compressed and is returned as Base64, which is the
        /// form the national endpoint expects in DpsXmlGZipB64. The GZipStream is disposed by its
        /// inner using before ToArray is called. That flushes the gzip trailer, and reading the
        /// buffer any earlier would give a truncated archive. ToArray still works on the
        /// MemoryStream after the gzip stream closes it.
        /// </summary>
        public static string compactaGZIP(string texto)
        {
            byte[] data = Encoding.UTF8.GetBytes(texto);
            using (var mso = new MemoryStream())
            {
                using (var gs = new System.IO.Compression.GZipStream(mso, System.IO.Compression.CompressionMode.Compress))
                {
                    gs.Write(data, 0, data.Length);
                }
                var bytesOutput = mso.ToArray();
                return Convert.ToBase64String(bytesOutput);
            }
        }
        /// <summary>
        /// Reverses compactaGZIP: Base64 decode, gzip decompress, then UTF-8 decode. Input that is
        /// not valid Base64 throws FormatException, and bytes that are not gzip data make the
        /// decompression throw. The national flow uses it to recover the invoice XML from the
        /// nfseXmlGZipB64 field of the reply.
        /// </summary>
        public static string DescompactaGZIP(string texto)
        {
            byte[] data = Convert.FromBase64String(texto);
            using (var msi = new MemoryStream(data))
            using (var mso = new MemoryStream())
            {
                using (var gs = new System.IO.Compression.GZipStream(msi, System.IO.Compression.CompressionMode.Decompress))
                {
                    gs.CopyTo(mso);
                }
                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }


        /// <summary>
        /// Runs the national-environment issuance for the current link. It checks the licence,
        /// loads the grouped note data, offers description editing, then calls autorizaNFSeXml_AN.
        /// Outside test mode, a successful reply is parsed as JSON and stored. In test mode nothing
        /// is sent: a short countdown runs and fixed values are written as if the note had been
        /// processed.
        /// </summary>
        private InfoResult Processar_NotaNaoTransmitida_AMBIENTENACIONAL(int CodigoCidade = 0)
        {
            // Licensing is checked before any database or network work, and a failed licence
            // result is returned to the caller unchanged.
            InfoResult LicenciaResult = LicenciarUsuario();
            if (!LicenciaResult.Sucesso)
            {
                return LicenciaResult;
            }

            InfoResult result = new InfoResult();
            result.Sucesso = false;
            var db = new DbNFSe();
            // The grouped query returns the note's main data. Only its first row is passed to the
            // XML builder, which loads the individual service lines again by the row's Link value.
            ItemResult<DataTable> switched = db.ConsultaDadosNFSeAutorizacaoAgrupada(this.LinkPrincipal);            

            if (!switched.Sucesso)
            {
                return switched.ToInfoResult();
            }

            Action insistirNaoTransmitida = () =>
            {
                db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.Manter);
            };


            bool Cancelar = false;
            // EditaDescricao returns true when the user cancels. When Program.ehproject is set the
            // editor is skipped and Cancelar stays false, so issuance goes on without asking.
            if (!Program.ehproject) { Cancelar = EditaDescricao(); }
            if (Cancelar)
            {
                return new InfoResult() { Sucesso = false, Mensagem = "Emissão cancelada pelo usuário!" };
            }

            // Builds, signs, validates and posts the DPS. In test mode it returns success with
            // placeholder text, so the JSON parsing below is only reached when MODOTESTES is off.
            ItemResult<string> resultAutorizacao = this.autorizaNFSeXml_AN(switched.Dados.Rows[0]);

               
            if (!Garlavel.Program.MODOTESTES)
            {

                if (resultAutorizacao.Sucesso)
                {
                    // A successful reply is JSON. The fields read are nfseXmlGZipB64 (the
                    // compressed invoice XML), chaveAcesso (the access key) and
                    // dataHoraProcessamento (the processing timestamp). A missing field gives a
                    // null token and throws on ToString, and the exception leaves this method.
                    JObject objJSON = JObject.Parse(resultAutorizacao.Dados);

                    var xmlNfse = objJSON["nfseXmlGZipB64"].ToString();
                    xmlNfse = DescompactaGZIP(xmlNfse);                    

                    var chaveAcesso = objJSON["chaveAcesso"].ToString();
                    // The tag lookup on a JSON body normally finds nothing. Its value is
                    // overwritten on the next line, where the invoice number is cut from the
                    // access key: 13 characters starting at index 23, with leading zeros trimmed.
                    // For example, if that slice is 0000000000042 the stored number becomes 42,
                    // which Convert.ToInt32 then accepts.
                    var nNFSe = StringFromTag(resultAutorizacao.Dados, "codigo");
                    nNFSe = objJSON["chaveAcesso"].ToString().Substring(23, 13);
                    nNFSe = nNFSe.TrimStart('0');
                    // SerieNFSe was set by gerar_Xml_NFSe_Autorizacao_AN during the
                    // autorizaNFSeXml_AN call above, so it holds the series of the DPS just sent,
                    // with empty or "0" already replaced by "1".
                    var serie = SerieNFSe;


                    // The processing timestamp is split into a dd/MM/yyyy date and an HH:mm:ss
                    // time, and the two are parsed back together into emissao. The stored emission
                    // time therefore keeps whole seconds only and is in the local time that
                    // Convert.ToDateTime produced.
                    var dhEmi = Convert.ToDateTime(objJSON["dataHoraProcessamento"].ToString()).ToString("dd/MM/yyyy");
                    var hEmi = Convert.ToDateTime(objJSON["dataHoraProcessamento"].ToString()).ToString("HH:mm:ss");
                    var linkNFSe = StringFromTag(resultAutorizacao.Dados, "link_nfse");

                    var emissao = DateTime.ParseExact(dhEmi + " " + hEmi, "dd/MM/yyyy HH:mm:ss", null);
                    var outrasInformacoes = "";

                    ShowMess("Atualizando dados da nota...");
                    // Marks the note as processed. The invoice number, the link (as protocol), the
                    // access key (in place of a verification code), the emission time, empty extra
                    // information and the series all go into one update.
                    result = db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada, Convert.ToInt32(nNFSe), this.LinkPrincipal.ToString(), chaveAcesso, emissao, outrasInformacoes, serie);

                    try
                    {
                        // The file name is the four-digit emission year followed by the number
                        // padded to 11 digits. For number 42 the name is the year, then
                        // 00000000042, then .xml. The directory is created when missing so the
                        // write below does not fail on a new install.
                        var nXML = emissao.Year + nNFSe.PadLeft(11, '0');
                        var caminhoXml = GetCaminhoArquivoXml(nXML + ".xml");
                        if (!Directory.Exists(Path.GetDirectoryName(caminhoXml)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(caminhoXml));
                        }
                        // Any failure while creating the directory or writing the file is caught
                        // and ignored. The note stays authorized in the database even if its XML
                        // copy is missing.
                        File.WriteAllText(caminhoXml, xmlNfse);                        
                    }
                    catch (Exception ex)
                    {
                    }

                    // The method returns this fixed success result, not the result of the database
                    // update above.
                    result = new InfoResult() { Sucesso = true, Mensagem = "Nota autorizada com sucesso..." };
       
                }
                else
                {
                    // A failed authorization is reported with code 999 unless autorizaNFSeXml_AN
                    // supplied its own code, such as ERRO-CERTIFICADO or ERRO-SCHEMA. The message
                    // is prefixed with "Erro:".
                    result.Sucesso = false;
                    result.Codigo = "999";

                    if (resultAutorizacao.Codigo != null)
                    {
                        result.Codigo = resultAutorizacao.Codigo;
                    }
                    result.Mensagem = string.Format("Erro: {0}", resultAutorizacao.Mensagem);                   

                }
            }
            else
            {

                // In test mode, schema, certificate and build errors are still reported. The early
                // return stops the simulation from marking a note that failed validation.
                if (!resultAutorizacao.Sucesso)
                {
                    result.Sucesso = false;
                    result.Codigo = "999";

                    if (resultAutorizacao.Codigo != null)
                    {
                        result.Codigo = resultAutorizacao.Codigo;
                    }
                    result.Mensagem = string.Format("Erro: {0}", resultAutorizacao.Mensagem);



                    return result;



                }

                // Ten steps of 500 ms show a countdown for about five seconds before the simulated
                // result is stored.
                for (int ivar = 0; ivar < 10; ivar++)
                {
                    ShowMess(string.Format("Modo Teste. Não será transmitido. Apenas Simulação [{0}]", ivar.ToString()));
                    System.Threading.Thread.Sleep(500);
                }

                // Stores a processed status with fixed test values for the number, verification
                // code and series and the current time, so later steps such as printing can run
                // without a real authorization.
                result = db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada, Convert.ToInt32("666"), this.LinkPrincipal.ToString(), "666", DateTime.Now, "Outrasinformacoes", "666");

                result = new InfoResult() { Sucesso = true, Mensagem = "Nota autorizada com sucesso..." };

            }
            return result;

            }

        /// <summary>
        /// Looks up approximate tax rates for a service code in a local table and returns either an
        /// empty array or exactly four strings. The first three are the federal, state and
        /// municipal amounts formatted 0.00 in the current culture. The fourth is a readable
        /// summary. gerar_Xml_NFSe_Autorizacao_AN relies on this shape when it checks for at least
        /// three entries and then reads index 3.
        /// </summary>
        public static String[] getListaTributosAproximados_AN(String codigo, Decimal valor)
        {
            // Normalizes the service code before the lookup, and the first character must be a
            // digit or Convert.ToInt32 throws. When it is above zero, the first four characters
            // are kept without dots, so 14.01.01 becomes 140. When it is zero, characters 1 to 3
            // are kept, so 01.07 becomes 10. Codes shorter than four characters throw from
            // Substring.
            if (Convert.ToInt32(codigo.Substring(0, 1)) > 0)
            {
                codigo = codigo.Substring(0, 4).Replace(".", "").ToString();

            }
            else
            {
                codigo = codigo.Substring(1, 3).Replace(".", "").ToString();
            }

            List<string> sl = new List<string>();
            string aproximados = "";

            // The rate table is the file IBPTax.dll beside the running assembly, opened through
            // DbSql. When it is absent, the method returns an empty array and callers fall back to
            // the "not informed" choice.
            string pathIBPT = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "IBPTax.dll");

            // The normalized code is formatted straight into the SQL text, so it must be non-empty
            // and made only of digits. A code with other characters skips the lookup and yields an
            // empty array.
            if (File.Exists(pathIBPT) && codigo.Length > 0 && codigo.All(char.IsDigit))
            {
                DbSql dbIBPT = new DbSql(pathIBPT, "");

                // The code is compared as a number and the Tabela column is fixed to 2. Only the
                // first matching row is read.
                ItemResult<DataTable> ItemDT = dbIBPT.FillResult(string.Format(@"SELECT * FROM TBL_IBPT WHERE Codigo = {0} AND Tabela = {1}", codigo, 2));

                if (ItemDT.Sucesso && ItemDT.Dados.Rows.Count > 0)
                {
                    // A rate column missing from the result counts as 0. Each amount is value
                    // times rate over 100, rounded to two places: for a value of 200 and a rate of
                    // 13.45 the federal entry is 26.90.
                    decimal vlrNac = ItemDT.Dados.Columns.Contains("aliqNac") ? DecimalUtil.ToDecimal(ItemDT.Dados.Rows[0]["aliqNac"]) : 0;
                    sl.Add(string.Format("{0:0.00}", Decimal.Round(valor * vlrNac / 100, 2)));

                    decimal vlrEst = ItemDT.Dados.Columns.Contains("aliqEst") ? DecimalUtil.ToDecimal(ItemDT.Dados.Rows[0]["aliqEst"]) : 0;
                    sl.Add(string.Format("{0:0.00}", Decimal.Round(valor * vlrEst / 100, 2)));

                    decimal vlrMun = ItemDT.Dados.Columns.Contains("aliqMun") ? DecimalUtil.ToDecimal(ItemDT.Dados.Rows[0]["aliqMun"]) : 0;
                    sl.Add(string.Format("{0:0.00}", Decimal.Round(valor * vlrMun / 100, 2)));


                    
                        // The same three rates are read again to build the summary text. A rate of
                        // zero is left out of the text, although its 0.00 amount stays in the
                        // first three entries. The segments are joined with two spaces, and the
                        // federal one has no leading separator.
                        decimal aliqNac = ItemDT.Dados.Columns.Contains("aliqNac") ? DecimalUtil.ToDecimal(ItemDT.Dados.Rows[0]["aliqNac"]) : 0;
                        if (aliqNac > 0)
                        {
                            aproximados += string.Format("Federal: R$ {1:0.00} ({0:0.##}% )", aliqNac, Decimal.Round(valor * aliqNac / 100, 2));
                        }

                        decimal aliqEst = ItemDT.Dados.Columns.Contains("aliqEst") ? DecimalUtil.ToDecimal(ItemDT.Dados.Rows[0]["aliqEst"]) : 0;
                        if (aliqEst > 0)
                        {
                            aproximados += "  " + string.Format("Estadual: R$ {1:0.00} ({0:0.##}%)", aliqEst, Decimal.Round(valor * aliqEst / 100, 2));
                        }

                        decimal aliqMun = ItemDT.Dados.Columns.Contains("aliqMun") ? DecimalUtil.ToDecimal(ItemDT.Dados.Rows[0]["aliqMun"]) : 0;
                        if (aliqMun > 0)
                        {
                            aproximados += "  " + string.Format("Municipal: R$ {1:0.00} ({0:0.##}%)", aliqMun, Decimal.Round(valor * aliqMun / 100, 2));
                        }

                        // The summary is added even when all rates are zero, so a found row always
                        // gives four entries, the last of which may be empty.
                        sl.Add(aproximados);

                    
                }
            }

            return sl.ToArray();

        }

        /// <summary>
        /// Builds the DPS document for the national environment from the note row and the note's
        /// service lines, and serializes it with NFSeService.GetXML. It also sets the numeroNFSe
        /// and SerieNFSe fields, which the caller reads after the reply arrives. The customer
        /// fields come from the note row. The service code, description and total come from the
        /// rows returned by ConsultaDadosEmissaoServicosAMBIENTENACIONAL.
        /// </summary>
        private string gerar_Xml_NFSe_Autorizacao_AN(DataRow row)
        {

            bool partnumfisicos = false;
            string vlrServico = string.Format("{0:0.00}", row["Valor"]);

            string tomadortipo = null;
            string tomadorcpfcnpj = null;

            // A customer with a CNPJ is treated as a company (J), and any other customer is
            // identified by the Cic column as a person (F). The letter later picks the CNPJ or CPF
            // element.
            if (!string.IsNullOrEmpty(row["CNPJ"].ToString()))
            {
                tomadorcpfcnpj = row["CNPJ"].ToString();
                tomadortipo = "J";
            }
            else
            {
                tomadorcpfcnpj = row["Cic"].ToString();
                tomadortipo = "F";
            }

            string tomadoremail = row["Email"].ToString();
            string tomadoremailprest = row["UN_Email"].ToString();

            // City code and CEP are reduced to digits because the national address element carries
            // them as numeric codes.
            string tomadorcidade = StringUtil.SomenteNumeros(row["Codigo_Cidade"].ToString());


            //TOMADORA ----------------------------------------------
            string tomadorbairro = StringUtil.SemAcentosECaracteresEspeciais(row["Bairro"].ToString());
            string tomadorendcep = StringUtil.SomenteNumeros(row["Cep"].ToString());
            string tomadorendlogg = StringUtil.SemAcentosECaracteresEspeciais(row["Endereco_Logradouro"].ToString());
            string tomadorenderc = StringUtil.SemAcentosECaracteresEspeciais(row["Endereco_Complemento"].ToString());
            string tomadorendnum = StringUtil.SemAcentosECaracteresEspeciais(row["Endereco_Numero"].ToString());
            string tomadornomerazao = StringUtil.SemAcentosECaracteresEspeciais(row["Nome"].ToString());
            string tomadornomefantasia = StringUtil.SemAcentosECaracteresEspeciais(row["Fantasia"].ToString());
            string cpUnInscricaoMunicipal = row["UN_InscricaoMunicipal"].ToString();
            // An empty trade name falls back to the legal name.
            if (string.IsNullOrEmpty(tomadornomefantasia))
            {
                tomadornomefantasia = tomadornomerazao;
            }

            string telefonetomador = "";

            // The landline is preferred and the mobile number is used only when Telefone is empty.
            // Spaces are removed and accents and special characters stripped before
            // GetSomentoUmTelefone reduces the value to a single number.
            if (string.IsNullOrEmpty(row["Telefone"].ToString()))
            {
                telefonetomador = GetSomentoUmTelefone(StringUtil.SemAcentosECaracteresEspeciais(row["Celular"].ToString().Trim().Replace(" ", "")), true, true);    
            } else
            {
                telefonetomador = GetSomentoUmTelefone(StringUtil.SemAcentosECaracteresEspeciais(row["Telefone"].ToString().Trim().Replace(" ", "")), false, true);
            }



            // The provider's phone comes from the licence, not from the note row.
            string telefoneprestador = GetSomentoUmTelefone(Program.Lic.Telefone.Trim(), false, false);

                        
            // A customer phone shorter than 10 characters is dropped. Because fone is only set for
            // a non-empty value, the element is then left out of the document instead of being
            // sent short.
            if (telefonetomador.Length < 10)
            {
                telefonetomador = "";
            }

            // The place where the service is provided is taken from CodigoCidade, the configured
            // city, not from the customer's address.
            string codigoCidadenfs = Convert.ToString(CodigoCidade);

            string descrDoServico = StringUtil.SemAcentosECaracteresEspeciais(row["Descricao"].ToString());

            string datetimeEmissaoNfs = string.Format("{0:dd/MM/yyyy}", row["Dia"]);
            string timeEmissaoNfs = string.Format("{0:HH:mm:ss}", row["Dia"]);


            decimal varpercISS = 0;
            if (!string.IsNullOrEmpty(row["Aliquota_ISS"].ToString()))
            {
                if (Convert.ToDecimal(row["Aliquota_ISS"]) > 0)
                {
                    varpercISS = Convert.ToDecimal(row["Aliquota_ISS"]);
                }
            }
            List<object> itens = new List<object>();


            // Loads the individual service lines for the note's Link. When none come back, cServ
            // and the value fields stay empty in the serialized document.
            var switched = new Db.DbNFSe().ConsultaDadosEmissaoServicosAMBIENTENACIONAL(Convert.ToInt32(row["Link"]));



            // verAplic becomes the product name and file version of the running assembly joined by
            // a dash, read from the executable's version resource.
            var VersaoAplicativo = Assembly.GetExecutingAssembly();
            var VersaoAplicativoInfo = FileVersionInfo.GetVersionInfo(VersaoAplicativo.Location);


            var serie = row["Serie"].ToString();
            var numeroRPS = row["Numero"].ToString();


            // A non-zero note number is left-padded to 14 digits, so 37 becomes 00000000000037. A
            // number of "0" is replaced by the link formatted with fifteen zero placeholders, so
            // link 1234 becomes 000000000001234.
            numeroRPS = (numeroRPS != "0") ? numeroRPS.PadLeft(14, '0') : LinkPrincipal.ToString(new String('0', 15));

            // An empty series or "0" becomes "1". The same value is padded to five digits for the
            // DPS Id and the serie element below.
            if (string.IsNullOrEmpty(serie) || serie == "0")
            {
                serie = "1";
            }

            // These fields carry state to the caller:
            // Processar_NotaNaoTransmitida_AMBIENTENACIONAL reads SerieNFSe after sending, so this
            // assignment must run before the reply is handled.
            numeroNFSe = numeroRPS;
            SerieNFSe = serie;


            // The DPS Id is "DPS", then the city code, "2", the CNPJ padded to 14 digits, the
            // series padded to 5 digits, and the link padded to 15 digits. With a 7-digit city
            // code it is 3+7+1+14+5+15 = 45 characters.
            var idDPS = "DPS" + CodigoCidade + "2" + Program.Lic.CNPJ.PadLeft(14, '0') + serie.PadLeft(5, '0') + LinkPrincipal.ToString(new String('0', 15));

            var xml = new Garlavel.AmbienteNacional.TCDPS();

            // Every element below is set on typed classes that GetXML serializes at the end, so
            // the element order in the output comes from those classes, not from the order of the
            // assignments here.
            xml.versao = "1.00";

            xml.infDPS = new Garlavel.AmbienteNacional.TCInfDPS();
            xml.infDPS.Id = idDPS;
            xml.infDPS.tpAmb = Garlavel.AmbienteNacional.TSTipoAmbiente.Item1;
            // The emission time is written as ISO 8601 with the local UTC offset, for example
            // 2T10:15:00+00:00 style text with the real offset at the end, taken from the Dia
            // column after a round trip through its string form.
            xml.infDPS.dhEmi = Convert.ToString(Convert.ToDateTime(row["Dia"].ToString()).ToString("yyyy-MM-ddTHH:mm:sszzz")).Trim();
            xml.infDPS.verAplic = VersaoAplicativoInfo.ProductName.Trim() + '-' + VersaoAplicativoInfo.FileVersion.Trim();
            xml.infDPS.serie = serie.PadLeft(5, '0');
            // nDPS is the link, unpadded, and not the numeroRPS computed above, which only goes
            // into the numeroNFSe field.
            xml.infDPS.nDPS = LinkPrincipal.ToString();
            xml.infDPS.dCompet = Convert.ToDateTime(row["Dia"]).ToString("yyyy-MM-dd");
            xml.infDPS.tpEmit = Garlavel.AmbienteNacional.TSEmitenteDPS.Item1;
            xml.infDPS.cLocEmi = CodigoCidade.ToString();


            xml.infDPS.prest = new Garlavel.AmbienteNacional.TCInfoPrestador();
            // The provider is identified by the licence CNPJ. ItemElementName selects which
            // element name the serializer writes for the choice.
            xml.infDPS.prest.Item = Program.Lic.CNPJ.Trim();
            xml.infDPS.prest.ItemElementName = Garlavel.AmbienteNacional.ItemChoiceType.CNPJ;


            // Optional provider phone and email are only assigned when non-empty, so empty values
            // produce no element rather than an empty tag.
            if (telefoneprestador.Length > 0)
            {
                xml.infDPS.prest.fone = telefoneprestador;
            }

            if (tomadoremailprest.Length > 0)
            {
               xml.infDPS.prest.email = tomadoremailprest.Trim();
            }

            xml.infDPS.prest.regTrib = new Garlavel.AmbienteNacional.TCRegTrib();

            Garlavel.AmbienteNacional.TSOpSimpNac tsOpSimpNac;

            //opSimpNac: 1=Não Optante,2=Optante-Microempreendedor Individual (MEI),3=Optante-Microempresa ou Empresa de Pequeno Porte (ME/EPP)
                        
            if (Config.Atual.SimplesNacional)
                tsOpSimpNac = Garlavel.AmbienteNacional.TSOpSimpNac.Item3;
            else
                tsOpSimpNac = Garlavel.AmbienteNacional.TSOpSimpNac.Item1;

            // The option chosen above depends only on Config.Atual.SimplesNacional. Two of the
            // three listed values can be produced here.
            xml.infDPS.prest.regTrib.opSimpNac = tsOpSimpNac;              

            // The Simples Nacional regime fields are only filled for opted-in providers.
            // regApTribSNSpecified must be true or the serializer leaves out this value-type
            // field.
            if (Config.Atual.SimplesNacional)
            {
                xml.infDPS.prest.regTrib.regApTribSN = Garlavel.AmbienteNacional.TSRegimeApuracaoSimpNac.Item1; // Item1 = Regime de apuração dos tributos federais e municipal pelo SN
                xml.infDPS.prest.regTrib.regApTribSNSpecified = true;

                //regimeEspecialTrib: 0=Nenhum; 1=Ato Cooperativo; 2=Estatuto de Microempresa ou Empresa de Pequeno Porte; 3=Aposentado(a) maior de 65(sessenta e cinco para homens)
                xml.infDPS.prest.regTrib.regEspTrib = Garlavel.AmbienteNacional.TSRegEspTrib.Item0; // Nenhum
            }

            xml.infDPS.toma = new Garlavel.AmbienteNacional.TCInfoPessoa();
            // A company document is trimmed and sent as CNPJ. A person's Cic value is sent as CPF
            // without trimming.
            if (tomadortipo == "J")
            {                
                xml.infDPS.toma.Item = tomadorcpfcnpj.Trim();
                xml.infDPS.toma.ItemElementName = Garlavel.AmbienteNacional.ItemChoiceType1.CNPJ;               
            }
            else
            {
                xml.infDPS.toma.Item = tomadorcpfcnpj;
                xml.infDPS.toma.ItemElementName = Garlavel.AmbienteNacional.ItemChoiceType1.CPF;
            }            
            // The legal name has already had accents and special characters removed. SemAcentos
            // runs again before trimming.
            xml.infDPS.toma.xNome = StringUtil.SemAcentos(tomadornomerazao).Trim();
            xml.infDPS.toma.end = new Garlavel.AmbienteNacional.TCEndereco();

            // Only the national address form is used. It holds the digits-only city code and CEP
            // computed above.
            Garlavel.AmbienteNacional.TCEnderNac enderNac = new Garlavel.AmbienteNacional.TCEnderNac();
            enderNac.cMun = tomadorcidade.Trim();
            enderNac.CEP = tomadorendcep.Trim();

            xml.infDPS.toma.end.Item = enderNac;
            xml.infDPS.toma.end.xLgr = tomadorendlogg.Trim();
            xml.infDPS.toma.end.nro = tomadorendnum.Trim();
            // The complement element is written only when there is a complement.
            if (tomadorenderc.Length > 0)
            {
                xml.infDPS.toma.end.xCpl = tomadorenderc.Trim();
            }
            xml.infDPS.toma.end.xBairro = tomadorbairro.Trim();
            if (telefonetomador.Length > 0)
            {
                xml.infDPS.toma.fone = telefonetomador.Trim();
            }

            // An empty email becomes null so the element is omitted.
            xml.infDPS.toma.email = string.IsNullOrEmpty(tomadoremail) ? null : tomadoremail;

            xml.infDPS.serv = new Garlavel.AmbienteNacional.TCServ();
            xml.infDPS.serv.locPrest = new Garlavel.AmbienteNacional.TCLocPrest();
            xml.infDPS.serv.locPrest.cLocPrestacao = codigoCidadenfs.Trim();
            xml.infDPS.serv.cServ = new Garlavel.AmbienteNacional.TCCServ();
                      

            // The value and tax containers are created before the loop so each pass can fill them.
            // When there are no service lines they are serialized with their fields unset.
            xml.infDPS.valores = new Garlavel.AmbienteNacional.TCInfoValores();
            xml.infDPS.valores.vServPrest = new Garlavel.AmbienteNacional.TCVServPrest();
            xml.infDPS.valores.trib = new Garlavel.AmbienteNacional.TCInfoTributacao();
            xml.infDPS.valores.trib.tribMun = new Garlavel.AmbienteNacional.TCTribMunicipal();




            // cServ and valores hold a single service each. When there are several rows, each pass
            // overwrites the same fields, and the last row's code and description are what get
            // serialized. vServ is the sum of all the rows.
            if ((switched != null) && (switched.Rows.Count > 0))
            {

                foreach (DataRow rdue in switched.Rows)

                {
                    xml.infDPS.serv.cServ.xDescServ = StringUtil.SemAcentos(rdue["descritivo"].ToString());

                    // When Program.ehproject is set, the code is sent with its letters and
                    // punctuation stripped, and partnumfisicos records whether the original had
                    // letters. That flag later chooses the complementary text.
                    if (Garlavel.Program.ehproject)
                    {
                        partnumfisicos = StringUtil.VerificarExistenciaLetras(rdue["codigo"].ToString());
                        xml.infDPS.serv.cServ.cTribNac = StringUtil.SomenteNumeros(rdue["codigo"].ToString());
                    }
                    else
                    {
                        // Otherwise the code is sent as stored. A code beginning with 14 also gets
                        // a municipal tax code of 001. Substring(0, 2) throws on a code shorter
                        // than two characters.
                        xml.infDPS.serv.cServ.cTribNac = rdue["codigo"].ToString();
                        if (xml.infDPS.serv.cServ.cTribNac.ToString().Substring(0, 2) == "14")
                        {
                            xml.infDPS.serv.cServ.cTribMun = "001";
                        }
                    }

                    // vServ is recomputed on every pass as the sum of all lines' Total, so its
                    // final value does not depend on which row comes last. Totals of 100 and 50.5
                    // give 150.50, and the comma a comma culture would produce is replaced with a
                    // dot.
                    xml.infDPS.valores.vServPrest.vServ = string.Format("{0:0.00}", switched.Rows.Cast<DataRow>().Sum(r => toDecimal(r["Total"]))).Replace(",", ".");

                    string tipoTribISS = row["Codigo_Tributacao_ISSQN"].ToString();

                    //tribISSQN:tipoTribISS: 1=Operação Tributável,2=Imunidade,3=Exportação de Serviço,4=Não Incidência
                    switch (tipoTribISS.ToUpper())
                    {
                        case "N": tipoTribISS = Garlavel.AmbienteNacional.TSTribISSQN.Item1.ToString(); break;
                        case "R": tipoTribISS = Garlavel.AmbienteNacional.TSTribISSQN.Item2.ToString(); break;
                        case "S": tipoTribISS = Garlavel.AmbienteNacional.TSTribISSQN.Item3.ToString(); break;
                        case "I": tipoTribISS = Garlavel.AmbienteNacional.TSTribISSQN.Item4.ToString(); break;
                        default: tipoTribISS = Garlavel.AmbienteNacional.TSTribISSQN.Item1.ToString(); break;
                    }

                    //tribISSQN:tipoTribISS: 1=Operação Tributável,2=Imunidade,3=Exportação de Serviço,4=Não Incidência
                    xml.infDPS.valores.trib.tribMun.tribISSQN = (Garlavel.AmbienteNacional.TSTribISSQN)Enum.Parse(typeof(Garlavel.AmbienteNacional.TSTribISSQN), tipoTribISS, true);

                    //IBPTax
                    String[] ListaTributosAproximados = getListaTributosAproximados_AN(rdue["codigo"].ToString(), toDecimal(rdue["Total"]));

                    // The tax-total choice is rebuilt on each pass from the approximate taxes of
                    // that row's own code and Total. After the loop it reflects the last service
                    // line only.
                    xml.infDPS.valores.trib.totTrib = new Garlavel.AmbienteNacional.TCTribTotal();

                    // The helper returns either nothing or four entries. When there are at least
                    // three entries, index 3 also exists, so the summary read below is safe to
                    // index.
                    if (ListaTributosAproximados.Count() >= 3)
                    {
                        Garlavel.AmbienteNacional.TCTribTotalMonet totalTrib = new Garlavel.AmbienteNacional.TCTribTotalMonet();

                        // The amounts were formatted in the current culture, so a decimal comma is
                        // replaced with the dot the schema expects.
                        totalTrib.vTotTribFed = ListaTributosAproximados[0].ToString().Replace(",", ".");
                        totalTrib.vTotTribEst = ListaTributosAproximados[1].ToString().Replace(",", ".");
                        totalTrib.vTotTribMun = ListaTributosAproximados[2].ToString().Replace(",", ".");

                        xml.infDPS.valores.trib.totTrib.Item = totalTrib;


                        xml.infDPS.serv.infoCompl = new Garlavel.AmbienteNacional.TCInfoCompl();

                        // When Program.ehproject is set and the original code held letters, the
                        // complementary text is a fixed string. In every other case it is the
                        // readable tax summary from the IBPT lookup.
                        if (Garlavel.Program.ehproject && partnumfisicos != false)
                        {
                            String txtfixo = "Chave PIX CNPJ: 00.000.000/0001-00";
                            xml.infDPS.serv.infoCompl.xInfComp = txtfixo;                            
                        }
                        else
                        {
                            xml.infDPS.serv.infoCompl.xInfComp = ListaTributosAproximados[3].ToString();
                        }
                    }
                    else
                    {
                        xml.infDPS.valores.trib.totTrib.Item = Garlavel.AmbienteNacional.TSTipoIndTotTrib.Item0; //Item0 - Não informado na DPS
                    }

                }
            }

            // Serializes the filled object. The result is unsigned and is signed later by
            // autorizaNFSeXml_AN.
            String lv_xml = NFSeService.GetXML(xml);
            return lv_xml.ToString();

        }

        /// <summary>
        /// Turns a note row into a posted DPS. It builds the XML, optionally dumps it for
        /// debugging, signs the infDPS element with the current certificate, validates against the
        /// schema, gzips and Base64-encodes it, and posts it as JSON. Sucesso is true only for an
        /// HTTP 201 reply, or always in test mode. Dados carries the raw response body for the
        /// caller to parse.
        /// </summary>
        private ItemResult<string> autorizaNFSeXml_AN(DataRow row)
        {


            ItemResult<string> ir = new ItemResult<string> { Sucesso = false };

            string xmldadosAMBIENTENACIONAL = gerar_Xml_NFSe_Autorizacao_AN(row);

            // Debug copies are written only when GeraXMLDebug is on and a marker file exists. Any
            // earlier copy is deleted first so the file holds only this run's XML.
            if ((Program.GeraXMLDebug) && File.Exists(@"c:\temp\debugar.txt".ToUpper()))
            {
                if (File.Exists(@"c:\temp\debugXML.txt"))
                {
                    File.Delete(@"c:\temp\debugXML.txt");
                }
                File.WriteAllText(@"c:\temp\debugXML.txt", xmldadosAMBIENTENACIONAL);
            }

            AssinaturaDigital AssDigital = new AssinaturaDigital();            

            // Without a loaded certificate the result gets ERRO-CERTIFICADO and a message telling
            // whether no certificate was set or loading it failed. The method does not return
            // here. Schema validation and the later steps still run and may overwrite the code and
            // message.
            if (NFSeService.CurrentCertificado == null)
            {
                ir.Codigo = "ERRO-CERTIFICADO";

                if (string.IsNullOrEmpty(NFSeService.fCertificado))
                {
                    ir.Mensagem = "Nenhum certificado informado!";
                }
                else
                {
                    ir.Mensagem = string.Format(
                        "Erro ao carregar o certificado [{0}]",
                        NFSeService.fCertificado);
                }
                ir.Sucesso = false;
                
            }
            else
            {
                // Only a return of 0 from Assinar swaps in the signed XML. Any other value leaves
                // the unsigned document in place for the next steps.
                if (AssDigital.Assinar(xmldadosAMBIENTENACIONAL, "infDPS", NFSeService.CurrentCertificado) == 0)
                {
                    xmldadosAMBIENTENACIONAL = AssDigital.XMLStringAssinado;
                }


                // The signed copy is dumped under the same debug conditions as the unsigned one,
                // so the two files can be compared.
                if ((Program.GeraXMLDebug) && File.Exists(@"c:\temp\debugar.txt".ToUpper()))
                {
                    if (File.Exists(@"c:\temp\debugXMLassinado.txt"))
                    {
                        File.Delete(@"c:\temp\debugXMLassinado.txt");
                    }
                    File.WriteAllText(@"c:\temp\debugXMLassinado.txt", xmldadosAMBIENTENACIONAL);
                }

            }

            // A missing schema file stops processing before any network call. The message shows
            // the full path so the installation can be checked.
            string urlSchemaFile = GetCaminhoArquivoXSD();
            if (!File.Exists(urlSchemaFile))
            {
                ir.Codigo = "ERRO-SCHEMA";
                ir.Mensagem = string.Format(
                    "Arquivo de Schema da NFS-e ({0}) não foi encontrado.",
                    Path.GetFullPath(urlSchemaFile));
                ir.Sucesso = false;
                return ir;
            }


            ValidaXML xmlBatch = new ValidaXML();
            // Validar returns the collected validation messages as one string, and an empty or
            // whitespace-only result means the document is valid.
            string erros = xmlBatch.Validar(new StringReader(xmldadosAMBIENTENACIONAL), urlSchemaFile);

            if (erros.Trim().Length > 0)
            {
                ir.Sucesso = false;
                // An invalid cTribNac value gets an extra hint pointing at the national service
                // code list, since that element is copied straight from the stored service code.
                bool temErroValidacao = erros.Contains("'http://www.sped.fazenda.gov.br/nfse:cTribNac' é inválido");

                if (!temErroValidacao)
                {
                    ir.Mensagem = "Erro ao validar o XML gerado: " + erros.Trim();
                } else
                {
                    ir.Mensagem = "Erro ao validar o XML gerado: " + erros.Trim() + Environment.NewLine + " Verifique se está utilizando a lista de serviços correta para o ambiente nacional ou um código de serviço válido para o ambiente nacional";
                }

                
                return ir;
            }

            // The signed XML is compressed only after validation has passed, so what is sent is
            // exactly what was validated.
            string xmldadosAMBIENTENACIONAL_GZIP = compactaGZIP(xmldadosAMBIENTENACIONAL);           

            if (!Garlavel.Program.MODOTESTES)
            {
                

                try
                {
                    // Enables TLS 1.0, 1.1 and 1.2 through the process-wide ServicePointManager
                    // setting, which also affects every later connection in the process.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                SecurityProtocolType.Tls11 |
                                                SecurityProtocolType.Tls12;


                    // The request posts to the /nfse/ path of URL_AMBIENTE_NACIONAL and
                    // authenticates with the same certificate used for signing, attached as a
                    // client certificate.
                    var client = new RestClient(URL_AMBIENTE_NACIONAL + "/nfse/");
                    var request = new RestRequest(Method.POST);

                    client.ClientCertificates = new System.Security.Cryptography.X509Certificates.X509CertificateCollection();
                    client.ClientCertificates.Add(NFSeService.CurrentCertificado);



                    // The JSON body is built by string concatenation. Base64 text contains no
                    // quotes or backslashes, so the single field stays valid JSON without
                    // escaping.
                    var body = "{ \"DpsXmlGZipB64\": \"" + xmldadosAMBIENTENACIONAL_GZIP + "\" }";
                    request.AddParameter("application/json", body, ParameterType.RequestBody);
                    IRestResponse response = client.Execute(request);

                    // Only 201 Created counts as success. Any other status is treated as a
                    // rejection, and its body is parsed for an erros field.
                    if (response.StatusCode == System.Net.HttpStatusCode.Created)
                    {
                        ir.Sucesso = true;
                    }
                    else
                    {
                        // A non-JSON error body, or one without erros, throws. The catch below
                        // turns that into a connection-style message, with Sucesso still false.
                        var objJSON = JObject.Parse(response.Content);
                        ir.Mensagem = objJSON["erros"].ToString();


                    }

                    // Dados holds the raw body for both success and rejection. The caller parses
                    // it only when Sucesso is true.
                    ir.Dados = response.Content;
                    return ir;

                }
                catch (Exception ex)
                {
                    // Any exception during the request or parsing is reported with the endpoint
                    // and the exception message. Sucesso keeps the false value it was created
                    // with.
                    ir.Mensagem = string.Format(
                        "Erro ao acessar o WebService: [{0}]\n{1}", URL_AMBIENTE_NACIONAL, ex.Message);
                }

            }
            else
            {
                // Test mode skips compression results and the network. It returns success with
                // placeholder text, which the caller does not parse in that mode.
                ir.Sucesso = true;
                ir.Mensagem = "Modo Teste";
                ir.Dados = "Modo teste";
            }

            return ir;


        }

        /// <summary>
        /// Issues a note through the IPM web service in one synchronous exchange. It checks the
        /// licence, loads grouped note data, asks for description edits, sends through
        /// autorizaNFSeXml and reads the reply by tag name. A codigo containing 00001 means the
        /// invoice was issued. Any other codigo is split into an error code and message.
        /// </summary>
        private InfoResult Processar_NotaNaoTransmitida_SINCRONO_IPM()
        {
            InfoResult LicenciaResult = LicenciarUsuario();
            if (!LicenciaResult.Sucesso)
            {
                return LicenciaResult;
            }

            InfoResult result = new InfoResult();
            result.Sucesso = false;
            var db = new DbNFSe();
            ItemResult<DataTable> switched = db.ConsultaDadosNFSeAutorizacaoAgrupada(this.LinkPrincipal);
            if (!switched.Sucesso)
            {
                return switched.ToInfoResult();
            }

            Action insistirNaoTransmitida = () =>
            {
                db.Update_Dados_Nota(
                    this.LinkPrincipal,
                    RpsStatus.Manter);
            };

            // Unlike the national flow, the description editor is always offered here, with no
            // project-mode bypass.
            bool Cancelar = EditaDescricao();
            if (Cancelar)
            {
                return new InfoResult() { Sucesso = false, Mensagem = "Emissão cancelada pelo usuário!" };
            }

            ItemResult<string> resultAutorizacao = this.autorizaNFSeXml(switched.Dados.Rows[0]);

            if (resultAutorizacao.Sucesso)
            {
                // The reply is treated as flat XML. Each field is pulled with StringFromTag, which
                // returns an empty string when a tag is missing.
                string codigo = StringFromTag(resultAutorizacao.Dados, "codigo");
                string nNFSe = StringFromTag(resultAutorizacao.Dados, "numero_nfse");
                string serie = StringFromTag(resultAutorizacao.Dados, "serie_nfse");
                string dhEmi = StringFromTag(resultAutorizacao.Dados, "data_nfse");
                string hEmi = StringFromTag(resultAutorizacao.Dados, "hora_nfse");
                string linkNFSe = StringFromTag(resultAutorizacao.Dados, "link_nfse");
                string cvAut = StringFromTag(resultAutorizacao.Dados, "cod_verificador_autenticidade");
                // Issuance is recognized by 00001 appearing anywhere in codigo. Replies without
                // codigo yield an empty string and go to the error branch.
                if (codigo.Contains("00001"))
                {
                    // The date and time tags must be in dd/MM/yyyy and HH:mm:ss. Any other form
                    // makes ParseExact throw out of this method.
                    DateTime emissao = DateTime.ParseExact(dhEmi + " " + hEmi, "dd/MM/yyyy HH:mm:ss", null);
                    string src = "";
                    // RpsStatus.Manter is written first, and the processed status with number,
                    // link, verification code and emission time follows in the next update.
                    insistirNaoTransmitida();
                    ShowMess("Atualizando dados da nota...");
                    result = db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada, Convert.ToInt32(nNFSe), this.LinkPrincipal.ToString(), cvAut, emissao, src);

                    try
                    {
                        // The XML file is named by the emission year and the number padded to 11
                        // digits. It holds the raw reply, not just an invoice element. Write
                        // failures are ignored.
                        var nXML = emissao.Year + nNFSe.PadLeft(11, '0');
                        var caminhoXml = GetCaminhoArquivoXml(nXML + ".xml");
                        if (!Directory.Exists(Path.GetDirectoryName(caminhoXml)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(caminhoXml));
                        }
                        File.WriteAllText(caminhoXml, resultAutorizacao.Dados);
                    }
                    catch (Exception)
                    {
                    }

                    result = new InfoResult() { Sucesso = true, Mensagem = "Nota autorizada com sucesso..." };
                }
                else
                {
                    // The error text is split at the first '-' only, so dashes inside the message
                    // survive. For example, "00045 - Item - x" gives code "00045" and message
                    // "Item - x". A code without '-', or a reply without codigo, keeps the whole
                    // reply as the message.
                    string[] tmp = codigo.Split(new char[] { '-' }, 2);
                    result.Sucesso = false;
                    result.Codigo = tmp[0].Trim();
                    result.Mensagem = (tmp.Length > 1 ? tmp[1] : resultAutorizacao.Dados).Trim();

                    // Code 00045 gets an extra hint about the service list code enabled with the
                    // city.
                    if (result.Codigo.Trim() == "00045")
                    {
                        result.Mensagem +=
                            Environment.NewLine + Environment.NewLine +
                            "Um ou mais serviços informados na nota podem estar configurados com um código de [Lista de Serviços] não habilitado junto a Prefeitura!";
                    }
                }
            }
            else
            {
                // Transport or upload failures arrive here with Sucesso false and are reported
                // with code 999 and the underlying message.
                result.Sucesso = false;
                result.Codigo = "999";
                result.Mensagem = string.Format("Erro não identificado: {0}", resultAutorizacao.Mensagem);
            }

            return result;
        }

        /// <summary>
        /// Returns the text between the first opening and the first closing tag of the given name,
        /// or an empty string. Both tags must be plain (no attributes), and the opening tag must
        /// not start at index 0. For &lt;r&gt;&lt;codigo&gt;7&lt;/codigo&gt;&lt;/r&gt;, idxStart is
        /// 3, start is 11, and length is (12 - 3) - 8 = 1, giving "7". Nested elements of the same
        /// name are not handled.
        /// </summary>
        private string StringFromTag(string xml, string tag)
        {
            var initTag = string.Format("<{0}>", tag);
            var endTag = string.Format("</{0}>", tag);
            int idxStart = xml.IndexOf(initTag);
            int idxEnd = xml.IndexOf(endTag);
            if (idxStart > 0 && idxEnd > 0 && idxStart < idxEnd)
            {
                int start = idxStart + initTag.Length;
                int length = (idxEnd - idxStart) - initTag.Length;
                return xml.Substring(start, length);
            }
            return String.Empty;
        }

        /// <summary>
        /// Sends the IPM XML for a row by writing it to a temporary file and uploading it. The
        /// BENTO_GONCALVES city uses a RestSharp multipart post with Basic authentication and a
        /// cidade header. Other cities use FtpUtil.HttpUploadFile with login and password as form
        /// fields. Sucesso only means no exception occurred, since the HTTP status is not
        /// inspected, and the caller judges the reply by its codigo tag.
        /// </summary>
        private ItemResult<string> autorizaNFSeXml(DataRow row)
        {
            ItemResult<string> ir = new ItemResult<string> { Sucesso = false };
            // A random file name in the temp folder keeps concurrent runs from sharing a file. The
            // file is deleted after the upload whether or not the upload succeeded.
            var localArq = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + ".xml";
            var xmldados = gerar_Xml_NFSe_Autorizacao(row);

            File.WriteAllText(localArq, xmldados);
            

            System.Collections.Specialized.NameValueCollection reqparm = new System.Collections.Specialized.NameValueCollection
            {
                { "login", IPM_LOGIN },
                { "senha", IPM_SENHA }
            };

            try
            {
                if (this.CodigoCidade == BENTO_GONCALVES)
                {
                    // The Basic credential is the Base64 of login, a colon and password in UTF-8,
                    // as the HTTP Basic scheme defines.
                    var encodedValue = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(IPM_LOGIN + ":" + IPM_SENHA));
                    encodedValue = "Basic " + encodedValue;

                    var client = new RestClient(IPM_URL);
                    var request = new RestRequest(Method.POST);

                    request.AddHeader("Content-Type", "multipart/form-data");
                    request.AddHeader("Authorization", encodedValue);
                    request.AddHeader("cidade", "bentogoncalves");
                    request.AlwaysMultipartFormData = true;
                    // The XML goes in the multipart field named s, while the FtpUtil path below
                    // uses f1. Each endpoint expects its own field name.
                    request.AddFile("s", localArq);

                    IRestResponse response = client.Execute(request);
                    ir.Dados = response.Content;
                    ir.Sucesso = true;

                } else
                {
                    ir.Dados = FtpUtil.HttpUploadFile(IPM_URL, localArq, "f1", "", reqparm);
                    ir.Sucesso = true;

                }

                

            } catch (Exception ex)
            {
                ir.Mensagem = string.Format(
                "Erro ao acessar o WebService: [{0}]\n{1}", IPM_URL, ex.Message);
            }

            try
            {
                // Deletion errors are ignored, so a locked temp file never turns a completed
                // upload into a failure.
                File.Delete(localArq);
            }
            catch (Exception ex)
            {
                
            }

            return ir;
        }

        /// <summary>
        /// Builds the IPM request document with LINQ to XML. The rps block is numbered by the link,
        /// the nf block holds totals, the prestador and tomador blocks hold the parties, and itens
        /// has one lista per service line. Amounts are formatted 0.00 in the current culture, and
        /// the fixed zero fields use a comma. Unlike the national builder, names are not stripped
        /// of accents here.
        /// </summary>
        private string gerar_Xml_NFSe_Autorizacao(DataRow row)
        {
            string vlrServico = string.Format("{0:0.00}", row["Valor"]);
            string vlrDeducoes = "0,00";
            string vlrIRRF = "0,00";
            string vlrINSS = "0,00";
            string vlrCSL = "0,00";
            string vlrRPS = "0,00";
            string vlrPIS = "0,00";
            string vlrCOFINS = "0,00";

            string tomadortipo = null;
            string tomadorcpfcnpj = null;

            // A customer with a CNPJ is sent as tipo J with that number. Otherwise Cic is sent as
            // tipo F.
            if (!string.IsNullOrEmpty(row["CNPJ"].ToString()))
            {
                tomadorcpfcnpj = row["CNPJ"].ToString();
                tomadortipo = "J";
            }
            else
            {
                tomadorcpfcnpj = row["Cic"].ToString();
                tomadortipo = "F";
            }

            string tomadoremail = row["Email"].ToString();
            string tomadorcidade = row["Codigo_Cidade"].ToString();
            string tomadorbairro = row["Bairro"].ToString();
            string tomadorendcep = StringUtil.SomenteNumeros(row["Cep"].ToString());
            string tomadorendlogg = StringUtil.SemAcentos(row["Endereco_Logradouro"].ToString());
            string tomadorenderc = StringUtil.SemAcentos(row["Endereco_Complemento"].ToString());
            string tomadornomerazao = row["Nome"].ToString();
            string tomadornomefantasia = row["Fantasia"].ToString();
            if (string.IsNullOrEmpty(tomadornomefantasia))
            {
                tomadornomefantasia = tomadornomerazao;
            }

            string telefonetomador = "";
            // The landline is preferred and the mobile is used when no landline number comes back.
            // The result is split into area code and number below.
            string tomadorendddfone = GetSomentoUmTelefone(row["Telefone"].ToString(), false, false);
            if (string.IsNullOrEmpty(tomadorendddfone))
            {
                tomadorendddfone = GetSomentoUmTelefone(row["Celular"].ToString(), false, false);
            }

            // Ten digits become a zero-prefixed two-digit area code plus eight digits: 1122223333
            // gives 011 and 22223333. Eleven digits already starting with 0 are split three plus
            // eight. Other eleven-digit numbers become 0 plus two digits and nine digits. Any
            // other length clears both fields.
            if (tomadorendddfone.Length == 10)
            {
                telefonetomador = "0" + tomadorendddfone.Substring(0, 2);
                tomadorendddfone = tomadorendddfone.Substring(2, 8);
            }
            else if (tomadorendddfone.Length == 11)
            {
                if (tomadorendddfone.StartsWith("0"))
                {
                    telefonetomador = tomadorendddfone.Substring(0, 3);
                    tomadorendddfone = tomadorendddfone.Substring(3, 8);
                }
                else
                {
                    telefonetomador = "0" + tomadorendddfone.Substring(0, 2);
                    tomadorendddfone = tomadorendddfone.Substring(2, 9);
                }
            }
            else
            {
                telefonetomador = "";
                tomadorendddfone = "";
            }

            // Every item uses the fixed IPM_CODIGO as the place of service.
            string cploccodloc = IPM_CODIGO;
            // Used only when the note has no service lines: the formatted list code is reduced to
            // digits.
            string cplocItemListaServico = StringUtil.SomenteNumeros(FormatarServicoLista(row["Lista_Servico"].ToString()));
            string strdescrprodutoServico = StringUtil.SemAcentos(row["Descricao"].ToString());
            string strCIDDISPONIVELISSQN = "0,00";
            // strCIDDISPONIVELIR is never reassigned, so situacao_tributaria is always 00 and
            // tributa_municipio_prestador is always S.
            string strCIDDISPONIVELIR = "00";
            string datetimeEmissaoNfs = string.Format("{0:dd/MM/yyyy}", row["Dia"]);
            string timeEmissaoNfs = string.Format("{0:HH:mm:ss}", row["Dia"]);


            // The note's ISS rate replaces the 0,00 default only when it is above zero. This rate
            // applies only to the single-item fallback below.
            if (toDecimal(row["Aliquota_ISS"]) > 0)
            {
                strCIDDISPONIVELISSQN = string.Format("{0:0.00}", row["Aliquota_ISS"]);
            }
            List<object> itens = new List<object>();


            DataTable switched = new Db.DbNFSe().ConsultaDadosEmissaoServicosIPM(Convert.ToInt32(row["Link"]));

            if ((switched != null) && (switched.Rows.Count > 0))
            {
                // The grouped note row holds only its first service list's sum; the note total is
                // the sum of every list.
                vlrServico = string.Format("{0:0.00}", switched.Rows.Cast<DataRow>().Sum(r => toDecimal(r["Total"])));

                // Each service line becomes its own lista element with its code, description, ISS
                // rate and Total. valor_total above is the sum of those Totals.
                foreach (DataRow rdue in switched.Rows)

                {
                    itens.Add(new XElement("lista",
                    new XElement("codigo_local_prestacao_servico", cploccodloc),
                    new XElement("codigo_item_lista_servico", rdue["Codigo"].ToString()),
                    new XElement("descritivo", rdue["descritivo"].ToString()),
                    new XElement("aliquota_item_lista_servico", string.Format("{0:0.00}", toDecimal(rdue["AliquotaISS"]))),
                    new XElement("situacao_tributaria", strCIDDISPONIVELIR),
                    new XElement("valor_tributavel", string.Format("{0:0.00}", toDecimal(rdue["Total"]))),
                    new XElement("valor_deducao", "0,00"),
                    new XElement("valor_issrf", "0,00"),
                    new XElement("tributa_municipio_prestador", (strCIDDISPONIVELIR.Equals("00") ? "S" : "T")),
                    new XElement("unidade_codigo", ""),
                    new XElement("unidade_quantidade", ""),
                    new XElement("unidade_valor_unitario", "")));
                }
            } else
            {
                // Without service lines, one item is built from the note row itself, using the
                // formatted list code, description, ISS rate and note value.
                itens.Add(new XElement("lista",
                    new XElement("codigo_local_prestacao_servico", cploccodloc),
                    new XElement("codigo_item_lista_servico", cplocItemListaServico),
                    new XElement("descritivo", strdescrprodutoServico),
                    new XElement("aliquota_item_lista_servico", strCIDDISPONIVELISSQN),
                    new XElement("situacao_tributaria", strCIDDISPONIVELIR),
                    new XElement("valor_tributavel", vlrServico),
                    new XElement("valor_deducao", "0,00"),
                    new XElement("valor_issrf", "0,00"),
                    new XElement("tributa_municipio_prestador", (strCIDDISPONIVELIR.Equals("00") ? "S" : "T")),
                    new XElement("unidade_codigo", ""),
                    new XElement("unidade_quantidade", ""),
                    new XElement("unidade_valor_unitario", "")));
            }


            var xDeclaration = new XDeclaration("1.0", "utf-8", "yes");
            // The RPS is numbered by the link, with series 1 and the note's date and time. The
            // provider is the licence CNPJ and CodigoCidade. The customer's residential and fax
            // fields are sent empty.
            var xElement = new XDocument(xDeclaration,
                new XElement("nfse",
                    new XElement("rps",
                        new XElement("nro_recibo_provisorio", LinkPrincipal.ToString()),
                        new XElement("serie_recibo_provisorio", "1"),
                        new XElement("data_emissao_recibo_provisorio", datetimeEmissaoNfs),
                        new XElement("hora_emissao_recibo_provisorio", timeEmissaoNfs)),

                    new XElement("nf",
                        new XElement("valor_total", vlrServico),
                        new XElement("valor_desconto", vlrDeducoes),
                        new XElement("valor_ir", vlrIRRF),
                        new XElement("valor_inss", vlrINSS),
                        new XElement("valor_contribuicao_social", vlrCSL),
                        new XElement("valor_rps", vlrRPS),
                        new XElement("valor_pis", vlrPIS),
                        new XElement("valor_cofins", vlrCOFINS),
                        new XElement("observacao", "")),


                    new XElement("prestador",
                        new XElement("cpfcnpj", Program.Lic.CNPJ),
                        new XElement("cidade", CodigoCidade.ToString())),

                    new XElement("tomador",
                        new XElement("tipo", tomadortipo),
                        new XElement("cpfcnpj", tomadorcpfcnpj),
                        new XElement("ie", ""),
                        new XElement("nome_razao_social", tomadornomerazao),
                        new XElement("sobrenome_nome_fantasia", tomadornomefantasia),
                        new XElement("logradouro", tomadorendlogg),
                        new XElement("email", tomadoremail),
                        new XElement("complemento", tomadorenderc),
                        new XElement("ponto_referencia", ""),
                        new XElement("bairro", tomadorbairro),
                        new XElement("cidade", tomadorcidade),
                        new XElement("cep", tomadorendcep),

                        new XElement("ddd_fone_comercial", telefonetomador),
                        new XElement("fone_comercial", tomadorendddfone),

                        new XElement("ddd_fone_residencial", ""),
                        new XElement("fone_residencial", ""),

                        new XElement("ddd_fax", ""),
                        new XElement("fone_fax", "")),

                    new XElement("itens", itens.ToArray())

                )
            );

            // XDocument.ToString omits the XML declaration, so the declaration is written first
            // and the document text follows on a new line.
            return xElement.Declaration + Environment.NewLine + xElement;

        }

        /// <summary>
        /// Issues a note through the Thema service and then asks for the finished invoice by RPS.
        /// In project mode FormHomologacao chooses between real processing, a test run, or
        /// cancelling. Processing initializes the certificate, composes and signs the lot, then
        /// sends it with AutorizarThema. A test run composes without signing and calls
        /// ExecutaServicoTestes. Both paths then query the invoice and store its number,
        /// verification code, emission date and ISS.
        /// </summary>
        private InfoResult Processar_NotaNaoTransmitida_SINCRONO_Thema() //Esteio e Montenegro
        {
            var db = new DbNFSe();
            Action insistirNaoTransmitida = () => { db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.Manter); };
            var result = new InfoResult { Sucesso = false };
            bool Cancelar = false;
            using (var service = new NFSeService(this.CodigoCidade, this.Modo))
            {
                ItemResult<Garlavel.XMLThema.EnviarLoteRpsEnvio> comporResult = null; ItemResult<Garlavel.XMLThema.EnviarLoteRpsResposta> executeResult = null;
                string xmlResult = null;
                var tipoAcao = FormHomologacao.Acoes.Processar;
                if (Garlavel.Program.IsProject)
                {
                    tipoAcao = new FormHomologacao().Testes(FormStatus.GetOwnerForm());
                }
                if (tipoAcao == FormHomologacao.Acoes.Processar)
                {
                    // Certificate failure is stored as the note's error text and returned before
                    // any XML is built.
                    if (!service.InicializarCertificado().Sucesso)
                    {
                        result.Codigo = service.InicializaResult.Codigo;
                        result.Mensagem = service.InicializaResult.Mensagem;
                        result.Sucesso = service.InicializaResult.Sucesso;
                        db.Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                        ShowMess("Erro ao selecionar o certificado...");
                        return result;
                    }
                    ShowMess("Gerando xml para autorização...");

                    // EditaDescricao returns true on cancel. A cancel becomes a failed compose
                    // result so it goes through the same not-processed handling as a build error.
                    Cancelar = EditaDescricao();

                    string comporXmlResult = null;
                    if (Cancelar)
                    {
                        comporResult = new ItemResult<Garlavel.XMLThema.EnviarLoteRpsEnvio>() { Sucesso = false, Mensagem = "Emissão cancelada pelo usuário!" };
                    }
                    else
                    {
                        try
                        {
                            ShowMess("Assinando xml para autorização...");
                            // comporNfseEnvio_Thema fills comporXmlResult with the signed XML
                            // through the ref parameter. That exact text is what AutorizarThema
                            // sends below.
                            comporResult = comporNfseEnvio_Thema(service, ref comporXmlResult);
                            ShowMess("Xml assinado...");
                        }
                        catch (Exception ex)
                        {
                            // Any exception while composing or signing is turned into a failed
                            // result with the full exception text, so the note is marked as not
                            // processed instead of crashing.
                            comporResult = new ItemResult<Garlavel.XMLThema.EnviarLoteRpsEnvio>() { Sucesso = false, Mensagem = "Erro ao compor XML: " + ex.ToString() };
                        }
                    }
                    // A failed compose marks the RPS as not processed and saves the message as the
                    // note's error before returning.
                    if (!comporResult.Sucesso)
                    {
                        db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.RPS_NaoProcessado);
                        db.Update_NFSe_Erro(this.LinkPrincipal, comporResult.ToString());
                        return comporResult.ToInfoResult();
                    }
                    ShowMess("Autorizando nota...");
                    executeResult = service.AutorizarThema(comporXmlResult, out xmlResult);
                }
                else if (tipoAcao == FormHomologacao.Acoes.Testes)
                {

                    Cancelar = EditaDescricao();
                    if (Cancelar)
                    {
                        comporResult = new ItemResult<Garlavel.XMLThema.EnviarLoteRpsEnvio>() { Sucesso = false, Mensagem = "Emissão cancelada pelo usuário!" };
                    }
                    else
                    {
                        string comporXmlResult = null;
                        // The test path composes with producao false, so the lot is neither
                        // schema-checked nor signed.
                        comporResult = comporNfseEnvio_Thema(service, ref comporXmlResult, false);
                    }
                    if (!comporResult.Sucesso)
                    {
                        db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.RPS_NaoProcessado);
                        db.Update_NFSe_Erro(this.LinkPrincipal, comporResult.ToString());
                        return comporResult.ToInfoResult();
                    }
                    executeResult = service.ExecutaServicoTestes(comporResult.Dados, out xmlResult);
                    // In the test path the note is marked processed right after the test call,
                    // before the reply is checked.
                    db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada);
                }
                else
                {
                    return new InfoResult { Sucesso = false, Mensagem = "Ação cancelada!" };
                }
                if (executeResult != null && executeResult.Sucesso)
                {
                    // The send reply is not read for the invoice. A second query by RPS, using the
                    // provider and identification from the composed lot, fetches the CompNfse.
                    var consNfseRpsEnvio = new Garlavel.XMLThema.ConsultarNfseRpsEnvio();
                    consNfseRpsEnvio.Prestador = comporResult.Dados.LoteRps.ListaRps[0].InfRps.Prestador;
                    consNfseRpsEnvio.IdentificacaoRps = comporResult.Dados.LoteRps.ListaRps[0].InfRps.IdentificacaoRps;

                    xmlResult = null;
                    var consultaNfseRpsResult = service.ExecutaServico(consNfseRpsEnvio, out xmlResult);
                    if (consultaNfseRpsResult != null && consultaNfseRpsResult.Sucesso && consultaNfseRpsResult.Dados.Item is Garlavel.XMLThema.tcCompNfse)
                    {
                        // RpsStatus.Manter is written first, and the processed status with the
                        // invoice data follows.
                        insistirNaoTransmitida();
                        Garlavel.XMLThema.tcCompNfse compNfse = (Garlavel.XMLThema.tcCompNfse)consultaNfseRpsResult.Dados.Item;
                        string strNFSe = compNfse.Nfse.InfNfse.Numero;
                        // The first four characters of the invoice number are dropped and the rest
                        // is parsed. For a number like ABCD000123 the stored number is 123. The
                        // four-character prefix is reused in the file name below.
                        int nNFSe = int.Parse(strNFSe.Substring(4, strNFSe.Length - 4));
                        ShowMess("Atualizando dados da nota...");
                        // The third entry of the send reply's Items is stored as the protocol. The
                        // verification code and emission date come from the queried invoice.
                        result = db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada, nNFSe,
                            executeResult.Dados.Items[2].ToString(), compNfse.Nfse.InfNfse.CodigoVerificacao, compNfse.Nfse.InfNfse.DataEmissao);

                        // The returned rate is multiplied by 100 before storage, which matches
                        // comporNfseEnvio_Thema dividing the stored rate by 100 when sending: 0.05
                        // is stored as 5.
                        db.Update_NFSe_ISS(this.LinkPrincipal, (compNfse.Nfse.InfNfse.Servico.Valores.Aliquota * 100), compNfse.Nfse.InfNfse.Servico.Valores.ValorIss);

                        try
                        {
                            // The file name is the four-character prefix followed by the number
                            // padded to 11 digits.
                            var caminhoXml = GetCaminhoArquivoXml(string.Format("{0}{1:00000000000}.xml", strNFSe.Substring(0, 4), nNFSe));
                            if (!Directory.Exists(Path.GetDirectoryName(caminhoXml)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(caminhoXml));
                            }
                            // Only the first CompNfse element of the reply is kept, written as its
                            // own document with a UTF-8 declaration. A reply without that element
                            // saves nothing, and write errors are ignored.
                            var doc = new XmlDocument(); doc.LoadXml(xmlResult);
                            var compNodes = doc.GetElementsByTagName("CompNfse");
                            if (compNodes.Count > 0)
                            {
                                doc.LoadXml(compNodes[0].OuterXml);
                                doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "UTF-8", null), doc.DocumentElement);
                                doc.Save(caminhoXml);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        result = new InfoResult { Sucesso = true, Mensagem = "Nota autorizada com sucesso..." };
                    }
                    else
                    {
                        // A failed query is sorted by what came back. No data gives the raw query
                        // result. A message list gives its first message. A lot message list also
                        // records the error on the note. Anything else marks the RPS as not
                        // processed and copies the query's code and message.
                        if (consultaNfseRpsResult.Dados == null)
                        {
                            result = consultaNfseRpsResult.ToInfoResult();
                        }
                        else if (consultaNfseRpsResult.Dados.Item is Garlavel.XMLThema.ListaMensagemRetorno)
                        {
                            var det = consultaNfseRpsResult.Dados.Item as Garlavel.XMLThema.ListaMensagemRetorno;
                            result = new InfoResult() { Codigo = det.MensagemRetorno[0].Codigo, Mensagem = det.MensagemRetorno[0].Mensagem, Sucesso = false };
                        }
                        else if (consultaNfseRpsResult.Dados.Item is Garlavel.XMLThema.ListaMensagemRetornoLote)
                        {
                            var det = consultaNfseRpsResult.Dados.Item as Garlavel.XMLThema.ListaMensagemRetornoLote;
                            result = new InfoResult() { Codigo = det.MensagemRetorno[0].Codigo, Mensagem = det.MensagemRetorno[0].Mensagem, Sucesso = false };
                            db.Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                        }
                        else
                        {
                            db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.RPS_NaoProcessado);
                            result.Codigo = consultaNfseRpsResult.Codigo;
                            result.Mensagem = consultaNfseRpsResult.Mensagem;
                            result.Sucesso = consultaNfseRpsResult.Sucesso;
                        }
                    }
                }
                else
                {
                    // A failed send marks the RPS as not processed and copies the send result's
                    // code, message and flag.
                    db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.RPS_NaoProcessado);
                    result.Codigo = executeResult.Codigo;
                    result.Mensagem = executeResult.Mensagem;
                    result.Sucesso = executeResult.Sucesso;
                }
            }


            // The status bar shows the outcome for every path that reaches this point, including
            // errors from the query step.
            if (result.Sucesso)
            {
                ShowMess("Nota autorizada com sucesso...");
            }
            else
            {
                ShowMess("Nota não autorizada.");
            }
            return result;
        }

        /// <summary>
        /// Recovers a note that was sent earlier but left with errors. It runs only when
        /// Teste_NotaTransmitidaComErros reports that state. It rebuilds the status query from the
        /// stored protocol, polls the lot status, and when the lot is done fetches and stores the
        /// invoice. If the test is false, a failed result with no message is returned.
        /// </summary>
        private InfoResult Processar_NotaTransmitidaComErros_Thema()
        {

            var result = new InfoResult { Sucesso = false };

            if (new DbNFSe().Teste_NotaTransmitidaComErros(this.LinkPrincipal))
            {
                Action insistirNaoTransmitida = () => { new DbNFSe().Update_Dados_Nota(this.LinkPrincipal, RpsStatus.Manter); };
                using (var service = new NFSeService(this.CodigoCidade, this.Modo))
                {


                    #region Consulta Situação do Lote

                    // This path reads InicializaResult without calling InicializarCertificado, so
                    // it depends on the NFSeService constructor having initialized the
                    // certificate.
                    if (!service.InicializaResult.Sucesso)
                    {
                        result.Codigo = service.InicializaResult.Codigo;
                        result.Mensagem = service.InicializaResult.Mensagem;
                        result.Sucesso = service.InicializaResult.Sucesso;
                        new DbNFSe().Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                        ShowMess("Erro ao selecionar o certificado...");
                        return result;
                    }
                    string xmlResult = null;
                    // comporConsSitLote_Thema returns null when the note cannot be read. In that
                    // case the polling call and the property reads on consSitLoteEnvio below
                    // throw.
                    var consSitLoteEnvio = comporConsSitLote_Thema();

                    var resultConsulta = Processar_ConsultaSituacaoLote_Thema(service, consSitLoteEnvio, out xmlResult);
                    if (resultConsulta.Sucesso)
                    {
                        // The lot query reuses the provider and protocol from the status query, so
                        // both calls refer to the same lot.
                        result = Processar_ConsultarLoteRpsEnvio_Thema(service, new Garlavel.XMLThema.ConsultarLoteRpsEnvio()
                        {
                            Prestador = consSitLoteEnvio.Prestador,
                            Protocolo = consSitLoteEnvio.Protocolo
                        }, out xmlResult);
                    }
                    else
                    {
                        result = resultConsulta.ToInfoResult();
                    }
                    #endregion

                }
            }

            return result;
        }

        /// <summary>
        /// Fetches a lot by protocol and applies the reply to the note. Message lists are saved as
        /// the note's error, and the note gets RpsStatus.Manter. An invoice list clears the error,
        /// stores ISS, emission date and the XML, then marks the note as processed. The object
        /// parameter is cast with as, so any other type becomes null.
        /// </summary>
        private InfoResult Processar_ConsultarLoteRpsEnvio_Thema(NFSeService service, object loteRpsEnvio, out string xmlResult)
        {
            var consLoteEnvio = loteRpsEnvio as Garlavel.XMLThema.ConsultarLoteRpsEnvio;
            var result = new InfoResult { Sucesso = false };
            var dbDatabase = new DbNFSe();
            Action insistirNaoTransmitida = () => { dbDatabase.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.Manter); };
            xmlResult = null;

            ShowMess("Buscando informações da nota...");
            var consLote = service.ExecutaServico(consLoteEnvio, out xmlResult);

            if (consLote.Sucesso)
            {
                if (consLote.Dados.Item is Garlavel.XMLThema.ListaMensagemRetorno)
                {
                    // Only the first returned message is kept. An empty list yields the generic
                    // ERRO WS result.
                    Garlavel.XMLThema.tcMensagemRetorno[] mensagems = ((Garlavel.XMLThema.ListaMensagemRetorno)consLote.Dados.Item).MensagemRetorno;
                    if (mensagems.Length > 0)
                    {
                        result = new InfoResult() { Sucesso = false, Codigo = mensagems[0].Codigo, Mensagem = mensagems[0].Mensagem };
                    }
                    else
                    {
                        result = new InfoResult() { Sucesso = false, Codigo = "ERRO WS", Mensagem = "Erro desconhecido" };
                    }
                    dbDatabase.Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                    insistirNaoTransmitida();
                }
                else if (consLote.Dados.Item is Garlavel.XMLThema.ListaMensagemRetornoLote)
                {
                    // Every lot message is kept as "code - message", one per line after a fixed
                    // header, so the user sees all inconsistencies at once.
                    var errors = (consLote.Dados.Item as Garlavel.XMLThema.ListaMensagemRetornoLote).MensagemRetorno
                                                    .Select(item => string.Format("{0} - {1}", item.Codigo, item.Mensagem))
                                                    .ToArray();
                    result.Mensagem = string.Format("Inconsistência nos dados da nota:\n    {0}", string.Join("\n    ", errors.ToArray()));
                    result.Codigo = "Inconsistências";
                    result.Sucesso = false;

                    dbDatabase.Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                    insistirNaoTransmitida();
                }
                else if (consLote.Dados.Item is Garlavel.XMLThema.ConsultarLoteRpsRespostaListaNfse)
                {
                    // Only the first invoice in the list is used. The error is cleared before the
                    // ISS and emission updates so a stale message does not remain.
                    var compNfse = ((Garlavel.XMLThema.ConsultarLoteRpsRespostaListaNfse)consLote.Dados.Item).CompNfse[0];
                    dbDatabase.Update_NFSe_Erro(this.LinkPrincipal, null);
                    dbDatabase.Update_NFSe_ISS(this.LinkPrincipal, (compNfse.Nfse.InfNfse.Servico.Valores.Aliquota * 100), compNfse.Nfse.InfNfse.Servico.Valores.ValorIss);
                    dbDatabase.Update_NFSe_Emissao(this.LinkPrincipal, compNfse.Nfse.InfNfse.DataEmissao);
                    // As in the send flow, the first four characters of Numero are dropped before
                    // parsing and reused as the file name prefix.
                    int numNFSe = int.Parse(compNfse.Nfse.InfNfse.Numero.Substring(4, compNfse.Nfse.InfNfse.Numero.Length - 4));
                    try
                    {
                        var caminhoXml = GetCaminhoArquivoXml(string.Format("{0}{1:00000000000}.xml", compNfse.Nfse.InfNfse.Numero.Substring(0, 4), numNFSe));
                        if (!Directory.Exists(Path.GetDirectoryName(caminhoXml)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(caminhoXml));
                        }
                        var doc = new XmlDocument(); doc.LoadXml(xmlResult);
                        var compNodes = doc.GetElementsByTagName("CompNfse");
                        if(compNodes.Count > 0)
                        {
                            doc.LoadXml(compNodes[0].OuterXml);
                            doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "UTF-8", null), doc.DocumentElement);
                            doc.Save(caminhoXml);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // The protocol from the query is stored with the number and verification code.
                    // This update's result is what the method returns.
                    result = dbDatabase.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada, numNFSe, consLoteEnvio.Protocolo, compNfse.Nfse.InfNfse.CodigoVerificacao);
                }
            }
            else
            {
                result = consLote.ToInfoResult();
            }
            return result;
        }

        /// <summary>
        /// Builds the Thema lot for the current link, validates it and, in production, signs it. It
        /// reads the note with ConsultaDadosNFSeAutorizacao and checks required fields with
        /// validarCamposNota. The RPS carries provider, customer, service and values. A
        /// substitution block is added when LinkSecundario names an existing link. The signed XML
        /// is returned through xmlAssinadoResult and also parsed back into ir.Dados.
        /// </summary>
        private ItemResult<Garlavel.XMLThema.EnviarLoteRpsEnvio> comporNfseEnvio_Thema(NFSeService service, ref string xmlAssinadoResult, bool producao = true)
        {
            ItemResult<Garlavel.XMLThema.EnviarLoteRpsEnvio> ir = new ItemResult<Garlavel.XMLThema.EnviarLoteRpsEnvio>();
            ir.Sucesso = true;
            xmlAssinadoResult = null;
            string urlSchemaFile = GetCaminhoArquivoXSD();
            if (!File.Exists(urlSchemaFile))
            {
                ir.Codigo = "ERRO-SCHEMA";
                ir.Mensagem = string.Format(
                    "Arquivo de Schema da NFS-e ({0}) não foi encontrado.",
                    Path.GetFullPath(urlSchemaFile));
                ir.Sucesso = false;
                return ir;
            }
            Garlavel.XMLThema.EnviarLoteRpsEnvio envio = new Garlavel.XMLThema.EnviarLoteRpsEnvio();
            ir.Dados = envio;
            var dbDatabase = new DbNFSe();
            // The operation nature comes from the first two digits of the note type. For a type
            // starting 12.34, the first five characters 12.34 give digits 1234 and the nature 12.
            // Two digits always fit in an sbyte. A type shorter than five characters, or one
            // without two digits, keeps 0 and takes the configured default below.
            sbyte naturezaOperacao = 0;
            string tipoNota = dbDatabase.ConsultaTipoNota(this.LinkPrincipal);
            if (tipoNota.Length >= 5)
            {
                tipoNota = StringUtil.SomenteNumeros(tipoNota.Substring(0, 5));
                if (tipoNota.Length >= 2)
                {
                    naturezaOperacao = Convert.ToSByte(tipoNota.Substring(0, 2));
                }
            }
            if (naturezaOperacao == 0)
            {
                if (Config.Atual.SimplesNacional)
                {
                    naturezaOperacao = 69;
                }
                else
                {
                    naturezaOperacao = 59;
                }
            }
            ItemResult<DataTable> switched = dbDatabase.ConsultaDadosNFSeAutorizacao(this.LinkPrincipal, producao);
            // No rows counts as a failure. The message set here is not copied to ir, which carries
            // only the ERRO-DB code.
            if (switched.Dados.Rows.Count == 0) { switched.Mensagem = "Link não encontrado na base de dados."; switched.Sucesso = false; }
            if (switched.Sucesso)
            {
                DataRow row = switched.Dados.Rows[0];
                var resultValidar = validarCamposNota(row);
                if (resultValidar.Sucesso)
                {
                    Garlavel.XMLThema.tcRps rps = new Garlavel.XMLThema.tcRps();
                    envio.LoteRps = new Garlavel.XMLThema.tcLoteRps();
                    envio.LoteRps.versao = "1.00";
                    envio.LoteRps.Cnpj = Program.Lic.CNPJ;
                    envio.LoteRps.NumeroLote = this.LinkPrincipal.ToString();
                    envio.LoteRps.InscricaoMunicipal = StringUtil.SomenteNumeros(row["UN_InscricaoMunicipal"].ToString());
                    envio.LoteRps.QuantidadeRps = 1;
                    envio.LoteRps.ListaRps = new Garlavel.XMLThema.tcRps[] { rps };

                    rps.InfRps = new Garlavel.XMLThema.tcInfRps();
                    // The RPS element id is R followed by the link. Lot number and RPS number are
                    // the link as well, so each note is its own one-RPS lot.
                    rps.InfRps.id = "R" + this.LinkPrincipal;
                    rps.InfRps.OptanteSimplesNacional = (sbyte)((Config.Atual.SimplesNacional) ? (sbyte)1 : (sbyte)2);
                    rps.InfRps.Status = 1;
                    rps.InfRps.DataEmissao = row.Field<DateTime>("Dia");
                    rps.InfRps.Prestador = new Garlavel.XMLThema.tcIdentificacaoPrestador();
                    rps.InfRps.Prestador.Cnpj = Program.Lic.CNPJ;
                    rps.InfRps.Prestador.InscricaoMunicipal = StringUtil.SomenteNumeros(row["UN_InscricaoMunicipal"].ToString());
                    // The provider phone comes from the note's company phone and falls back to the
                    // licence phone.
                    rps.InfRps.Prestador.Telefone = Servico.GetSomentoUmTelefone(row["UN_Telefone"].ToString(), false, false);
                    if (string.IsNullOrEmpty(rps.InfRps.Prestador.Telefone))
                    {
                        rps.InfRps.Prestador.Telefone = Servico.GetSomentoUmTelefone(Program.Lic.Telefone, false, false);
                    }
                    rps.InfRps.Prestador.Email = row["UN_Email"].ToString();
                    rps.InfRps.IncentivadorCultural = 2;
                    rps.InfRps.NaturezaOperacao = 1;

                    rps.InfRps.RegimeEspecialTributacao = 6;

                    rps.InfRps.RegimeEspecialTributacaoSpecified = true;

                    rps.InfRps.IdentificacaoRps = new Garlavel.XMLThema.tcIdentificacaoRps();
                    rps.InfRps.IdentificacaoRps.Numero = this.LinkPrincipal.ToString();
                    rps.InfRps.IdentificacaoRps.Serie = "A";
                    rps.InfRps.IdentificacaoRps.Tipo = 1;
                    rps.InfRps.Tomador = new Garlavel.XMLThema.tcDadosTomador();
                    rps.InfRps.Tomador.Endereco = new Garlavel.XMLThema.tcEndereco();


                    // An unidentified customer gets a fixed placeholder name and address in the
                    // configured city with CEP 0, and no identification element is created.
                    if (IsClienteNaoIdentificado(this.LinkPrincipal))
                    {
                        rps.InfRps.Tomador.RazaoSocial = "NAO INFORMADO";

                        rps.InfRps.Tomador.Endereco.Endereco = "-";
                        rps.InfRps.Tomador.Endereco.Bairro = "-";
                        rps.InfRps.Tomador.Endereco.CodigoMunicipio = this.CodigoCidade;
                        rps.InfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                        rps.InfRps.Tomador.Endereco.Cep = 0;
                        rps.InfRps.Tomador.Endereco.CepSpecified = true;
                        rps.InfRps.Tomador.Endereco.Uf = "RS";
                        rps.InfRps.Tomador.Endereco.Numero = "-";
                        rps.InfRps.Tomador.Endereco.Complemento = "-";
                    }
                    else
                    {
                        rps.InfRps.Tomador.Endereco.Endereco = StringUtil.SemAcentos(row["Endereco_Logradouro"].ToString());
                        rps.InfRps.Tomador.Endereco.Bairro = StringUtil.SemAcentos(row["Bairro"].ToString());
                        // City code and CEP are reduced to digits and parsed. A value with no
                        // digits makes int.Parse throw out of this method.
                        if (!string.IsNullOrEmpty(row["Codigo_Cidade"].ToString()))
                        {
                            rps.InfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(StringUtil.SomenteNumeros(row["Codigo_Cidade"].ToString()));
                            rps.InfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                        }
                        if (!string.IsNullOrEmpty(row["Cep"].ToString()))
                        {
                            rps.InfRps.Tomador.Endereco.Cep = int.Parse(StringUtil.SomenteNumeros(row["Cep"].ToString()));
                            rps.InfRps.Tomador.Endereco.CepSpecified = true;
                        }
                        rps.InfRps.Tomador.Endereco.Uf = row["Uf"].ToString();
                        rps.InfRps.Tomador.Endereco.Numero = row["Endereco_Numero"].ToString();
                        // An empty complement is sent as a dot.
                        rps.InfRps.Tomador.Endereco.Complemento = (row["Endereco_Complemento"].ToString() == string.Empty) ? "." : StringUtil.SemAcentos(row["Endereco_Complemento"].ToString());

                        rps.InfRps.Tomador.RazaoSocial = StringUtil.SemAcentos(row["Nome"].ToString());

                        // Contact data is written only when the customer has an email and at least
                        // one phone reduces to 10 or more characters. The landline is used
                        // whenever Telefone is non-empty, even if only the mobile reached 10
                        // characters.
                        if (!string.IsNullOrEmpty(row["Email"].ToString()))
                            if (Servico.GetSomentoUmTelefone(row["Telefone"].ToString(), false, false).Length >= 10
                                || Servico.GetSomentoUmTelefone(row["Celular"].ToString(), false, false).Length >= 10)
                            {
                                rps.InfRps.Tomador.Contato = new Garlavel.XMLThema.tcContato();
                                rps.InfRps.Tomador.Contato.Email = row["Email"].ToString();
                                if (string.IsNullOrEmpty(row["Telefone"].ToString()))
                                {
                                    rps.InfRps.Tomador.Contato.Telefone = Servico.GetSomentoUmTelefone(row["Celular"].ToString(), false, false);
                                }
                                else
                                {
                                    rps.InfRps.Tomador.Contato.Telefone = Servico.GetSomentoUmTelefone(row["Telefone"].ToString(), false, false);
                                }
                            }

                        // Empty address parts get defaults: UF RS, a dash for street, district and
                        // number, the licence CEP, and ESTEIO as the city code.
                        if (string.IsNullOrEmpty(rps.InfRps.Tomador.Endereco.Uf))
                        {
                            rps.InfRps.Tomador.Endereco.Uf = "RS";
                        }
                        if (string.IsNullOrEmpty(rps.InfRps.Tomador.Endereco.Endereco))
                        {
                            rps.InfRps.Tomador.Endereco.Endereco = "-";
                        }
                        if (string.IsNullOrEmpty(rps.InfRps.Tomador.Endereco.Bairro))
                        {
                            rps.InfRps.Tomador.Endereco.Bairro = "-";
                        }
                        if (string.IsNullOrEmpty(rps.InfRps.Tomador.Endereco.Numero))
                        {
                            rps.InfRps.Tomador.Endereco.Numero = "-";
                        }
                        if (rps.InfRps.Tomador.Endereco.Cep == 0)
                        {
                            rps.InfRps.Tomador.Endereco.Cep = int.Parse(StringUtil.SomenteNumeros(Program.Lic.CEP));
                            rps.InfRps.Tomador.Endereco.CepSpecified = true;
                        }
                        if (rps.InfRps.Tomador.Endereco.CodigoMunicipio == 0)
                        {
                            rps.InfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                            rps.InfRps.Tomador.Endereco.CodigoMunicipio = ESTEIO;
                        }
                        rps.InfRps.Tomador.IdentificacaoTomador = new Garlavel.XMLThema.tcIdentificacaoTomador();
                        rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj = new Garlavel.XMLThema.tcCpfCnpj();
                        if (!string.IsNullOrEmpty(row["CNPJ"].ToString()))
                        {
                            rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = row["CNPJ"].ToString();
                            rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        }
                        else
                        {
                            rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = row["Cic"].ToString();
                            rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        }
                        // An RG value containing IM is taken as a municipal registration, and its
                        // digits are sent in that element.
                        if (row["RG"].ToString().ToUpper().Contains("IM"))
                        {
                            rps.InfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = StringUtil.SomenteNumeros(row["RG"].ToString());
                        }
                    }

                    rps.InfRps.Servico = new Garlavel.XMLThema.tcDadosServico();
                    // The service city comes from ConsultaCodigoMunicipio, not from CodigoCidade.
                    rps.InfRps.Servico.CodigoMunicipio = dbDatabase.ConsultaCodigoMunicipio();
                    rps.InfRps.Servico.CodigoTributacaoMunicipio = row["Codigo"].ToString();
                    rps.InfRps.Servico.Discriminacao = StringUtil.SemAcentos(row["Descricao"].ToString());
                    if (!string.IsNullOrEmpty(row["CNAE"].ToString()))
                    {
                        rps.InfRps.Servico.CodigoCnae = int.Parse(StringUtil.SomenteNumeros(row["CNAE"].ToString()));
                        rps.InfRps.Servico.CodigoCnaeSpecified = true;
                    }
                    rps.InfRps.Servico.ItemListaServico = FormatarServicoLista(row["Lista_Servico"].ToString());

                    rps.InfRps.Servico.Valores = new Garlavel.XMLThema.tcValores();

                    // PIS, COFINS, IR and INSS are read through toDecimal. Each Specified flag is
                    // set only for a positive value, so zero amounts are left out of the XML.
                    rps.InfRps.Servico.Valores.ValorServicos = toDecimal(row["Valor"]);

                    rps.InfRps.Servico.Valores.ValorPis = toDecimal(row["Valor_PIS"]);
                    rps.InfRps.Servico.Valores.ValorPisSpecified = (rps.InfRps.Servico.Valores.ValorPis > 0);

                    rps.InfRps.Servico.Valores.ValorCofins = toDecimal(row["Valor_COFINS"]);
                    rps.InfRps.Servico.Valores.ValorCofinsSpecified = (rps.InfRps.Servico.Valores.ValorCofins > 0);

                    rps.InfRps.Servico.Valores.ValorIr = toDecimal(row["IR"]);
                    rps.InfRps.Servico.Valores.ValorIrSpecified = (rps.InfRps.Servico.Valores.ValorIr > 0);

                    rps.InfRps.Servico.Valores.ValorInss = toDecimal(row["INSS"]);
                    rps.InfRps.Servico.Valores.ValorInssSpecified = (rps.InfRps.Servico.Valores.ValorInss > 0);

                    rps.InfRps.Servico.Valores.BaseCalculo = toDecimal(row["Valor"]); //Se não passar, PTO Alegre não calcula valor dos tributos aproximados
                    rps.InfRps.Servico.Valores.BaseCalculoSpecified = (rps.InfRps.Servico.Valores.BaseCalculo > 0);

                    // For Simples Nacional a zero ISS leaves out the rate. Otherwise the ISS is
                    // sent, and the stored percentage is divided by 100 and rounded to four
                    // places, so 5 becomes 0.05. Outside Simples Nacional the ISS is rounded to
                    // cents and the rate is sent only when positive.
                    if (Config.Atual.SimplesNacional)
                    {
                        if (toDecimal(row["Valor_ISS"]) == 0)
                        {
                            rps.InfRps.Servico.Valores.ValorIss = 0;
                            rps.InfRps.Servico.Valores.AliquotaSpecified = false;
                        }
                        else
                        {
                            rps.InfRps.Servico.Valores.ValorIss = toDecimal(row["Valor_ISS"]);
                            rps.InfRps.Servico.Valores.ValorIssSpecified = true;
                            rps.InfRps.Servico.Valores.Aliquota = Math.Round(toDecimal(row["Aliquota_ISS"]) / 100, 4);
                            rps.InfRps.Servico.Valores.AliquotaSpecified = true;
                        }
                    }
                    else
                    {
                        rps.InfRps.Servico.Valores.ValorIss = Math.Round(toDecimal(row["Valor_ISS"]), 2);
                        rps.InfRps.Servico.Valores.Aliquota = Math.Round(toDecimal(row["Aliquota_ISS"]) / 100, 4);
                        //Caso não haja aliquotas retiro a tag
                        if (rps.InfRps.Servico.Valores.Aliquota > 0)
                        {
                            rps.InfRps.Servico.Valores.AliquotaSpecified = true;
                        }
                    }
                    //RETENÇÃO
                    if (toDecimal(row["Rateio_Retencao"]) > 0)
                    {
                        // A positive retention sets the retained flag, the retained amount and the
                        // ISS to the same value. The rate becomes retention over the calculation
                        // base, rounded to four places: 5 over 100 gives 0.05. A zero base makes
                        // the decimal division throw DivideByZeroException.
                        rps.InfRps.Servico.Valores.IssRetido = 1; // Situação com Retenção
                        rps.InfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                        rps.InfRps.Servico.Valores.ValorIssRetido = toDecimal(row["Rateio_Retencao"]);
                        rps.InfRps.Servico.Valores.ValorIss = rps.InfRps.Servico.Valores.ValorIssRetido;
                        rps.InfRps.Servico.Valores.Aliquota = Math.Round(toDecimal(row["Rateio_Retencao"]) / rps.InfRps.Servico.Valores.BaseCalculo, 4);
                        if (rps.InfRps.Servico.Valores.Aliquota > 0)
                        {
                            rps.InfRps.Servico.Valores.AliquotaSpecified = true;
                        }
                    }
                    else
                    {
                        rps.InfRps.Servico.Valores.IssRetido = 2; // Situação sem Retenção
                    }



                    // The net value is the service value minus every deduction field. Fields never
                    // assigned here count with their default value. For 1000 with PIS 16.50,
                    // COFINS 76 and IR 15, the net is 892.50.
                    rps.InfRps.Servico.Valores.ValorLiquidoNfse = rps.InfRps.Servico.Valores.ValorServicos
                        - rps.InfRps.Servico.Valores.ValorPis
                        - rps.InfRps.Servico.Valores.ValorCofins
                        - rps.InfRps.Servico.Valores.ValorInss
                        - rps.InfRps.Servico.Valores.ValorIr
                        - rps.InfRps.Servico.Valores.OutrasRetencoes
                        - rps.InfRps.Servico.Valores.ValorCsll
                        - rps.InfRps.Servico.Valores.DescontoIncondicionado
                        - rps.InfRps.Servico.Valores.DescontoCondicionado;
                    rps.InfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                    // The lot id is LO1, the four-digit current year, the CNPJ padded to 14
                    // digits, the link padded to 16 digits, and LO: 3 + 4 + 14 + 16 + 2 = 39
                    // characters.
                    envio.LoteRps.id = "LO1" + DateTime.Now.Year.ToString("0000") + Program.Lic.CNPJ.PadLeft(14, '0') + this.LinkPrincipal.ToString(new String('0', 16)) + "LO";
                    // When LinkSecundario points to an existing link, this RPS is declared as
                    // replacing it, with the same series and type as the new one.
                    if (this.LinkSecundario > 0 && dbDatabase.Teste_ExisteLink(this.LinkSecundario))
                    {
                        rps.InfRps.RpsSubstituido = new Garlavel.XMLThema.tcIdentificacaoRps();
                        rps.InfRps.RpsSubstituido.Numero = this.LinkSecundario.ToString();
                        rps.InfRps.RpsSubstituido.Serie = "A";
                        rps.InfRps.RpsSubstituido.Tipo = 1;
                    }
                    // Validation runs on this first serialization, with versao 1.00 and
                    // NaturezaOperacao 1. The document actually signed is produced next with
                    // versao removed, the computed nature, ISO-8859-1 encoding and a different
                    // namespace, so it differs from the validated one.
                    string xml = NFSeService.GetXML(envio);
                    string comporResult = "";
                    ValidaXML xmlBatch = new ValidaXML();
                    string erros = xmlBatch.Validar(new StringReader(xml), urlSchemaFile);
                    envio.LoteRps.versao = null;
                    rps.InfRps.NaturezaOperacao = naturezaOperacao;
                    xml = NFSeService.GetXML(envio, "", Encoding.GetEncoding("ISO-8859-1"));
                    // The serializer's namespace is rewritten as text to the longer ABRASF path
                    // before signing. Signing after this replacement keeps the signature matching
                    // the sent text.
                    xml = xml.Replace(@"xmlns=""http://www.abrasf.org.br/nfse.xsd""", @"xmlns=""http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd""");
                    if (producao)
                    {
                        if (string.IsNullOrEmpty(erros))
                        {
                            // AssinarThema returns the signed XML through comporResult. It is kept
                            // for the caller to send and is parsed back into the typed object so
                            // later code can read the provider and RPS identification.
                            var comporResultado = service.AssinarThema(xml, out comporResult);
                            xmlAssinadoResult = comporResult;
                            ir.Dados = NFSeService.GetObject<Garlavel.XMLThema.EnviarLoteRpsEnvio>(comporResult, false);
                            ir.Codigo = comporResultado.Codigo;
                            ir.Mensagem = comporResultado.Mensagem;
                            ir.Sucesso = comporResultado.Sucesso;
                        }
                        else
                        {
                            ir.Codigo = "ERRO-VALIDA-SCHEMA";
                            ir.Mensagem = erros;
                            ir.Sucesso = false;
                        }
                    }
                    else
                    {

                        // Outside production, schema errors are not checked and nothing is signed.
                        // The unsigned object is returned as a success for the test path.
                        ir.Codigo = "OK";
                        ir.Mensagem = "Lote gerado com sucesso!";
                        ir.Sucesso = true;

                    }
                }
                else
                {
                    ir.Codigo = resultValidar.Codigo;
                    ir.Mensagem = resultValidar.Mensagem;
                    ir.Sucesso = resultValidar.Sucesso;
                }
            }
            else
            {
                ir.Codigo = "ERRO-DB";
                ir.Sucesso = false;
            }
            return ir;
        }

        /// <summary>
        /// Builds a lot status query from a sent lot and its reply. The protocol is found by the
        /// position of the Protocolo entry in ItemsElementName. If that entry is missing, IndexOf
        /// returns -1 and indexing Items throws.
        /// </summary>
        private Garlavel.XMLThema.ConsultarSituacaoLoteRpsEnvio comporConsSitLote_Thema(Garlavel.XMLThema.EnviarLoteRpsEnvio lote, Garlavel.XMLThema.EnviarLoteRpsResposta retorno)
        {
            Garlavel.XMLThema.ConsultarSituacaoLoteRpsEnvio cons = new Garlavel.XMLThema.ConsultarSituacaoLoteRpsEnvio();
            cons.Prestador = lote.LoteRps.ListaRps[0].InfRps.Prestador;
            int posProtocolo = Array.IndexOf(retorno.ItemsElementName, ItemsChoiceType3.Protocolo);
            cons.Protocolo = retorno.Items[posProtocolo].ToString();
            return cons;
        }

        /// <summary>
        /// Builds the lot status query from stored data: licence CNPJ, the note's municipal
        /// registration digits and the saved ProtocoloNFe. It returns null when the note query
        /// fails.
        /// </summary>
        private Garlavel.XMLThema.ConsultarSituacaoLoteRpsEnvio comporConsSitLote_Thema()
        {
            Garlavel.XMLThema.ConsultarSituacaoLoteRpsEnvio cons = null;
            var dbDatabase = new DbNFSe();
            using (var resultNota = dbDatabase.ConsultaDadosNFSeAutorizacao(this.LinkPrincipal, true))
            {
                if (resultNota.Sucesso)
                {
                    cons = new Garlavel.XMLThema.ConsultarSituacaoLoteRpsEnvio();
                    cons.Prestador = new Garlavel.XMLThema.tcIdentificacaoPrestador();
                    cons.Prestador.Cnpj = Program.Lic.CNPJ;
                    cons.Prestador.InscricaoMunicipal = StringUtil.SomenteNumeros(resultNota.Dados.Rows[0]["UN_InscricaoMunicipal"].ToString());
                    cons.Protocolo = resultNota.Dados.Rows[0]["ProtocoloNFe"].ToString();
                }
            }
            return cons;
        }

        /// <summary>
        /// Polls the lot status until it leaves the waiting states or the attempts run out. It
        /// waits segundos before the first query and between queries. The loop starts at 1 and
        /// stops below tentativas, so the defaults allow 49 queries and up to 150 seconds of
        /// waiting. A status is still waiting while its text is contained in "12", such as 1 or 2.
        /// A failed call ends the loop at once.
        /// </summary>
        private ItemResult<Garlavel.XMLThema.ConsultarSituacaoLoteRpsResposta> Processar_ConsultaSituacaoLote_Thema(NFSeService service, Garlavel.XMLThema.ConsultarSituacaoLoteRpsEnvio consSitLoteEnvio, out string xmlResult, int segundos = 3, int tentativas = 50)
        {
            ItemResult<Garlavel.XMLThema.ConsultarSituacaoLoteRpsResposta> consSitLote = null;
            xmlResult = null;
            ShowMess("Consultando a situação do lote...");
            DateUtil.Sleep(segundos);
            for (int i = 1; i < tentativas; i++)
            {
                ShowMess(string.Format("Consultando a situação do lote ({0}/{1})...", i, tentativas));
                consSitLote = service.ExecutaServico(consSitLoteEnvio, out xmlResult);
                // The second entry of the reply's Items is taken as the lot status. Polling stops
                // on a failed call or any status text not contained in "12".
                if (!consSitLote.Sucesso || !"12".Contains(consSitLote.Dados.Items[1].ToString()))
                {
                    break;
                }
                DateUtil.Sleep(segundos);
            }
            // With tentativas of 1 or less the loop never runs. The null result is replaced with a
            // failed one so callers can always read Sucesso.
            if (consSitLote == null) { consSitLote = new ItemResult<Garlavel.XMLThema.ConsultarSituacaoLoteRpsResposta> { Sucesso = false, Mensagem = "Erro ao consultar a situação do lote." }; }
            return consSitLote;
        }

        /// <summary>
        /// Issues a note for the NOVA_PETROPOLIS flow, whose service answers the lot synchronously
        /// with the invoice list, so no status polling is needed. The action choice, certificate
        /// check, cancel handling and error branches follow the Thema flow. On success the reply
        /// supplies the number, protocol, verification code, date, ISS and an optional
        /// extra-information text.
        /// </summary>
        private InfoResult Processar_NotaNaoTransmitida_SINCRONO_4313201() //Nova Petropolis
        {
            var db = new DbNFSe();
            Action insistirNaoTransmitida = () => { db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.Manter); };
            var result = new InfoResult { Sucesso = false };
            bool Cancelar = false;

            using (var service = new NFSeService(this.CodigoCidade, this.Modo))
            {
                ItemResult<Garlavel.XML4313201.EnviarLoteRpsEnvio> comporResult = null; ItemResult<Garlavel.XML4313201.EnviarLoteRpsSincronoResposta> executeResult = null;
                string xmlResult = null;
                var tipoAcao = FormHomologacao.Acoes.Processar;
                if (Garlavel.Program.IsProject)
                {
                    tipoAcao = new FormHomologacao().Testes(FormStatus.GetOwnerForm());
                }
                if (tipoAcao == FormHomologacao.Acoes.Processar)
                {
                    if (!service.InicializarCertificado().Sucesso)
                    {
                        result.Codigo = service.InicializaResult.Codigo;
                        result.Mensagem = service.InicializaResult.Mensagem;
                        result.Sucesso = service.InicializaResult.Sucesso;
                        db.Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                        ShowMess("Erro ao selecionar o certificado...");
                        return result;
                    }
                    ShowMess("Gerando xml para autorização...");

                    Cancelar = EditaDescricao();
                    if (Cancelar)
                    {
                        comporResult = new ItemResult<Garlavel.XML4313201.EnviarLoteRpsEnvio>() { Sucesso = false, Mensagem = "Emissão cancelada pelo usuário!" };
                    }
                    else
                    {
                        // In production the composed lot is validated and signed in place before
                        // being returned, and that same object is sent below.
                        comporResult = comporNfseEnvio_4313201_Lote(service);
                    }
                    if (!comporResult.Sucesso)
                    {
                        db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.RPS_NaoProcessado);
                        db.Update_NFSe_Erro(this.LinkPrincipal, comporResult.ToString());
                        return comporResult.ToInfoResult();
                    }
                    ShowMess("Autorizando nota...");
                    executeResult = service.ExecutaServico(comporResult.Dados, out xmlResult);
                }
                else if (tipoAcao == FormHomologacao.Acoes.Testes)
                {
                    Cancelar = EditaDescricao();
                    if (Cancelar)
                    {
                        comporResult = new ItemResult<Garlavel.XML4313201.EnviarLoteRpsEnvio>() { Sucesso = false, Mensagem = "Emissão cancelada pelo usuário!" };
                    }
                    else
                    {
                        comporResult = comporNfseEnvio_4313201_Lote(service, false);
                    }
                    if (!comporResult.Sucesso)
                    {
                        db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.RPS_NaoProcessado);
                        db.Update_NFSe_Erro(this.LinkPrincipal, comporResult.ToString());
                        return comporResult.ToInfoResult();
                    }
                    executeResult = service.ExecutaServicoTestes(comporResult.Dados, out xmlResult);
                    db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada);
                }
                else
                {
                    return new InfoResult { Sucesso = false, Mensagem = "Ação cancelada!" };
                }
                // Success requires the synchronous reply to carry an invoice list. Any other
                // reply, including a message list on a successful call, goes to the error branch.
                if (executeResult != null && executeResult.Sucesso && executeResult.Dados.Item is Garlavel.XML4313201.EnviarLoteRpsSincronoRespostaListaNfse)
                {
                    insistirNaoTransmitida();
                    Garlavel.XML4313201.EnviarLoteRpsSincronoRespostaListaNfse resp = (Garlavel.XML4313201.EnviarLoteRpsSincronoRespostaListaNfse)executeResult.Dados.Item;
                    string strNFSe = resp.CompNfse[0].Nfse.InfNfse.Numero;
                    // The first four characters of the invoice number are dropped before parsing.
                    // The full number is used for the file name.
                    int nNFSe = int.Parse(strNFSe.Substring(4, strNFSe.Length - 4));
                    string src = "";
                    // When the invoice has extra information, the stored text is the description
                    // with any pipe characters removed, a pipe, then the extra information.
                    // Removing pipes from the description keeps the separator unique. Otherwise an
                    // empty string is stored.
                    if (!string.IsNullOrEmpty(resp.CompNfse[0].Nfse.InfNfse.OutrasInformacoes))
                    {
                        //Discriminacao
                        src = resp.CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Discriminacao;
                        src = src.Replace("|", "");
                        src = src + "|" + resp.CompNfse[0].Nfse.InfNfse.OutrasInformacoes;
                    }
                    ShowMess("Atualizando dados da nota...");
                    result = db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada, nNFSe,
                        executeResult.Dados.Protocolo, resp.CompNfse[0].Nfse.InfNfse.CodigoVerificacao, resp.CompNfse[0].Nfse.InfNfse.DataEmissao, src);
                    // The ISS rate is stored as returned, without the multiplication by 100 done
                    // in the Thema and PORTO_ALEGRE flows.
                    db.Update_NFSe_ISS(this.LinkPrincipal, resp.CompNfse[0].Nfse.InfNfse.ValoresNfse.Aliquota, resp.CompNfse[0].Nfse.InfNfse.ValoresNfse.ValorIss);

                    try
                    {
                        if (executeResult.Dados.Item is Garlavel.XML4313201.EnviarLoteRpsSincronoRespostaListaNfse)
                        {
                            var caminhoXml = GetCaminhoArquivoXml(strNFSe + ".xml");
                            if (!Directory.Exists(Path.GetDirectoryName(caminhoXml)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(caminhoXml));
                            }
                            // The saved XML is re-serialized from the typed invoice list, not
                            // taken from the raw reply. Only its first CompNfse is written to the
                            // file.
                            xmlResult = NFSeService.GetXML(executeResult.Dados.Item as Garlavel.XML4313201.EnviarLoteRpsSincronoRespostaListaNfse);
                            var doc = new XmlDocument(); doc.LoadXml(xmlResult);
                            var compNodes = doc.GetElementsByTagName("CompNfse");
                            if (compNodes.Count > 0)
                            {
                                doc.LoadXml(compNodes[0].OuterXml);
                                doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "UTF-8", null), doc.DocumentElement);
                                doc.Save(caminhoXml);
                            }
                        }

                    }
                    catch (Exception)
                    {
                    }

                    result = new InfoResult { Sucesso = true, Mensagem = "Nota autorizada com sucesso..." };
                }
                else
                {
                    if (executeResult.Dados == null)
                    {
                        result = executeResult.ToInfoResult();
                    }
                    else if (executeResult.Dados.Item is Garlavel.XML4313201.ListaMensagemRetorno)
                    {
                        var det = executeResult.Dados.Item as Garlavel.XML4313201.ListaMensagemRetorno;
                        result = new InfoResult() { Codigo = det.MensagemRetorno[0].Codigo, Mensagem = det.MensagemRetorno[0].Mensagem, Sucesso = false };
                    }
                    else if (executeResult.Dados.Item is Garlavel.XML4313201.ListaMensagemRetornoLote)
                    {
                        var det = executeResult.Dados.Item as Garlavel.XML4313201.ListaMensagemRetornoLote;
                        result = new InfoResult() { Codigo = det.MensagemRetorno[0].Codigo, Mensagem = det.MensagemRetorno[0].Mensagem, Sucesso = false };
                        db.Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                    }
                    else
                    {
                        db.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.RPS_NaoProcessado);
                        result.Codigo = executeResult.Codigo;
                        result.Mensagem = executeResult.Mensagem;
                        result.Sucesso = executeResult.Sucesso;
                    }
                }
            }

            if (result.Sucesso)
            {
                ShowMess("Nota autorizada com sucesso...");
            }
            else
            {
                ShowMess("Nota não autorizada.");
            }
            return result;
        }

        /// <summary>
        /// Builds the version 2.02 lot with one service declaration for the current link, validates
        /// it and, in production, signs it through service.Assinar. The same envio object sits in
        /// ir.Dados, so the signature applied to it travels to the caller. Customer, construction
        /// and value data come from the note row, and the rates are sent as stored percentages.
        /// </summary>
        private ItemResult<Garlavel.XML4313201.EnviarLoteRpsEnvio> comporNfseEnvio_4313201_Lote(NFSeService service, bool producao = true)
        {

            ItemResult<Garlavel.XML4313201.EnviarLoteRpsEnvio> ir = new ItemResult<Garlavel.XML4313201.EnviarLoteRpsEnvio>();
            ir.Sucesso = true;
            string urlSchemaFile = GetCaminhoArquivoXSD();
            if (!File.Exists(urlSchemaFile))
            {
                ir.Codigo = "ERRO-SCHEMA";
                ir.Mensagem = string.Format(
                    "Arquivo de Schema da NFS-e ({0}) não foi encontrado.",
                    Path.GetFullPath(urlSchemaFile));
                ir.Sucesso = false;
                return ir;
            }
            Garlavel.XML4313201.EnviarLoteRpsEnvio envio = new Garlavel.XML4313201.EnviarLoteRpsEnvio();
            ir.Dados = envio;
            var dbDatabase = new DbNFSe();
            ItemResult<DataTable> switched = dbDatabase.ConsultaDadosNFSeAutorizacao(this.LinkPrincipal, producao);
            if (switched.Dados.Rows.Count == 0) { switched.Mensagem = "Link não encontrado na base de dados."; switched.Sucesso = false; }

            if (switched.Sucesso)
            {
                DataRow row = switched.Dados.Rows[0];
                var resultValidar = validarCamposNota(row);
                if (resultValidar.Sucesso)
                {
                    Garlavel.XML4313201.tcDeclaracaoPrestacaoServico nfse = new Garlavel.XML4313201.tcDeclaracaoPrestacaoServico();
                    envio.LoteRps = new Garlavel.XML4313201.tcLoteRps();
                    envio.LoteRps.versao = "2.02";
                    envio.LoteRps.CpfCnpj = new Garlavel.XML4313201.tcCpfCnpj() { Item = Program.Lic.CNPJ, ItemElementName = ItemChoiceType.Cnpj };
                    envio.LoteRps.NumeroLote = this.LinkPrincipal.ToString();
                    envio.LoteRps.InscricaoMunicipal = StringUtil.SomenteNumeros(row["UN_InscricaoMunicipal"].ToString());
                    envio.LoteRps.QuantidadeRps = 1;
                    envio.LoteRps.ListaRps = new Garlavel.XML4313201.tcDeclaracaoPrestacaoServico[] { nfse };

                    nfse.InfDeclaracaoPrestacaoServico = new Garlavel.XML4313201.tcInfDeclaracaoPrestacaoServico();
                    // The declaration id is lote followed by the link. Competence date and RPS
                    // date both come from the note's Dia, with series 1.
                    nfse.InfDeclaracaoPrestacaoServico.Id = "lote" + this.LinkPrincipal.ToString();
                    nfse.InfDeclaracaoPrestacaoServico.Competencia = row.Field<System.DateTime>("Dia");
                    nfse.InfDeclaracaoPrestacaoServico.Prestador = new Garlavel.XML4313201.tcIdentificacaoPrestador();
                    nfse.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new Garlavel.XML4313201.tcCpfCnpj() { Item = Program.Lic.CNPJ, ItemElementName = ItemChoiceType.Cnpj };
                    nfse.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = StringUtil.SomenteNumeros(row["UN_InscricaoMunicipal"].ToString());
                    nfse.InfDeclaracaoPrestacaoServico.Rps = new Garlavel.XML4313201.tcInfRps();
                    nfse.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = row.Field<DateTime>("Dia");
                    nfse.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new Garlavel.XML4313201.tcIdentificacaoRps();
                    nfse.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = this.LinkPrincipal.ToString();
                    nfse.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = "1";
                    nfse.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = 1;
                    nfse.InfDeclaracaoPrestacaoServico.Rps.Status = 1;

                    nfse.InfDeclaracaoPrestacaoServico.Tomador = new Garlavel.XML4313201.tcDadosTomador();
                    nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco = new Garlavel.XML4313201.tcEndereco();

                    // An unidentified customer gets fixed placeholder data with an all-zero CEP
                    // string and an empty identification element.
                    if (IsClienteNaoIdentificado(this.LinkPrincipal))
                    {
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = "NAO INFORMADO";

                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco = "-";
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = "-";
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = this.CodigoCidade;
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = "00000000";
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = "RS";
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero = "-";
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = "-";

                        nfse.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new Garlavel.XML4313201.tcIdentificacaoTomador();
                    }
                    else
                    {

                        nfse.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = StringUtil.SemAcentos(row["Nome"].ToString());


                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco = StringUtil.SemAcentos(row["Endereco_Logradouro"].ToString());
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = StringUtil.SemAcentos(row["Bairro"].ToString());
                        if (!string.IsNullOrEmpty(row["Codigo_Cidade"].ToString()))
                        {
                            // The city code is parsed as stored, without stripping non-digits, so
                            // a formatted code makes int.Parse throw.
                            nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = int.Parse(row["Codigo_Cidade"].ToString());
                            nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                        }
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = StringUtil.SomenteNumeros(row["Cep"].ToString());
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = row["Uf"].ToString();
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero = row["Endereco_Numero"].ToString();
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = (row["Endereco_Complemento"].ToString() == string.Empty) ? "." : StringUtil.SemAcentos(row["Endereco_Complemento"].ToString());
                        // Contact data follows the same rule as the Thema builder: an email plus
                        // at least one phone of 10 or more characters, with the landline taking
                        // priority when present.
                        if (!string.IsNullOrEmpty(row["Email"].ToString()))
                            if (Servico.GetSomentoUmTelefone(row["Telefone"].ToString(), false, false).Length >= 10
                                || Servico.GetSomentoUmTelefone(row["Celular"].ToString(), false, false).Length >= 10)
                            {
                                nfse.InfDeclaracaoPrestacaoServico.Tomador.Contato = new Garlavel.XML4313201.tcContato();
                                nfse.InfDeclaracaoPrestacaoServico.Tomador.Contato.Email = row["Email"].ToString();
                                if (string.IsNullOrEmpty(row["Telefone"].ToString()))
                                {
                                    nfse.InfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = Servico.GetSomentoUmTelefone(row["Celular"].ToString(), false, false);
                                }
                                else
                                {
                                    nfse.InfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = Servico.GetSomentoUmTelefone(row["Telefone"].ToString(), false, false);
                                }
                            }
                        nfse.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new Garlavel.XML4313201.tcIdentificacaoTomador();
                        if (!string.IsNullOrEmpty(row["CNPJ"].ToString()))
                        {
                            nfse.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new Garlavel.XML4313201.tcCpfCnpj() { Item = row["CNPJ"].ToString(), ItemElementName = ItemChoiceType.Cnpj };
                        }
                        else
                        {
                            nfse.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new Garlavel.XML4313201.tcCpfCnpj() { Item = row["Cic"].ToString(), ItemElementName = ItemChoiceType.Cpf };
                        }
                        if (row["RG"].ToString().ToUpper().Contains("IM"))
                        {
                            nfse.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = StringUtil.SomenteNumeros(row["RG"].ToString());
                        }
                    }

                    string codigoObra = "";
                    string art = "";

                    // The construction block is added only when the row has a CodigoObra or ART
                    // column with a non-empty value, so older databases without these columns
                    // still work.
                    if (row.Table.Columns.Contains("CodigoObra") && row["CodigoObra"] != null && row["CodigoObra"] != DBNull.Value)
                    {
                        codigoObra = row["CodigoObra"].ToString().Trim();
                    }
                    if (row.Table.Columns.Contains("ART") && row["ART"] != null && row["ART"] != DBNull.Value)
                    {
                        art = row["ART"].ToString().Trim();
                    }
                    if (!string.IsNullOrEmpty(codigoObra) || !string.IsNullOrEmpty(art))
                    {
                        Garlavel.XML4313201.tcDadosConstrucaoCivil construcaoCivil = new Garlavel.XML4313201.tcDadosConstrucaoCivil();
                        construcaoCivil.CodigoObra = codigoObra;
                        construcaoCivil.Art = art;
                        nfse.InfDeclaracaoPrestacaoServico.ConstrucaoCivil = construcaoCivil;
                    }

                    nfse.InfDeclaracaoPrestacaoServico.Servico = new Garlavel.XML4313201.tcDadosServico();
                    nfse.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = this.CodigoCidade;


                    nfse.InfDeclaracaoPrestacaoServico.Servico = new Garlavel.XML4313201.tcDadosServico();
                    nfse.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = this.CodigoCidade;
                    // The municipal tax code is sent as digits only, unlike the Thema builder,
                    // which sends it as stored.
                    nfse.InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = StringUtil.SomenteNumeros(row["Codigo"].ToString());
                    nfse.InfDeclaracaoPrestacaoServico.Servico.Discriminacao = StringUtil.SemAcentos(row["Descricao"].ToString());
                    if (!string.IsNullOrEmpty(row["CNAE"].ToString()))
                    {
                        nfse.InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = int.Parse(StringUtil.SomenteNumeros(row["CNAE"].ToString()));
                    }
                    nfse.InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = FormatarServicoLista(row["Lista_Servico"].ToString());

                    nfse.InfDeclaracaoPrestacaoServico.Servico.Valores = new Garlavel.XML4313201.tcValoresDeclaracaoServico();
                    nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = toDecimal(row["Valor"]);
                    // PIS, COFINS and INSS are only sent when positive. IR and CSLL are always
                    // sent, with CSLL fixed at zero.
                    if (toDecimal(row["Valor_PIS"]) > 0)
                    {
                        nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = toDecimal(row["Valor_PIS"]);
                        nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = true;
                    }
                    if (toDecimal(row["Valor_COFINS"]) > 0)
                    {
                        nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = toDecimal(row["Valor_COFINS"]);
                        nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = true;
                    }
                    nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = toDecimal(row["IR"]);
                    nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = true;
                    if (toDecimal(row["INSS"]) > 0)
                    {
                        nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = toDecimal(row["INSS"]);
                        nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = true;
                    }
                    nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = 0;
                    nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = true;

                    // For Simples Nacional the optant and incentive flags are 1. A positive ISS
                    // rate makes the ISS due and sends the stored rate without dividing by 100. A
                    // zero rate is sent as exempt and drops both ISS elements. Outside Simples
                    // Nacional both flags are 2, ISS is always due, and value and rate are always
                    // sent.
                    if (Config.Atual.SimplesNacional)
                    {

                        nfse.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = 1;
                        nfse.InfDeclaracaoPrestacaoServico.IncentivoFiscal = 1;

                        if (toDecimal(row["Aliquota_ISS"]) > 0)
                        {
                            nfse.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 1;
                            nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = toDecimal(row["Valor_ISS"]);
                            nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = true;
                            nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = row.IsNull("Aliquota_ISS") ? 0 : Convert.ToDecimal(row["Aliquota_ISS"]);
                            nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = true;
                        }
                        else
                        {
                            nfse.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 3; //3=Isenção
                            nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = false;
                            nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = false;
                        }
                    }
                    else
                    {

                        nfse.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = 2;
                        nfse.InfDeclaracaoPrestacaoServico.IncentivoFiscal = 2;
                        nfse.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 1;

                        nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = toDecimal(row["Valor_ISS"]);
                        nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = true;
                        nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = row.IsNull("Aliquota_ISS") ? 0 : Convert.ToDecimal(row["Aliquota_ISS"]);
                        nfse.InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = true;
                    }

                    // MunicipioIncidencia repeats the service city code set above.
                    nfse.InfDeclaracaoPrestacaoServico.Servico.CodigoPais = "1058";
                    nfse.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = nfse.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio;
                    nfse.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;

                    //RETENÇÃO
                    if (toDecimal(row["Rateio_Retencao"]) > 0)
                    {
                        // A positive retention marks the ISS as retained and sets the retention
                        // responsible to 1. This builder sends no retained amount or recalculated
                        // rate.
                        nfse.InfDeclaracaoPrestacaoServico.Servico.IssRetido = 1; // Situação com Retenção
                        nfse.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = 1;
                        nfse.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                    }
                    else
                    {
                        nfse.InfDeclaracaoPrestacaoServico.Servico.IssRetido = 2; // Situação sem Retenção
                    }

                    // The lot id is Lote, the four-digit current year and the link padded to 11
                    // digits: 4 + 4 + 11 = 19 characters.
                    envio.LoteRps.Id = "Lote" + DateTime.Now.Year.ToString("0000") + this.LinkPrincipal.ToString(new String('0', 11));
                    if (this.LinkSecundario > 0 && new DbNFSe().Teste_ExisteLink(this.LinkSecundario))
                    {
                        nfse.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido = new Garlavel.XML4313201.tcIdentificacaoRps();
                        nfse.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero = this.LinkSecundario.ToString();
                        nfse.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie = "1";
                        nfse.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Tipo = 1;
                    }

                    string xml = NFSeService.GetXML(envio);
                    ValidaXML xmlBatch = new ValidaXML();
                    // In production only a lot with no schema errors is signed, and the validation
                    // text becomes the message otherwise. Outside production errors are ignored
                    // and the unsigned lot is returned.
                    string erros = xmlBatch.Validar(new StringReader(xml), urlSchemaFile);
                    if (producao)
                    {
                        if (string.IsNullOrEmpty(erros))
                        {
                            InfoResult assinarResult = service.Assinar(envio);
                            ir.Codigo = assinarResult.Codigo;
                            ir.Mensagem = assinarResult.Mensagem;
                            ir.Sucesso = assinarResult.Sucesso;
                        }
                        else
                        {
                            ir.Codigo = "ERRO-VALIDA-SCHEMA";
                            ir.Mensagem = erros;
                            ir.Sucesso = false;
                        }
                    }
                    else
                    {

                        ir.Codigo = "OK";
                        ir.Mensagem = "Lote gerado com sucesso!";
                        ir.Sucesso = true;

                    }
                }
                else
                {
                    ir.Codigo = resultValidar.Codigo;
                    ir.Mensagem = resultValidar.Mensagem;
                    ir.Sucesso = resultValidar.Sucesso;
                }
            }
            else
            {
                ir.Codigo = "ERRO-DB";
                ir.Sucesso = false;
            }
            return ir;
        }

        /// <summary>
        /// Builds a lot query for this flow from the stored protocol, licence CNPJ and municipal
        /// registration digits. It returns null when the note cannot be read.
        /// </summary>
        private Garlavel.XML4313201.ConsultarLoteRpsEnvio comporConsSitLote_4313201()
        {
            Garlavel.XML4313201.ConsultarLoteRpsEnvio cons = null;
            using (var resultNota = new DbNFSe().ConsultaDadosNFSeAutorizacao(this.LinkPrincipal, true))
            {
                if (resultNota.Sucesso)
                {
                    cons = new Garlavel.XML4313201.ConsultarLoteRpsEnvio();
                    cons.Prestador = new Garlavel.XML4313201.tcIdentificacaoPrestador();
                    cons.Prestador.CpfCnpj = new Garlavel.XML4313201.tcCpfCnpj();
                    cons.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    cons.Prestador.CpfCnpj.Item = Program.Lic.CNPJ;
                    cons.Prestador.InscricaoMunicipal = StringUtil.SomenteNumeros(resultNota.Dados.Rows[0]["UN_InscricaoMunicipal"].ToString());
                    cons.Protocolo = resultNota.Dados.Rows[0]["ProtocoloNFe"].ToString();
                }
            }
            return cons;
        }

        /// <summary>
        /// Issues a note for the PORTO_ALEGRE flow through a synchronous GerarNfse request. The
        /// structure matches the Thema flow, with one extra step: a successful call answered with
        /// code E10 is signed again with series B and sent once more. The invoice data is read
        /// directly from the synchronous reply.
        /// </summary>
        private InfoResult Processar_NotaNaoTransmitida_SINCRONO_4314902()
        {
            var localParametros = new DbNFSe();
            Action insistirNaoTransmitida = () => { localParametros.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.Manter); };
            var result = new InfoResult { Sucesso = false };
            bool Cancelar = false;

            using (var service = new NFSeService(this.CodigoCidade, this.Modo))
            {
                ItemResult<Garlavel.XML4314902.GerarNfseEnvio> comporResult = null;
                string xmlResult = null;
                ItemResult<Garlavel.XML4314902.GerarNfseResposta> executeResult = null;
                var tipoAcao = FormHomologacao.Acoes.Processar;
                if (Garlavel.Program.IsProject)
                {
                    tipoAcao = new FormHomologacao().Testes(FormStatus.GetOwnerForm());
                }
                if (tipoAcao == FormHomologacao.Acoes.Processar)
                {
                    if (!service.InicializarCertificado().Sucesso)
                    {
                        result.Codigo = service.InicializaResult.Codigo;
                        result.Mensagem = service.InicializaResult.Mensagem;
                        result.Sucesso = service.InicializaResult.Sucesso;
                        localParametros.Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                        ShowMess("Erro ao selecionar o certificado...");
                        return result;
                    }
                    ShowMess("Gerando xml para autorização...");

                    Cancelar = EditaDescricao();
                    if (Cancelar)
                    {
                        comporResult = new ItemResult<Garlavel.XML4314902.GerarNfseEnvio>() { Sucesso = false, Mensagem = "Emissão cancelada pelo usuário!" };
                    }
                    else
                    {
                        comporResult = comporNfseEnvio_4314902(service);
                    }
                    if (!comporResult.Sucesso)
                    {
                        localParametros.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.RPS_NaoProcessado);
                        localParametros.Update_NFSe_Erro(this.LinkPrincipal, comporResult.ToString());
                        return comporResult.ToInfoResult();
                    }
                    ShowMess("Autorizando nota...");
                    executeResult = service.ExecutaServico(comporResult.Dados, out xmlResult);

                    // Only one resend is made. The result of re-signing is not checked, and the
                    // second reply replaces the first whatever its outcome.
                    if (executeResult.Sucesso && executeResult.Codigo == "E10")
                    {
                        this.assinarComNovoRPS_4314902(comporResult.Dados, service);
                        executeResult = service.ExecutaServico(comporResult.Dados, out xmlResult);
                    }
                }
                else if (tipoAcao == FormHomologacao.Acoes.Testes)
                {

                    Cancelar = EditaDescricao();
                    if (Cancelar)
                    {
                        comporResult = new ItemResult<Garlavel.XML4314902.GerarNfseEnvio>() { Sucesso = false, Mensagem = "Emissão cancelada pelo usuário!" };
                    }
                    else
                    {
                        comporResult = comporNfseEnvio_4314902(service, false);
                    }
                    if (!comporResult.Sucesso)
                    {
                        localParametros.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.RPS_NaoProcessado);
                        localParametros.Update_NFSe_Erro(this.LinkPrincipal, comporResult.ToString());
                        return comporResult.ToInfoResult();
                    }
                    // The test executor receives the link as well, unlike the other flows' test
                    // calls.
                    executeResult = service.ExecutaServicoTestes(comporResult.Dados, LinkPrincipal, out xmlResult);
                    localParametros.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada);
                }
                else
                {
                    return new InfoResult { Sucesso = false, Mensagem = "Ação cancelada!" };
                }
                if (executeResult != null && executeResult.Sucesso && executeResult.Dados.Item is Garlavel.XML4314902.GerarNfseRespostaListaNfse)
                {
                    insistirNaoTransmitida();
                    Garlavel.XML4314902.GerarNfseRespostaListaNfse gerarNfseResposta = ((Garlavel.XML4314902.GerarNfseRespostaListaNfse)executeResult.Dados.Item);
                    string strNFSe = gerarNfseResposta.CompNfse[0].Nfse.InfNfse.Numero;
                    // The first four characters of the invoice number are dropped for the stored
                    // number. The full number names the XML file.
                    int nNFSe = int.Parse(strNFSe.Substring(4, strNFSe.Length - 4));
                    ShowMess("Atualizando dados da nota...");
                    result = localParametros.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada, nNFSe,
                        executeResult.Dados.Protocolo, gerarNfseResposta.CompNfse[0].Nfse.InfNfse.CodigoVerificacao, gerarNfseResposta.CompNfse[0].Nfse.InfNfse.DataEmissao);

                    // The returned rate is multiplied by 100 before storage, matching the division
                    // by 100 when the request was built.
                    localParametros.Update_NFSe_ISS(this.LinkPrincipal, (gerarNfseResposta.CompNfse[0].Nfse.InfNfse.Servico.Valores.Aliquota * 100), gerarNfseResposta.CompNfse[0].Nfse.InfNfse.Servico.Valores.ValorIss);

                    try
                    {
                        var caminhoXml = GetCaminhoArquivoXml(strNFSe + ".xml");
                        if (!Directory.Exists(Path.GetDirectoryName(caminhoXml)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(caminhoXml));
                        }
                        var doc = new XmlDocument(); doc.LoadXml(xmlResult);
                        var compNodes = doc.GetElementsByTagName("CompNfse");
                        if (compNodes.Count > 0)
                        {
                            doc.LoadXml(compNodes[0].OuterXml);
                            doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "UTF-8", null), doc.DocumentElement);
                            doc.Save(caminhoXml);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    result = new InfoResult { Sucesso = true, Mensagem = "Nota autorizada com sucesso..." };
                }
                else
                {
                    if (executeResult.Dados == null)
                    {
                        result = executeResult.ToInfoResult();
                    }
                    else if (executeResult.Dados.Item is Garlavel.XML4314902.ListaMensagemRetorno)
                    {
                        var det = executeResult.Dados.Item as Garlavel.XML4314902.ListaMensagemRetorno;
                        result = new InfoResult() { Codigo = det.MensagemRetorno[0].Codigo, Mensagem = det.MensagemRetorno[0].Mensagem, Sucesso = false };
                    }
                    else if (executeResult.Dados.Item is Garlavel.XML4314902.ListaMensagemRetornoLote)
                    {
                        var det = executeResult.Dados.Item as Garlavel.XML4314902.ListaMensagemRetornoLote;
                        result = new InfoResult() { Codigo = det.MensagemRetorno[0].Codigo, Mensagem = det.MensagemRetorno[0].Mensagem, Sucesso = false };
                        localParametros.Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                    }
                    else
                    {
                        localParametros.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.RPS_NaoProcessado);
                        result.Codigo = executeResult.Codigo;
                        result.Mensagem = executeResult.Mensagem;
                        result.Sucesso = executeResult.Sucesso;
                    }
                }
            }

            if (result.Sucesso)
            {
                ShowMess("Nota autorizada com sucesso...");
            }
            else
            {
                ShowMess("Nota não autorizada.");
            }
            return result;
        }

        /// <summary>
        /// Recovers a PORTO_ALEGRE note that was sent earlier but left with errors, using the same
        /// steps as the Thema recovery: stored protocol, status polling, then a lot query. It runs
        /// only when Teste_NotaTransmitidaComErros is true and otherwise returns a failed result
        /// with no message.
        /// </summary>
        private InfoResult Processar_NotaTransmitidaComErros_4314902()
        {

            var result = new InfoResult { Sucesso = false };

            if (new DbNFSe().Teste_NotaTransmitidaComErros(this.LinkPrincipal))
            {
                Action insistirNaoTransmitida = () => { new DbNFSe().Update_Dados_Nota(this.LinkPrincipal, RpsStatus.Manter); };
                using (var service = new NFSeService(this.CodigoCidade, this.Modo))
                {


                    #region Consulta Situação do Lote

                    if (!service.InicializaResult.Sucesso)
                    {
                        result.Codigo = service.InicializaResult.Codigo;
                        result.Mensagem = service.InicializaResult.Mensagem;
                        result.Sucesso = service.InicializaResult.Sucesso;
                        new DbNFSe().Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                        ShowMess("Erro ao selecionar o certificado...");
                        return result;
                    }
                    string xmlResult = null;
                    // comporConsSitLote_4314902 returns null when the note cannot be read, and the
                    // polling call below then throws on the null query.
                    var consSitLoteEnvio = comporConsSitLote_4314902();
                    var resultConsulta = Processar_ConsultaSituacaoLote_4314902(service, consSitLoteEnvio, out xmlResult);
                    if (resultConsulta.Sucesso)
                    {
                        result = Processar_ConsultarLoteRpsEnvio_4314902(service, new Garlavel.XML4314902.ConsultarLoteRpsEnvio()
                        {
                            Prestador = consSitLoteEnvio.Prestador,
                            Protocolo = consSitLoteEnvio.Protocolo
                        }, out xmlResult);
                    }
                    else
                    {
                        result = resultConsulta.ToInfoResult();
                    }
                    #endregion

                }
            }
            return result;
        }

        /// <summary>
        /// Fetches a lot by protocol for the PORTO_ALEGRE flow and applies the reply the same way
        /// as the Thema version. Here the XML file is saved before the number is parsed, and it is
        /// named with the full Numero.
        /// </summary>
        private InfoResult Processar_ConsultarLoteRpsEnvio_4314902(NFSeService service, object loteRpsEnvio, out string xmlResult)
        {
            var consLoteEnvio = loteRpsEnvio as Garlavel.XML4314902.ConsultarLoteRpsEnvio;
            var result = new InfoResult { Sucesso = false };
            var dbDatabase = new DbNFSe();
            Action insistirNaoTransmitida = () => { dbDatabase.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.Manter); };
            xmlResult = null;

            ShowMess("Buscando informações da nota...");
            var consLote = service.ExecutaServico(consLoteEnvio, out xmlResult);

            if (consLote.Sucesso)
            {
                if (consLote.Dados.Item is Garlavel.XML4314902.ListaMensagemRetorno)
                {
                    Garlavel.XML4314902.tcMensagemRetorno[] mensagems = ((Garlavel.XML4314902.ListaMensagemRetorno)consLote.Dados.Item).MensagemRetorno;
                    if (mensagems.Length > 0)
                    {
                        result = new InfoResult() { Sucesso = false, Codigo = mensagems[0].Codigo, Mensagem = mensagems[0].Mensagem };
                    }
                    else
                    {
                        result = new InfoResult() { Sucesso = false, Codigo = "ERRO WS", Mensagem = "Erro desconhecido" };
                    }
                    dbDatabase.Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                    insistirNaoTransmitida();
                }
                else if (consLote.Dados.Item is Garlavel.XML4314902.ListaMensagemRetornoLote)
                {
                    // All lot messages are listed as "code - message" lines under a fixed header
                    // and saved as the note's error.
                    var errors = (consLote.Dados.Item as Garlavel.XML4314902.ListaMensagemRetornoLote).MensagemRetorno
                                                    .Select(item => string.Format("{0} - {1}", item.Codigo, item.Mensagem))
                                                    .ToArray();
                    result.Mensagem = string.Format("Inconsistência nos dados da nota:\n    {0}", string.Join("\n    ", errors.ToArray()));
                    result.Codigo = "Inconsistências";
                    result.Sucesso = false;

                    dbDatabase.Update_NFSe_Erro(this.LinkPrincipal, result.ToString());
                    insistirNaoTransmitida();
                }
                else if (consLote.Dados.Item is Garlavel.XML4314902.ConsultarLoteRpsRespostaListaNfse)
                {
                    var compNfse = ((Garlavel.XML4314902.ConsultarLoteRpsRespostaListaNfse)consLote.Dados.Item).CompNfse[0];
                    dbDatabase.Update_NFSe_Erro(this.LinkPrincipal, null);
                    dbDatabase.Update_NFSe_ISS(this.LinkPrincipal, (compNfse.Nfse.InfNfse.Servico.Valores.Aliquota * 100), compNfse.Nfse.InfNfse.Servico.Valores.ValorIss);
                    dbDatabase.Update_NFSe_Emissao(this.LinkPrincipal, compNfse.Nfse.InfNfse.DataEmissao);
                    try
                    {
                        var caminhoXml = GetCaminhoArquivoXml(compNfse.Nfse.InfNfse.Numero + ".xml");
                        if (!Directory.Exists(Path.GetDirectoryName(caminhoXml)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(caminhoXml));
                        }
                        var doc = new XmlDocument(); doc.LoadXml(xmlResult);
                        var compNodes = doc.GetElementsByTagName("CompNfse");
                        if (compNodes.Count > 0)
                        {
                            doc.LoadXml(compNodes[0].OuterXml);
                            doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "UTF-8", null), doc.DocumentElement);
                            doc.Save(caminhoXml);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // The first four characters of Numero are dropped before parsing. The
                    // processed status with protocol and verification code is the returned result.
                    int numNFSe = int.Parse(compNfse.Nfse.InfNfse.Numero.Substring(4, compNfse.Nfse.InfNfse.Numero.Length - 4));
                    result = dbDatabase.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada, numNFSe, consLoteEnvio.Protocolo, compNfse.Nfse.InfNfse.CodigoVerificacao);
                }
            }
            else
            {
                result = consLote.ToInfoResult();
            }
            return result;
        }

        /// <summary>
        /// Builds the GerarNfse request for the current link. It uses the same RPS layout as the
        /// Thema builder but keeps operation nature 1, always writes value fields without Specified
        /// flags, and defaults an empty customer city to PORTO_ALEGRE. The validated object itself
        /// is signed, so the sent document matches the validated one.
        /// </summary>
        private ItemResult<Garlavel.XML4314902.GerarNfseEnvio> comporNfseEnvio_4314902(NFSeService service, bool producao = true)
        {

            ItemResult<Garlavel.XML4314902.GerarNfseEnvio> ir = new ItemResult<Garlavel.XML4314902.GerarNfseEnvio>();
            ir.Sucesso = true;
            string urlSchemaFile = GetCaminhoArquivoXSD();
            if (!File.Exists(urlSchemaFile))
            {
                ir.Codigo = "ERRO-SCHEMA";
                ir.Mensagem = string.Format(
                    "Arquivo de Schema da NFS-e ({0}) não foi encontrado.",
                    Path.GetFullPath(urlSchemaFile));
                ir.Sucesso = false;
                return ir;
            }
            Garlavel.XML4314902.GerarNfseEnvio envio = new Garlavel.XML4314902.GerarNfseEnvio();
            ir.Dados = envio;
            var dbDatabase = new DbNFSe();

            ItemResult<DataTable> switched = dbDatabase.ConsultaDadosNFSeAutorizacao(this.LinkPrincipal, producao);
            if (switched.Dados.Rows.Count == 0) { switched.Mensagem = "Link não encontrado na base de dados."; switched.Sucesso = false; }
            if (switched.Sucesso)
            {
                DataRow row = switched.Dados.Rows[0];
                var resultValidar = validarCamposNota(row);
                if (resultValidar.Sucesso)
                {
                    Garlavel.XML4314902.tcRps rps = new Garlavel.XML4314902.tcRps();
                    envio.LoteRps = new Garlavel.XML4314902.tcLoteRps3();
                    envio.LoteRps.versao = "1.00";
                    envio.LoteRps.Cnpj = Program.Lic.CNPJ;
                    envio.LoteRps.NumeroLote = this.LinkPrincipal.ToString();
                    envio.LoteRps.InscricaoMunicipal = StringUtil.SomenteNumeros(row["UN_InscricaoMunicipal"].ToString());
                    envio.LoteRps.QuantidadeRps = 1;
                    envio.LoteRps.ListaRps = new Garlavel.XML4314902.tcRps[] { rps };

                    rps.InfRps = new Garlavel.XML4314902.tcInfRps();
                    // The RPS id is R followed by the link, and the lot and RPS numbers are both
                    // the link, giving one RPS per lot.
                    rps.InfRps.Id = "R" + this.LinkPrincipal;
                    rps.InfRps.OptanteSimplesNacional = (sbyte)((Config.Atual.SimplesNacional) ? (sbyte)1 : (sbyte)2);
                    rps.InfRps.Status = 1;
                    rps.InfRps.DataEmissao = row.Field<DateTime>("Dia");
                    rps.InfRps.Prestador = new Garlavel.XML4314902.tcIdentificacaoPrestador();
                    rps.InfRps.Prestador.Cnpj = Program.Lic.CNPJ;
                    rps.InfRps.Prestador.InscricaoMunicipal = StringUtil.SomenteNumeros(row["UN_InscricaoMunicipal"].ToString());
                    rps.InfRps.Prestador.Telefone = Servico.GetSomentoUmTelefone(row["UN_Telefone"].ToString(), false, false);
                    if (string.IsNullOrEmpty(rps.InfRps.Prestador.Telefone))
                    {
                        rps.InfRps.Prestador.Telefone = Servico.GetSomentoUmTelefone(Program.Lic.Telefone, false, false);
                    }
                    rps.InfRps.Prestador.Email = row["UN_Email"].ToString();
                    rps.InfRps.IncentivadorCultural = 2;
                    rps.InfRps.NaturezaOperacao = 1;
                    rps.InfRps.RegimeEspecialTributacao = 6;
                    rps.InfRps.RegimeEspecialTributacaoSpecified = true;
                    rps.InfRps.IdentificacaoRps = new Garlavel.XML4314902.tcIdentificacaoRps();
                    rps.InfRps.IdentificacaoRps.Numero = this.LinkPrincipal.ToString();
                    rps.InfRps.IdentificacaoRps.Serie = "A";
                    rps.InfRps.IdentificacaoRps.Tipo = 1;
                    rps.InfRps.Tomador = new Garlavel.XML4314902.tcDadosTomador();
                    rps.InfRps.Tomador.Endereco = new Garlavel.XML4314902.tcEndereco();


                    if (IsClienteNaoIdentificado(this.LinkPrincipal))
                    {
                        rps.InfRps.Tomador.RazaoSocial = "NAO INFORMADO";

                        rps.InfRps.Tomador.Endereco.Endereco = "-";
                        rps.InfRps.Tomador.Endereco.Bairro = "-";
                        rps.InfRps.Tomador.Endereco.CodigoMunicipio = this.CodigoCidade;
                        rps.InfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                        rps.InfRps.Tomador.Endereco.Cep = 0;
                        rps.InfRps.Tomador.Endereco.CepSpecified = true;
                        rps.InfRps.Tomador.Endereco.Uf = "RS";
                        rps.InfRps.Tomador.Endereco.Numero = "-";
                        rps.InfRps.Tomador.Endereco.Complemento = "-";
                    }
                    else
                    {
                        rps.InfRps.Tomador.Endereco.Endereco = StringUtil.SemAcentos(row["Endereco_Logradouro"].ToString());
                        rps.InfRps.Tomador.Endereco.Bairro = StringUtil.SemAcentos(row["Bairro"].ToString());
                        if (!string.IsNullOrEmpty(row["Codigo_Cidade"].ToString()))
                        {
                            // The city code is parsed as stored, so any non-digit character makes
                            // int.Parse throw.
                            rps.InfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(row["Codigo_Cidade"].ToString());
                            rps.InfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                        }
                        if (!string.IsNullOrEmpty(row["Cep"].ToString()))
                        {
                            rps.InfRps.Tomador.Endereco.Cep = int.Parse(StringUtil.SomenteNumeros(row["Cep"].ToString()));
                            rps.InfRps.Tomador.Endereco.CepSpecified = true;
                        }
                        rps.InfRps.Tomador.Endereco.Uf = row["Uf"].ToString();
                        rps.InfRps.Tomador.Endereco.Numero = row["Endereco_Numero"].ToString();
                        rps.InfRps.Tomador.Endereco.Complemento = (row["Endereco_Complemento"].ToString() == string.Empty) ? "." : StringUtil.SemAcentos(row["Endereco_Complemento"].ToString());

                        rps.InfRps.Tomador.RazaoSocial = StringUtil.SemAcentos(row["Nome"].ToString());

                        if (string.IsNullOrEmpty(rps.InfRps.Tomador.Endereco.Uf))
                        {
                            rps.InfRps.Tomador.Endereco.Uf = "RS";
                        }
                        if (string.IsNullOrEmpty(rps.InfRps.Tomador.Endereco.Endereco))
                        {
                            rps.InfRps.Tomador.Endereco.Endereco = "-";
                        }
                        if (string.IsNullOrEmpty(rps.InfRps.Tomador.Endereco.Bairro))
                        {
                            rps.InfRps.Tomador.Endereco.Bairro = "-";
                        }
                        if (string.IsNullOrEmpty(rps.InfRps.Tomador.Endereco.Numero))
                        {
                            rps.InfRps.Tomador.Endereco.Numero = "-";
                        }
                        // An empty CEP falls back to the licence CEP, and an unset city code falls
                        // back to PORTO_ALEGRE.
                        if (rps.InfRps.Tomador.Endereco.Cep == 0)
                        {
                            rps.InfRps.Tomador.Endereco.Cep = int.Parse(StringUtil.SomenteNumeros(Program.Lic.CEP));
                            rps.InfRps.Tomador.Endereco.CepSpecified = true;
                        }
                        if (rps.InfRps.Tomador.Endereco.CodigoMunicipio == 0)
                        {
                            rps.InfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                            rps.InfRps.Tomador.Endereco.CodigoMunicipio = PORTO_ALEGRE;
                        }

                        if (!string.IsNullOrEmpty(row["Email"].ToString()))
                            if (Servico.GetSomentoUmTelefone(row["Telefone"].ToString(), false, false).Length >= 10
                                || Servico.GetSomentoUmTelefone(row["Celular"].ToString(), false, false).Length >= 10)
                            {
                                rps.InfRps.Tomador.Contato = new Garlavel.XML4314902.tcContato();
                                rps.InfRps.Tomador.Contato.Email = row["Email"].ToString();
                                if (string.IsNullOrEmpty(row["Telefone"].ToString()))
                                {
                                    rps.InfRps.Tomador.Contato.Telefone = Servico.GetSomentoUmTelefone(row["Celular"].ToString(), false, false);
                                }
                                else
                                {
                                    rps.InfRps.Tomador.Contato.Telefone = Servico.GetSomentoUmTelefone(row["Telefone"].ToString(), false, false);
                                }
                            }

                        rps.InfRps.Tomador.IdentificacaoTomador = new Garlavel.XML4314902.tcIdentificacaoTomador();
                        rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj = new Garlavel.XML4314902.tcCpfCnpj();
                        if (!string.IsNullOrEmpty(row["CNPJ"].ToString()))
                        {
                            rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = row["CNPJ"].ToString();
                            rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        }
                        else
                        {
                            rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = row["Cic"].ToString();
                            rps.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        }
                        if (row["RG"].ToString().ToUpper().Contains("IM"))
                        {
                            rps.InfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = StringUtil.SomenteNumeros(row["RG"].ToString());
                        }
                    }

                    rps.InfRps.Servico = new Garlavel.XML4314902.tcDadosServico();
                    rps.InfRps.Servico.CodigoMunicipio = dbDatabase.ConsultaCodigoMunicipio();
                    rps.InfRps.Servico.CodigoTributacaoMunicipio = row["Codigo"].ToString();
                    rps.InfRps.Servico.Discriminacao = StringUtil.SemAcentos(row["Descricao"].ToString());
                    if (!string.IsNullOrEmpty(row["CNAE"].ToString()))
                    {
                        rps.InfRps.Servico.CodigoCnae = int.Parse(StringUtil.SomenteNumeros(row["CNAE"].ToString()));
                    }
                    rps.InfRps.Servico.ItemListaServico = FormatarServicoLista(row["Lista_Servico"].ToString());

                    rps.InfRps.Servico.Valores = new Garlavel.XML4314902.tcValores();

                    rps.InfRps.Servico.Valores.ValorServicos = toDecimal(row["Valor"]);

                    rps.InfRps.Servico.Valores.ValorPis = toDecimal(row["Valor_PIS"]);
                    rps.InfRps.Servico.Valores.ValorCofins = toDecimal(row["Valor_COFINS"]);
                    rps.InfRps.Servico.Valores.ValorIr = toDecimal(row["IR"]);
                    rps.InfRps.Servico.Valores.ValorInss = toDecimal(row["INSS"]);
                    rps.InfRps.Servico.Valores.BaseCalculo = toDecimal(row["Valor"]);

                    // For Simples Nacional a zero ISS omits the rate. Otherwise the stored
                    // percentage is divided by 100 and rounded to four places. Outside Simples
                    // Nacional the ISS is rounded to cents and the rate is sent only when
                    // positive.
                    if (Config.Atual.SimplesNacional)
                    {
                        if (toDecimal(row["Valor_ISS"]) == 0)
                        {
                            rps.InfRps.Servico.Valores.ValorIss = 0;
                            rps.InfRps.Servico.Valores.AliquotaSpecified = false;
                        }
                        else
                        {
                            rps.InfRps.Servico.Valores.ValorIss = toDecimal(row["Valor_ISS"]);
                            rps.InfRps.Servico.Valores.AliquotaSpecified = true;
                            rps.InfRps.Servico.Valores.Aliquota = Math.Round(toDecimal(row["Aliquota_ISS"]) / 100, 4);
                        }
                    }
                    else
                    {
                        rps.InfRps.Servico.Valores.ValorIss = Math.Round(toDecimal(row["Valor_ISS"]), 2);
                        rps.InfRps.Servico.Valores.Aliquota = Math.Round(toDecimal(row["Aliquota_ISS"]) / 100, 4);
                        if (rps.InfRps.Servico.Valores.Aliquota > 0)
                        {
                            rps.InfRps.Servico.Valores.AliquotaSpecified = true;
                        }
                    }
                    // A positive retention sets ISS and retained ISS to the retention amount, and
                    // the rate to retention over base rounded to four places. A zero base throws
                    // DivideByZeroException.
                    if (toDecimal(row["Rateio_Retencao"]) > 0)
                    {
                        rps.InfRps.Servico.Valores.IssRetido = 1; // Situação com Retenção
                        rps.InfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                        rps.InfRps.Servico.Valores.ValorIssRetido = toDecimal(row["Rateio_Retencao"]);
                        rps.InfRps.Servico.Valores.ValorIss = rps.InfRps.Servico.Valores.ValorIssRetido;
                        rps.InfRps.Servico.Valores.Aliquota = Math.Round(toDecimal(row["Rateio_Retencao"]) / rps.InfRps.Servico.Valores.BaseCalculo, 4);
                        if (rps.InfRps.Servico.Valores.Aliquota > 0)
                        {
                            rps.InfRps.Servico.Valores.AliquotaSpecified = true;
                        }
                    }
                    else
                    {
                        rps.InfRps.Servico.Valores.IssRetido = 2; // Situação sem Retenção
                    }

                    // The net value subtracts every deduction field from the service value, and
                    // unassigned fields count with their default. For 500 with IR 7.50 and nothing
                    // else, the net is 492.50.
                    rps.InfRps.Servico.Valores.ValorLiquidoNfse = rps.InfRps.Servico.Valores.ValorServicos
                        - rps.InfRps.Servico.Valores.ValorPis
                        - rps.InfRps.Servico.Valores.ValorCofins
                        - rps.InfRps.Servico.Valores.ValorInss
                        - rps.InfRps.Servico.Valores.ValorIr
                        - rps.InfRps.Servico.Valores.OutrasRetencoes
                        - rps.InfRps.Servico.Valores.ValorCsll
                        - rps.InfRps.Servico.Valores.DescontoIncondicionado
                        - rps.InfRps.Servico.Valores.DescontoCondicionado;

                    // The lot id has the same 39-character layout as in the Thema builder: LO1,
                    // year, padded CNPJ, link padded to 16 digits, and LO.
                    envio.LoteRps.Id = "LO1" + DateTime.Now.Year.ToString("0000") + Program.Lic.CNPJ.PadLeft(14, '0') + this.LinkPrincipal.ToString(new String('0', 16)) + "LO";
                    if (this.LinkSecundario > 0 && dbDatabase.Teste_ExisteLink(this.LinkSecundario))
                    {
                        rps.InfRps.RpsSubstituido = new Garlavel.XML4314902.tcIdentificacaoRps();
                        rps.InfRps.RpsSubstituido.Numero = this.LinkSecundario.ToString();
                        rps.InfRps.RpsSubstituido.Serie = "A";
                        rps.InfRps.RpsSubstituido.Tipo = 1;
                    }
                    string xml = NFSeService.GetXML(envio);
                    ValidaXML xmlBatch = new ValidaXML();
                    string erros = xmlBatch.Validar(new StringReader(xml), urlSchemaFile);

                    if (producao)
                    {
                        if (string.IsNullOrEmpty(erros))
                        {
                            InfoResult assinarResult = service.Assinar(envio);
                            ir.Codigo = assinarResult.Codigo;
                            ir.Mensagem = assinarResult.Mensagem;
                            ir.Sucesso = assinarResult.Sucesso;
                        }
                        else
                        {
                            ir.Codigo = "ERRO-VALIDA-SCHEMA";
                            ir.Mensagem = erros;
                            ir.Sucesso = false;
                        }
                    }
                    else
                    {

                        ir.Codigo = "OK";
                        ir.Mensagem = "Lote gerado com sucesso!";
                        ir.Sucesso = true;

                    }
                }
                else
                {
                    ir.Codigo = resultValidar.Codigo;
                    ir.Mensagem = resultValidar.Mensagem;
                    ir.Sucesso = resultValidar.Sucesso;
                }
            }
            else
            {
                ir.Codigo = "ERRO-DB";
                ir.Sucesso = false;
            }
            return ir;
        }

        /// <summary>
        /// Re-signs an already built request under another series, which defaults to B. It
        /// validates the document as it stands, then changes the series, clears the RPS and
        /// envelope signatures and signs again. The signatures must be cleared first so Assinar
        /// produces fresh ones over the changed series. Outside production it only reports success.
        /// </summary>
        private InfoResult assinarComNovoRPS_4314902(Garlavel.XML4314902.GerarNfseEnvio envio, NFSeService service, bool producao = true, string serie = "B")
        {
            string urlSchemaFile = GetCaminhoArquivoXSD();

            string xml = NFSeService.GetXML(envio);
            ValidaXML xmlBatch = new ValidaXML();
            // Validation runs before the series change, on the document still carrying its old
            // signatures.
            string erros = xmlBatch.Validar(new StringReader(xml), urlSchemaFile);

            InfoResult retorno = new InfoResult();

            retorno.Sucesso = true;

            if (producao)
            {
                if (string.IsNullOrEmpty(erros))
                {
                    envio.LoteRps.ListaRps[0].InfRps.IdentificacaoRps.Serie = serie;
                    envio.LoteRps.ListaRps[0].Signature = null;

                    envio.Signature = null;

                    InfoResult assinarResult = service.Assinar(envio);
                    retorno.Codigo = assinarResult.Codigo;
                    retorno.Mensagem = assinarResult.Mensagem;
                    retorno.Sucesso = assinarResult.Sucesso;
                }
                else
                {
                    retorno.Codigo = "ERRO-VALIDA-SCHEMA";
                    retorno.Mensagem = erros;
                    retorno.Sucesso = false;
                }
            }
            else
            {

                retorno.Codigo = "OK";
                retorno.Mensagem = "Lote gerado com sucesso!";
                retorno.Sucesso = true;

            }

            return retorno;
        }

        /// <summary>
        /// Builds a simulated invoice locally from a sent lot instead of asking the service. It
        /// copies the RPS data into a CompNfse with fixed contact data and a fixed verification
        /// code, numbers it from the link, saves the XML and marks the note as processed.
        /// </summary>
        private InfoResult Processar_ConsultarLoteRpsEnvioTestes(Garlavel.XML4314902.EnviarLoteRpsEnvio envio, Garlavel.XML4314902.ConsultarLoteRpsEnvio loteRpsEnvio, out string xmlResult)
        {
            var result = new InfoResult { Sucesso = true };
            var dbDatabase = new DbNFSe();
            xmlResult = null;

            // The link is padded to 11 digits and its last 7 are kept: link 1234 gives 0001234.
            // The invoice number is then the competence year followed by these seven digits.
            string numeroNFSe = LinkPrincipal.ToString("00000000000");
            numeroNFSe = numeroNFSe.Substring(numeroNFSe.Length - 7, 7);

            var consLote = new Garlavel.XML4314902.ConsultarLoteRpsRespostaListaNfse()
            {
                CompNfse = new Garlavel.XML4314902.tcCompNfse[]
                    {
                        new Garlavel.XML4314902.tcCompNfse()
                        {
                            Nfse = new Garlavel.XML4314902.tcNfse()
                        }
                    }
            };

            var nfse = consLote.CompNfse[0].Nfse;
            nfse.InfNfse = new Garlavel.XML4314902.tcInfNfse();
            nfse.Signature = new Garlavel.XML4314902.SignatureType[] { envio.LoteRps.ListaRps[0].Signature };
            nfse.InfNfse.Competencia = envio.LoteRps.ListaRps[0].InfRps.DataEmissao;
            nfse.InfNfse.DataEmissao = envio.LoteRps.ListaRps[0].InfRps.DataEmissao;
            nfse.InfNfse.DataEmissaoRps = nfse.InfNfse.DataEmissao;
            nfse.InfNfse.DataEmissaoRpsSpecified = true;
            var infNfse = nfse.InfNfse;
            // The invoice id is the lot CNPJ, the municipal registration padded to 8 digits, the
            // competence year and the link.
            infNfse.Id = envio.LoteRps.Cnpj +
                         envio.LoteRps.InscricaoMunicipal.PadLeft(8, '0') +
                         nfse.InfNfse.Competencia.ToString("yyyy") + this.LinkPrincipal;
            nfse.InfNfse.PrestadorServico = new Garlavel.XML4314902.tcDadosPrestador();
            nfse.InfNfse.PrestadorServico.Endereco = new Garlavel.XML4314902.tcEndereco();
            nfse.InfNfse.PrestadorServico.Endereco.Bairro = Program.Lic.Bairro;
            // The licence CEP must be all digits, since it is parsed without stripping.
            nfse.InfNfse.PrestadorServico.Endereco.Cep = int.Parse(Program.Lic.CEP);
            nfse.InfNfse.PrestadorServico.Endereco.CepSpecified = true;
            nfse.InfNfse.PrestadorServico.Endereco.Uf = Program.Lic.UF;
            nfse.InfNfse.PrestadorServico.IdentificacaoPrestador = loteRpsEnvio.Prestador;
            nfse.InfNfse.PrestadorServico.NomeFantasia = Program.Lic.Nome;
            nfse.InfNfse.PrestadorServico.RazaoSocial = Program.Lic.Nome;
            nfse.InfNfse.PrestadorServico.Contato = new Garlavel.XML4314902.tcContato
            {
                Email = "contato@empresa.example",
                Telefone = "5100000000"
            };
            nfse.InfNfse.CodigoVerificacao = "abc123456";
            nfse.InfNfse.RegimeEspecialTributacao = envio.LoteRps.ListaRps[0].InfRps.RegimeEspecialTributacao;
            nfse.InfNfse.RegimeEspecialTributacaoSpecified = envio.LoteRps.ListaRps[0].InfRps.RegimeEspecialTributacaoSpecified;
            nfse.InfNfse.Servico = envio.LoteRps.ListaRps[0].InfRps.Servico;
            nfse.InfNfse.TomadorServico = envio.LoteRps.ListaRps[0].InfRps.Tomador;
            nfse.InfNfse.IdentificacaoRps = envio.LoteRps.ListaRps[0].InfRps.IdentificacaoRps;
            nfse.InfNfse.IncentivadorCultural = envio.LoteRps.ListaRps[0].InfRps.IncentivadorCultural;
            nfse.InfNfse.NaturezaOperacao = envio.LoteRps.ListaRps[0].InfRps.NaturezaOperacao;
            nfse.InfNfse.OptanteSimplesNacional = envio.LoteRps.ListaRps[0].InfRps.OptanteSimplesNacional;
            nfse.InfNfse.OrgaoGerador = new Garlavel.XML4314902.tcIdentificacaoOrgaoGerador();
            // The issuing body is a fixed city code parsed from text with UF RS.
            nfse.InfNfse.OrgaoGerador.CodigoMunicipio = int.Parse("4314902");
            nfse.InfNfse.OrgaoGerador.Uf = "RS";

            var infNfseSrv = nfse.InfNfse;
            infNfseSrv.Numero = nfse.InfNfse.Competencia.ToString("yyyy") + numeroNFSe;

            xmlResult = NFSeService.GetXML(consLote.CompNfse[0]);
            try
            {
                var caminhoXml = GetCaminhoArquivoXml(nfse.InfNfse.Numero + ".xml");
                if (!Directory.Exists(Path.GetDirectoryName(caminhoXml)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(caminhoXml));
                }
                var doc = new XmlDocument(); doc.LoadXml(xmlResult);
                var compNodes = doc.GetElementsByTagName("CompNfse");
                if (compNodes.Count > 0)
                {
                    doc.LoadXml(compNodes[0].OuterXml);
                    doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "UTF-8", null), doc.DocumentElement);
                    doc.Save(caminhoXml);
                }
            }
            catch (Exception)
            {
            }

            // The stored number is the seven-digit slice without the year prefix. For link 1234 it
            // is 1234.
            int numNFSe = int.Parse(numeroNFSe);
            result = dbDatabase.Update_Dados_Nota(this.LinkPrincipal, RpsStatus.NFSe_Processada, numNFSe, loteRpsEnvio.Protocolo, nfse.InfNfse.CodigoVerificacao);
            dbDatabase.Update_NFSe_Erro(this.LinkPrincipal, null);
            return result;
        }

        /// <summary>
        /// Builds a lot status query from a sent PORTO_ALEGRE lot and its reply. The protocol is
        /// located by the position of the Protocolo entry, and a missing entry makes the Items
        /// index throw.
        /// </summary>
        private Garlavel.XML4314902.ConsultarSituacaoLoteRpsEnvio comporConsSitLote(Garlavel.XML4314902.EnviarLoteRpsEnvio lote, Garlavel.XML4314902.EnviarLoteRpsResposta retorno)
        {
            Garlavel.XML4314902.ConsultarSituacaoLoteRpsEnvio cons = new Garlavel.XML4314902.ConsultarSituacaoLoteRpsEnvio();
            cons.Prestador = lote.LoteRps.ListaRps[0].InfRps.Prestador;
            int posProtocolo = Array.IndexOf(retorno.ItemsElementName, ItemsChoiceType3.Protocolo);
            cons.Protocolo = retorno.Items[posProtocolo].ToString();
            return cons;
        }

        /// <summary>
        /// Builds the PORTO_ALEGRE lot status query from the licence CNPJ, the note's municipal
        /// registration digits and the stored ProtocoloNFe. It returns null if the note query
        /// fails.
        /// </summary>
        private Garlavel.XML4314902.ConsultarSituacaoLoteRpsEnvio comporConsSitLote_4314902()
        {
            Garlavel.XML4314902.ConsultarSituacaoLoteRpsEnvio cons = null;

            using (var resultNota = new DbNFSe().ConsultaDadosNFSeAutorizacao(this.LinkPrincipal, true))
            {
                if (resultNota.Sucesso)
                {
                    cons = new Garlavel.XML4314902.ConsultarSituacaoLoteRpsEnvio();
                    cons.Prestador = new Garlavel.XML4314902.tcIdentificacaoPrestador();
                    cons.Prestador.Cnpj = Program.Lic.CNPJ;
                    cons.Prestador.InscricaoMunicipal = StringUtil.SomenteNumeros(resultNota.Dados.Rows[0]["UN_InscricaoMunicipal"].ToString());
                    cons.Protocolo = resultNota.Dados.Rows[0]["ProtocoloNFe"].ToString();
                }
            }
            return cons;
        }

        /// <summary>
        /// Polls the PORTO_ALEGRE lot status with the same rules as the Thema version. It makes up
        /// to tentativas minus one queries segundos apart after an initial wait, and stops on a
        /// failed call or a status text not contained in "12".
        /// </summary>
        private ItemResult<Garlavel.XML4314902.ConsultarSituacaoLoteRpsResposta> Processar_ConsultaSituacaoLote_4314902(NFSeService service, Garlavel.XML4314902.ConsultarSituacaoLoteRpsEnvio consSitLoteEnvio, out string xmlResult, int segundos = 3, int tentativas = 50)
        {
            ItemResult<Garlavel.XML4314902.ConsultarSituacaoLoteRpsResposta> consSitLote = null;
            xmlResult = null;
            ShowMess("Consultando a situação do lote...");
            DateUtil.Sleep(segundos);
            for (int i = 1; i < tentativas; i++)
            {
                ShowMess(string.Format("Consultando a situação do lote ({0}/{1})...", i, tentativas));
                consSitLote = service.ExecutaServico(consSitLoteEnvio, out xmlResult);
                if (!consSitLote.Sucesso || !"12".Contains(consSitLote.Dados.Items[1].ToString()))
                {
                    break;
                }
                DateUtil.Sleep(segundos);
            }
            if (consSitLote == null) { consSitLote = new ItemResult<Garlavel.XML4314902.ConsultarSituacaoLoteRpsResposta> { Sucesso = false, Mensagem = "Erro ao consultar a situação do lote." }; }
            return consSitLote;
        }

        /// <summary>
        /// Entry point for issuing a note. A note already in STATUS_AUTORIZADOS is reported as
        /// authorized without resending. Status 5 is reported as cancelled. Otherwise the stored
        /// status is reset to 0 and the per-city flows are tried in order. On success the note is
        /// printed as a receipt when Program.CUPOM is set, or as a DANFE otherwise.
        /// </summary>
        public override InfoResult Processar()
        {
            InfoResult result = null;
            FormStatus.ShowMess("Verificando status da nota...");
            var statusNfse = new DbNFSe().ConsultaStatusNFSe(LinkPrincipal);
            // A missing status reads as 0 through GetValueOrDefault, so a note with no status goes
            // through full processing.
            if (STATUS_AUTORIZADOS.Contains(statusNfse.GetValueOrDefault()))
            {
                result = new InfoResult { Mensagem = "Nota já autorizada.", Sucesso = true };
            }
            else if (statusNfse.GetValueOrDefault() == 5)
            {
                result = new InfoResult { Mensagem = "Nota está cancelada.", Sucesso = false };
            }
            else
            {
                // Cities that cannot issue to unidentified customers are refused here. This return
                // skips HideMess and printing.
                if (IsClienteNaoIdentificado(this.LinkPrincipal) && !SuportaClienteNaoIdentificado())
                {
                    result = new InfoResult() { Sucesso = false, Mensagem = string.Format("A Prefeitura de {0} não dá suporte a emissão de Nota Fiscal de Serviço Eletrônico para clientes não identificados.", InfoCidade()) };
                    return result;
                }
                // The status is reset to 0 before any attempt, so a note that fails in every flow
                // is left at 0.
                new DbNFSe().Update_NFSe_Status(this.LinkPrincipal, 0);

                // A note the database already shows as transmitted is treated as success, which
                // skips every sending flow but still leads to printing.
                result = Processar_NotaTransmitida();

                if (!result.Sucesso)
                {
                    // Only PORTO_ALEGRE outside the national environment first tries to recover a
                    // lot sent earlier with errors. A successful recovery skips a new send.
                    if (this.CodigoCidade == PORTO_ALEGRE && !Program.AMBIENTENACIONAL)//4314902 - apenas Porto Alegre utiliza fluxo síncrono
                    {
                        result = Processar_NotaTransmitidaComErros_4314902();
                    }

                    if (!result.Sucesso)
                    {
                        // With AMBIENTENACIONAL set, every later branch is guarded by
                        // !AMBIENTENACIONAL, so the national result is the one kept.
                        if (Program.AMBIENTENACIONAL)
                        {
                            result = Processar_NotaNaoTransmitida_AMBIENTENACIONAL(this.CodigoCidade);
                        }
                        
                        // Each city code has its own flow. Codes not listed, outside the national
                        // environment, keep the failed result from the checks above.
                        if (this.CodigoCidade == PORTO_ALEGRE && !Program.AMBIENTENACIONAL)
                        {
                            result = Processar_NotaNaoTransmitida_SINCRONO_4314902();
                        }
                        else if (this.CodigoCidade == NOVA_PETROPOLIS && !Program.AMBIENTENACIONAL)
                        {
                            result = Processar_NotaNaoTransmitida_SINCRONO_4313201();
                        }
                        else if (this.CodigoCidade == ESTEIO || this.CodigoCidade == MONTENEGRO)
                        {
                            if (!Program.AMBIENTENACIONAL)
                            {
                                result = Processar_NotaNaoTransmitida_SINCRONO_Thema();
                            }
                            
                        } else if (this.CodigoCidade == OSORIO || this.CodigoCidade == BENTO_GONCALVES || this.CodigoCidade == ROLANTE)
                        {
                            if (!Program.AMBIENTENACIONAL)
                            {
                                result = Processar_NotaNaoTransmitida_SINCRONO_IPM();
                            }
                            
                        }
                    }
                }
                // Guards against a missing result with a generic ERRO code, so the printing check
                // below can always read Sucesso.
                if (result == null)
                {
                    result = new InfoResult { Sucesso = false, Codigo = "ERRO", Mensagem = "Situação da nota não identificada." };
                }
            }
            HideMess();
            if (result.Sucesso)
            {
                // Printing receives the same city, output path, silent flag and link as this
                // service. It runs for every successful result, including a note that was already
                // authorized.
                if (Garlavel.Program.CUPOM)
                {
                    new ServicoCUPOM
                    {
                        CodigoCidade = this.CodigoCidade,
                        Caminho = this.Caminho,
                        Silencioso = this.Silencioso,
                        LinkPrincipal = this.LinkPrincipal
                    }.Processar();
                }
                else
                {
                    new ServicoDANFE
                    {
                        CodigoCidade = this.CodigoCidade,
                        Caminho = this.Caminho,
                        Silencioso = this.Silencioso,
                        LinkPrincipal = this.LinkPrincipal
                    }.Processar();
                }
            }
            return result;
        }

        /// <summary>
        /// Reports success with code OK when Teste_NotaTransmitida says the note was already
        /// transmitted, after showing a notice for two seconds. Otherwise it returns a failed
        /// result with no code or message, which Processar takes as a cue to try sending.
        /// </summary>
        private InfoResult Processar_NotaTransmitida()
        {
            InfoResult notaTransmitida = new InfoResult { Sucesso = false };
            if (new DbNFSe().Teste_NotaTransmitida(this.LinkPrincipal))
            {
                ShowMess("Nota já autorizada.");
                DateUtil.Sleep(2);
                HideMess();
                notaTransmitida.Sucesso = true;
                notaTransmitida.Codigo = "OK";
                notaTransmitida.Mensagem = "Nota já autorizada.";
                return notaTransmitida;
            }
            return notaTransmitida;
        }

        /// <summary>
        /// Collects every registration problem of the note row and licence into one result instead
        /// of stopping at the first. Sucesso is true when the list is empty. Otherwise the code is
        /// ERROS and the message lists each problem on its own indented line.
        /// </summary>
        private InfoResult validarCamposNota(DataRow row)
        {

            List<String> Erros = new List<String>();

            // The provider's municipal registration is required, and values made only of spaces
            // count as missing.
            if (string.IsNullOrEmpty(row["UN_InscricaoMunicipal"].ToString().Replace(" ", "").Trim()))
            {
                Erros.Add("Inscrição Municipal do Emitente não está cadastrada");
            }
            // The provider phone is checked as it will be sent. A company phone with fewer than 10
            // digits is replaced by the licence phone before the length test, and only 10 or 11
            // characters pass.
            string telefoneTomador = GetSomentoUmTelefone(row["UN_Telefone"].ToString(), false, false);
            if (StringUtil.SomenteNumeros(row["UN_Telefone"].ToString()).Length < 10)
            {
                telefoneTomador = GetSomentoUmTelefone(Program.Lic.Telefone, false, false);
            }
            if (telefoneTomador.Length != 10 && telefoneTomador.Length != 11)
            {
                // The message shows the rejected phone value, and an empty company phone gets a
                // "not registered" message instead.
                if (string.IsNullOrEmpty(row["UN_Telefone"].ToString()))
                {
                    Erros.Add("Telefone do Emitente não está cadastrado");
                }
                else
                {
                    Erros.Add(string.Format("Telefone [{0}] do Emitente é inválido", telefoneTomador));
                }
            }

            // Customer address fields are required only for PORTO_ALEGRE and ESTEIO, and only when
            // the customer is identified. Each empty or whitespace-only field adds its own
            // message.
            if (new[] { PORTO_ALEGRE, ESTEIO }.Contains(this.CodigoCidade))
            {
                if (!IsClienteNaoIdentificado(this.LinkPrincipal))
                {
                    if (string.IsNullOrEmpty(row["Cep"].ToString().Trim()))
                    {
                        Erros.Add("Cep do destinatário é inválido");
                    }
                    if (string.IsNullOrEmpty(row["Endereco_Logradouro"].ToString().Trim()))
                    {
                        Erros.Add("Endereço do destinatário é inválido");
                    }
                    if (string.IsNullOrEmpty(row["Bairro"].ToString().Trim()))
                    {
                        Erros.Add("Bairro do destinatário é inválido");
                    }
                    if (string.IsNullOrEmpty(row["Cidade"].ToString().Trim()))
                    {
                        Erros.Add("Cidade do destinatário é inválida");
                    }
                    if (string.IsNullOrEmpty(row["Codigo_Cidade"].ToString().Trim()))
                    {
                        Erros.Add("Código IBGE do destinatário é inválido");
                    }
                    if (string.IsNullOrEmpty(row["Uf"].ToString().Trim()))
                    {
                        Erros.Add("UF do destinatário é inválido");
                    }

                }
            }

            // The licence CNPJ must be present and exactly 14 characters long. No check digits are
            // validated here.
            if (string.IsNullOrEmpty(Program.Lic.CNPJ))
            {
                Erros.Add("CNPJ da Licença de uso da NFS-e não está gravado.");
            }
            else if (Program.Lic.CNPJ.Length != 14)
            {
                Erros.Add("CNPJ da Licença de uso da NFS-e não está gravado errado.");
            }

            InfoResult result = new InfoResult { Sucesso = true };
            if (Erros.Count > 0)
            {
                result.Mensagem = "Inconsistências no cadastro do destinatário da nota:\n  " + string.Join("\n  ", Erros.ToArray());
                result.Codigo = "ERROS";
                result.Sucesso = false;
            }
            return result;
        }
    }

}
