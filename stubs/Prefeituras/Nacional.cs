// Stand-in: a API do ambiente nacional da NFS-e (Sefin Nacional, https://sefin.nfse.gov.br/sefinnacional),
// que o programa chama com Program.AMBIENTENACIONAL. Substitui os dois serviços que o código usa:
//   POST /sefinnacional/nfse                 {"DpsXmlGZipB64"}: confere a DPS (DPS_v1.00.xsd e a
//        assinatura de infDPS), emite a NFS-e e responde 201 com chaveAcesso, nfseXmlGZipB64 e
//        dataHoraProcessamento; recusa com um corpo "erros".
//   POST /sefinnacional/NFSe/{chave}/Eventos {"pedidoRegistroEventoXmlGZipB64"}: confere o pedido de
//        cancelamento (pedRegEvento_v1.00.xsd e a assinatura de infPedReg) e o registra para uma
//        chave que emitiu (201, eventoXmlGZipB64); recusa com um corpo "erro" (lista de codigo e
//        descricao). Os códigos de erro são os deste stand-in.
// O que emitiu fica no Armazem ("nacional.json"). Os schemas são os do programa (src/Schemas).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Newtonsoft.Json.Linq;

namespace Prefeituras
{
    public class Nacional : IServico
    {
        private const string ARMAZEM = "nacional";
        private static readonly XNamespace NS = "http://www.sped.fazenda.gov.br/nfse";
        private static readonly XNamespace DS = "http://www.w3.org/2000/09/xmldsig#";

        /// <summary>
        /// O que a API emitiu: o último número por prestador, as DPS recebidas e as NFS-e por chave.
        /// </summary>
        public class Dados
        {
            public Dictionary<string, int> UltimoNumero = new Dictionary<string, int>();
            public Dictionary<string, string> ChavePorDps = new Dictionary<string, string>();
            public Dictionary<string, Nota> Notas = new Dictionary<string, Nota>();
        }

        public class Nota
        {
            public string IdDps;
            public string Cnpj;
            public int Numero;
            public string DataHora;
            public string Cancelamento;
        }

        public string[] Prefixos
        {
            get { return new[] { "sefinnacional" }; }
        }

        public void Atender(HttpListenerContext contexto, string prefixo)
        {
            string[] partes = contexto.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
            bool post = contexto.Request.HttpMethod == "POST";

            if (post && partes.Length == 1 && partes[0].Equals("nfse", StringComparison.OrdinalIgnoreCase))
            {
                Emitir(contexto);
            }
            else if (post && partes.Length == 3 && partes[0].Equals("nfse", StringComparison.OrdinalIgnoreCase) && partes[2].Equals("eventos", StringComparison.OrdinalIgnoreCase))
            {
                RegistrarEvento(contexto, partes[1]);
            }
            else
            {
                Http.Responder(contexto, 404, "text/plain", "Recurso não encontrado: " + contexto.Request.Url.AbsolutePath);
            }
        }

        #region EMISSÃO

        private void Emitir(HttpListenerContext contexto)
        {
            string idDps = null;
            // tipoAmbiente is always 1 in these answers, and the tpAmb of the DPS is never read.
            // The real API has separate production and restricted hosts and rejects a DPS whose
            // tpAmb does not match the host it was sent to.
            Action<int, string, string> recusar = (status, codigo, descricao) => Http.ResponderJson(contexto, status, new
            {
                tipoAmbiente = 1,
                versaoAplicativo = "Prefeituras",
                dataHoraProcessamento = Agora(),
                idDPS = idDps,
                erros = new[] { new { Codigo = codigo, Descricao = descricao, Complemento = (string)null } }
            });

            string xml = Descompactar(Http.LerCorpo(contexto), "DpsXmlGZipB64");
            if (xml == null)
            {
                recusar(400, "E0001", "DpsXmlGZipB64 ausente ou não é um XML compactado (GZip) em Base64.");
                return;
            }

            string erro = Conferir(xml, "DPS_v1.00.xsd", "infDPS");
            if (erro != null)
            {
                recusar(400, "E0002", erro);
                return;
            }

            XElement inf = XDocument.Parse(xml).Root.Element(NS + "infDPS");
            idDps = (string)inf.Attribute("Id");
            // Only prest/CNPJ is read, so a DPS whose prestador has a CPF gets null here and is
            // refused with E0003. The real API also issues NFS-e for prestadores identified by
            // CPF, and its key then carries tipo de inscrição 1 instead of the fixed 2 written
            // below.
            string cnpj = (string)inf.Element(NS + "prest").Element(NS + "CNPJ");
            XElement toma = inf.Element(NS + "toma");
            string docTomador = toma == null ? null : (string)(toma.Element(NS + "CNPJ") ?? toma.Element(NS + "CPF"));

            if (!DocumentoValido(cnpj))
            {
                recusar(400, "E0003", "CNPJ do prestador inválido.");
                return;
            }
            if (docTomador != null && !DocumentoValido(docTomador))
            {
                recusar(400, "E0004", string.Format("{0} do tomador inválido.", docTomador.Length == 11 ? "CPF" : "CNPJ"));
                return;
            }

            Dados dados = Armazem.Ler<Dados>(ARMAZEM);
            if (dados.ChavePorDps.ContainsKey(idDps))
            {
                recusar(400, "E0005", string.Format("DPS já recebida: a NFS-e de chave {0} foi emitida para ela.", dados.ChavePorDps[idDps]));
                return;
            }

            // Chave de acesso: município (7), ambiente gerador (2 = Sefin Nacional), tipo de inscrição
            // (2 = CNPJ), CNPJ (14), número (13), ano e mês (4), código numérico (9) e dígito.
            DateTime agora = DateTime.Now;
            int numero = (dados.UltimoNumero.ContainsKey(cnpj) ? dados.UltimoNumero[cnpj] : 0) + 1;
            string chave = (string)inf.Element(NS + "cLocEmi") + "2" + "2" + cnpj + numero.ToString("D13") + agora.ToString("yyMM") + new Random().Next(0, 1000000000).ToString("D9");
            chave += DigitoModulo11(chave);

            string nfse = GerarNFSe(xml, inf, chave, numero, agora);

            dados.UltimoNumero[cnpj] = numero;
            dados.ChavePorDps[idDps] = chave;
            dados.Notas[chave] = new Nota { IdDps = idDps, Cnpj = cnpj, Numero = numero, DataHora = Agora(agora) };
            Armazem.Gravar(ARMAZEM, dados);

            Http.ResponderJson(contexto, 201, new
            {
                tipoAmbiente = 1,
                versaoAplicativo = "Prefeituras",
                dataHoraProcessamento = Agora(agora),
                idDps = idDps,
                chaveAcesso = chave,
                nfseXmlGZipB64 = Compactar(nfse),
                alertas = (object)null
            });
        }

        /// <summary>
        /// A NFS-e gerada da DPS: número, chave, processamento, emitente e valores, com a DPS
        /// assinada recebida dentro de infNFSe.
        /// </summary>
        private static string GerarNFSe(string xmlDps, XElement infDps, string chave, int numero, DateTime agora)
        {
            XElement valores = infDps.Element(NS + "valores");
            string vServ = (string)valores.Element(NS + "vServPrest").Element(NS + "vServ");
            // The NFS-e built here carries no signature. Both vBC and vLiq are the vServ of the
            // DPS, with no discount, deduction or retention subtracted. The real Sefin Nacional
            // signs the NFS-e it returns and derives these values from the whole valores group.
            XElement nfse = new XElement(NS + "NFSe", new XAttribute("versao", "1.00"),
                new XElement(NS + "infNFSe", new XAttribute("Id", "NFS" + chave),
                    new XElement(NS + "nNFSe", numero),
                    new XElement(NS + "cLocIncid", (string)infDps.Element(NS + "serv").Element(NS + "locPrest").Element(NS + "cLocPrestacao")),
                    new XElement(NS + "verAplic", "Prefeituras"),
                    new XElement(NS + "ambGer", 2),
                    new XElement(NS + "tpEmis", 1),
                    new XElement(NS + "cStat", 100),
                    new XElement(NS + "dhProc", Agora(agora)),
                    new XElement(NS + "emit",
                        new XElement(NS + "CNPJ", (string)infDps.Element(NS + "prest").Element(NS + "CNPJ"))),
                    new XElement(NS + "valores",
                        new XElement(NS + "vBC", vServ),
                        new XElement(NS + "vLiq", vServ)),
                    XElement.Parse(xmlDps)));
            return new XDeclaration("1.0", "utf-8", null) + nfse.ToString(SaveOptions.DisableFormatting);
        }

        #endregion

        #region EVENTOS

        private void RegistrarEvento(HttpListenerContext contexto, string chave)
        {
            Action<int, string, string> recusar = (status, codigo, descricao) => Http.ResponderJson(contexto, status, new
            {
                tipoAmbiente = 1,
                versaoAplicativo = "Prefeituras",
                dataHoraProcessamento = Agora(),
                erro = new[] { new { codigo = codigo, descricao = descricao, complemento = (string)null } }
            });

            Dados dados = Armazem.Ler<Dados>(ARMAZEM);
            if (!dados.Notas.ContainsKey(chave))
            {
                recusar(404, "E1001", string.Format("NFS-e de chave {0} não encontrada.", chave));
                return;
            }
            Nota nota = dados.Notas[chave];

            string xml = Descompactar(Http.LerCorpo(contexto), "pedidoRegistroEventoXmlGZipB64");
            if (xml == null)
            {
                recusar(400, "E1002", "pedidoRegistroEventoXmlGZipB64 ausente ou não é um XML compactado (GZip) em Base64.");
                return;
            }

            string erro = Conferir(xml, "pedRegEvento_v1.00.xsd", "infPedReg");
            if (erro != null)
            {
                recusar(400, "E1003", erro);
                return;
            }

            XElement inf = XDocument.Parse(xml).Root.Element(NS + "infPedReg");
            if ((string)inf.Element(NS + "chNFSe") != chave)
            {
                recusar(400, "E1004", "A chave do pedido (chNFSe) não é a do endereço.");
                return;
            }
            if ((string)inf.Element(NS + "CNPJAutor") != nota.Cnpj)
            {
                recusar(400, "E1005", "O autor do pedido não é o emitente da NFS-e.");
                return;
            }
            if (nota.Cancelamento != null)
            {
                recusar(400, "E1006", string.Format("A NFS-e já foi cancelada em {0}.", nota.Cancelamento));
                return;
            }

            DateTime agora = DateTime.Now;
            // Every accepted pedido becomes a cancellation event (101101) with nSeqEvento 1,
            // whatever event infPedReg actually carries, and the event is returned unsigned. The
            // real API also registers other event types and signs the event it returns.
            XElement evento = new XElement(NS + "evento", new XAttribute("versao", "1.00"),
                new XElement(NS + "infEvento", new XAttribute("Id", "EVT" + chave + "101101" + "001"),
                    new XElement(NS + "verAplic", "Prefeituras"),
                    new XElement(NS + "ambGer", 2),
                    new XElement(NS + "nSeqEvento", 1),
                    new XElement(NS + "dhProc", Agora(agora)),
                    XElement.Parse(xml)));

            nota.Cancelamento = Agora(agora);
            Armazem.Gravar(ARMAZEM, dados);

            Http.ResponderJson(contexto, 201, new
            {
                tipoAmbiente = 1,
                versaoAplicativo = "Prefeituras",
                dataHoraProcessamento = Agora(agora),
                eventoXmlGZipB64 = Compactar(new XDeclaration("1.0", "utf-8", null) + evento.ToString(SaveOptions.DisableFormatting))
            });
        }

        #endregion

        #region CONFERÊNCIA

        /// <summary>
        /// Confere o XML contra o schema do programa e a assinatura da tag (Reference "#" + Id);
        /// null quando está tudo certo, senão o motivo.
        /// </summary>
        private static string Conferir(string xml, string arquivoXsd, string tag)
        {
            StringBuilder erros = new StringBuilder();
            XmlReaderSettings settings = new XmlReaderSettings { ValidationType = ValidationType.Schema, XmlResolver = null };
            settings.Schemas.Add(null, Path.Combine(PastaSchemas(), arquivoXsd));
            settings.ValidationEventHandler += (s, e) => erros.AppendLine(e.Message);
            XmlDocument documento = new XmlDocument { PreserveWhitespace = true };
            try
            {
                using (XmlReader leitor = XmlReader.Create(new StringReader(xml), settings))
                {
                    while (leitor.Read())
                    {
                    }
                }
                documento.LoadXml(xml);
            }
            catch (XmlException ex)
            {
                return "XML mal formado: " + ex.Message;
            }
            if (erros.Length > 0)
            {
                return "XML fora do leiaute: " + erros.ToString().Trim();
            }

            // Assinaturas.Conferir checks each signature only against the certificate embedded in
            // it (CheckSignature with verifySignatureOnly true), so any self-made certificate
            // passes. The real service also requires a valid ICP-Brasil certificate chain.
            string assinatura = Assinaturas.Conferir(documento, true);
            if (assinatura != null)
            {
                return assinatura;
            }
            XElement raiz = XElement.Parse(xml);
            string id = (string)raiz.Element(NS + tag).Attribute("Id");
            if (!raiz.Elements(DS + "Signature").Any(s => s.Descendants(DS + "Reference").Any(r => (string)r.Attribute("URI") == "#" + id)))
            {
                return string.Format("A assinatura não é a de {0}.", tag);
            }
            return null;
        }

        /// <summary>
        /// Pasta src/Schemas do programa, procurada a partir da pasta do stand-in.
        /// </summary>
        private static string PastaSchemas()
        {
            for (DirectoryInfo pasta = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); pasta != null; pasta = pasta.Parent)
            {
                string schemas = Path.Combine(pasta.FullName, "src", "Schemas");
                if (Directory.Exists(schemas))
                {
                    return schemas;
                }
            }
            throw new DirectoryNotFoundException("src/Schemas não encontrada.");
        }

        /// <summary>
        /// Dígitos verificadores de um CPF (11) ou CNPJ (14).
        /// </summary>
        private static bool DocumentoValido(string documento)
        {
            if (documento == null || documento.Distinct().Count() == 1)
            {
                return false;
            }
            int tamanho = documento.Length - 2;
            for (int n = tamanho; n < documento.Length; n++)
            {
                int soma = 0;
                for (int i = 0; i < n; i++)
                {
                    int peso = documento.Length == 11 ? n + 1 - i : (n - 1 - i) % 8 + 2;
                    soma += (documento[i] - '0') * peso;
                }
                int digito = soma % 11 < 2 ? 0 : 11 - soma % 11;
                if (documento[n] - '0' != digito)
                {
                    return false;
                }
            }
            return true;
        }

        private static string DigitoModulo11(string numero)
        {
            int soma = 0;
            for (int i = numero.Length - 1, peso = 2; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1)
            {
                soma += (numero[i] - '0') * peso;
            }
            int digito = 11 - soma % 11;
            return (digito >= 10 ? 0 : digito).ToString();
        }

        #endregion

        #region GZIP / JSON

        /// <summary>
        /// O XML do campo do corpo JSON (GZip em Base64), lido como UTF-8; null se não há.
        /// </summary>
        private static string Descompactar(string corpo, string campo)
        {
            try
            {
                string base64 = (string)JObject.Parse(corpo)[campo];
                using (GZipStream gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
                using (StreamReader leitor = new StreamReader(gzip, Encoding.UTF8))
                {
                    return leitor.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Compactar(string texto)
        {
            using (MemoryStream saida = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(saida, CompressionMode.Compress))
                {
                    byte[] dados = Encoding.UTF8.GetBytes(texto);
                    gzip.Write(dados, 0, dados.Length);
                }
                return Convert.ToBase64String(saida.ToArray());
            }
        }

        private static string Agora(DateTime? momento = null)
        {
            return (momento ?? DateTime.Now).ToString("yyyy-MM-ddTHH:mm:sszzz");
        }

        #endregion
    }
}
