/*
 * Sends a file over HTTP, not FTP. It builds a multipart/form-data body by hand and POSTs it with
 * HttpWebRequest. The body holds each extra field as its own part, then the file part header, the
 * raw file bytes and the closing boundary. It then reads the whole response as text, using the
 * charset the server reports, or UTF-8 when none is reported or the name is unknown.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace Garlavel
{
    /// <summary>
    /// Envio de arquivos por HTTP.
    /// </summary>
    public static class FtpUtil
    {
        /// <summary>
        /// POST multipart/form-data com os campos informados e o arquivo no campo nomeCampo.
        /// Retorna o texto da resposta; falhas de rede e respostas de erro HTTP saem como
        /// WebException.
        /// </summary>
        public static string HttpUploadFile(string url, string arquivo, string nomeCampo, string contentType, NameValueCollection campos)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                contentType = "application/octet-stream";
            }

            // Builds the boundary from the current tick count in hex. It is not checked against
            // the file bytes.
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.KeepAlive = true;
            // Sends the Windows credentials of the running process if the server asks for
            // authentication.
            request.Credentials = CredentialCache.DefaultCredentials;

            // The whole body must be written and this stream closed before GetResponse, which
            // sends the request and waits for the reply.
            using (Stream corpo = request.GetRequestStream())
            {
                if (campos != null)
                {
                    foreach (string chave in campos.AllKeys)
                    {
                        // Each field part is the delimiter line, a Content-Disposition header, a
                        // blank line, then the value and CRLF. Names and values are written
                        // without escaping.
                        Escrever(corpo, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n",
                            boundary, chave, campos[chave]));
                    }
                }

                Escrever(corpo, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n",
                    boundary, nomeCampo, Path.GetFileName(arquivo), contentType));
                // The file is opened only after its part header is written, so a missing file
                // throws after the request stream is already open.
                using (FileStream arquivoStream = new FileStream(arquivo, FileMode.Open, FileAccess.Read))
                {
                    arquivoStream.CopyTo(corpo);
                }
                // The leading CRLF ends the file bytes, and the trailing "--" marks the boundary
                // as the final one.
                Escrever(corpo, string.Format("\r\n--{0}--\r\n", boundary));
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Encoding encoding = Encoding.UTF8;
                // GetEncoding throws ArgumentException for a charset name it does not know;
                // catching it keeps UTF-8.
                if (!string.IsNullOrEmpty(response.CharacterSet))
                {
                    try
                    {
                        encoding = Encoding.GetEncoding(response.CharacterSet);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static void Escrever(Stream stream, string texto)
        {
            // Every text part, headers and field values alike, is encoded as UTF-8.
            byte[] bytes = Encoding.UTF8.GetBytes(texto);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
