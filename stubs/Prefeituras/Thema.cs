// Stand-in: os web services de NFS-e da Thema (NFSEremessa, NFSEconsulta e NFSEcancelamento) das
// prefeituras de Esteio (4307708) e Montenegro (4312401), produção e homologação, que esta máquina
// não alcança. Atende /esteio, /esteio-hom, /montenegro e /montenegro-hom + /services/<serviço>:
// SOAP 1.1, operação <op xmlns="http://server.nfse.thema.inf.br"><xml>…</xml></op>, SOAPAction
// "urn:<op>", resposta <opResponse><return>…</return> no mesmo namespace. O XML vai no namespace
// http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd (leiaute ABRASF 1.0) e as respostas voltam nele.
// O lote é conferido (esquema do programa das duas cidades, src/Schemas/nfse_4307708.xsd, com o
// namespace trocado para http://www.abrasf.org.br/nfse.xsd; assinatura de cada InfRps e do LoteRps; prestador
// habilitado na cidade) e processado na recepção: cada RPS vira uma NFS-e numerada ano + sequência,
// que a consulta por RPS, a do lote e o cancelamento acham depois. Cada prefixo guarda o que emitiu
// no Armazem ("thema-<prefixo>"). O que não dá para processar volta numa ListaMensagemRetorno:
//   E1   assinatura ausente ou que não confere      E46  tomador sem CPF/CNPJ
//   E4   RPS não encontrado                         E78  NFS-e não encontrada
//   E10  RPS já informado                           E86  protocolo não encontrado
//   E45  prestador não habilitado no município      E160 XML mal formado ou fora do esquema
// O cancelamento aceito responde RetCancelamento e a mensagem E79 (o recibo, NfseCancelamento,
// sai na CompNfse das consultas), que o programa trata como sucesso.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Prefeituras
{
    /// <summary>
    /// Web services NFSEremessa, NFSEconsulta e NFSEcancelamento da Thema (Esteio e Montenegro).
    /// </summary>
    public class Thema : IServico
    {
        const string NS_SERVICO = "http://server.nfse.thema.inf.br";
        const string NS_ABRASF = "http://www.abrasf.org.br/nfse.xsd";
        static readonly XNamespace Nfse = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
        static readonly XNamespace Ds = "http://www.w3.org/2000/09/xmldsig#";

        /// <summary>
        /// Operações de cada serviço.
        /// </summary>
        static readonly Dictionary<string, string[]> Operacoes = new Dictionary<string, string[]>
        {
            { "NFSEremessa", new[] { "recepcionarLoteRpsLimitado" } },
            { "NFSEconsulta", new[] { "consultarNfsePorRps", "consultarLoteRps", "consultarSituacaoLoteRps" } },
            { "NFSEcancelamento", new[] { "cancelarNfse" } },
        };

        /// <summary>
        /// Código IBGE de cada cidade (prefixo sem "-hom").
        /// </summary>
        static readonly Dictionary<string, int> Cidades = new Dictionary<string, int> { { "esteio", 4307708 }, { "montenegro", 4312401 } };

        /// <summary>
        /// Prestadores habilitados em cada cidade: CNPJ, inscrição municipal e razão social.
        /// </summary>
        static readonly Dictionary<int, Dictionary<string, string[]>> Prestadores = new Dictionary<int, Dictionary<string, string[]>>
        {
            { 4307708, new Dictionary<string, string[]> { { "77888999000181", new[] { "23456", "EXEMPLO MANUTENÇÃO INDUSTRIAL LTDA" } } } },
            { 4312401, new Dictionary<string, string[]> { { "12131415000183", new[] { "34567", "EXEMPLO SISTEMAS DE GESTÃO LTDA" } } } },
        };

        static readonly Dictionary<int, XmlSchemaSet> Esquemas = new Dictionary<int, XmlSchemaSet>();

        public string[] Prefixos
        {
            get { return new[] { "esteio", "esteio-hom", "montenegro", "montenegro-hom" }; }
        }

        public void Atender(HttpListenerContext contexto, string prefixo)
        {
            string[] caminho = contexto.Request.Url.AbsolutePath.Trim('/').Split('/');
            string[] operacoes;
            if (caminho.Length != 3 || caminho[1] != "services" || !Operacoes.TryGetValue(caminho[2], out operacoes) || contexto.Request.HttpMethod != "POST")
            {
                Http.Responder(contexto, 404, "text/plain", "Serviço não encontrado: " + contexto.Request.Url.AbsolutePath);
                return;
            }
            XElement operacao = Http.OperacaoSoap(Http.LerCorpo(contexto));
            string nome = operacao.Name.LocalName;
            string acao = (contexto.Request.Headers["SOAPAction"] ?? "").Trim('"');
            if (operacao.Name.NamespaceName != NS_SERVICO || !operacoes.Contains(nome) || acao != "urn:" + nome)
            {
                ResponderFalha(contexto, string.Format("Operação {0} (SOAPAction {1}) não existe no serviço {2}.", operacao.Name, acao, caminho[2]));
                return;
            }

            int cidade = Cidades[prefixo.Replace("-hom", "")];
            Dados dados = Armazem.Ler<Dados>("thema-" + prefixo);
            string xml = Http.ParametroSoap(operacao, "xml");
            XElement resposta;
            switch (nome)
            {
                case "recepcionarLoteRpsLimitado":
                    resposta = Recepcionar(dados, cidade, xml);
                    break;
                case "consultarNfsePorRps":
                    resposta = ConsultarNfsePorRps(dados, cidade, xml);
                    break;
                case "consultarLoteRps":
                    resposta = ConsultarLote(dados, cidade, xml, "ConsultarLoteRps");
                    break;
                case "consultarSituacaoLoteRps":
                    resposta = ConsultarLote(dados, cidade, xml, "ConsultarSituacaoLoteRps");
                    break;
                default:
                    resposta = Cancelar(dados, cidade, xml);
                    break;
            }
            Armazem.Gravar("thema-" + prefixo, dados);
            Http.ResponderSoap(contexto, NS_SERVICO, nome + "Response", "{" + NS_SERVICO + "}return",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + resposta.ToString(SaveOptions.DisableFormatting));
        }

        #region Operações

        /// <summary>
        /// recepcionarLoteRpsLimitado: confere e processa o lote; responde NumeroLote,
        /// DataRecebimento e Protocolo, nessa ordem.
        /// </summary>
        XElement Recepcionar(Dados dados, int cidade, string xml)
        {
            const string raiz = "EnviarLoteRpsResposta";
            XElement envio;
            string erro = Conferir(xml, cidade, "EnviarLoteRpsEnvio", out envio);
            if (erro != null)
            {
                return Mensagens(raiz, erro);
            }
            XElement lote = envio.Element(Nfse + "LoteRps");
            List<XElement> listaRps = lote.Element(Nfse + "ListaRps").Elements(Nfse + "Rps").ToList();
            if (!Assinado(xml, listaRps.SelectMany(r => new[] { r, r.Element(Nfse + "InfRps") }).Concat(new[] { envio, lote }).ToArray()))
            {
                return Mensagens(raiz, "E1|Assinatura ausente ou que não confere: o lote (LoteRps) e cada RPS (InfRps) vêm assinados pelo prestador.");
            }
            string cnpj = lote.Element(Nfse + "Cnpj").Value;
            string inscricao = lote.Element(Nfse + "InscricaoMunicipal").Value;
            string[] prestador;
            if (!Prestadores[cidade].TryGetValue(cnpj, out prestador) || prestador[0] != inscricao)
            {
                return Mensagens(raiz, string.Format("E45|Prestador CNPJ {0} / inscrição municipal {1} não habilitado para NFS-e em {2}.", cnpj, inscricao, cidade));
            }
            if ((int)lote.Element(Nfse + "QuantidadeRps") != listaRps.Count)
            {
                return Mensagens(raiz, "E160|QuantidadeRps difere do número de RPS da ListaRps.");
            }

            List<string> erros = new List<string>();
            foreach (XElement infRps in listaRps.Select(r => r.Element(Nfse + "InfRps")))
            {
                XElement identificacao = infRps.Element(Nfse + "IdentificacaoRps");
                XElement doPrestador = infRps.Element(Nfse + "Prestador");
                if (doPrestador.Element(Nfse + "Cnpj").Value != cnpj || (string)doPrestador.Element(Nfse + "InscricaoMunicipal") != inscricao)
                {
                    erros.Add(string.Format("E45|RPS {0}: o prestador difere do prestador do lote.", identificacao.Element(Nfse + "Numero").Value));
                }
                if (Achar(dados, cnpj, identificacao) != null || listaRps.Count(r => MesmoRps(r.Element(Nfse + "InfRps").Element(Nfse + "IdentificacaoRps"), identificacao)) > 1)
                {
                    erros.Add(string.Format("E10|RPS {0} série {1} tipo {2} já informado para este prestador.",
                        identificacao.Element(Nfse + "Numero").Value, identificacao.Element(Nfse + "Serie").Value, identificacao.Element(Nfse + "Tipo").Value));
                }
                if (infRps.Element(Nfse + "Tomador") == null || infRps.Element(Nfse + "Tomador").Descendants(Nfse + "CpfCnpj").FirstOrDefault() == null)
                {
                    erros.Add(string.Format("E46|RPS {0}: tomador sem CPF/CNPJ; o município não emite NFS-e para tomador não identificado.", identificacao.Element(Nfse + "Numero").Value));
                }
            }
            if (erros.Count > 0)
            {
                return Mensagens(raiz, erros.ToArray());
            }

            DateTime agora = DateTime.Now;
            Lote novo = new Lote
            {
                Protocolo = string.Format("{0:yyyy}{1:000000000}", agora, dados.Lotes.Count + 1),
                NumeroLote = lote.Element(Nfse + "NumeroLote").Value,
                Cnpj = cnpj,
                DataRecebimento = agora,
            };
            foreach (XElement infRps in listaRps.Select(r => r.Element(Nfse + "InfRps")))
            {
                novo.Notas.Add(Emitir(dados, cidade, prestador[1], infRps, agora));
            }
            dados.Lotes.Add(novo);
            return new XElement(Nfse + raiz,
                new XElement(Nfse + "NumeroLote", novo.NumeroLote),
                new XElement(Nfse + "DataRecebimento", Data(novo.DataRecebimento)),
                new XElement(Nfse + "Protocolo", novo.Protocolo));
        }

        /// <summary>
        /// consultarNfsePorRps: a NFS-e (CompNfse) do RPS do prestador.
        /// </summary>
        XElement ConsultarNfsePorRps(Dados dados, int cidade, string xml)
        {
            const string raiz = "ConsultarNfseRpsResposta";
            XElement envio;
            string erro = Conferir(xml, cidade, "ConsultarNfseRpsEnvio", out envio);
            if (erro != null)
            {
                return Mensagens(raiz, erro);
            }
            XElement identificacao = envio.Element(Nfse + "IdentificacaoRps");
            Nota nota = Achar(dados, envio.Element(Nfse + "Prestador").Element(Nfse + "Cnpj").Value, identificacao);
            if (nota == null)
            {
                return Mensagens(raiz, string.Format("E4|RPS {0} série {1} tipo {2} não encontrado para este prestador.",
                    identificacao.Element(Nfse + "Numero").Value, identificacao.Element(Nfse + "Serie").Value, identificacao.Element(Nfse + "Tipo").Value));
            }
            return new XElement(Nfse + raiz, CompNfse(nota));
        }

        /// <summary>
        /// consultarLoteRps (as NFS-e do lote) e consultarSituacaoLoteRps (NumeroLote e Situacao;
        /// 4 = processado com sucesso, pois o lote é processado na recepção), pelo protocolo.
        /// </summary>
        XElement ConsultarLote(Dados dados, int cidade, string xml, string operacao)
        {
            string raiz = operacao + "Resposta";
            XElement envio;
            string erro = Conferir(xml, cidade, operacao + "Envio", out envio);
            if (erro != null)
            {
                return Mensagens(raiz, erro);
            }
            string protocolo = envio.Element(Nfse + "Protocolo").Value;
            Lote lote = dados.Lotes.FirstOrDefault(l => l.Protocolo == protocolo && l.Cnpj == envio.Element(Nfse + "Prestador").Element(Nfse + "Cnpj").Value);
            if (lote == null)
            {
                return Mensagens(raiz, string.Format("E86|Protocolo {0} não encontrado para este prestador.", protocolo));
            }
            if (operacao == "ConsultarSituacaoLoteRps")
            {
                return new XElement(Nfse + raiz, new XElement(Nfse + "NumeroLote", lote.NumeroLote), new XElement(Nfse + "Situacao", 4));
            }
            return new XElement(Nfse + raiz, new XElement(Nfse + "ListaNfse", lote.Notas.Select(CompNfse)));
        }

        /// <summary>
        /// cancelarNfse: cancela a NFS-e do pedido assinado. Responde RetCancelamento com a
        /// confirmação e, como o recibo (NfseCancelamento da CompNfse) sai pela consulta do lote,
        /// a mensagem E79. Um pedido repetido recebe a mesma confirmação.
        /// </summary>
        XElement Cancelar(Dados dados, int cidade, string xml)
        {
            const string raiz = "CancelarNfseResposta";
            XElement envio;
            string erro = Conferir(xml, cidade, "CancelarNfseEnvio", out envio);
            if (erro != null)
            {
                return Mensagens(raiz, erro);
            }
            XElement pedido = envio.Element(Nfse + "Pedido");
            XElement identificacao = pedido.Element(Nfse + "InfPedidoCancelamento").Element(Nfse + "IdentificacaoNfse");
            if (!Assinado(xml, pedido, pedido.Element(Nfse + "InfPedidoCancelamento")))
            {
                return Mensagens(raiz, "E1|Assinatura ausente ou que não confere: o pedido (InfPedidoCancelamento) vem assinado pelo prestador.");
            }
            string numero = identificacao.Element(Nfse + "Numero").Value;
            string cnpj = identificacao.Element(Nfse + "Cnpj").Value;
            Nota nota = dados.Lotes.Where(l => l.Cnpj == cnpj).SelectMany(l => l.Notas).FirstOrDefault(n => n.Numero == numero);
            if ((int)identificacao.Element(Nfse + "CodigoMunicipio") != cidade || nota == null)
            {
                return Mensagens(raiz, string.Format("E78|NFS-e {0} do prestador {1} não encontrada no município {2}.", numero, cnpj, cidade));
            }
            if (nota.Cancelamento == null)
            {
                nota.Cancelamento = new XElement(Nfse + "Confirmacao",
                    new XElement(pedido),
                    new XElement(Nfse + "DataHoraCancelamento", Data(DateTime.Now))).ToString(SaveOptions.DisableFormatting);
            }
            return new XElement(Nfse + raiz,
                new XElement(Nfse + "RetCancelamento", Ler(nota.Cancelamento)),
                ListaMensagens("E79|Recibo do cancelamento não disponível para download; pesquise o lote em alguns instantes."));
        }

        #endregion

        #region Conferência

        /// <summary>
        /// Confere que o texto é XML no namespace ABRASF/arquivos, com a raiz esperada e conforme o
        /// esquema da cidade. Devolve "código|mensagem" ou null, e o documento em envio.
        /// </summary>
        static string Conferir(string xml, int cidade, string raiz, out XElement envio)
        {
            envio = null;
            try
            {
                envio = XElement.Parse(xml ?? "");
            }
            catch (XmlException erro)
            {
                return "E160|XML mal formado: " + erro.Message;
            }
            if (envio.Name != Nfse + raiz)
            {
                return string.Format("E160|Esperado {0} no namespace {1}; veio {2}.", raiz, Nfse.NamespaceName, envio.Name);
            }
            List<string> erros = new List<string>();
            XmlReaderSettings configuracao = new XmlReaderSettings { ValidationType = ValidationType.Schema, Schemas = Esquema(cidade) };
            configuracao.ValidationEventHandler += (s, e) => erros.Add(string.Format("linha {0}, coluna {1}: {2}", e.Exception.LineNumber, e.Exception.LinePosition, e.Message));
            using (XmlReader leitor = XmlReader.Create(new StringReader(xml.Replace(Nfse.NamespaceName, NS_ABRASF)), configuracao))
            {
                while (leitor.Read())
                {
                }
            }
            return erros.Count == 0 ? null : "E160|XML em desacordo com o esquema: " + string.Join("; ", erros);
        }

        static XmlSchemaSet Esquema(int cidade)
        {
            XmlSchemaSet esquema;
            if (!Esquemas.TryGetValue(cidade, out esquema))
            {
                string raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
                esquema = new XmlSchemaSet();
                // as duas cidades têm o mesmo leiaute: o programa leva nfse_4307708.xsd também como nfse_4312401.xsd
                esquema.Add(NS_ABRASF, Path.Combine(raiz, "src", "Schemas", "nfse_4307708.xsd"));
                Esquemas[cidade] = esquema;
            }
            return esquema;
        }

        /// <summary>
        /// Cada par (pai, assinado) tem no pai uma Signature que referencia o id do assinado, e todas
        /// as assinaturas do texto conferem com o certificado que carregam.
        /// </summary>
        static bool Assinado(string xml, params XElement[] paiEAssinado)
        {
            for (int i = 0; i < paiEAssinado.Length; i += 2)
            {
                XElement assinatura = paiEAssinado[i].Element(Ds + "Signature");
                string id = (string)paiEAssinado[i + 1].Attribute("id") ?? (string)paiEAssinado[i + 1].Attribute("Id");
                if (assinatura == null || id == null || !assinatura.Descendants(Ds + "Reference").Any(r => (string)r.Attribute("URI") == "#" + id))
                {
                    return false;
                }
            }
            XmlDocument documento = new XmlDocument { PreserveWhitespace = true };
            documento.LoadXml(xml);
            return Assinaturas.Conferir(documento, true) == null;
        }

        #endregion

        #region NFS-e

        /// <summary>
        /// Gera a NFS-e do RPS: número ano + sequência do ano no município, código de verificação,
        /// e o ISS calculado sobre a base pela alíquota informada.
        /// </summary>
        Nota Emitir(Dados dados, int cidade, string razaoSocial, XElement infRps, DateTime agora)
        {
            string ano = agora.Year.ToString();
            int sequencia = dados.Lotes.SelectMany(l => l.Notas).Count(n => n.Numero.StartsWith(ano)) + 1;
            XElement identificacao = infRps.Element(Nfse + "IdentificacaoRps");
            XElement prestador = infRps.Element(Nfse + "Prestador");
            Nota nota = new Nota
            {
                Numero = ano + sequencia,
                RpsNumero = identificacao.Element(Nfse + "Numero").Value,
                RpsSerie = identificacao.Element(Nfse + "Serie").Value,
                RpsTipo = identificacao.Element(Nfse + "Tipo").Value,
            };
            using (SHA1 sha = SHA1.Create())
            {
                nota.CodigoVerificacao = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(cidade + prestador.Element(Nfse + "Cnpj").Value + nota.Numero + agora.Ticks))).Replace("-", "").Substring(0, 9);
            }

            XElement servico = new XElement(infRps.Element(Nfse + "Servico"));
            XElement valores = servico.Element(Nfse + "Valores");
            if (valores.Element(Nfse + "Aliquota") != null)
            {
                decimal baseCalculo = (decimal)(valores.Element(Nfse + "BaseCalculo") ?? valores.Element(Nfse + "ValorServicos"));
                decimal valorIss = Math.Round(baseCalculo * (decimal)valores.Element(Nfse + "Aliquota"), 2, MidpointRounding.AwayFromZero);
                valores.Elements(Nfse + "ValorIss").Remove();
                valores.Element(Nfse + "IssRetido").AddAfterSelf(new XElement(Nfse + "ValorIss", valorIss.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            }
            XElement intermediario = infRps.Element(Nfse + "IntermediarioServico");
            XElement infNfse = new XElement(Nfse + "InfNfse",
                new XElement(Nfse + "Numero", nota.Numero),
                new XElement(Nfse + "CodigoVerificacao", nota.CodigoVerificacao),
                new XElement(Nfse + "DataEmissao", Data(agora)),
                identificacao,
                infRps.Element(Nfse + "NaturezaOperacao"),
                infRps.Element(Nfse + "RegimeEspecialTributacao"),
                infRps.Element(Nfse + "OptanteSimplesNacional"),
                infRps.Element(Nfse + "IncentivadorCultural"),
                new XElement(Nfse + "Competencia", ((DateTime)infRps.Element(Nfse + "DataEmissao")).ToString("yyyy-MM-dd")),
                servico,
                new XElement(Nfse + "PrestadorServico",
                    new XElement(Nfse + "IdentificacaoPrestador", prestador.Elements()),
                    new XElement(Nfse + "RazaoSocial", razaoSocial),
                    new XElement(Nfse + "Contato", prestador.Elements(Nfse + "Telefone"), prestador.Elements(Nfse + "Email"))),
                infRps.Element(Nfse + "Tomador") == null ? null : new XElement(Nfse + "TomadorServico", infRps.Element(Nfse + "Tomador").Elements()),
                intermediario == null ? null : new XElement(Nfse + "IntermediarioServico", intermediario.Elements().Elements()),
                new XElement(Nfse + "OrgaoGerador", new XElement(Nfse + "CodigoMunicipio", cidade), new XElement(Nfse + "Uf", "RS")),
                infRps.Element(Nfse + "ConstrucaoCivil"));
            nota.InfNfse = infNfse.ToString(SaveOptions.DisableFormatting);
            return nota;
        }

        /// <summary>
        /// CompNfse: a NFS-e e, depois do cancelamento, o NfseCancelamento com a confirmação.
        /// </summary>
        static XElement CompNfse(Nota nota)
        {
            return new XElement(Nfse + "CompNfse",
                new XElement(Nfse + "Nfse", new XAttribute("versao", "1.00"), Ler(nota.InfNfse)),
                nota.Cancelamento == null ? null : new XElement(Nfse + "NfseCancelamento", Ler(nota.Cancelamento)));
        }

        /// <summary>
        /// Elemento guardado no Armazem, sem a declaração de namespace repetida dentro da resposta.
        /// </summary>
        static XElement Ler(string texto)
        {
            XElement elemento = XElement.Parse(texto);
            elemento.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            return elemento;
        }

        static Nota Achar(Dados dados, string cnpj, XElement identificacaoRps)
        {
            return dados.Lotes.Where(l => l.Cnpj == cnpj).SelectMany(l => l.Notas).FirstOrDefault(n =>
                n.RpsNumero == identificacaoRps.Element(Nfse + "Numero").Value && n.RpsSerie == identificacaoRps.Element(Nfse + "Serie").Value && n.RpsTipo == identificacaoRps.Element(Nfse + "Tipo").Value);
        }

        static bool MesmoRps(XElement a, XElement b)
        {
            return new[] { "Numero", "Serie", "Tipo" }.All(n => a.Element(Nfse + n).Value == b.Element(Nfse + n).Value);
        }

        #endregion

        #region Respostas

        /// <summary>
        /// Resposta só com a ListaMensagemRetorno; cada mensagem é "código|texto".
        /// </summary>
        static XElement Mensagens(string raiz, params string[] mensagens)
        {
            return new XElement(Nfse + raiz, ListaMensagens(mensagens));
        }

        static XElement ListaMensagens(params string[] mensagens)
        {
            return new XElement(Nfse + "ListaMensagemRetorno", mensagens.Select(m => new XElement(Nfse + "MensagemRetorno",
                new XElement(Nfse + "Codigo", m.Substring(0, m.IndexOf('|'))),
                new XElement(Nfse + "Mensagem", m.Substring(m.IndexOf('|') + 1)))));
        }

        static void ResponderFalha(HttpListenerContext contexto, string mensagem)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XElement envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", soap.NamespaceName),
                new XElement(soap + "Body",
                    new XElement(soap + "Fault", new XElement("faultcode", "soapenv:Client"), new XElement("faultstring", mensagem))));
            Http.Responder(contexto, 500, "text/xml", envelope.ToString(SaveOptions.DisableFormatting));
        }

        static string Data(DateTime data)
        {
            return data.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        #endregion

        #region Armazém

        /// <summary>
        /// O que um prefixo (cidade e ambiente) recebeu e emitiu.
        /// </summary>
        public class Dados
        {
            public List<Lote> Lotes { get; set; } = new List<Lote>();
        }

        public class Lote
        {
            public string Protocolo { get; set; }
            public string NumeroLote { get; set; }
            public string Cnpj { get; set; }
            public DateTime DataRecebimento { get; set; }
            public List<Nota> Notas { get; set; } = new List<Nota>();
        }

        public class Nota
        {
            public string Numero { get; set; }
            public string CodigoVerificacao { get; set; }
            public string RpsNumero { get; set; }
            public string RpsSerie { get; set; }
            public string RpsTipo { get; set; }
            /// <summary>InfNfse emitido (texto XML).</summary>
            public string InfNfse { get; set; }
            /// <summary>Confirmacao do cancelamento (texto XML); null enquanto a NFS-e vale.</summary>
            public string Cancelamento { get; set; }
        }

        #endregion
    }
}
