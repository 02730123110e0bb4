using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace Garlavel
{
    /// <summary>
    /// Validação de um XML contra o seu arquivo de schema (XSD).
    /// </summary>
    public class ValidaXML
    {
        private StringBuilder fErros;

        /// <summary>
        /// Retorna os erros encontrados, um por linha, ou "" quando o XML é válido. Com nameSpace
        /// vazio vale o targetNamespace do próprio schema. Os includes e imports do schema são
        /// procurados ao lado dele.
        /// </summary>
        public string Validar(TextReader xml, string arquivoXsd, string nameSpace = "")
        {
            fErros = new StringBuilder();

            if (xml == null)
            {
                return "Nenhum XML informado para validação.";
            }
            if (!File.Exists(arquivoXsd))
            {
                return string.Format("Arquivo de schema ({0}) não encontrado.", arquivoXsd);
            }

            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.Schemas.XmlResolver = new XmlUrlResolver();
                settings.Schemas.Add(string.IsNullOrEmpty(nameSpace) ? null : nameSpace, Path.GetFullPath(arquivoXsd));
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                settings.ValidationEventHandler += new ValidationEventHandler(validationEventHandler);
                settings.XmlResolver = null;

                using (XmlReader reader = XmlReader.Create(xml, settings))
                {
                    while (reader.Read())
                    {
                    }
                }
            }
            catch (XmlSchemaException ex)
            {
                AdicionarErro(ex.LineNumber, ex.LinePosition, ex.Message);
            }
            catch (XmlException ex)
            {
                AdicionarErro(ex.LineNumber, ex.LinePosition, ex.Message);
            }

            return fErros.ToString();
        }

        private void validationEventHandler(object sender, ValidationEventArgs e)
        {
            AdicionarErro(e.Exception.LineNumber, e.Exception.LinePosition, e.Message);
        }

        private void AdicionarErro(int linha, int coluna, string mensagem)
        {
            fErros.AppendFormat("Linha: {0} Coluna: {1} Erro: {2}", linha, coluna, mensagem);
            fErros.AppendLine();
        }
    }
}
