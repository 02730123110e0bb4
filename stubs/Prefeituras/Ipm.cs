// Stand-in: o IPM Fiscal de Osório, Bento Gonçalves e Rolante, que recebe o arquivo XML <nfse>
// por upload (substitui o importador do datacenter sync.nfs-e.net e o serviço REST de
// bentogoncalves.atende.net). Atende /ipm/<código IBGE da cidade> (appSetting IPM_URL_<código>).
// O arquivo vem em multipart/form-data, com login e senha em campos do formulário (Osório e
// Rolante) ou em autenticação Basic (Bento Gonçalves). Confere o usuário da cidade, lê o RPS, o
// prestador, o tomador e os itens, emite e numera a NFS-e, cancela (situacao C) uma NFS-e que
// emitiu, e responde no XML <retorno> com <codigo> "00001 - Sucesso" ou "código - mensagem".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Prefeituras
{
    public class Ipm : IServico
    {
        /// <summary>
        /// Usuário (CNPJ do prestador), senha e código TOM do local de prestação de cada cidade.
        /// </summary>
        private static readonly Dictionary<string, string[]> Cidades = new Dictionary<string, string[]>
        {
            { "4313508", new[] { "11111111000111", "<IPM_SENHA_OSORIO>", "8773" } },
            { "4302105", new[] { "22222222000122", "<IPM_SENHA_BENTO_GONCALVES>", "8541" } },
            { "4316006", new[] { "33333333000133", "<IPM_SENHA_ROLANTE>", "8823" } },
        };

        public class NotaIpm
        {
            public string Cidade { get; set; }
            public string Prestador { get; set; }
            public int Numero { get; set; }
            public string Serie { get; set; }
            public string Rps { get; set; }
            public DateTime Emissao { get; set; }
            public string CodigoVerificador { get; set; }
            public string Tomador { get; set; }
            public decimal Valor { get; set; }
            public string Situacao { get; set; }
        }

        public string[] Prefixos
        {
            get { return new[] { "ipm" }; }
        }

        public void Atender(HttpListenerContext contexto, string prefixo)
        {
            string[] caminho = contexto.Request.Url.AbsolutePath.Trim('/').Split('/');
            string cidade = caminho.Length > 1 ? caminho[1] : "";
            string[] dadosCidade;
            if (!Cidades.TryGetValue(cidade, out dadosCidade) || contexto.Request.HttpMethod != "POST")
            {
                Http.Responder(contexto, 404, "text/plain", "Cidade não atendida pelo IPM: " + cidade);
                return;
            }
            XElement retorno;
            try
            {
                retorno = Processar(contexto.Request, cidade, dadosCidade);
            }
            catch (FalhaIpm falha)
            {
                retorno = Retorno(falha.Message);
            }
            Http.Responder(contexto, 200, "text/xml", new XDeclaration("1.0", "utf-8", null) + Environment.NewLine + retorno);
        }

        private class FalhaIpm : Exception
        {
            public FalhaIpm(string codigo, string mensagem) : base(codigo + " - " + mensagem)
            {
            }
        }

        private XElement Processar(HttpListenerRequest pedido, string cidade, string[] dadosCidade)
        {
            byte[] arquivo;
            Dictionary<string, string> campos = LerFormulario(pedido, out arquivo);

            string login, senha;
            string autorizacao = pedido.Headers["Authorization"] ?? "";
            if (autorizacao.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string[] par = Encoding.UTF8.GetString(Convert.FromBase64String(autorizacao.Substring(6).Trim())).Split(new[] { ':' }, 2);
                login = par[0];
                senha = par.Length > 1 ? par[1] : "";
            }
            else
            {
                campos.TryGetValue("login", out login);
                campos.TryGetValue("senha", out senha);
            }
            if (login != dadosCidade[0] || senha != dadosCidade[1])
            {
                throw new FalhaIpm("00003", "Usuário ou senha inválidos.");
            }

            if (arquivo == null || arquivo.Length == 0)
            {
                throw new FalhaIpm("00002", "Arquivo XML não enviado.");
            }
            XElement nfse;
            try
            {
                using (MemoryStream entrada = new MemoryStream(arquivo))
                {
                    nfse = XDocument.Load(entrada).Root;
                }
            }
            catch (Exception erro)
            {
                throw new FalhaIpm("00002", "Arquivo XML inválido: " + erro.Message);
            }
            if (nfse.Name != "nfse")
            {
                throw new FalhaIpm("00002", "Arquivo XML inválido: o elemento raiz deve ser <nfse>.");
            }

            if (Texto(nfse, "prestador/cpfcnpj", true) != login)
            {
                throw new FalhaIpm("00004", "O prestador do arquivo não é o usuário autenticado.");
            }
            if (Texto(nfse, "prestador/cidade", true) != cidade)
            {
                throw new FalhaIpm("00004", "A cidade do prestador não confere com a do serviço.");
            }

            List<NotaIpm> notas = Armazem.Ler<List<NotaIpm>>("ipm");
            NotaIpm nota = Texto(nfse, "nf/situacao", false) == "C"
                ? Cancelar(nfse, cidade, login, notas)
                : Emitir(nfse, cidade, login, dadosCidade[2], notas);
            Armazem.Gravar("ipm", notas);

            return Retorno("00001 - Sucesso",
                new XElement("numero_nfse", nota.Numero),
                new XElement("serie_nfse", nota.Serie),
                new XElement("data_nfse", nota.Emissao.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)),
                new XElement("hora_nfse", nota.Emissao.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
                new XElement("situacao_nfse", nota.Situacao),
                new XElement("link_nfse", string.Format("{0}/nfse?numero={1}&cod={2}", pedido.Url.GetLeftPart(UriPartial.Path).TrimEnd('/'), nota.Numero, nota.CodigoVerificador)),
                new XElement("cod_verificador_autenticidade", nota.CodigoVerificador));
        }

        private NotaIpm Emitir(XElement nfse, string cidade, string prestador, string tom, List<NotaIpm> notas)
        {
            string rps = Texto(nfse, "rps/nro_recibo_provisorio", true);
            Texto(nfse, "rps/serie_recibo_provisorio", true);
            Data(nfse, "rps/data_emissao_recibo_provisorio", "dd/MM/yyyy");
            Data(nfse, "rps/hora_emissao_recibo_provisorio", "HH:mm:ss");
            decimal total = Valor(nfse, "nf/valor_total");

            string tipo = Texto(nfse, "tomador/tipo", true);
            string documento = Texto(nfse, "tomador/cpfcnpj", false);
            if ((tipo != "J" && tipo != "F") || (documento.Length > 0 && !Regex.IsMatch(documento, tipo == "J" ? "^[0-9]{14}$" : "^[0-9]{11}$")))
            {
                throw new FalhaIpm("00010", "Tipo ou CPF/CNPJ do tomador inválido.");
            }
            Texto(nfse, "tomador/nome_razao_social", true);

            List<XElement> itens = nfse.Elements("itens").Elements("lista").ToList();
            if (itens.Count == 0)
            {
                throw new FalhaIpm("00010", "Nenhum item de serviço informado.");
            }
            decimal soma = 0;
            foreach (XElement item in itens)
            {
                if (Texto(item, "codigo_local_prestacao_servico", true) != tom)
                {
                    throw new FalhaIpm("00011", "Local de prestação do serviço inválido.");
                }
                if (!Regex.IsMatch(Texto(item, "codigo_item_lista_servico", true), "^[0-9]{3,4}$"))
                {
                    throw new FalhaIpm("00045", "Item da lista de serviços inválido.");
                }
                Texto(item, "descritivo", true);
                Valor(item, "aliquota_item_lista_servico");
                soma += Valor(item, "valor_tributavel");
            }
            if (soma != total || total <= 0)
            {
                throw new FalhaIpm("00012", string.Format(CultureInfo.InvariantCulture, "Valor total da nota ({0:0.00}) difere da soma dos itens ({1:0.00}).", total, soma));
            }

            NotaIpm nota = new NotaIpm
            {
                Cidade = cidade,
                Prestador = prestador,
                Numero = notas.Where(n => n.Cidade == cidade).Select(n => n.Numero).DefaultIfEmpty(0).Max() + 1,
                Serie = "1",
                Rps = rps,
                Emissao = DateTime.Now,
                CodigoVerificador = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant(),
                Tomador = documento,
                Valor = total,
                Situacao = "E",
            };
            notas.Add(nota);
            return nota;
        }

        private NotaIpm Cancelar(XElement nfse, string cidade, string prestador, List<NotaIpm> notas)
        {
            string numero = Texto(nfse, "nf/numero", true);
            string serie = Texto(nfse, "nf/serie_nfse", false);
            string rps = Texto(nfse, "rps/nro_recibo_provisorio", false);
            NotaIpm nota = notas.FirstOrDefault(n => n.Cidade == cidade && n.Prestador == prestador && n.Numero.ToString() == numero
                && (serie.Length == 0 || n.Serie == serie) && (rps.Length == 0 || n.Rps == rps));
            if (nota == null)
            {
                throw new FalhaIpm("00020", string.Format("NFS-e {0} não encontrada para o prestador.", numero));
            }
            if (nota.Situacao == "C")
            {
                throw new FalhaIpm("00021", string.Format("NFS-e {0} já está cancelada.", numero));
            }
            nota.Situacao = "C";
            return nota;
        }

        private static XElement Retorno(string codigo, params object[] dados)
        {
            return new XElement("retorno", new XElement("mensagem", new XElement("codigo", codigo)), dados);
        }

        private static string Texto(XElement pai, string caminho, bool obrigatorio)
        {
            XElement elemento = pai;
            foreach (string nome in caminho.Split('/'))
            {
                elemento = elemento == null ? null : elemento.Element(nome);
            }
            string texto = elemento == null ? "" : elemento.Value.Trim();
            if (obrigatorio && texto.Length == 0)
            {
                throw new FalhaIpm("00010", "Campo obrigatório não informado: " + caminho + ".");
            }
            return texto;
        }

        private static void Data(XElement pai, string caminho, string formato)
        {
            DateTime data;
            if (!DateTime.TryParseExact(Texto(pai, caminho, true), formato, CultureInfo.InvariantCulture, DateTimeStyles.None, out data))
            {
                throw new FalhaIpm("00010", "Data ou hora inválida em " + caminho + ".");
            }
        }

        /// <summary>
        /// Valor com vírgula ou ponto decimal ("1.000,00", "1000,00" ou "1000.00").
        /// </summary>
        private static decimal Valor(XElement pai, string caminho)
        {
            string texto = Texto(pai, caminho, true);
            if (texto.Contains(","))
            {
                texto = texto.Replace(".", "").Replace(",", ".");
            }
            decimal valor;
            if (!decimal.TryParse(texto, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out valor))
            {
                throw new FalhaIpm("00010", "Valor inválido em " + caminho + ".");
            }
            return valor;
        }

        /// <summary>
        /// Campos de um multipart/form-data; o arquivo é a parte que tem filename. O limite é a
        /// primeira linha do corpo.
        /// </summary>
        private static Dictionary<string, string> LerFormulario(HttpListenerRequest pedido, out byte[] arquivo)
        {
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            string corpo;
            using (MemoryStream memoria = new MemoryStream())
            {
                pedido.InputStream.CopyTo(memoria);
                corpo = latin1.GetString(memoria.ToArray());
            }
            Dictionary<string, string> campos = new Dictionary<string, string>();
            arquivo = null;
            int fimLinha = corpo.IndexOf("\r\n", StringComparison.Ordinal);
            if (fimLinha <= 2 || !corpo.StartsWith("--", StringComparison.Ordinal))
            {
                return campos;
            }
            string limite = corpo.Substring(0, fimLinha);
            foreach (string parte in corpo.Split(new[] { limite }, StringSplitOptions.None).Skip(1))
            {
                int inicio = parte.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (inicio < 0)
                {
                    continue;
                }
                string cabecalho = parte.Substring(0, inicio);
                string conteudo = parte.Substring(inicio + 4);
                if (conteudo.EndsWith("\r\n", StringComparison.Ordinal))
                {
                    conteudo = conteudo.Substring(0, conteudo.Length - 2);
                }
                if (cabecalho.IndexOf("filename=", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    arquivo = latin1.GetBytes(conteudo);
                }
                else
                {
                    Match nome = Regex.Match(cabecalho, "name=\"([^\"]*)\"");
                    if (nome.Success)
                    {
                        campos[nome.Groups[1].Value] = Encoding.UTF8.GetString(latin1.GetBytes(conteudo));
                    }
                }
            }
            return campos;
        }
    }
}
