// Stand-in: o web service NfseWSService (BHISS, ABRASF 1.0) da Prefeitura de Porto Alegre
// (4314902), no lugar de nfe.portoalegre.rs.gov.br (produção, /portoalegre) e de
// nfse-hom.procempa.com.br (homologação, /portoalegre-hom). Atende as operações que o programa
// chama, cada uma com cabeçalho (nfseCabecMsg) e dados (nfseDadosMsg): GerarNfse,
// ConsultarSituacaoLoteRps, ConsultarLoteRps e CancelarNfse. Confere cabeçalho, pedido e resposta
// contra o leiaute (nfse_4314902.xsd) e as assinaturas contra o certificado que levam; numera a
// NFS-e com o ano e 11 dígitos; guarda lotes e notas de cada ambiente (Armazem); recusa o RPS já
// numerado (E10); cancela só a NFS-e que emitiu.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Prefeituras
{
    /// <summary>
    /// Each Atender call handles one SOAP request whose operation element is the Ws namespace plus
    /// the operation name and "Request"; the SOAPAction must be that namespace, a slash and the
    /// name, or a SOAP Fault with HTTP 500 is returned. The header and the data are both checked
    /// against the schema before any state is touched. Only requests that pass read the Base stored
    /// under the URL prefix, so production and homologation keep separate lots and notes, and that
    /// Base is written back after the operation. Every response is validated again, and one outside
    /// the layout throws instead of being sent.
    /// </summary>
    public class PortoAlegre : IServico
    {
        static readonly XNamespace Ws = "http://ws.bhiss.pbh.gov.br";
        static readonly XNamespace Nfse = "http://www.abrasf.org.br/nfse.xsd";
        static readonly XNamespace Ds = SignedXml.XmlDsigNamespaceUrl;
        const int Municipio = 4314902;

        static readonly string[] OrdemValores = { "ValorServicos", "ValorPis", "ValorCofins", "ValorInss", "ValorIr", "ValorCsll", "IssRetido", "ValorIss",
            "ValorIssRetido", "OutrasRetencoes", "BaseCalculo", "Aliquota", "ValorLiquidoNfse", "DescontoIncondicionado", "DescontoCondicionado" };

        static XmlSchemaSet fLeiaute;

        #region Dados guardados

        public class Base
        {
            public List<Lote> Lotes = new List<Lote>();
            public List<Nota> Notas = new List<Nota>();
        }

        public class Lote
        {
            public string Protocolo;
            public string NumeroLote;
            public string Cnpj;
            public string InscricaoMunicipal;
            public List<string> Notas = new List<string>();
        }

        public class Nota
        {
            public string Numero;
            public string Cnpj;
            public string InscricaoMunicipal;
            public string Rps;
            public bool ConsumidorFinal;
            public string CompNfse;
            public string NfseCancelamento;
        }

        #endregion

        public string[] Prefixos
        {
            get { return new[] { "portoalegre", "portoalegre-hom" }; }
        }

        public void Atender(HttpListenerContext contexto, string prefixo)
        {
            XElement operacao = Http.OperacaoSoap(Http.LerCorpo(contexto));
            string nome = new[] { "GerarNfse", "ConsultarSituacaoLoteRps", "ConsultarLoteRps", "CancelarNfse" }.FirstOrDefault(o => operacao.Name == Ws + (o + "Request"));
            if (nome == null)
            {
                Falha(contexto, "Operação não suportada: " + operacao.Name);
                return;
            }
            string acao = (contexto.Request.Headers["SOAPAction"] ?? "").Trim('"');
            if (acao != Ws.NamespaceName + "/" + nome)
            {
                Falha(contexto, string.Format("SOAPAction [{0}] não corresponde à operação {1}.", acao, nome));
                return;
            }

            string cabecalho = Http.ParametroSoap(operacao, "nfseCabecMsg");
            string dados = Http.ParametroSoap(operacao, "nfseDadosMsg");
            string resposta = nome + "Resposta";
            XElement retorno;

            string erro = Validar(cabecalho, "cabecalho") ?? Validar(dados, nome + "Envio");
            if (erro != null)
            {
                retorno = Mensagens(resposta, "ListaMensagemRetorno", "E160", "Arquivo em desacordo com o XML Schema: " + erro);
            }
            else
            {
                XmlDocument documento = new XmlDocument { PreserveWhitespace = true };
                documento.LoadXml(dados);
                XElement envio = XElement.Parse(dados);
                Base dadosServico = Armazem.Ler<Base>(prefixo);
                switch (nome)
                {
                    case "GerarNfse":
                        retorno = GerarNfse(documento, envio, dadosServico);
                        break;
                    case "ConsultarSituacaoLoteRps":
                        retorno = ConsultarLote(documento, envio, dadosServico, true);
                        break;
                    case "ConsultarLoteRps":
                        retorno = ConsultarLote(documento, envio, dadosServico, false);
                        break;
                    default:
                        retorno = CancelarNfse(documento, envio, dadosServico);
                        break;
                }
                Armazem.Gravar(prefixo, dadosServico);
            }

            string texto = retorno.ToString(SaveOptions.DisableFormatting);
            erro = Validar(texto, resposta);
            if (erro != null)
            {
                throw new InvalidOperationException("Resposta fora do leiaute: " + erro);
            }
            Http.ResponderSoap(contexto, Ws, nome + "Response", "outputXML", texto);
        }

        #region Operações

        private XElement GerarNfse(XmlDocument documento, XElement envio, Base dados)
        {
            const string resposta = "GerarNfseResposta";
            XElement lote = envio.Element(Nfse + "LoteRps");
            XElement assinatura = envio.Element(Ds + "Signature");
            string erro = Assinaturas.Conferir(documento, true);
            if (erro == null && (assinatura == null || Referencia(assinatura) != "#" + (string)lote.Attribute("Id")))
            {
                erro = "O lote não está assinado.";
            }
            if (erro != null)
            {
                return Mensagens(resposta, "ListaMensagemRetorno", "E161", erro);
            }

            string cnpj = Valor(lote, "Cnpj");
            string inscricao = Valor(lote, "InscricaoMunicipal");
            List<XElement> lista = lote.Element(Nfse + "ListaRps").Elements(Nfse + "Rps").Select(r => r.Element(Nfse + "InfRps")).ToList();
            if ((int)lote.Element(Nfse + "QuantidadeRps") != lista.Count)
            {
                return Mensagens(resposta, "ListaMensagemRetorno", "E69", "A quantidade de RPS informada não confere com a do lote.");
            }
            if (lista.Any(i => Valor(i.Element(Nfse + "Prestador"), "Cnpj") != cnpj || Valor(i.Element(Nfse + "Prestador"), "InscricaoMunicipal") != inscricao))
            {
                return Mensagens(resposta, "ListaMensagemRetorno", "E45", "O prestador do RPS não é o prestador do lote.");
            }
            List<string> rpsLote = lista.Select(i => ChaveRps(cnpj, i.Element(Nfse + "IdentificacaoRps"))).ToList();
            string repetido = rpsLote.FirstOrDefault(r => dados.Notas.Any(n => n.Rps == r) || rpsLote.Count(x => x == r) > 1);
            if (repetido != null)
            {
                return Mensagens(resposta, "ListaMensagemRetornoLote", "E10", "RPS já informado (" + repetido + ").");
            }

            // O nome do prestador vem do certificado (e-CNPJ: "RAZÃO SOCIAL:CNPJ").
            X509Certificate2 certificado = new X509Certificate2(Convert.FromBase64String(assinatura.Descendants(Ds + "X509Certificate").First().Value));
            string razaoSocial = certificado.GetNameInfo(X509NameType.SimpleName, false).Split(':')[0];

            DateTime agora = DateTime.Now;
            Lote novo = new Lote
            {
                Protocolo = string.Format("{0:yyyy}{1:000000}", agora, dados.Lotes.Count + 1),
                NumeroLote = Valor(lote, "NumeroLote"),
                Cnpj = cnpj,
                InscricaoMunicipal = inscricao,
            };
            List<XElement> compNfse = new List<XElement>();
            string ano = agora.ToString("yyyy");
            for (int i = 0; i < lista.Count; i++)
            {
                Nota nota = new Nota
                {
                    Numero = ano + (dados.Notas.Count(n => n.Cnpj == cnpj && n.Numero.StartsWith(ano)) + 1).ToString("00000000000"),
                    Cnpj = cnpj,
                    InscricaoMunicipal = inscricao,
                    Rps = rpsLote[i],
                    ConsumidorFinal = lista[i].Element(Nfse + "Tomador") == null || !lista[i].Element(Nfse + "Tomador").Descendants(Nfse + "CpfCnpj").Any(),
                };
                XElement comp = ComporNfse(lista[i], nota.Numero, agora, razaoSocial);
                nota.CompNfse = comp.ToString(SaveOptions.DisableFormatting);
                dados.Notas.Add(nota);
                novo.Notas.Add(nota.Numero);
                compNfse.Add(comp);
            }
            dados.Lotes.Add(novo);

            return new XElement(Nfse + resposta,
                new XElement(Nfse + "DataRecebimento", DataHora(agora)),
                new XElement(Nfse + "Protocolo", novo.Protocolo),
                new XElement(Nfse + "ListaNfse", compNfse));
        }

        /// <summary>
        /// A NFS-e do RPS: os dados do RPS, o ISS calculado sobre a base e a alíquota, o prestador
        /// e o órgão gerador.
        /// </summary>
        private XElement ComporNfse(XElement infRps, string numero, DateTime emissao, string razaoSocial)
        {
            XElement servico = new XElement(infRps.Element(Nfse + "Servico"));
            XElement valores = servico.Element(Nfse + "Valores");
            Dictionary<string, string> v = valores.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
            decimal baseCalculo = ParaDecimal(v.ContainsKey("BaseCalculo") ? v["BaseCalculo"] : v["ValorServicos"]);
            v["BaseCalculo"] = baseCalculo.ToString("0.00", CultureInfo.InvariantCulture);
            if (v.ContainsKey("Aliquota"))
            {
                v["ValorIss"] = Math.Round(baseCalculo * ParaDecimal(v["Aliquota"]), 2).ToString("0.00", CultureInfo.InvariantCulture);
            }
            valores.ReplaceNodes(OrdemValores.Where(v.ContainsKey).Select(n => new XElement(Nfse + n, v[n])));

            XElement prestador = infRps.Element(Nfse + "Prestador");
            XElement contato = new XElement(Nfse + "Contato", prestador.Elements(Nfse + "Telefone"), prestador.Elements(Nfse + "Email"));
            XElement tomador = infRps.Element(Nfse + "Tomador");
            XElement intermediario = infRps.Element(Nfse + "IntermediarioServico");
            DateTime dataRps = DateTime.Parse(Valor(infRps, "DataEmissao"), CultureInfo.InvariantCulture);

            return new XElement(Nfse + "CompNfse",
                new XElement(Nfse + "Nfse", new XAttribute("versao", "1.00"),
                    new XElement(Nfse + "InfNfse", new XAttribute("Id", "nfse" + numero),
                        new XElement(Nfse + "Numero", numero),
                        new XElement(Nfse + "CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 9).ToUpperInvariant()),
                        new XElement(Nfse + "DataEmissao", DataHora(emissao)),
                        new XElement(infRps.Element(Nfse + "IdentificacaoRps")),
                        new XElement(Nfse + "DataEmissaoRps", dataRps.ToString("yyyy-MM-dd")),
                        infRps.Element(Nfse + "NaturezaOperacao"),
                        infRps.Element(Nfse + "RegimeEspecialTributacao"),
                        infRps.Element(Nfse + "OptanteSimplesNacional"),
                        infRps.Element(Nfse + "IncentivadorCultural"),
                        new XElement(Nfse + "Competencia", dataRps.ToString("yyyy-MM-dd")),
                        servico,
                        new XElement(Nfse + "PrestadorServico",
                            new XElement(Nfse + "IdentificacaoPrestador", prestador.Elements(Nfse + "Cnpj"), prestador.Elements(Nfse + "InscricaoMunicipal")),
                            new XElement(Nfse + "RazaoSocial", razaoSocial),
                            contato.HasElements ? contato : null),
                        tomador == null ? null : new XElement(Nfse + "TomadorServico", tomador.Elements()),
                        intermediario == null ? null : new XElement(Nfse + "IntermediarioServico", intermediario.Elements().Elements()),
                        new XElement(Nfse + "OrgaoGerador",
                            new XElement(Nfse + "CodigoMunicipio", Municipio),
                            new XElement(Nfse + "Uf", "RS")),
                        infRps.Element(Nfse + "ConstrucaoCivil"))));
        }

        /// <summary>
        /// Situação (4, processado com sucesso: o lote só é guardado quando gera as notas) ou as
        /// NFS-e do lote de um protocolo do prestador.
        /// </summary>
        private XElement ConsultarLote(XmlDocument documento, XElement envio, Base dados, bool situacao)
        {
            string resposta = situacao ? "ConsultarSituacaoLoteRpsResposta" : "ConsultarLoteRpsResposta";
            string erro = Assinaturas.Conferir(documento, false);
            if (erro != null)
            {
                return Mensagens(resposta, "ListaMensagemRetorno", "E161", erro);
            }
            XElement prestador = envio.Element(Nfse + "Prestador");
            string protocolo = Valor(envio, "Protocolo");
            Lote lote = dados.Lotes.FirstOrDefault(l => l.Protocolo == protocolo && l.Cnpj == Valor(prestador, "Cnpj")
                && (prestador.Element(Nfse + "InscricaoMunicipal") == null || l.InscricaoMunicipal == Valor(prestador, "InscricaoMunicipal")));
            if (lote == null)
            {
                return Mensagens(resposta, "ListaMensagemRetorno", "E86", "Número do protocolo de recebimento do lote inexistente na base de dados.");
            }
            if (situacao)
            {
                return new XElement(Nfse + resposta,
                    new XElement(Nfse + "NumeroLote", lote.NumeroLote),
                    new XElement(Nfse + "Situacao", 4));
            }
            return new XElement(Nfse + resposta,
                new XElement(Nfse + "ListaNfse", lote.Notas.Select(n => XElement.Parse(dados.Notas.First(x => x.Numero == n).CompNfse))));
        }

        private XElement CancelarNfse(XmlDocument documento, XElement envio, Base dados)
        {
            const string resposta = "CancelarNfseResposta";
            XElement pedido = envio.Element(Nfse + "Pedido");
            XElement infPedido = pedido.Element(Nfse + "InfPedidoCancelamento");
            XElement assinatura = pedido.Element(Ds + "Signature");
            string erro = Assinaturas.Conferir(documento, true);
            if (erro == null && (assinatura == null || Referencia(assinatura) != "#" + (string)infPedido.Attribute("Id")))
            {
                erro = "O pedido de cancelamento não está assinado.";
            }
            if (erro != null)
            {
                return Mensagens(resposta, "ListaMensagemRetorno", "E161", erro);
            }

            XElement identificacao = infPedido.Element(Nfse + "IdentificacaoNfse");
            string numero = Valor(identificacao, "Numero");
            Nota nota = dados.Notas.FirstOrDefault(n => n.Numero == numero && n.Cnpj == Valor(identificacao, "Cnpj")
                && (identificacao.Element(Nfse + "InscricaoMunicipal") == null || n.InscricaoMunicipal == Valor(identificacao, "InscricaoMunicipal")));
            if ((int)identificacao.Element(Nfse + "CodigoMunicipio") != Municipio || nota == null)
            {
                return Mensagens(resposta, "ListaMensagemRetorno", "E78", "Número da NFS-e inexistente na base de dados para o prestador (" + numero + ").");
            }
            if (!new[] { "1", "2", "3", "4", "5" }.Contains(Valor(infPedido, "CodigoCancelamento")))
            {
                return Mensagens(resposta, "ListaMensagemRetorno", "E75", "Código de cancelamento inválido.");
            }
            if (nota.NfseCancelamento != null)
            {
                return Mensagens(resposta, "ListaMensagemRetorno", "E79", "Essa NFS-e já está cancelada.");
            }
            if (nota.ConsumidorFinal)
            {
                return Mensagens(resposta, "ListaMensagemRetorno", "L27", "NFS-e emitida para consumidor final: o cancelamento é feito por formulário na Prefeitura.");
            }

            XElement cancelamento = new XElement(Nfse + "NfseCancelamento",
                new XElement(Nfse + "Confirmacao", new XAttribute("Id", "cancelamento" + numero),
                    new XElement(pedido),
                    new XElement(Nfse + "DataHora", DataHora(DateTime.Now))));
            nota.NfseCancelamento = cancelamento.ToString(SaveOptions.DisableFormatting);
            return new XElement(Nfse + resposta, new XElement(Nfse + "RetCancelamento", cancelamento));
        }

        #endregion

        #region Apoio

        /// <summary>
        /// Confere o texto contra o leiaute e o nome do elemento raiz; null quando confere.
        /// </summary>
        private static string Validar(string xml, string raiz)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return "parâmetro vazio (" + raiz + ").";
            }
            List<string> erros = new List<string>();
            XmlReaderSettings config = new XmlReaderSettings { ValidationType = ValidationType.Schema, Schemas = Leiaute() };
            config.ValidationEventHandler += (s, e) => erros.Add(e.Message);
            try
            {
                using (XmlReader leitor = XmlReader.Create(new StringReader(xml), config))
                {
                    leitor.MoveToContent();
                    if (leitor.NamespaceURI != Nfse.NamespaceName || leitor.LocalName != raiz)
                    {
                        return string.Format("esperado {0}, recebido {{{1}}}{2}.", raiz, leitor.NamespaceURI, leitor.LocalName);
                    }
                    while (leitor.Read())
                    {
                    }
                }
            }
            catch (XmlException e)
            {
                erros.Add(e.Message);
            }
            return erros.Count == 0 ? null : string.Join(" ", erros);
        }

        /// <summary>
        /// O esquema da cidade, procurado na pasta Schemas ao lado deste exe e, subindo, em
        /// src/Schemas do repositório.
        /// </summary>
        private static XmlSchemaSet Leiaute()
        {
            if (fLeiaute == null)
            {
                const string nome = "nfse_4314902.xsd";
                string arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schemas", nome);
                for (DirectoryInfo pasta = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); !File.Exists(arquivo) && pasta != null; pasta = pasta.Parent)
                {
                    arquivo = Path.Combine(pasta.FullName, "src", "Schemas", nome);
                }
                XmlSchemaSet esquemas = new XmlSchemaSet();
                esquemas.Add(Nfse.NamespaceName, arquivo);
                esquemas.Compile();
                fLeiaute = esquemas;
            }
            return fLeiaute;
        }

        private static XElement Mensagens(string resposta, string lista, string codigo, string mensagem)
        {
            return new XElement(Nfse + resposta,
                new XElement(Nfse + lista,
                    new XElement(Nfse + "MensagemRetorno",
                        new XElement(Nfse + "Codigo", codigo),
                        new XElement(Nfse + "Mensagem", mensagem))));
        }

        private static void Falha(HttpListenerContext contexto, string mensagem)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XElement envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
                new XElement(soap + "Body",
                    new XElement(soap + "Fault",
                        new XElement("faultcode", "soap:Client"),
                        new XElement("faultstring", mensagem))));
            Http.Responder(contexto, 500, "text/xml", envelope.ToString(SaveOptions.DisableFormatting));
        }

        private static string Referencia(XElement assinatura)
        {
            XElement referencia = assinatura.Descendants(Ds + "Reference").FirstOrDefault();
            return referencia == null ? null : (string)referencia.Attribute("URI");
        }

        private static string ChaveRps(string cnpj, XElement identificacao)
        {
            return string.Join("-", cnpj, Valor(identificacao, "Numero"), Valor(identificacao, "Serie"), Valor(identificacao, "Tipo"));
        }

        private static string Valor(XElement pai, string nome)
        {
            XElement filho = pai.Element(Nfse + nome);
            return filho == null ? null : filho.Value.Trim();
        }

        private static decimal ParaDecimal(string texto)
        {
            return decimal.Parse(texto, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        private static string DataHora(DateTime data)
        {
            return data.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        #endregion
    }
}
