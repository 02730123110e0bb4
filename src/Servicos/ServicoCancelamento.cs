/*
 * Cancels the service invoice (NFS-e) that LinkPrincipal points to. Processar first checks the
 * stored status. It then chooses one of five routes from CodigoCidade and
 * Program.AMBIENTENACIONAL. processarCancelamentoIPM uploads a generated XML file. The
 * national-environment route posts a signed, gzipped, base64 event over REST. The Thema, 4313201
 * and 4314902 routes build a typed CancelarNfseEnvio, sign it, validate it against an XSD and send
 * it through a shared NFSeService. Whenever the response is accepted, the note is marked cancelled
 * with Update_NFSe_Cancelamento. Only after that does the code try to save a "-Can.xml" copy, so a
 * failed file step never undoes the database change. Each result travels as InfoResult or
 * ItemResult, carrying Sucesso, Codigo and Mensagem.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Garlavel.AmbienteNacional.RegistroEvento;
using Garlavel.Db;
using RestSharp;

namespace Garlavel.Servicos
{
	/// <summary>
	/// Processar is the entry point. The processar methods read the inherited LinkPrincipal and
	/// CodigoCidade. Each one returns an InfoResult, which Processar either returns as is (the IPM
	/// route) or finishes with its own success message.
	/// </summary>
	[OpeID("CANCELAR")]
	public class ServicoCancelamento : Servico
	{

        #region Funcoes Locais

        /// <summary>
        /// Gzips the text and returns the compressed bytes as a base64 string. compactaGZIP feeds
        /// the pedidoRegistroEventoXmlGZipB64 field of the national-environment request, and
        /// DescompactaGZIP reverses it for the eventoXmlGZipB64 field of the reply.
        /// </summary>
        public static string compactaGZIP(string texto)
        {
            // UTF-8, the encoding DescompactaGZIP reads back; the byte count is Input.Length.
            byte[] Input = System.Text.Encoding.UTF8.GetBytes(texto);
            // result receives the compressed bytes that GZipStream writes into it.
            using (MemoryStream result = new MemoryStream())
            {
                // The inner using has to close before ToArray. GZipStream writes its final block
                // and trailer only when disposed, so reading result earlier would give a truncated
                // archive. Disposing also closes result, but MemoryStream.ToArray still works on a
                // closed stream.
                using (GZipStream input = new GZipStream(result, CompressionMode.Compress))
                {
                    input.Write(Input, 0, Input.Length);
                }
                byte[] inArray = result.ToArray();
                // Base64 output holds only letters, digits, '+', '/' and '=', so the caller can
                // place it inside a JSON string without escaping.
                return System.Convert.ToBase64String(inArray);

            }
        }

        /// <summary>
        /// Reverses compactaGZIP: base64-decode, gunzip, then UTF-8 decode. Text that is not valid
        /// base64 makes Convert.FromBase64String throw a FormatException. Bytes that are not a gzip
        /// stream make CopyTo throw. Neither is caught here.
        /// </summary>
        public static string DescompactaGZIP(string texto)
        {
            byte[] Input = Convert.FromBase64String(texto);
            // returnStream wraps the compressed bytes read by the GZipStream, and input collects
            // the decompressed output. The three usings dispose in reverse order.
            using (MemoryStream returnStream = new MemoryStream(Input))
            using (MemoryStream input = new MemoryStream())
            using (GZipStream output = new GZipStream(returnStream, CompressionMode.Decompress))
            {
                // CopyTo drains the whole decompressed stream before the bytes are decoded, so
                // multi-byte UTF-8 characters are never split.
                output.CopyTo(input);
                // Decoding as UTF-8 reads compactaGZIP output unchanged.
                return System.Text.Encoding.UTF8.GetString(input.ToArray());
            }
        }

        #endregion

        #region Processamento IPM
        /// <summary>
        /// National-environment route. It checks the licence, loads the note row, and sends the
        /// cancellation event through cancelarNFSe_AMBIENTENACIONAL. It then parses the JSON reply,
        /// decompresses the returned event XML and stores it next to the note as "-Can.xml".
        /// </summary>
        private InfoResult processarCancelamento_AMBIENTENACIONAL(NFSeService service)
        {
            // A failed licence check is returned unchanged, before any database or network work.
            InfoResult result = LicenciarUsuario();
            if (!result.Sucesso)
            {
                return result;
            }

            // The licence result is replaced by a fresh failing result, so success comes only from
            // the explicit assignment further down.
            result = new InfoResult { Sucesso = false };
            DbNFSe db = new DbNFSe();

            // Precondition: a successful query returns the note's row. Rows[0] is read directly
            // with no row-count check.
            ItemResult<DataTable> dbResult = db.ConsultaDadosNFSeAutorizacao(LinkPrincipal,true);
            if (!dbResult.Sucesso)
            {
                return dbResult.ToInfoResult();
            }
            string chNFSe =dbResult.Dados.Rows[0]["ChaveNFe"].ToString();
            
            FormStatus.ShowMess("Atualizando dados da nota...");
            // On success, Dados holds the raw JSON body of the HTTP 201 reply.
            ItemResult<string> registroEventoResult = cancelarNFSe_AMBIENTENACIONAL(dbResult.Dados.Rows[0]);
            if (!registroEventoResult.Sucesso)
            {
                return registroEventoResult.ToInfoResult();
            }

            // The reply must be a JSON object with eventoXmlGZipB64 and dataHoraProcessamento. The
            // returned event is decompressed straight to XML text.
            JObject retornoJson = JObject.Parse(registroEventoResult.Dados);
            string eventoXmlGZipB64 = DescompactaGZIP(retornoJson["eventoXmlGZipB64"].ToString());

            // By default Json.NET turns ISO date strings into DateTime values, so the JValue takes
            // the custom format. Date and time are formatted separately and rejoined below.
            var d=string.Format("{0:dd/MM/yyyy}",retornoJson["dataHoraProcessamento"]);
            var h= string.Format("{0:hh:mm:ss}",retornoJson["dataHoraProcessamento"]);
            
            // The note number from the database row becomes part of the saved file name.
            string cNFSe = dbResult.Dados.Rows[0]["Numero"].ToString();
            if(cNFSe!=null)
            { 
                if (registroEventoResult.Sucesso)
                {
                    // The note is marked cancelled before the file-name steps. An exception in the
                    // try below is swallowed, and the note stays cancelled with a successful result.
                    result.Sucesso = true;
                    // The stored status text is the same one used by the other routes on
                    // acceptance.
                    db.Update_NFSe_Cancelamento(LinkPrincipal, "Cancelamento de NFS-e homologado");
                    try
                    {
                        // Date and time are rejoined with one space and parsed with an exact
                        // pattern. A value that does not match the pattern throws into the empty
                        // catch.
                        DateTime dtNFSe = DateTime.ParseExact(d.Trim() + " " + h.Trim(), "dd/MM/yyyy HH:mm:ss", null);
                        // The name is the four-digit year followed by the number left-padded with
                        // zeros to 11 characters. For example, number 57 becomes 00000000057 after
                        // the year.
                        string fileName = dtNFSe.Year.ToString() + cNFSe.PadLeft(11, '0');

                        string pathNFSeCanc = GetCaminhoArquivoXml(fileName + "-Can.xml");

                        if (!Directory.Exists(Path.GetDirectoryName(pathNFSeCanc)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(pathNFSeCanc));
                        }
                        // The file receives the decompressed event XML returned by the service,
                        // not the request that was sent.
                        File.WriteAllText(pathNFSeCanc, eventoXmlGZipB64);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else 
                {
                    string[] parte = cNFSe.Trim().Split(new[] { '-' }, 2);                   
                    result.Sucesso = false;
                    result.Codigo = parte[0].Trim();
                    result.Mensagem = parte[1].Trim();
                }
            }
            else 
            {
                result.Sucesso = false;
                result.Codigo = "999";
                result.Mensagem = string.Format("Erro não identificado: {0}",registroEventoResult.Mensagem);
            }

            return result;
        }
        /// <summary>
        /// Builds the event XML, keeps a copy in a temp file, and signs the infPedReg element with
        /// the current certificate. It requires the schema file, gzips and base64-encodes the XML,
        /// and POSTs it as JSON to the note's Eventos endpoint. Only HTTP 201 Created counts as
        /// success, and then Dados holds the body. Any other status is turned into a
        /// Codigo/Mensagem pair from the reply's erro array.
        /// </summary>
        private ItemResult<string> cancelarNFSe_AMBIENTENACIONAL(DataRow row)
        {
            ItemResult<string> result = new ItemResult<string> { Sucesso = false };

            // Path.GetTempFileName creates an empty file and returns its full path. Path.Combine
            // returns its second argument when that argument is absolute, so fileName ends up as
            // that temp path with ".xml" appended.
            string fileName = Path.Combine(Path.GetTempPath(), Path.GetTempFileName() + ".xml");

            string xmlEnvio = gerar_Xml_NFSe_Cancelamento_AMBIENTENACIONAL(row);
            // The access key picks the REST resource the event is posted to.
            string chNFSe = row["ChaveNFe"].ToString();
            // Salvando o documento, para referencia
            File.WriteAllText(fileName, xmlEnvio);
            
            #region "Assinando o XML antes de enviar"

            AssinaturaDigital assDigital = new AssinaturaDigital();

            // A null certificate sets an ERRO-CERTIFICADO result. The message depends on whether a
            // certificate name was configured in NFSeService.fCertificado.
            if (NFSeService.CurrentCertificado == null)
            {
                result.Codigo = "ERRO-CERTIFICADO";
                if (string.IsNullOrEmpty(NFSeService.fCertificado))
                {
                    result.Mensagem = "Nenhum certificado informado!";
                }
                else
                {
                    result.Mensagem = string.Format("Erro ao carregar o certificado [{0}]", NFSeService.fCertificado);
                }

                result.Sucesso = false;
            }
            else
            {

                // Assinar is given the element name to sign. Its signed output replaces xmlEnvio
                // only when it returns 0; otherwise the unsigned text carries on to the next
                // steps.
                if (assDigital.Assinar(xmlEnvio
                , "infPedReg"
                , NFSeService.CurrentCertificado) == 0)
                {
                    xmlEnvio = assDigital.XMLStringAssinado;
                }
            }
            #endregion
            #region "Validando Schema do XML"

            
            // The schema path is resolved with a true flag, unlike the Thema and ABRASF-style
            // builders, which call GetCaminhoArquivoXSD without arguments.
            string caminhoXsd = GetCaminhoArquivoXSD(true);
            // A missing schema file stops the cancellation before anything is sent. The message
            // shows the absolute path to make the lookup location visible.
            if (!File.Exists(caminhoXsd))
            {
                result.Codigo = "ERRO-SCHEMA";
                result.Mensagem = string.Format("Arquivo de Schema da NFS-e ({0}) não foi encontrado.", Path.GetFullPath(caminhoXsd));
                result.Sucesso = false;
                return result;
            }
            ValidaXML validador = new ValidaXML();
            
            string retValidacao = validador.Validar(new StringReader(xmlEnvio), caminhoXsd, "");
            #endregion
            // The gzip+base64 form is what the pedidoRegistroEventoXmlGZipB64 field carries.
            string pedidoRegistroEventoXmlGZipB64=compactaGZIP(xmlEnvio);
            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this also changes the
                // protocols allowed on every later connection in the application.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // For access key K, the target is URL_AMBIENTE_NACIONAL + "/NFSe/K/Eventos".
                var client = new RestClient(URL_AMBIENTE_NACIONAL + "/NFSe/" + chNFSe + "/Eventos");
                var request = new RestRequest(Method.POST);
                // The same certificate that signed the XML is presented as the TLS client
                // certificate.
                client.ClientCertificates = new System.Security.Cryptography.X509Certificates.X509CertificateCollection();
                client.ClientCertificates.Add(NFSeService.CurrentCertificado);
                // The body is built by concatenation. Base64 text contains no quote or backslash,
                // so it needs no JSON escaping.
                string body = "{ \"pedidoRegistroEventoXmlGZipB64\": \"" + pedidoRegistroEventoXmlGZipB64 + "\" }";
                request.AddParameter("application/json", body, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                // Only 201 Created is treated as success. Any other status, including 200, goes to
                // the error branch.
                if (response.StatusCode == System.Net.HttpStatusCode.Created)
                {
                    result.Sucesso = true;
                    result.Dados = response.Content;
                }
                else
                {
                    result.Sucesso = false;
                    string erros = "";
                    // The error body is expected to be a JSON object with an erro array whose
                    // entries hold codigo and descricao. Codigo keeps the first entry's code,
                    // while Mensagem lists every entry on its own line. With two errors, for
                    // example, Codigo is the first code and Mensagem has two lines.
                    JObject retornoErro = JObject.Parse(response.Content);
                    foreach (JObject erro in JArray.Parse(retornoErro["erro"].ToString()))
                    {
                        erros += "codigo:" + erro.GetValue("codigo").ToString() + "  Descricão:" + erro.GetValue("descricao").ToString() + Environment.NewLine;
                        if (result.Codigo == null)
                        {
                            result.Codigo = erro.GetValue("codigo").ToString();
                        }
                    }
                    result.Mensagem = erros;
                }
            }
            catch (Exception)
            {
            }

            return result;


        }

        /// <summary>
        /// Builds the cancellation event request as a TCPedRegEvt. The author is the licensed CNPJ,
        /// the timestamp is local time, and the reason text is fixed. NFSeService.GetXML serializes
        /// the object.
        /// </summary>
        private string gerar_Xml_NFSe_Cancelamento_AMBIENTENACIONAL(DataRow row)
        {

            var assembly = Assembly.GetExecutingAssembly();
            // The file version of the running assembly supplies verAplic, as
            // ProductName-FileVersion.
            var fv = FileVersionInfo.GetVersionInfo(assembly.Location);

            string chNFSe = row["ChaveNFe"].ToString();

            //pedRegEvento
            TCPedRegEvt pedRegEvt = new TCPedRegEvt();
            pedRegEvt.versao = "1.00";

            TCInfPedReg infPedReg = new TCInfPedReg();
            infPedReg.chNFSe=chNFSe;
            // Id is the literal "PRE", then the access key, then a fixed suffix. This is the same
            // infPedReg element that cancelarNFSe_AMBIENTENACIONAL signs.
            string Id = "PRE" + chNFSe + "101101001";
            infPedReg.Id = Id;
            infPedReg.Item = Program.Lic.CNPJ;
            infPedReg.ItemElementName = AmbienteNacional.RegistroEvento.ItemChoiceType.CNPJAutor;
            // The zzz specifier appends the local UTC offset as ±hh:mm after the seconds.
            infPedReg.dhEvento = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz").Trim();
            infPedReg.tpAmb = TSTipoAmbiente.Item1;
            infPedReg.verAplic = fv.ProductName + "-" + fv.FileVersion;
            TE101101 e101101 = new TE101101();
            e101101.xDesc = TE101101XDesc.CancelamentodeNFSe;
            e101101.cMotivo = TSCodJustCanc.Item9;
            e101101.xMotivo = "Cancelamento de NFSe devido a erro de emissao";
            infPedReg.nPedRegEvento = "001";
            infPedReg.Item1 = e101101;
            pedRegEvt.infPedReg = infPedReg;
            string xmlRetorno = NFSeService.GetXML(pedRegEvt);
            

            return xmlRetorno;
        }
        /// <summary>
        /// Route for the cities in the first branch of Processar. It checks the licence, sends the
        /// generated file through cancelarNFSe, and reads the first codigo element of the reply to
        /// decide acceptance. On acceptance it saves the whole reply as "-Can.xml".
        /// </summary>
        private InfoResult processarCancelamentoIPM()
        {
            InfoResult result = LicenciarUsuario();
            if (!result.Sucesso)
            {
                return result;
            }

            result = new InfoResult { Sucesso = false };
            DbNFSe db = new DbNFSe();
            // As in the national route, Rows[0] is read on the assumption that a successful query
            // returns the note's row.
            ItemResult<DataTable> dbResult = db.ConsultaDadosNFSeAutorizacao(LinkPrincipal,true);
            if (!dbResult.Sucesso)
            {
                return dbResult.ToInfoResult();
            }

            FormStatus.ShowMess("Atualizando dados da nota...");
            // Success here only means the service answered with parseable XML. Whether the
            // cancellation was accepted is decided by the codigo check below.
            ItemResult<XmlNode> cancelarNfseResult = cancelarNFSe(dbResult.Dados.Rows[0]);
            if (!cancelarNfseResult.Sucesso)
            {
                return cancelarNfseResult.ToInfoResult();
            }

            // The XPath is relative to the root element and returns the first codigo in document
            // order, or null when the reply has none.
            XmlNode err = cancelarNfseResult.Dados.SelectSingleNode("descendant::codigo");
            if (err != null)
            {
                // A codigo starting with "00001" is treated as acceptance. Any other code is read
                // as "code - message" and split at the first hyphen, so "00123 - texto" gives
                // Codigo "00123" and Mensagem "texto". A text with no hyphen is all Mensagem.
                if (err.InnerText.StartsWith("00001"))
                {
                    result.Sucesso = true;
                    db.Update_NFSe_Cancelamento(LinkPrincipal, "Cancelamento de NFS-e homologado");
                    try
                    {
                        // numero_nfse, data_nfse and hora_nfse come from the same reply and build
                        // the file name in the same year-plus-11-digit pattern as the national
                        // route.
                        XmlNode eNumero = cancelarNfseResult.Dados.SelectSingleNode("descendant::numero_nfse");
                        XmlNode eData = cancelarNfseResult.Dados.SelectSingleNode("descendant::data_nfse");
                        XmlNode eHora = cancelarNfseResult.Dados.SelectSingleNode("descendant::hora_nfse");

                        // Date and time arrive as separate elements in dd/MM/yyyy and HH:mm:ss. A
                        // missing element lands in the empty catch, after the database update has
                        // already run, and the cancellation still counts as done.
                        DateTime dtNFSe = DateTime.ParseExact(eData.InnerText.Trim() + " " + eHora.InnerText.Trim(), "dd/MM/yyyy HH:mm:ss", null);
                        string fileName = dtNFSe.Year.ToString() + eNumero.InnerText.PadLeft(11, '0');

                        string pathNFSeCanc = GetCaminhoArquivoXml(fileName + "-Can.xml");

                        if (!Directory.Exists(Path.GetDirectoryName(pathNFSeCanc)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(pathNFSeCanc));
                        }

                        // OwnerDocument is saved, so the file holds the full reply document, not
                        // only the element returned by cancelarNFSe.
                        cancelarNfseResult.Dados.OwnerDocument.Save(pathNFSeCanc);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else 
                {
                    string[] parte = err.InnerText.Trim().Split(new[] { '-' }, 2);                   
                    result.Sucesso = false;
                    result.Codigo = parte.Length > 1 ? parte[0].Trim() : "";
                    result.Mensagem = parte[parte.Length - 1].Trim();
                }
            }
            else 
            {
                result.Sucesso = false;
                result.Codigo = "999";
                // With no codigo element the code is 999. On this path cancelarNfseResult.Mensagem
                // was never set, so the text after the colon is empty.
                result.Mensagem = string.Format("Erro não identificado: {0}",cancelarNfseResult.Mensagem);
            }

            return result;
        }

        /// <summary>
        /// Generates the cancellation XML, writes it to a temp file and uploads that file. For
        /// BENTO_GONCALVES it uses a RestSharp multipart POST with Basic authentication. For the
        /// other cities it uses FtpUtil.HttpUploadFile with login and password as form fields. The
        /// reply is parsed as XML and its root element is returned. Any exception becomes a message
        /// naming IPM_URL.
        /// </summary>
        private ItemResult<XmlNode> cancelarNFSe(DataRow row)
        {
            ItemResult<XmlNode> result = new ItemResult<XmlNode> { Sucesso = false };

            string fileName = Path.Combine(Path.GetTempPath(), Path.GetTempFileName() + ".xml");

            string xmlEnvio = gerar_Xml_NFSe_Cancelamento(row);
            // Salvando o documento, para referencia
            File.WriteAllText(fileName, xmlEnvio);


            // These form fields are used only by the non-BENTO_GONCALVES branch. The other branch
            // sends the same credentials in the Authorization header.
            NameValueCollection nameValues = new NameValueCollection();
            nameValues.Add("login", IPM_LOGIN);
            nameValues.Add("senha", IPM_SENHA);

            try
            {
                if (CodigoCidade == BENTO_GONCALVES)
                {
                    // Standard HTTP Basic scheme: "login:senha" encoded as UTF-8, then as base64,
                    // behind the "Basic " prefix.
                    string credentials = Convert.ToBase64String(
                      Encoding.UTF8.GetBytes(IPM_LOGIN + ":" + IPM_SENHA));
                    credentials = "Basic " + credentials;
                    var client = new RestClient(IPM_URL);
                    var request = new RestRequest(Method.POST);
                    request.AddHeader("Content-Type", "multipart/form-data");
                    request.AddHeader("Authorization", credentials);
                    request.AddHeader("cidade", "bentogoncalves");
                    request.AlwaysMultipartFormData = true;
                    // The file goes in the multipart part named "s". The other branch uses the
                    // part name "f1".
                    request.AddFile("s",fileName);
                    var response=client.Execute(request);
                    string s = response.Content;

                    XmlDocument retorno = new XmlDocument();
                    // Trim is needed because XmlDocument.LoadXml rejects any whitespace before an
                    // XML declaration.
                    retorno.LoadXml(s.Trim());
                    result.Sucesso = true;
                    result.Dados = retorno.DocumentElement;
                }
                else
                {
                    string s = FtpUtil.HttpUploadFile(IPM_URL
                        , fileName
                        , "f1"
                        , ""
                        , nameValues);
                  
                    XmlDocument retorno = new XmlDocument();
                    retorno.LoadXml(s);

                    result.Sucesso = true;
                    result.Dados = retorno.DocumentElement;
                }
            }
            catch (Exception x)
            {
                // The exception message is passed on with the service URL. Sucesso stays false and
                // Dados stays null.
                result.Mensagem = string.Format("Erro ao acessar o WebService: [{0}]\n{1}", IPM_URL, x.Message);
            }

            // remove temp file
            try
            {
                // The temp file is removed on both the success path and the caught-failure path.
                File.Delete(fileName);
            }
            catch (Exception) { /* couldn't delete some temp file, not really an issue here */ }

            return result;
        }

        /// <summary>
        /// Builds the cancellation XML for cancelarNFSe. BENTO_GONCALVES gets a short document
        /// holding only the number, series, situation and provider. The other cities get a full
        /// copy of the note with values, the taker, and one service item, all marked with situacao
        /// "C".
        /// </summary>
        private string gerar_Xml_NFSe_Cancelamento(DataRow row)
        {
            // In a custom numeric format, "." stands for the current culture's decimal separator.
            // Under a comma-decimal culture, 123.45 becomes "123,45", which matches the "0,00"
            // literals below.
            string valorServicos = string.Format("{0:0.00}", row["Valor"]);
            string valorDesconto = "0,00";
            string valorIR = "0,00";
            string valorINSS = "0,00";
            string valorCS = "0,00";
            string valorRPS = "0,00";
            string valorPIS = "0,00";
            string valorCOFINS = "0,00";

            string tipoTomador = null;
            string cpfCnpjTomador = null;

            // A non-empty CNPJ marks the taker as type "J" with that number. Otherwise the Cic
            // column is sent as type "F".
            if (!string.IsNullOrEmpty(row["CNPJ"].ToString()))
            {
                cpfCnpjTomador = row["CNPJ"].ToString();
                tipoTomador = "J";
            }
            else
            {
                cpfCnpjTomador = row["Cic"].ToString();
                tipoTomador = "F";
            }

            string emailTomador = row["Email"].ToString();
            // Despite its name, this variable holds the Codigo_Cidade column and fills the taker's
            // cidade element.
            string ufTomador = row["Codigo_Cidade"].ToString();
            string bairroTomador = row["Bairro"].ToString();
            string cepTomador = StringUtil.SomenteNumeros(row["Cep"].ToString());
            string logradouroTomador = semAcento(row["Endereco_Logradouro"].ToString());
            string complementoTomador = semAcento(row["Endereco_Complemento"].ToString());
            string nomeRazaoSocialTomador = row["Nome"].ToString();
            string nomeFantasiaTomador = row["Fantasia"].ToString();

            // An empty trade name falls back to the corporate name, so sobrenome_nome_fantasia is
            // never empty while Nome has text.
            if (string.IsNullOrEmpty(nomeFantasiaTomador))
            {
                nomeFantasiaTomador = nomeRazaoSocialTomador;
            }

            string dddTomador = "";
            // When the Telefone column yields an empty value, the Celular column is tried instead.
            string foneTomador = Servico.GetSomentoUmTelefone(row["Telefone"].ToString());

            if (string.IsNullOrEmpty(foneTomador))
            {
                foneTomador = Servico.GetSomentoUmTelefone(row["Celular"].ToString());
            }

            // Splits the digits into area code and number. A 10-digit value such as 1122223333
            // gives "011" and "22223333". An 11-digit value starting with 0, such as 01122223333,
            // keeps "011" and "22223333". Any other 11-digit value, such as 11922223333, gives
            // "011" and "922223333". Every other length leaves both fields empty.
            if (foneTomador.Length == 10)
            {
                dddTomador = "0" + foneTomador.Substring(0, 2);
                foneTomador = foneTomador.Substring(2, 8);
            }
            else if (foneTomador.Length == 11)
            {
                if (foneTomador.StartsWith("0"))
                {
                    dddTomador = foneTomador.Substring(0, 3);
                    foneTomador = foneTomador.Substring(3, 8);
                }
                else
                {
                    dddTomador = "0" + foneTomador.Substring(0, 2);
                    foneTomador = foneTomador.Substring(2, 9);
                }
            }
            else
            {
                dddTomador = "";
                foneTomador = "";
            }

            // The place-of-service code comes from the configured IPM_CODIGO, not from the note
            // row.
            string codigoMunicipioPrestacaoServico = IPM_CODIGO;
            // The service-list code is formatted first and then reduced to digits only.
            string itemListaServico = StringUtil.SomenteNumeros(FormatarServicoLista(row["Lista_Servico"].ToString()));
            string discriminacaoServico = semAcento(row["Descricao"].ToString());
            string aliquotaISS = "0,00";
            // A zero, negative or missing rate keeps the literal "0,00".
            if (Utils.DecimalUtil.ToDecimal(row["Aliquota_ISS"]) > 0)
            {
                aliquotaISS = string.Format("{0:0.00}", row["Aliquota_ISS"]);
            }

            string numeroNota = row["Numero"].ToString();
            XDocument doc;

            // The BENTO_GONCALVES document leaves out the RPS, values, taker and items that the
            // other branch sends.
            if (CodigoCidade == BENTO_GONCALVES)
            {
                doc = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("nfse",
                        new XElement("nf",
                            new XElement("numero", numeroNota),
                            new XElement("serie_nfse", "1"),
                            new XElement("situacao", "C"),
                            new XElement("observacao", "CANCELAMENTO DE NOTA FISCAL")
                        ),
                        new XElement("prestador",
                            new XElement("cpfcnpj", Program.Lic.CNPJ),
                            new XElement("cidade", CodigoCidade.ToString())
                        )
                    )
                );
            }
            else
            {
                doc = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("nfse",
                        new XElement("rps",
                            new XElement("nro_recibo_provisorio", LinkPrincipal.ToString())
                        ),
                        new XElement("nf",
                            new XElement("numero", numeroNota),
                            new XElement("situacao", "C"),
                            new XElement("valor_total", valorServicos),
                            new XElement("valor_desconto", valorDesconto),
                            new XElement("valor_ir", valorIR),
                            new XElement("valor_inss", valorINSS),
                            new XElement("valor_contribuicao_social", valorCS),
                            new XElement("valor_rps", valorRPS),
                            new XElement("valor_pis", valorPIS),
                            new XElement("valor_cofins", valorCOFINS),
                            new XElement("observacao", "CANCELAMENTO DE NOTA FISCAL")
                        ),
                        new XElement("prestador",
                            new XElement("cpfcnpj", Program.Lic.CNPJ),
                            new XElement("cidade", CodigoCidade.ToString())
                        ),
                        new XElement("tomador",
                            new XElement("tipo", tipoTomador),
                            new XElement("cpfcnpj", cpfCnpjTomador),
                            new XElement("ie", ""),
                            new XElement("nome_razao_social", nomeRazaoSocialTomador),
                            new XElement("sobrenome_nome_fantasia", nomeFantasiaTomador),
                            new XElement("logradouro", logradouroTomador),
                            new XElement("email", emailTomador),
                            new XElement("complemento", complementoTomador),
                            new XElement("ponto_referencia", ""),
                            new XElement("bairro", bairroTomador),
                            new XElement("cidade", ufTomador),
                            new XElement("cep", cepTomador),
                            new XElement("ddd_fone_comercial", dddTomador),
                            new XElement("fone_comercial", foneTomador),
                            new XElement("ddd_fone_residencial", ""),
                            new XElement("fone_residencial", ""),
                            new XElement("ddd_fax", ""),
                            new XElement("fone_fax", "")
                        ),
                        new XElement("itens",
                            new XElement("lista",
                                new XElement("codigo_local_prestacao_servico", codigoMunicipioPrestacaoServico),
                                new XElement("codigo_item_lista_servico", itemListaServico),
                                new XElement("descritivo", discriminacaoServico),
                                new XElement("aliquota_item_lista_servico", aliquotaISS),
                                new XElement("situacao_tributaria", "00"),
                                new XElement("valor_tributavel", valorServicos),
                                new XElement("valor_deducao", "0,00"),
                                new XElement("valor_issrf", "0,00"),
                                new XElement("tributa_municipio_prestador", "S"),
                                new XElement("unidade_codigo", ""),
                                new XElement("unidade_quantidade", ""),
                                new XElement("unidade_valor_unitario", "")
                            )
                        )
                    )
                );
            }

            // XDocument.ToString leaves out the declaration, so it is written manually in front:
            // version 1.0, utf-8, standalone yes.
            return doc.Declaration + Environment.NewLine + doc.ToString();
        }

        #endregion

        #region Processamento Thema

        /// <summary>
        /// Builds the Thema cancellation request from ConsultaDadosNFSeCancelamento. Here signing
        /// comes before serialization, so the validated XML includes the signature. The 4313201 and
        /// 4314902 builders validate first and sign afterwards. A missing schema, missing row,
        /// signing failure or schema error each returns Sucesso false with its own code or message.
        /// </summary>
        private ItemResult<XMLThema.CancelarNfseEnvio> comporEnvioCancelamentoThema(NFSeService service)
        {
            ItemResult<XMLThema.CancelarNfseEnvio> result = new ItemResult<XMLThema.CancelarNfseEnvio> { Sucesso = false };

            string caminhoXsd = GetCaminhoArquivoXSD();
            if (!File.Exists(caminhoXsd))
            {
                result.Codigo = "ERRO-SCHEMA";
                result.Mensagem = string.Format("Arquivo de Schema da NFS-e ({0}) não foi encontrado, a nota não pode ser cancelada.", Path.GetFullPath(caminhoXsd));
                result.Sucesso = false;
                return result;
            }

            DbNFSe db = new DbNFSe();
            // dbResult is disposed when the block ends. The request keeps only strings and numbers
            // copied out of the row.
            using (ItemResult<DataTable> dbResult = db.ConsultaDadosNFSeCancelamento(LinkPrincipal))
            {
                if (dbResult.Sucesso)
                {
                    if (dbResult.Dados.Rows.Count > 0)
                    {
                        XMLThema.CancelarNfseEnvio request = new XMLThema.CancelarNfseEnvio();
                        // Dados is assigned before signing and validation, so a failing result can
                        // still carry a request object.
                        result.Dados = request;
                        request.Pedido = new XMLThema.tcPedidoCancelamento();
                        request.Pedido.InfPedidoCancelamento = new XMLThema.tcInfPedidoCancelamento();
                        request.Pedido.InfPedidoCancelamento.CodigoCancelamento = "E506";
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new XMLThema.tcIdentificacaoNfse();
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = Program.Lic.CNPJ;
                        // int.Parse throws on an empty or non-numeric city code, and this method
                        // does not catch that.
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = int.Parse(dbResult.Dados.Rows[0]["Codigo_Cidade"].ToString());
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = StringUtil.SomenteNumeros(dbResult.Dados.Rows[0]["UN_InscricaoMunicipal"].ToString()); ;
                        // Numero is the year of Dia followed by the raw note number with no
                        // padding. For example, note 123 gives the year followed by "123".
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = string.Format("{0:yyyy}{1}", dbResult.Dados.Rows[0]["Dia"], dbResult.Dados.Rows[0]["Numero"]);
                        // The suffix follows the pattern yyyyddMM: year, then day, then month of
                        // today's date.
                        request.Pedido.InfPedidoCancelamento.id = string.Format("pedidoCancelamento_{0}_{1:yyyyddMM}", LinkPrincipal, DateTime.Today);

                        // service.Assinar receives the request object, and its outcome becomes
                        // this method's result when it fails.
                        InfoResult infoAssinatura = service.Assinar(request);
                        if (!infoAssinatura.Sucesso)
                        {
                            result.Codigo = infoAssinatura.Codigo;
                            result.Mensagem = infoAssinatura.Mensagem;
                            result.Sucesso = infoAssinatura.Sucesso;
                            return result;
                        }

                        string xmlEnvio = NFSeService.GetXML(request);
                        ValidaXML validador = new ValidaXML();
                        string retValidacao = null;
                        try
                        {
                            // Validar returns null or empty text when the XML matches the schema.
                            // Any other text is the validation message. An exception from the
                            // validator is caught and reported under the same code.
                            retValidacao = validador.Validar(new StringReader(xmlEnvio), caminhoXsd, "");
                            if (string.IsNullOrEmpty(retValidacao))
                            {
                                result.Sucesso = true;
                            }
                            else
                            {
                                result.Codigo = "ERRO-VALIDA-SCHEMA";
                                result.Mensagem = retValidacao;
                                result.Sucesso = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            result.Codigo = "ERRO-VALIDA-SCHEMA";
                            result.Mensagem = ex.Message;
                            result.Sucesso = false;
                        }
                    }
                    else
                    {
                        result.Sucesso = false;
                        result.Mensagem = "Nenhum registro encontrado para a nota informada";
                    }
                }
                else
                {
                    result.Sucesso = dbResult.Sucesso;
                    result.Codigo = dbResult.Codigo;
                    result.Mensagem = dbResult.Mensagem;
                }
            }
            
            return result;
        }

        /// <summary>
        /// Sends the Thema request, letting a developer choose a test run when Program.IsProject is
        /// set. It accepts either success or code E79, then marks the note cancelled. When the
        /// reply includes a ListaMensagemRetorno, it asks the service for the lot again by
        /// protocol. It saves only the NfseCancelamento element it finds as "-Can.xml".
        /// </summary>
        private InfoResult processarCancelamentoThema(NFSeService service)
        {
            InfoResult result = new InfoResult { Sucesso = false };

            var cancelamento = comporEnvioCancelamentoThema(service);
            if (!cancelamento.Sucesso)
            {
                // The status message is hidden here because Processar's final HideMess is not
                // reached on this early return from the Thema route.
                HideMess();
                return cancelamento.ToInfoResult();
            }

            string retornoXml = null;
            ItemResult<XMLThema.CancelarNfseResposta> retorno = null;

            // The choice only matters when Program.IsProject is set. Silent runs skip the dialog.
            // Any value other than Testes, including Nenhuma, goes to ExecutaServico.
            FormHomologacao.Acoes testesAcoes = FormHomologacao.Acoes.Nenhuma;
            if (Program.IsProject)
            {
                if (Silencioso)
                {
                    testesAcoes = FormHomologacao.Acoes.Processar;
                }
                else
                {
                    testesAcoes = new FormHomologacao().Testes(FormStatus.GetOwnerForm());
                }


                if (testesAcoes == FormHomologacao.Acoes.Testes)
                {
                    retorno = service.ExecutaServicoTestes(cancelamento.Dados, out retornoXml);
                }
                else
                {
                    retorno = service.ExecutaServico(cancelamento.Dados, out retornoXml);
                }
            }
            else
            {
                retorno = service.ExecutaServico(cancelamento.Dados, out retornoXml);
            }

            //**
            //***  E79 - Recibo não disponível para download, pesquise novamente em alguns instantes
            //**
            if (retorno.Sucesso || retorno.Codigo == "E79")
            {
                result.Sucesso = true;

                DbNFSe db = new DbNFSe();
                // The database is updated before the file steps, so a missing or unreadable reply
                // does not keep the note uncancelled.
                db.Update_NFSe_Cancelamento(LinkPrincipal, "Cancelamento de NFS-e homologado");

                FormStatus.ShowMess("Atualizando dados da nota...");
                // The file name uses the same Numero that was sent in the request: the year
                // followed by the note number.
                string path = GetCaminhoArquivoXml(cancelamento.Dados.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + "-Can.xml");

                // FirstOrDefault yields null when the reply holds no ListaMensagemRetorno item. In
                // that case the cancellation reply's own XML is kept in retornoXml.
                XMLThema.ListaMensagemRetorno lmr = (XMLThema.ListaMensagemRetorno)retorno.Dados.Items.Where(f => f is XMLThema.ListaMensagemRetorno).FirstOrDefault();
                if (lmr != null)
                {
                    XMLThema.ConsultarLoteRpsEnvio c = new XMLThema.ConsultarLoteRpsEnvio();
                    c.Prestador = new XMLThema.tcIdentificacaoPrestador();
                    c.Prestador.Cnpj = Program.Lic.CNPJ;
                    c.Prestador.InscricaoMunicipal = new DbNFSe().ConsultaInscricaoMunicipal();
                    c.Protocolo = new DbNFSe().ConsultaProtocolo(LinkPrincipal);
                    // retornoXml is overwritten with the ConsultarLoteRps reply. That reply
                    // becomes the source of the saved cancellation.
                    ItemResult<XMLThema.ConsultarLoteRpsResposta> protResult = service.ExecutaServico(c, out retornoXml);
                    if (!protResult.Sucesso)
                    {
                        // A failed query clears retornoXml, so no file is written. The
                        // cancellation itself stays recorded as successful.
                        retornoXml = null;
                    }
                }

                if (retornoXml != null)
                {
                    try
                    {
                        if (!Directory.Exists(Path.GetDirectoryName(path)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                        }


                        XmlDocument x = new XmlDocument();
                        x.LoadXml(retornoXml);

                        // Only the first NfseCancelamento element is kept. The document is
                        // reloaded from its OuterXml so that element becomes the root. Without
                        // such an element, nothing is saved.
                        XmlNodeList nfseCancelamentoNode = x.GetElementsByTagName("NfseCancelamento");
                        if (nfseCancelamentoNode.Count > 0)
                        {
                            x.LoadXml(nfseCancelamentoNode[0].OuterXml);
                            // InsertBefore with the root element places the declaration first, and
                            // Save writes it at the top of the file.
                            x.InsertBefore(x.CreateXmlDeclaration("1.0", "UTF-8", null), x.DocumentElement);
                            x.Save(path);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            else
            {
                result = retorno.ToInfoResult();
            }

            return result;
        }

        #endregion

        #region Processamento NovaPetropolis.RS (XML4313201)

        /// <summary>
        /// Builds the 4313201 request. The cancellation code is the integer 2, the provider goes in
        /// a CpfCnpj choice element, and Numero is padded to 11 digits. The serialized XML is
        /// validated before signing, so Sucesso ends up reflecting the signing step. Unlike the
        /// Thema builder, an exception thrown by Validar is not caught here.
        /// </summary>
        private ItemResult<XML4313201.CancelarNfseEnvio> comporEnvioCancelamento4313201(NFSeService service)
        {
            ItemResult<XML4313201.CancelarNfseEnvio> result = new ItemResult<XML4313201.CancelarNfseEnvio> { Sucesso = false };

            string caminhoXsd = GetCaminhoArquivoXSD();
            if (!File.Exists(caminhoXsd))
            {
                result.Codigo = "ERRO-SCHEMA";
                result.Mensagem = string.Format("Arquivo de Schema da NFS-e ({0}) não foi encontrado, a nota não pode ser cancelada.", Path.GetFullPath(caminhoXsd));
                result.Sucesso = false;
                return result;
            }

            DbNFSe db = new DbNFSe();
            using (ItemResult<DataTable> dbResult = db.ConsultaDadosNFSeCancelamento(LinkPrincipal))
            {
                if (dbResult.Sucesso)
                {
                    if (dbResult.Dados.Rows.Count > 0)
                    {
                        XML4313201.CancelarNfseEnvio request = new XML4313201.CancelarNfseEnvio();
                        result.Dados = request;
                        request.Pedido = new XML4313201.tcPedidoCancelamento();
                        request.Pedido.InfPedidoCancelamento = new XML4313201.tcInfPedidoCancelamento();
                        request.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2;
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new XML4313201.tcIdentificacaoNfse();
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new XML4313201.tcCpfCnpj { Item = Program.Lic.CNPJ, ItemElementName = ItemChoiceType.Cnpj };
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = int.Parse(dbResult.Dados.Rows[0]["Codigo_Cidade"].ToString());
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = StringUtil.SomenteNumeros(dbResult.Dados.Rows[0]["UN_InscricaoMunicipal"].ToString());
                        // The 11-digit padding applies when Numero holds a numeric value, as in
                        // year plus "00000000123" for note 123. A string value is inserted
                        // unchanged.
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = string.Format("{0:yyyy}{1:00000000000}", dbResult.Dados.Rows[0]["Dia"], dbResult.Dados.Rows[0]["Numero"]);
                        request.Pedido.InfPedidoCancelamento.Id = string.Format("pedidoCancelamento_{0}_{1:yyyyddMM}", LinkPrincipal, DateTime.Today);



                        string xmlEnvio = NFSeService.GetXML(request);
                        ValidaXML validador = new ValidaXML();
                        string retValidacao = validador.Validar(new StringReader(xmlEnvio), caminhoXsd, "");
                        if (string.IsNullOrEmpty(retValidacao))
                        {
                            // Signing happens after validation. The result copies all three fields
                            // from the signing outcome, success included.
                            InfoResult infoAssinatura = service.Assinar(request);
                            result.Codigo = infoAssinatura.Codigo;
                            result.Mensagem = infoAssinatura.Mensagem;
                            result.Sucesso = infoAssinatura.Sucesso;
                        }
                        else
                        {
                            result.Codigo = "ERRO-VALIDA-SCHEMA";
                            result.Mensagem = retValidacao;
                            result.Sucesso = false;
                        }
                    }
                    else
                    {
                        result.Sucesso = false;
                        result.Mensagem = "Nenhum registro encontrado para a nota informada";
                    }
                }
                else
                {
                    result.Sucesso = dbResult.Sucesso;
                    result.Codigo = dbResult.Codigo;
                    result.Mensagem = dbResult.Mensagem;
                }
            }

            return result;
        }

        /// <summary>
        /// Same send and test-mode flow as the Thema route. After marking the note cancelled, if
        /// the reply item is a tcRetCancelamento, it tries to build "-Can.xml" locally. If that
        /// fails, it falls back to asking for the lot by protocol and saving its NfseCancelamento
        /// element.
        /// </summary>
        private InfoResult processarCancelamento4313201(NFSeService service)
        {
            InfoResult result = new InfoResult { Sucesso = false };

            var cancelamento = comporEnvioCancelamento4313201(service);
            if (!cancelamento.Sucesso)
            {
                HideMess();
                return cancelamento.ToInfoResult();
            }

            string retornoXml = null;
            ItemResult<XML4313201.CancelarNfseResposta> retorno = null;

            FormHomologacao.Acoes testesAcoes = FormHomologacao.Acoes.Nenhuma;
            if (Program.IsProject)
            {
                if (Silencioso)
                {
                    testesAcoes = FormHomologacao.Acoes.Processar;
                }
                else
                {
                    testesAcoes = new FormHomologacao().Testes(FormStatus.GetOwnerForm());
                }

                if (testesAcoes == FormHomologacao.Acoes.Testes)
                {
                    retorno = service.ExecutaServicoTestes(cancelamento.Dados, out retornoXml);
                }
                else
                {
                    retorno = service.ExecutaServico(cancelamento.Dados, out retornoXml);
                }
            }
            else
            {
                retorno = service.ExecutaServico(cancelamento.Dados, out retornoXml);
            }

            //**
            //***  E79 - Recibo não disponível para download, pesquise novamente em alguns instantes
            //**
            if (retorno.Sucesso || retorno.Codigo == "E79")
            {
                result.Sucesso = true;

                DbNFSe db = new DbNFSe();
                db.Update_NFSe_Cancelamento(LinkPrincipal, "Cancelamento de NFS-e homologado");

                FormStatus.ShowMess("Atualizando dados da nota...");
                // The file steps run only for a tcRetCancelamento reply item. A successful reply
                // of any other type still counts as cancelled, and no file is written.
                if (retorno.Dados.Item is XML4313201.tcRetCancelamento)
                {
                    // nt is the note's own XML file, named after Numero, and path is the
                    // cancellation copy. Only nt's directory is created here.
                    string nt = GetCaminhoArquivoXml(cancelamento.Dados.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + ".xml");
                    string path = GetCaminhoArquivoXml(cancelamento.Dados.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + "-Can.xml");
                    if (!Directory.Exists(Path.GetDirectoryName(nt)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(nt));
                    }

                    bool cancelamentoGeradoLocalmente = false;

                    if (File.Exists(nt))
                    {
                        try
                        {
                            XmlDocument xCan = new XmlDocument();
                            // The typed reply is serialized back to XML with GetXML so its
                            // NfseCancelamento element can be located and copied.
                            xCan.LoadXml(NFSeService.GetXML(retorno.Dados));
                            var cancelLocal = xCan.GetElementsByTagName("NfseCancelamento");
                            if (cancelLocal.Count > 0)
                            {
                                XmlDocument nfse = new XmlDocument();
                                nfse.Load(nt);
                                // The merge happens only when the stored note has no cancellation
                                // yet. If it already has one, the flag stays false and the
                                // protocol query below runs instead.
                                if (nfse.GetElementsByTagName("NfseCancelamento").Count == 0)
                                {
                                    XmlNodeList nfseNodes = nfse.GetElementsByTagName("CompNfse");
                                    if (nfseNodes.Count > 0)
                                    {
                                        // ImportNode makes a deep copy owned by the target
                                        // document. Appending a node that belongs to another
                                        // XmlDocument would throw.
                                        XmlNode cancel = nfse.ImportNode(cancelLocal[0], true);
                                        nfseNodes[0].AppendChild(cancel);
                                        // The merged document is saved under the "-Can" name, and
                                        // the original note file at nt is left as it was.
                                        nfse.Save(path);
                                        cancelamentoGeradoLocalmente = true;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    // The fallback also covers a missing note file, a reply without
                    // NfseCancelamento, a note without CompNfse, and any exception in the merge.
                    if (!cancelamentoGeradoLocalmente)
                    {
                        XML4313201.ConsultarLoteRpsEnvio c = new XML4313201.ConsultarLoteRpsEnvio();
                        c.Prestador = new XML4313201.tcIdentificacaoPrestador();
                        c.Prestador.CpfCnpj = new XML4313201.tcCpfCnpj { Item = Program.Lic.CNPJ, ItemElementName = ItemChoiceType.Cnpj };
                        c.Prestador.InscricaoMunicipal = new DbNFSe().ConsultaInscricaoMunicipal();
                        c.Protocolo = new DbNFSe().ConsultaProtocolo(LinkPrincipal);
                        ItemResult<XML4313201.ConsultarLoteRpsResposta> protResult = service.ExecutaServico(c, out retornoXml);
                        if (protResult.Sucesso)
                        {
                            try
                            {
                                XmlDocument x = new XmlDocument();
                                x.LoadXml(retornoXml);

                                XmlNodeList nfseCancelamentoNode = x.GetElementsByTagName("NfseCancelamento");
                                if (nfseCancelamentoNode.Count > 0)
                                {
                                    x.LoadXml(nfseCancelamentoNode[0].OuterXml);
                                    x.InsertBefore(x.CreateXmlDeclaration("1.0", "UTF-8", null), x.DocumentElement);
                                    x.Save(path);
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                }
            }
            else
            {
                result = retorno.ToInfoResult();
            }

            return result;
        }

        #endregion


        #region Processamento Porto Alegre (XML4314902)

        /// <summary>
        /// Builds the 4314902 request. It matches the 4313201 builder except that the cancellation
        /// code is the string "2" and the CNPJ goes directly into Cnpj. Validation comes before
        /// signing, and the signing outcome decides Sucesso.
        /// </summary>
        private ItemResult<XML4314902.CancelarNfseEnvio> comporEnvioCancelamento4314902(NFSeService service)
        {
            ItemResult<XML4314902.CancelarNfseEnvio> result = new ItemResult<XML4314902.CancelarNfseEnvio> { Sucesso = false };

            string caminhoXsd = GetCaminhoArquivoXSD();
            if (!File.Exists(caminhoXsd))
            {
                result.Codigo = "ERRO-SCHEMA";
                result.Mensagem = string.Format("Arquivo de Schema da NFS-e ({0}) não foi encontrado, a nota não pode ser cancelada.", Path.GetFullPath(caminhoXsd));
                result.Sucesso = false;
                return result;
            }

            DbNFSe db = new DbNFSe();
            using (ItemResult<DataTable> dbResult = db.ConsultaDadosNFSeCancelamento(LinkPrincipal))
            {
                if (dbResult.Sucesso)
                {
                    if (dbResult.Dados.Rows.Count > 0)
                    {
                        XML4314902.CancelarNfseEnvio request = new XML4314902.CancelarNfseEnvio();
                        result.Dados = request;
                        request.Pedido = new XML4314902.tcPedidoCancelamento();
                        request.Pedido.InfPedidoCancelamento = new XML4314902.tcInfPedidoCancelamento();
                        request.Pedido.InfPedidoCancelamento.CodigoCancelamento = "2";
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new XML4314902.tcIdentificacaoNfse();
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = Program.Lic.CNPJ;
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = int.Parse(dbResult.Dados.Rows[0]["Codigo_Cidade"].ToString());
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = StringUtil.SomenteNumeros(dbResult.Dados.Rows[0]["UN_InscricaoMunicipal"].ToString());
                        // The same 11-digit padding rule as the 4313201 builder applies: year plus
                        // the zero-padded note number when the column is numeric.
                        request.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = string.Format("{0:yyyy}{1:00000000000}", dbResult.Dados.Rows[0]["Dia"], dbResult.Dados.Rows[0]["Numero"]);
                        request.Pedido.InfPedidoCancelamento.Id = string.Format("pedidoCancelamento_{0}_{1:yyyyddMM}", LinkPrincipal, DateTime.Today);



                        string xmlEnvio = NFSeService.GetXML(request);
                        ValidaXML validador = new ValidaXML();
                        string retValidacao = validador.Validar(new StringReader(xmlEnvio), caminhoXsd, "");
                        if (string.IsNullOrEmpty(retValidacao))
                        {
                            InfoResult infoAssinatura = service.Assinar(request);
                            result.Codigo = infoAssinatura.Codigo;
                            result.Mensagem = infoAssinatura.Mensagem;
                            result.Sucesso = infoAssinatura.Sucesso;
                        }
                        else
                        {
                            result.Codigo = "ERRO-VALIDA-SCHEMA";
                            result.Mensagem = retValidacao;
                            result.Sucesso = false;
                        }
                    }
                    else
                    {
                        result.Sucesso = false;
                        result.Mensagem = "Nenhum registro encontrado para a nota informada";
                    }
                }
                else
                {
                    result.Sucesso = dbResult.Sucesso;
                    result.Codigo = dbResult.Codigo;
                    result.Mensagem = dbResult.Mensagem;
                }
            }

            return result;
        }

        /// <summary>
        /// Same send, test-mode and save flow as the Thema route. Here a single Item is checked for
        /// ListaMensagemRetorno to decide whether to query the lot by protocol. Reply code L27 adds
        /// a branch that asks the user whether to mark the note cancelled locally.
        /// </summary>
        private InfoResult processarCancelamento4314902(NFSeService service)
        {
            InfoResult result = new InfoResult { Sucesso = false };

            var cancelamento = comporEnvioCancelamento4314902(service);
            if (!cancelamento.Sucesso)
            {
                HideMess();
                return cancelamento.ToInfoResult();
            }

            string retornoXml = null;
            ItemResult<XML4314902.CancelarNfseResposta> retorno = null;

            FormHomologacao.Acoes testesAcoes = FormHomologacao.Acoes.Nenhuma;
            if (Program.IsProject)
            {
                if (Silencioso)
                {
                    testesAcoes = FormHomologacao.Acoes.Processar;
                }
                else
                {
                    testesAcoes = new FormHomologacao().Testes(FormStatus.GetOwnerForm());
                }

                if (testesAcoes == FormHomologacao.Acoes.Testes)
                {
                    retorno = service.ExecutaServicoTestes(cancelamento.Dados, out retornoXml);
                }
                else
                {
                    retorno = service.ExecutaServico(cancelamento.Dados, out retornoXml);
                }
            }
            else
            {
                retorno = service.ExecutaServico(cancelamento.Dados, out retornoXml);
            }

            //**
            //***  E79 - Recibo não disponível para download, pesquise novamente em alguns instantes
            //**
            if (retorno.Sucesso || retorno.Codigo == "E79")
            {
                result.Sucesso = true;

                DbNFSe db = new DbNFSe();
                db.Update_NFSe_Cancelamento(LinkPrincipal, "Cancelamento de NFS-e homologado");

                FormStatus.ShowMess("Atualizando dados da nota...");
                string path = GetCaminhoArquivoXml(cancelamento.Dados.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + "-Can.xml");

                // A 4314902 reply carries one Item rather than the Items array used by the Thema
                // types.
                if (retorno.Dados.Item is XML4314902.ListaMensagemRetorno)
                {
                    XML4314902.ConsultarLoteRpsEnvio c = new XML4314902.ConsultarLoteRpsEnvio();
                    c.Prestador = new XML4314902.tcIdentificacaoPrestador();
                    c.Prestador.Cnpj = Program.Lic.CNPJ;
                    c.Prestador.InscricaoMunicipal = new DbNFSe().ConsultaInscricaoMunicipal();
                    c.Protocolo = new DbNFSe().ConsultaProtocolo(LinkPrincipal);
                    ItemResult<XML4314902.ConsultarLoteRpsResposta> protResult = service.ExecutaServico(c, out retornoXml);
                    if (!protResult.Sucesso)
                    {
                        retornoXml = null;
                    }
                }

                if (retornoXml != null)
                {
                    try
                    {
                        if (!Directory.Exists(Path.GetDirectoryName(path)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                        }


                        XmlDocument x = new XmlDocument();
                        x.LoadXml(retornoXml);

                        XmlNodeList nfseCancelamentoNode = x.GetElementsByTagName("NfseCancelamento");
                        if (nfseCancelamentoNode.Count > 0)
                        {
                            x.LoadXml(nfseCancelamentoNode[0].OuterXml);
                            x.InsertBefore(x.CreateXmlDeclaration("1.0", "UTF-8", null), x.DocumentElement);
                            x.Save(path);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            else if (retorno.Codigo == "L27")
            {
                /*
                 * Para notas emitidas para CONSUMIDOR FINAL, 
                 *    o cancelamento tem que ser feito presencialmente através
                 *    de formulário próprio junto a Prefeitura.
                 *    O Garlavel então entende que nesse caso deve considerar a nota
                 *    cancelada após a confirmação do cancelamento em formulário próprio.
                 */
                string msg = "A NFS-e foi emitida para CONSUMIDOR FINAL (sem CPF ou CNPJ), o cancelamento desse tipo de nota precisa ser feito presencialmente através de formulário próprio junto a Prefeitura de Porto Alegre.\nDeseja cancelar a nota no Garlavel agora?";
                // Yes records the cancellation locally. No returns a failure with no message. Any
                // other DialogResult returns the service's original error.
                var q = MsgBox.Show(msg, MessageBoxIcon.Question, MessageBoxButtons.YesNo, true, 10);
                if (q == DialogResult.Yes)
                {
                    result.Sucesso = true;
                    result.Mensagem = "Cancelamento de NFS-e para CONSUMIDOR FINAL [por formulário]";

                    DbNFSe db = new DbNFSe();
                    // The stored text is the form-based message rather than the "homologado" text
                    // used on normal acceptance.
                    db.Update_NFSe_Cancelamento(LinkPrincipal, result.Mensagem);
                }
                else if (q == DialogResult.No)
                {
                    result.Sucesso = false;
                    // Codigo is left unset too, so the caller gets a failure with neither code nor
                    // message.
                    result.Mensagem = null;
                }
                else
                {
                    result = retorno.ToInfoResult();
                }
            }
            else
            {
                result = retorno.ToInfoResult();
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Shows a status message, reads the note's status and picks the route. The message is
        /// hidden before returning, including on the initialization-failure exit. The success text
        /// below replaces the message only for routes that go through NFSeService.
        /// </summary>
        public override InfoResult Processar()
        {
            InfoResult result = new InfoResult { Sucesso = false };

            ShowMess("Cancelando nota fiscal de serviço...");

            int? status = new DbNFSe().ConsultaStatusNFSe(LinkPrincipal);
            // A null status counts as 0, so a note with no stored status is reported as not sent.
            // Status 5 is reported as already cancelled and counts as success.
            if (status.GetValueOrDefault() == 0)
            {
                result.Codigo = string.Empty;
                result.Mensagem = "NFS-e não enviada.";
                result.Sucesso = false;
            }
            else if (status.GetValueOrDefault() == 5)
            {
                result.Codigo = "OK";
                result.Mensagem = "Nota já está cancelada.";
                result.Sucesso = true;
            }
            else
            {
                // These three cities use the IPM route only while the national environment is off.
                // With Program.AMBIENTENACIONAL set, every city goes through NFSeService and
                // reaches the national branch.
                if ((CodigoCidade == OSORIO || CodigoCidade == BENTO_GONCALVES || CodigoCidade == ROLANTE) && (!Program.AMBIENTENACIONAL)) //Rotinas Ipm
                {
                    result = processarCancelamentoIPM();
                }
                else
                {
                    // The service is created for every non-IPM route, national included, and
                    // disposed when the using block ends.
                    using (NFSeService service=new NFSeService(CodigoCidade, Modo))
                    {

                        if (!service.InicializaResult.Sucesso)
                        {
                            result.Codigo = service.InicializaResult.Codigo;
                            result.Mensagem = service.InicializaResult.Mensagem;
                            result.Sucesso = service.InicializaResult.Sucesso;
                            // An initialization failure is also written to the note's error record
                            // before the early return.
                            new DbNFSe().Update_NFSe_Erro(LinkPrincipal, result.ToString());
                            HideMess();
                            return result;
                        }

                        // Each city branch requires the national flag to be off, so when the flag
                        // is on none of them match and the flag wins.
                        if (CodigoCidade == PORTO_ALEGRE && (!Program.AMBIENTENACIONAL))
                        {
                            result = processarCancelamento4314902(service);
                        }
                        else if (CodigoCidade == NOVA_PETROPOLIS && (!Program.AMBIENTENACIONAL))
                        {
                            result = processarCancelamento4313201(service);
                        }
                        else if ((CodigoCidade == ESTEIO || CodigoCidade == MONTENEGRO) && (!Program.AMBIENTENACIONAL))
                        {
                            result = processarCancelamentoThema(service);
                        }
                        else if (Program.AMBIENTENACIONAL)
                        {
                            result = processarCancelamento_AMBIENTENACIONAL(service);

                        }
                        else
                        {
                            // No Codigo is set for an unsupported city code, only the message
                            // naming it.
                            result.Mensagem = string.Format("Sem suporte para cancelamento para cidade com codigo IBGE {0}", CodigoCidade);
                            result.Sucesso = false;
                        }
                    }

                    if (result.Sucesso)
                    {
                        // This replaces any message from the route, including the L27 form text,
                        // which was already written to the database.
                        result.Mensagem = "Nota de serviço cancelada com sucesso!";
                    }
                }
            }

            HideMess();

            return result;
        }

        /// <summary>
        /// An instance Func field that delegates to StringUtil.SemAcentos.
        /// gerar_Xml_NFSe_Cancelamento applies it to the street, complement and description text,
        /// while the names and neighborhood are sent unchanged.
        /// </summary>
        private Func<string, string> semAcento = (string texto) =>
		{
			return StringUtil.SemAcentos(texto);
		};
	}
}
