// Stand-in: web service da NFS-e de Nova Petrópolis (4313201), leiaute ABRASF 2.02 (Services.svc,
// contratos INFSEGeracao e INFSEConsultas, SOAP 1.1, um só endereço). Substitui
// http://novapetropolis.govbr.cloud/NFSe.Portal.Integracao/Services.svc, que esta máquina não
// alcança. Atende as operações que o programa chama: EnviarLoteRpsSincrono, CancelarNfse,
// ConsultarSituacaoLoteRps (que recebe um ConsultarLoteRpsEnvio) e ConsultarNfsePorRps.
// O xmlEnvio chega sem o namespace da ABRASF (o programa o tira antes de enviar): ele é reposto
// antes de validar contra src/Schemas/nfse_4313201.xsd e de conferir as assinaturas. Cada RPS
// aceito vira uma NFS-e numerada ano + 11 dígitos, por prestador, com a declaração ecoada (o
// leiaute 2.02 do pedido não traz OutrasInformacoes, então a NFS-e também não). Um RPS repetido é recusado com E10 e um cancelamento
// repetido com E79, os códigos que o programa trata; os demais códigos são deste stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Prefeituras
{
    /// <summary>
    /// Each Atender call handles one SOAP request. The operation element must be in the tempuri
    /// namespace, be listed in Operacoes and match the SOAPAction, or the caller gets a SOAP Fault
    /// with HTTP 500. Conferir then loads the xmlEnvio and checks its root, schema and signatures.
    /// On any failure, the response carries only ListaMensagemRetorno, and Armazem is neither read
    /// nor written. Otherwise the Dados kept under "novapetropolis" are read, the chosen operation
    /// changes them, and they are written back before the result goes into the SOAP response. NFS-e
    /// sequences restart at 1 each year for each CNPJ, counted from the stored notes.
    /// </summary>
    public class NovaPetropolis : IServico
    {
        const string Abrasf = "http://www.abrasf.org.br/nfse.xsd";
        static readonly XNamespace Ns = Abrasf;
        static readonly XNamespace Tempuri = "http://tempuri.org/";

        /// <summary>
        /// Operação: contrato, raiz do envio, raiz da resposta, assinatura obrigatória.
        /// </summary>
        static readonly Dictionary<string, Tuple<string, string, string, bool>> Operacoes = new Dictionary<string, Tuple<string, string, string, bool>>
        {
            { "EnviarLoteRpsSincrono", Tuple.Create("INFSEGeracao", "EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoResposta", true) },
            { "CancelarNfse", Tuple.Create("INFSEGeracao", "CancelarNfseEnvio", "CancelarNfseResposta", true) },
            { "ConsultarSituacaoLoteRps", Tuple.Create("INFSEConsultas", "ConsultarLoteRpsEnvio", "ConsultarLoteRpsResposta", false) },
            { "ConsultarNfsePorRps", Tuple.Create("INFSEConsultas", "ConsultarNfseRpsEnvio", "ConsultarNfseRpsResposta", false) },
        };

        static XmlSchemaSet fEsquema;

        public string[] Prefixos
        {
            get { return new[] { "novapetropolis" }; }
        }

        #region Dados guardados

        public class Dados
        {
            public int Protocolos;
            public List<Nota> Notas = new List<Nota>();
            public List<LoteRecusado> Recusados = new List<LoteRecusado>();
        }

        /// <summary>
        /// Uma NFS-e emitida: a chave do RPS, o número, o lote e o XML guardado (CompNfse e, depois
        /// de cancelada, NfseCancelamento).
        /// </summary>
        public class Nota
        {
            public string Cnpj;
            public string Rps;
            public string Serie;
            public string Tipo;
            public string Numero;
            public string Protocolo;
            public string CompNfse;
            public string Cancelamento;
        }

        public class LoteRecusado
        {
            public string Cnpj;
            public string Protocolo;
            public string Mensagens;
        }

        #endregion

        public void Atender(HttpListenerContext contexto, string prefixo)
        {
            XElement operacao = contexto.Request.HttpMethod == "POST" ? Http.OperacaoSoap(Http.LerCorpo(contexto)) : null;
            Tuple<string, string, string, bool> op;
            if (operacao == null || operacao.Name.Namespace != Tempuri || !Operacoes.TryGetValue(operacao.Name.LocalName, out op))
            {
                Falha(contexto, "Operação não suportada.");
                return;
            }
            string nome = operacao.Name.LocalName;
            string acao = (contexto.Request.Headers["SOAPAction"] ?? "").Trim('"');
            string xmlEnvio = Http.ParametroSoap(operacao, "xmlEnvio");
            if (acao != "http://tempuri.org/" + op.Item1 + "/" + nome || xmlEnvio == null)
            {
                Falha(contexto, string.Format("SOAPAction '{0}' ou xmlEnvio não confere com a operação {1}.", acao, nome));
                return;
            }

            XElement resposta;
            XElement envio;
            XElement erros = Conferir(xmlEnvio, op.Item2, op.Item4, out envio);
            if (erros != null)
            {
                resposta = new XElement(Ns + op.Item3, erros);
            }
            else
            {
                Dados dados = Armazem.Ler<Dados>("novapetropolis");
                switch (nome)
                {
                    case "EnviarLoteRpsSincrono": resposta = EnviarLote(dados, envio); break;
                    case "CancelarNfse": resposta = Cancelar(dados, envio); break;
                    case "ConsultarSituacaoLoteRps": resposta = ConsultarLote(dados, envio); break;
                    default: resposta = ConsultarPorRps(dados, envio); break;
                }
                Armazem.Gravar("novapetropolis", dados);
            }
            Http.ResponderSoap(contexto, Tempuri, nome + "Response", "{http://tempuri.org/}" + nome + "Result", resposta.ToString(SaveOptions.DisableFormatting));
        }

        #region Operações

        XElement EnviarLote(Dados dados, XElement envio)
        {
            XElement lote = envio.Element(Ns + "LoteRps");
            string cnpj = CpfCnpj(lote.Element(Ns + "CpfCnpj"));
            string protocolo = DateTime.Now.ToString("yyyyMMdd") + (++dados.Protocolos).ToString("000000");
            XElement resposta = new XElement(Ns + "EnviarLoteRpsSincronoResposta",
                new XElement(Ns + "NumeroLote", (string)lote.Element(Ns + "NumeroLote")),
                new XElement(Ns + "DataRecebimento", Agora()),
                new XElement(Ns + "Protocolo", protocolo));

            List<XElement> declaracoes = lote.Element(Ns + "ListaRps").Elements(Ns + "Rps").ToList();
            List<XElement> mensagens = new List<XElement>();
            if ((int)lote.Element(Ns + "QuantidadeRps") != declaracoes.Count)
            {
                mensagens.Add(Mensagem("E69", "QuantidadeRps não confere com os RPS do lote.", "Informe a quantidade de RPS do lote."));
            }
            foreach (XElement declaracao in declaracoes)
            {
                XElement inf = declaracao.Element(Ns + "InfDeclaracaoPrestacaoServico");
                XElement rps = inf.Element(Ns + "Rps").Element(Ns + "IdentificacaoRps");
                if (CpfCnpj(inf.Element(Ns + "Prestador").Element(Ns + "CpfCnpj")) != cnpj)
                {
                    mensagens.Add(Mensagem("E45", "O prestador do RPS difere do prestador do lote.", "Informe o mesmo CPF/CNPJ no lote e no RPS."));
                }
                if (Procurar(dados, cnpj, rps) != null)
                {
                    mensagens.Add(Mensagem("E10", string.Format("RPS já informado (número {0}, série {1}, tipo {2}).", (string)rps.Element(Ns + "Numero"), (string)rps.Element(Ns + "Serie"), (string)rps.Element(Ns + "Tipo")), "Consulte a NFS-e gerada para este RPS."));
                }
            }
            if (mensagens.Count > 0)
            {
                XElement lista = new XElement(Ns + "ListaMensagemRetorno", mensagens);
                dados.Recusados.Add(new LoteRecusado { Cnpj = cnpj, Protocolo = protocolo, Mensagens = lista.ToString(SaveOptions.DisableFormatting) });
                resposta.Add(lista);
                return resposta;
            }

            XElement listaNfse = new XElement(Ns + "ListaNfse");
            foreach (XElement declaracao in declaracoes)
            {
                Nota nota = Emitir(dados, cnpj, protocolo, declaracao);
                listaNfse.Add(XElement.Parse(nota.CompNfse));
            }
            resposta.Add(listaNfse);
            return resposta;
        }

        /// <summary>
        /// Numera a NFS-e (ano + sequência de 11 dígitos do prestador), calcula os valores a partir
        /// dos declarados e guarda a CompNfse com a declaração ecoada.
        /// </summary>
        Nota Emitir(Dados dados, string cnpj, string protocolo, XElement declaracao)
        {
            XElement inf = declaracao.Element(Ns + "InfDeclaracaoPrestacaoServico");
            XElement rps = inf.Element(Ns + "Rps").Element(Ns + "IdentificacaoRps");
            XElement servico = inf.Element(Ns + "Servico");
            XElement valores = servico.Element(Ns + "Valores");

            string ano = DateTime.Now.ToString("yyyy");
            int sequencia = dados.Notas.Count(n => n.Cnpj == cnpj && n.Numero.StartsWith(ano)) + 1;
            string numero = ano + sequencia.ToString("00000000000");

            decimal servicos = Valor(valores, "ValorServicos");
            decimal iss = Valor(valores, "ValorIss");
            decimal retencoes = Valor(valores, "ValorPis") + Valor(valores, "ValorCofins") + Valor(valores, "ValorInss") + Valor(valores, "ValorIr") + Valor(valores, "ValorCsll");
            bool issRetido = (string)servico.Element(Ns + "IssRetido") == "1";
            XElement valoresNfse = new XElement(Ns + "ValoresNfse", new XElement(Ns + "BaseCalculo", Texto(servicos)));
            if (valores.Element(Ns + "Aliquota") != null)
            {
                valoresNfse.Add(new XElement(Ns + "Aliquota", Texto(Valor(valores, "Aliquota"))));
            }
            if (valores.Element(Ns + "ValorIss") != null)
            {
                valoresNfse.Add(new XElement(Ns + "ValorIss", Texto(iss)));
            }
            valoresNfse.Add(new XElement(Ns + "ValorLiquidoNfse", Texto(servicos - retencoes - (issRetido ? iss : 0))));

            XElement infNfse = new XElement(Ns + "InfNfse", new XAttribute("Id", "nfse" + numero),
                new XElement(Ns + "Numero", numero),
                new XElement(Ns + "CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 9).ToUpperInvariant()),
                new XElement(Ns + "DataEmissao", Agora()),
                valoresNfse,
                new XElement(Ns + "PrestadorServico", new XElement(Ns + "IdentificacaoPrestador", inf.Element(Ns + "Prestador").Elements())),
                new XElement(Ns + "DeclaracaoPrestacaoServico", declaracao.Elements()));
            XElement compNfse = new XElement(Ns + "CompNfse", new XElement(Ns + "Nfse", new XAttribute("versao", "2.02"), infNfse));

            Nota nota = new Nota
            {
                Cnpj = cnpj,
                Rps = (string)rps.Element(Ns + "Numero"),
                Serie = (string)rps.Element(Ns + "Serie"),
                Tipo = (string)rps.Element(Ns + "Tipo"),
                Numero = numero,
                Protocolo = protocolo,
                CompNfse = compNfse.ToString(SaveOptions.DisableFormatting),
            };
            dados.Notas.Add(nota);
            return nota;
        }

        XElement Cancelar(Dados dados, XElement envio)
        {
            XElement pedido = envio.Element(Ns + "Pedido");
            XElement identificacao = pedido.Element(Ns + "InfPedidoCancelamento").Element(Ns + "IdentificacaoNfse");
            string cnpj = CpfCnpj(identificacao.Element(Ns + "CpfCnpj"));
            string numero = (string)identificacao.Element(Ns + "Numero");
            Nota nota = dados.Notas.FirstOrDefault(n => n.Cnpj == cnpj && n.Numero == numero);
            XElement resposta = new XElement(Ns + "CancelarNfseResposta");
            if (nota == null)
            {
                resposta.Add(new XElement(Ns + "ListaMensagemRetorno", Mensagem("E78", string.Format("NFS-e {0} não encontrada para o prestador {1}.", numero, cnpj), "Informe o número de uma NFS-e emitida pelo prestador.")));
            }
            else if (nota.Cancelamento != null)
            {
                resposta.Add(new XElement(Ns + "ListaMensagemRetorno", Mensagem("E79", string.Format("Essa NFS-e ({0}) já está cancelada.", numero), null)));
            }
            else
            {
                XElement cancelamento = new XElement(Ns + "NfseCancelamento", new XAttribute("versao", "2.02"),
                    new XElement(Ns + "Confirmacao", new XAttribute("Id", "cancelamento" + numero),
                        pedido,
                        new XElement(Ns + "DataHora", Agora())));
                nota.Cancelamento = cancelamento.ToString(SaveOptions.DisableFormatting);
                resposta.Add(new XElement(Ns + "RetCancelamento", cancelamento));
            }
            return resposta;
        }

        XElement ConsultarLote(Dados dados, XElement envio)
        {
            string cnpj = CpfCnpj(envio.Element(Ns + "Prestador").Element(Ns + "CpfCnpj"));
            string protocolo = (string)envio.Element(Ns + "Protocolo");
            List<Nota> notas = dados.Notas.Where(n => n.Cnpj == cnpj && n.Protocolo == protocolo).ToList();
            LoteRecusado recusado = dados.Recusados.FirstOrDefault(l => l.Cnpj == cnpj && l.Protocolo == protocolo);
            XElement resposta = new XElement(Ns + "ConsultarLoteRpsResposta");
            if (notas.Count > 0)
            {
                resposta.Add(new XElement(Ns + "Situacao", 4), new XElement(Ns + "ListaNfse", notas.Select(Guardada)));
            }
            else if (recusado != null)
            {
                resposta.Add(XElement.Parse(recusado.Mensagens));
            }
            else
            {
                resposta.Add(new XElement(Ns + "ListaMensagemRetorno", Mensagem("E86", string.Format("Protocolo {0} não encontrado para o prestador {1}.", protocolo, cnpj), "Informe o protocolo recebido no envio do lote.")));
            }
            return resposta;
        }

        XElement ConsultarPorRps(Dados dados, XElement envio)
        {
            string cnpj = CpfCnpj(envio.Element(Ns + "Prestador").Element(Ns + "CpfCnpj"));
            XElement rps = envio.Element(Ns + "IdentificacaoRps");
            Nota nota = Procurar(dados, cnpj, rps);
            return new XElement(Ns + "ConsultarNfseRpsResposta", nota != null
                ? Guardada(nota)
                : new XElement(Ns + "ListaMensagemRetorno", Mensagem("E92", string.Format("RPS {0} não encontrado para o prestador {1}.", (string)rps.Element(Ns + "Numero"), cnpj), "Informe um RPS convertido em NFS-e.")));
        }

        #endregion

        #region Auxiliares

        /// <summary>
        /// Carrega o xmlEnvio, repõe o namespace da ABRASF que o programa tira, confere a raiz, o
        /// esquema e as assinaturas. Devolve a ListaMensagemRetorno dos erros, ou null e o envio.
        /// </summary>
        static XElement Conferir(string xmlEnvio, string raiz, bool assinado, out XElement envio)
        {
            envio = null;
            XmlDocument documento = new XmlDocument { PreserveWhitespace = true };
            List<string> erros = new List<string>();
            try
            {
                documento.LoadXml(xmlEnvio);
                if (documento.DocumentElement.NamespaceURI.Length == 0)
                {
                    string nome = documento.DocumentElement.Name;
                    int inicio = xmlEnvio.IndexOf("<" + nome, StringComparison.Ordinal) + nome.Length + 1;
                    documento.LoadXml(xmlEnvio.Insert(inicio, " xmlns=\"" + Abrasf + "\""));
                }
            }
            catch (XmlException erro)
            {
                erros.Add("XML mal formado: " + erro.Message);
            }
            if (erros.Count == 0 && (documento.DocumentElement.LocalName != raiz || documento.DocumentElement.NamespaceURI != Abrasf))
            {
                erros.Add(string.Format("Elemento raiz {0} no lugar de {1}.", documento.DocumentElement.Name, raiz));
            }
            if (erros.Count == 0)
            {
                documento.Schemas = Esquema();
                documento.Validate((s, e) => erros.Add(e.Message));
            }
            if (erros.Count > 0)
            {
                return new XElement(Ns + "ListaMensagemRetorno", erros.Select(e => Mensagem("E160", "Arquivo em desacordo com o XML Schema: " + e, "Corrija o XML conforme o esquema ABRASF 2.02.")));
            }
            string assinatura = Assinaturas.Conferir(documento, assinado);
            if (assinatura != null)
            {
                return new XElement(Ns + "ListaMensagemRetorno", Mensagem("E157", assinatura, "Assine o XML com o certificado do prestador."));
            }
            envio = XElement.Parse(documento.OuterXml);
            return null;
        }

        /// <summary>
        /// O esquema do programa (src/Schemas/nfse_4313201.xsd), cinco pastas acima deste exe
        /// (stubs/Prefeituras/bin/Release/net48).
        /// </summary>
        static XmlSchemaSet Esquema()
        {
            if (fEsquema == null)
            {
                XmlSchemaSet esquema = new XmlSchemaSet();
                esquema.Add(Abrasf, Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "src", "Schemas", "nfse_4313201.xsd")));
                esquema.Compile();
                fEsquema = esquema;
            }
            return fEsquema;
        }

        static Nota Procurar(Dados dados, string cnpj, XElement rps)
        {
            return dados.Notas.FirstOrDefault(n => n.Cnpj == cnpj && n.Rps == (string)rps.Element(Ns + "Numero")
                && n.Serie == (string)rps.Element(Ns + "Serie") && n.Tipo == (string)rps.Element(Ns + "Tipo"));
        }

        /// <summary>
        /// A CompNfse guardada, com o NfseCancelamento quando a nota foi cancelada.
        /// </summary>
        static XElement Guardada(Nota nota)
        {
            XElement compNfse = XElement.Parse(nota.CompNfse);
            if (nota.Cancelamento != null)
            {
                compNfse.Add(XElement.Parse(nota.Cancelamento));
            }
            return compNfse;
        }

        static string CpfCnpj(XElement cpfCnpj)
        {
            return cpfCnpj == null ? "" : cpfCnpj.Elements().Select(e => e.Value).FirstOrDefault() ?? "";
        }

        static XElement Mensagem(string codigo, string mensagem, string correcao)
        {
            return new XElement(Ns + "MensagemRetorno",
                new XElement(Ns + "Codigo", codigo),
                new XElement(Ns + "Mensagem", mensagem),
                correcao == null ? null : new XElement(Ns + "Correcao", correcao));
        }

        static decimal Valor(XElement valores, string nome)
        {
            XElement valor = valores.Element(Ns + nome);
            return valor == null ? 0 : decimal.Parse(valor.Value, CultureInfo.InvariantCulture);
        }

        static string Texto(decimal valor)
        {
            return valor.ToString("0.00", CultureInfo.InvariantCulture);
        }

        static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        static void Falha(HttpListenerContext contexto, string motivo)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XElement envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap.NamespaceName),
                new XElement(soap + "Body",
                    new XElement(soap + "Fault",
                        new XElement("faultcode", "s:Client"),
                        new XElement("faultstring", motivo))));
            Http.Responder(contexto, 500, "text/xml", envelope.ToString(SaveOptions.DisableFormatting));
        }

        #endregion
    }
}
