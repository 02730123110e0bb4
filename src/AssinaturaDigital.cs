using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Garlavel
{
    /// <summary>
    /// Assinatura digital dos XML da NFS-e: XMLDSig envelopada, RSA-SHA1, canonicalização C14N,
    /// com o certificado em KeyInfo/X509Data. Cada elemento com a tag informada é assinado pela
    /// referência "#" + o seu atributo Id (ou id), e a Signature fica logo depois dele, no mesmo pai.
    /// </summary>
    public class AssinaturaDigital
    {
        private const int OK = 0;
        private const int ERRO_CERTIFICADO = 1;
        private const int ERRO_TAG = 2;
        private const int ERRO_ASSINATURA = 3;

        /// <summary>
        /// XML assinado da última chamada de Assinar que retornou 0.
        /// </summary>
        public string XMLStringAssinado { get; private set; }

        /// <summary>
        /// Mensagem da última chamada de Assinar.
        /// </summary>
        public string mensagemResultado { get; private set; }

        /// <summary>
        /// Assina cada elemento tagAssinar do xml. Retorna 0 quando assinou; qualquer outro valor
        /// é erro, descrito em mensagemResultado.
        /// </summary>
        public int Assinar(string xml, string tagAssinar, X509Certificate2 certificado)
        {
            XMLStringAssinado = null;

            if (certificado == null)
            {
                mensagemResultado = "Nenhum certificado informado!";
                return ERRO_CERTIFICADO;
            }

            try
            {
                AsymmetricAlgorithm chave = certificado.HasPrivateKey ? certificado.GetRSAPrivateKey() : null;
                if (chave == null)
                {
                    mensagemResultado = string.Format("O certificado [{0}] não tem a chave privada.", certificado.Subject);
                    return ERRO_CERTIFICADO;
                }

                XmlDocument documento = new XmlDocument();
                documento.PreserveWhitespace = false;
                documento.XmlResolver = null;
                documento.LoadXml(xml);

                // Copia a lista, porque a de GetElementsByTagName acompanha as mudanças do documento.
                List<XmlElement> elementos = new List<XmlElement>();
                foreach (XmlNode no in documento.GetElementsByTagName(tagAssinar))
                {
                    elementos.Add((XmlElement)no);
                }
                if (elementos.Count == 0)
                {
                    mensagemResultado = string.Format("A tag de assinatura {0} não existe no XML.", tagAssinar);
                    return ERRO_TAG;
                }

                foreach (XmlElement elemento in elementos)
                {
                    string id = elemento.GetAttribute("Id");
                    if (string.IsNullOrEmpty(id))
                    {
                        id = elemento.GetAttribute("id");
                    }

                    // Sem Id a referência é o documento inteiro.
                    Reference referencia = new Reference(string.IsNullOrEmpty(id) ? "" : "#" + id);
                    referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                    referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    referencia.AddTransform(new XmlDsigC14NTransform());

                    SignedXml assinatura = new SignedXml(documento);
                    assinatura.SigningKey = chave;
                    assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;
                    assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                    assinatura.AddReference(referencia);

                    KeyInfo keyInfo = new KeyInfo();
                    keyInfo.AddClause(new KeyInfoX509Data(certificado));
                    assinatura.KeyInfo = keyInfo;

                    assinatura.ComputeSignature();

                    XmlNode signature = documento.ImportNode(assinatura.GetXml(), true);
                    elemento.ParentNode.InsertAfter(signature, elemento);
                }

                XMLStringAssinado = documento.OuterXml;
                mensagemResultado = "XML assinado com sucesso.";
                return OK;
            }
            catch (Exception ex)
            {
                mensagemResultado = string.Format("Erro ao assinar a tag {0}: {1}", tagAssinar, ex.Message);
                return ERRO_ASSINATURA;
            }
        }
    }
}
