// Parte do stand-in stubs/Prefeituras (ver Program.cs): leitura e resposta HTTP/SOAP, conferência
// das assinaturas XML e o armazém do que cada serviço simulado emitiu.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Prefeituras
{
    /// <summary>
    /// Leitura e resposta HTTP/SOAP.
    /// </summary>
    public static class Http
    {
        public static string LerCorpo(HttpListenerContext contexto)
        {
            using (StreamReader leitor = new StreamReader(contexto.Request.InputStream, contexto.Request.ContentEncoding ?? Encoding.UTF8))
            {
                return leitor.ReadToEnd();
            }
        }

        public static void Responder(HttpListenerContext contexto, int status, string tipo, string texto)
        {
            byte[] dados = Encoding.UTF8.GetBytes(texto);
            contexto.Response.StatusCode = status;
            contexto.Response.ContentType = tipo + "; charset=utf-8";
            contexto.Response.ContentLength64 = dados.Length;
            contexto.Response.OutputStream.Write(dados, 0, dados.Length);
            contexto.Response.OutputStream.Close();
        }

        /// <summary>
        /// Primeiro elemento filho do Body do envelope SOAP (a operação chamada).
        /// </summary>
        public static XElement OperacaoSoap(string envelope)
        {
            XElement corpo = XDocument.Parse(envelope).Root.Elements().First(e => e.Name.LocalName == "Body");
            return corpo.Elements().First();
        }

        /// <summary>
        /// Texto do parâmetro da operação SOAP (o XML do pedido, que vem escapado).
        /// </summary>
        public static string ParametroSoap(XElement operacao, string nome)
        {
            XElement parametro = operacao.Elements().FirstOrDefault(e => e.Name.LocalName == nome);
            return parametro == null ? null : parametro.Value;
        }

        /// <summary>
        /// Responde a operação SOAP 1.1: &lt;operacao+Response&gt;&lt;retorno&gt;texto&lt;/retorno&gt;.
        /// </summary>
        public static void ResponderSoap(HttpListenerContext contexto, XNamespace ns, string resposta, string retorno, string texto)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XElement envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
                new XElement(soap + "Body",
                    new XElement(ns + resposta,
                        new XElement(retorno, texto))));
            Responder(contexto, 200, "text/xml", envelope.ToString(SaveOptions.DisableFormatting));
        }

        public static void ResponderJson(HttpListenerContext contexto, int status, object corpo)
        {
            Responder(contexto, status, "application/json", JsonConvert.SerializeObject(corpo));
        }
    }

    /// <summary>
    /// Conferência das assinaturas XML (enveloped) com o certificado que cada uma carrega.
    /// </summary>
    public static class Assinaturas
    {
        /// <summary>
        /// Confere todas as assinaturas do documento; null quando todas conferem, senão o motivo.
        /// Exige ao menos uma quando obrigatoria.
        /// </summary>
        public static string Conferir(XmlDocument documento, bool obrigatoria)
        {
            XmlNodeList assinaturas = documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinaturas.Count == 0)
            {
                return obrigatoria ? "XML não assinado." : null;
            }
            foreach (XmlElement assinatura in assinaturas.Cast<XmlElement>().ToList())
            {
                SignedXml signed = new SignedXml(documento);
                signed.LoadXml(assinatura);
                XmlNode certificado = assinatura.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl).Cast<XmlNode>().FirstOrDefault();
                if (certificado == null)
                {
                    return "Assinatura sem certificado.";
                }
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certificado.InnerText));
                if (!signed.CheckSignature(cert, true))
                {
                    return "Assinatura inválida.";
                }
            }
            return null;
        }
    }

    /// <summary>
    /// O que cada serviço emitiu, guardado em arquivos JSON na pasta de dados, para sobreviver a
    /// reinícios do servidor.
    /// </summary>
    public static class Armazem
    {
        public static string Pasta { get; set; }

        public static T Ler<T>(string nome) where T : new()
        {
            string arquivo = Path.Combine(Pasta, nome + ".json");
            return File.Exists(arquivo) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(arquivo)) : new T();
        }

        public static void Gravar<T>(string nome, T dados)
        {
            File.WriteAllText(Path.Combine(Pasta, nome + ".json"), JsonConvert.SerializeObject(dados, Newtonsoft.Json.Formatting.Indented));
        }
    }
}
