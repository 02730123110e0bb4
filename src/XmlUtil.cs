/*
 * Converts between objects and XML text and checks XML against an XSD schema. GetXML serializes an
 * object with one default namespace, while GetObject deserializes text into a type, choosing the
 * byte encoding by a text search and retrying once after rewriting namespace declarations. Validar
 * resets the per-thread fResultado, reads the whole document through a validating reader, and
 * returns whatever validationEventHandler appended along the way. An empty result means no errors
 * or warnings were reported.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.Services;
using System.IO;

namespace Garlavel
{
    public partial class XmlUtil
    {
        /// <summary>
        /// Filled by the static handler; each thread has its own, so concurrent validations keep
        /// their results apart.
        /// </summary>
        [ThreadStatic]
        private static String fResultado;

        public static String GetXML(object obj, String nameSpacePadrao = "", Encoding encoding = null)
        {
            if (string.IsNullOrEmpty(nameSpacePadrao))
                nameSpacePadrao = "http://www.abrasf.org.br/nfse.xsd";
            // Without a byte order mark, the decoded string at the end does not start with a
            // U+FEFF character.
            if (encoding == null) { encoding = new UTF8Encoding(false); }

            MemoryStream memoryStream = new MemoryStream();
            System.Xml.Serialization.XmlSerializerNamespaces ns = new System.Xml.Serialization.XmlSerializerNamespaces();
            ns.Add("", nameSpacePadrao);
            System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(obj.GetType());
            System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(memoryStream, encoding);
            xs.Serialize(xmlTextWriter, obj, ns);
            // BaseStream is the same MemoryStream passed to the writer, so ToArray below returns
            // every byte written.
            memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
            return encoding.GetString(memoryStream.ToArray());
        }

        public static String Validar(StringReader stringReader, String xsdFile, String nameSpacePadrao = "")
        {
            // Cleared first so that messages from an earlier call on this thread do not leak into
            // this result.
            fResultado = "";
            if (string.IsNullOrEmpty(nameSpacePadrao))
                nameSpacePadrao = "http://www.abrasf.org.br/nfse.xsd";

            // "ERRO" differs from the empty string a clean document gives, so callers can tell a
            // missing input or schema file from success.
            if ((stringReader == null) || (!File.Exists(xsdFile)))
                return "ERRO";

            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
            // The schema is registered under the namespace argument, so the document's elements
            // must use that namespace to be validated against it.
            settings.Schemas.Add(nameSpacePadrao, xsdFile);
            settings.ValidationType = System.Xml.ValidationType.Schema;
            settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
            settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
            // With a handler attached, each validation problem is reported here instead of
            // stopping the read with an exception.
            settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(validationEventHandler);

            // A null resolver on the inner reader keeps the document's external references from
            // being fetched; the empty loop reads to the end so every node is validated.
            System.Xml.XmlReader validationReader = System.Xml.XmlReader.Create(new System.Xml.XmlTextReader(stringReader) { XmlResolver = null }, settings);
            while (validationReader.Read());
            return fResultado;

        }

        static void validationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs e)
        {
            fResultado += string.Format("\rLinha:{1}" + Environment.NewLine +
                    "\rColuna:{0}" + Environment.NewLine +
                    "\rErro:{2}" + Environment.NewLine, e.Exception.LinePosition, e.Exception.LineNumber, e.Exception.Message);
        }

        /// <summary>
        /// Returns default(T), which is null for reference types, on any failure; evento attaches
        /// the xs_ handlers before deserializing.
        /// </summary>
        public static T GetObject<T>(string xml, bool evento = false)
        {
            System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(T));
            if (evento)
            {
                xs.UnknownElement += new System.Xml.Serialization.XmlElementEventHandler(xs_UnknownElement);
                xs.UnknownNode += new System.Xml.Serialization.XmlNodeEventHandler(xs_UnknownNode);
                xs.UnreferencedObject += new System.Xml.Serialization.UnreferencedObjectEventHandler(xs_UnreferencedObject);
            }

            MemoryStream memoryStream = null;

            try
            {
                // The search covers the whole text, not just the declaration. Bytes must match the
                // encoding the reader detects: "é" is one byte in ISO-8859-1 but two in UTF-8.
                if (xml.Contains("ISO-8859-1") || xml.Contains("iso-8859-1"))
                    memoryStream = new MemoryStream(StringToISO88591ByteArray(xml));
                else
                    memoryStream = new MemoryStream(StringToUTF8ByteArray(xml));

                new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);

                object obj = xs.Deserialize(memoryStream);
                return (T)obj;
            }
            catch (InvalidOperationException ex)
            {
                // Only errors whose message carries one of these positions get the rewrite and
                // retry; "(1, 2" matches "(1, 2)" and "(1, 25)" alike. Any other position falls
                // through to the final return.
                if (ex.Message.Contains("(2, 2)") || ex.Message.Contains("(1, 40)") || ex.Message.Contains("(1, 4") || ex.Message.Contains("(1, 2"))
                {
                    xml = xml.Replace("xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");
                    xml = xml.Replace("xmlns:ii=\"urn:DBSeller\"", "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");
                    // Elements under the ii prefix become unprefixed, so after the declaration
                    // swap above they sit in the default namespace.
                    xml = xml.Replace("<ii:", "<").Replace("</ii:", "</");
                    // A tag that declares xsi and no default namespace gets the default one beside
                    // it; the xsi declaration stays for the xsi: attributes.
                    xml = System.Text.RegularExpressions.Regex.Replace(xml, "<(?![^<>]*xmlns=\")([^<>]*)xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "<$1xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");
                    
                    // The retry reuses the same serializer and the same encoding choice on the
                    // rewritten text.
                    try
                    {
                        if (xml.Contains("ISO-8859-1") || xml.Contains("iso-8859-1"))
                            memoryStream = new MemoryStream(StringToISO88591ByteArray(xml));
                        else
                            memoryStream = new MemoryStream(StringToUTF8ByteArray(xml));

                        new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);

                        object obj = xs.Deserialize(memoryStream);
                        return (T)obj;
                    }
                    catch (Exception ex2)
                    {
                        string erro = ex2.Message;
                        return default(T);
                    }
                }
            }
            catch (Exception ex)
            {
                string erro = ex.Message;
                return default(T);
            }
            finally
            {
                // Disposes whichever stream was assigned last.
                if (memoryStream != null)
                    memoryStream.Dispose();
            }
            return default(T);

        }

        static byte[] StringToUTF8ByteArray(string pXmlString)
        {
	        System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
	        byte[] byteArray = encoding.GetBytes(pXmlString);
	        return byteArray;
        }

        static byte[] StringToISO88591ByteArray(string pXmlString)
        {
            // With the standard replacement fallback, characters outside Latin-1 become '?' bytes.
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("ISO-8859-1");
            byte[] byteArray = enc.GetBytes(pXmlString);
            return byteArray;
        }
    }
}
