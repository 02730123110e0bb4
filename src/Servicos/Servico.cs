/*
 * Base class for NFS-e services. Callers set CodigoCidade, the link numbers and Caminho, and
 * derived classes build on the helpers here. CodigoCidade drives most answers: LicenciarUsuario
 * fills the IPM credential fields, and the XSD path, city name, layout name, RPS number and
 * support flags are all chosen from it. So IdentificaCidade or the setter must run first, or code
 * 0 falls through to each method's default. Configurar reads SILENCIOSO and then passes the raw
 * string to OnConfigurar. The XML and PDF path helpers share one stored emission date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Schema;
using System.Linq;
using Garlavel.Db;
using System.Data;
using System.Windows.Forms;
using System.Security.Cryptography.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Garlavel.Servicos
{
    public abstract class Servico
    {
        /// <summary>
        /// CodigoCidade is compared against each constant. IdentificaCidade assigns the first seven
        /// from city names. AMBIENTE_NACIONAL is never assigned here and is only tested in
        /// SuportaClienteNaoIdentificado.
        /// </summary>
        public const int PORTO_ALEGRE = 4314902;
        public const int NOVA_PETROPOLIS = 4313201;
        public const int ESTEIO = 4307708;
        public const int MONTENEGRO = 4312401;
        public const int OSORIO = 4313508;
        public const int BENTO_GONCALVES = 4302105;
        public const int ROLANTE = 4316006;
        public const int AMBIENTE_NACIONAL = 999;
        /// <summary>
        /// Compared with the uppercased client name in IsClienteNaoIdentificado.
        /// </summary>
        private const string CONSUMIDOR = "CONSUMIDOR FINAL";


        /// <summary>
        /// These stay empty until LicenciarUsuario sets them for a matching municipality and CNPJ.
        /// </summary>
        protected string IPM_LOGIN = "";
        protected string IPM_SENHA = "";
        protected string IPM_CODIGO = "";
        protected string IPM_URL = "";
        /// <summary>
        /// Read from app settings when the instance is constructed, with the literal used only when
        /// the key is absent.
        /// </summary>
        protected string URL_AMBIENTE_NACIONAL = System.Configuration.ConfigurationManager.AppSettings["URL_AMBIENTE_NACIONAL"] ?? "https://sefin.nfse.gov.br/sefinnacional";
        /// <summary>
        /// Public and mutable, so any code holding the instance can change which status codes are
        /// in the list.
        /// </summary>
        public List<int> STATUS_AUTORIZADOS = new List<int> { 4, 7, 8 };

        private int fCodigoCidade = 0;

        /// <summary>
        /// MinValue equals new DateTime(), so the path helpers read this as "no emission date
        /// stored yet".
        /// </summary>
        private DateTime _ultimaDataEmissao = DateTime.MinValue;


        /// <summary>
        /// The result starts as success. Sucesso turns false only when the municipality is Osório,
        /// Bento Gonçalves or Rolante and the licensed CNPJ does not match. Any other city returns
        /// success with the IPM fields untouched. Afterwards an app setting named IPM_URL_ plus the
        /// city code, e.g. IPM_URL_4313508, replaces IPM_URL when present. This override also
        /// applies when licensing failed.
        /// </summary>
        protected InfoResult LicenciarUsuario()
        {
            InfoResult retorno = new InfoResult(){ Sucesso = true };
            //Cliente Osorio
            if (CodigoCidade == OSORIO)
            {
                //IPM Fiscal
                IPM_CODIGO = "8773";
                IPM_URL = "http://sync.nfs-e.net/datacenter/include/nfw/importa_nfw/nfw_import_upload.php?eletron=1";

                // Exact string equality, so the licensed CNPJ must be held as bare digits like the
                // literal; a punctuated value would fail.
                if (Program.Lic.CNPJ == "11111111000111")
                {
                    IPM_LOGIN = "11111111000111";
                    IPM_SENHA = "<IPM_SENHA_OSORIO>";
                }
                else
                {
                    // On failure IPM_CODIGO and IPM_URL are already set, while login and password
                    // keep their previous values.
                    retorno.Sucesso = false;
                    retorno.Mensagem = $"CNPJ: {StringUtil.FormatarCNPJ(Program.Lic.CNPJ)} sem licença para utilizar NFS-e pela [IPM Fiscal]";
                }
            }
            //Cliente Bento Gonçalves
            else if (CodigoCidade == BENTO_GONCALVES)
            {
                //IPM Fiscal
                IPM_CODIGO = "8541";
                DateTime DataAtual = DateTime.Now;
                DateTime DataAlteracao = new DateTime(2023, 06, 19, 00, 00, 00);
                // Compare is positive while the current moment is before the switch-over moment
                // and zero or negative from then on. The two ifs below cover both signs, so
                // exactly one URL is assigned.
                int Comparar_Data = DateTime.Compare(DataAlteracao, DataAtual);
                //Caso a Data de Alteração (DataAlteracao) for maior que a Data Atual (DataAtual) mantém a URL do Datacenter - Caso contrário muda para a URL da Prefeitura
                if (Comparar_Data > 0)
                    IPM_URL = "http://sync.nfs-e.net/datacenter/include/nfw/importa_nfw/nfw_import_upload.php?eletron=1";
                //Caso a Data de Alteração não seja maior que a data atual
                if (Comparar_Data <= 0)
                    IPM_URL = @"https://bentogoncalves.atende.net/?pg=rest&service=WNERestServiceNFSe";

                if (Program.Lic.CNPJ == "22222222000122")
                {
                    IPM_LOGIN = "22222222000122";
                    IPM_SENHA = "<IPM_SENHA_BENTO_GONCALVES>";
                }
                else
                {
                    retorno.Sucesso = false;
                    retorno.Mensagem = $"CNPJ: {StringUtil.FormatarCNPJ(Program.Lic.CNPJ)} sem licença para utilizar NFS-e pela [IPM Fiscal]";
                }
            }
            //Cliente Rolante
            else if (CodigoCidade == ROLANTE)
            {
                //IPM Fiscal
                IPM_CODIGO = "8823";
                IPM_URL = "http://sync-rs.nfs-e.net/datacenter/include/nfw/importa_nfw/nfw_import_upload.php?eletron=1";

                if (Program.Lic.CNPJ == "33333333000133")
                {
                    IPM_LOGIN = "33333333000133";
                    IPM_SENHA = "<IPM_SENHA_ROLANTE>";
                }
                else
                {
                    retorno.Sucesso = false;
                    retorno.Mensagem = $"CNPJ: {StringUtil.FormatarCNPJ(Program.Lic.CNPJ)} sem licença para utilizar NFS-e pela [IPM Fiscal]";
                }
            }
            //// o endereço do IPM pode vir da configuração (IPM_URL_<código da cidade>)
            IPM_URL = System.Configuration.ConfigurationManager.AppSettings["IPM_URL_" + CodigoCidade] ?? IPM_URL;
            return retorno;
        }

        /// <summary>
        /// For cities outside the IPM group, ConsultaNumeroRPS returns this value as the RPS
        /// number.
        /// </summary>
        public int LinkPrincipal { get; set; }
        public int LinkSecundario { get; set; }
        public string VersaoGarlavel { get; set; }
        public string Funcionario { get; set; }
        /// <summary>
        /// Root folder for the XML/PDF path helpers. A null value makes Path.Combine throw
        /// ArgumentNullException.
        /// </summary>
        public string Caminho { get; set; }
        /// <summary>
        /// Set by Configurar from the SILENCIOSO option.
        /// </summary>
        public bool Silencioso { get; set; }


        public int CodigoCidade
        {
            get { return fCodigoCidade; }
            set { fCodigoCidade = value; }
        }
        public string CNPJ { get; set; }
        public int MinhaUN { get; set; }
        public string numeroNFSe { get; set; }
        public string SerieNFSe { get; set; }

        /// <summary>
        /// Derived only from Program.IsProject: project builds use Homologacao and everything else
        /// uses Producao.
        /// </summary>
        public Modos Modo
        {
            get { return Program.IsProject ? Modos.Homologacao : Modos.Producao; }
        }


        /// <summary>
        /// The base always returns a failed result; concrete services override this.
        /// </summary>
        public virtual InfoResult Processar()
        {
            return new InfoResult { Mensagem = "Método não implementado!", Sucesso = false };

        }

        public void ShowMess(string mensagem)
        {
            FormStatus.ShowMess(mensagem);
        }

        public void HideMess()
        {
            FormStatus.HideMess();
        }

        /// <summary>
        /// Pads to at least three digits and puts a dot before the last two. For example, "1401"
        /// gives "14.01", "105" gives "1.05" and "5" becomes "005", giving "0.05". Null or empty
        /// input returns an empty string.
        /// </summary>
        public string FormatarServicoLista(string codigo)
        {
            if (String.IsNullOrEmpty(codigo))
            {
                return String.Empty;
            }
            //formata dois digitos depois da virgula
            codigo = codigo.PadLeft(3, '0');
            return codigo.Substring(0, codigo.Length - 2) + "." + codigo.Substring(codigo.Length - 2, 2);
        }

        /// <summary>
        /// A non-default date is remembered in _ultimaDataEmissao, so later calls without a date
        /// reuse it; if none was ever given, today is used. The result is
        /// Caminho\XML\NFSe\yyyy-MM\arquivo, and its directory is created.
        /// </summary>
        protected string GetCaminhoArquivoXml(string arquivo, DateTime dataEmissao = new DateTime())
        {
            if (dataEmissao != new DateTime())
            {
                _ultimaDataEmissao = dataEmissao;
            }
            dataEmissao = _ultimaDataEmissao != new DateTime() ? _ultimaDataEmissao : DateTime.Today;
            // Each Combine wraps the previous result, so the parts are prepended from innermost to
            // outermost: month folder, then NFSe, XML and finally Caminho.
            arquivo = Path.Combine(string.Format("{0:yyyy-MM}", dataEmissao), arquivo);
            arquivo = Path.Combine("NFSe", arquivo);
            arquivo = Path.Combine("XML", arquivo);
            arquivo = Path.Combine(Caminho, arquivo);
            criarCaminho(arquivo);
            return arquivo;
        }

        /// <summary>
        /// Builds the same XML\NFSe\yyyy-MM layout as the XML helper and shares the same stored
        /// date, so PDFs land beside the XMLs.
        /// </summary>
        protected string GetCaminhoArquivoPdf(string arquivo, DateTime dataEmissao = new DateTime())
        {
            if (dataEmissao != new DateTime())
            {
                _ultimaDataEmissao = dataEmissao;
            }
            dataEmissao = _ultimaDataEmissao != new DateTime() ? _ultimaDataEmissao : DateTime.Today;
            arquivo = Path.Combine(string.Format("{0:yyyy-MM}", dataEmissao), arquivo);
            arquivo = Path.Combine("NFSe", arquivo);
            arquivo = Path.Combine("XML", arquivo);
            arquivo = Path.Combine(Caminho, arquivo);
            criarCaminho(arquivo);
            return arquivo;
        }

        /// <summary>
        /// Any exception from directory creation is swallowed, so a bad path only surfaces when the
        /// caller writes the file.
        /// </summary>
        private void criarCaminho(string arquivo)
        {
            try
            {
                string path = Path.GetDirectoryName(arquivo);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception) {}
        }

        public void Configurar(string parametro)
        {
            // The whole string is uppercased before splitting, so "silencioso=sim,x=1" gives
            // SILENCIOSO=SIM and Silencioso true. A missing key or any other value gives false.
            // OnConfigurar still receives the original casing.
            string[] comando_sangria = parametro.ToUpper().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            bool silencioso = (from comando in comando_sangria
                where comando.StartsWith("SILENCIOSO=")
                select comando.Split('=')[1]).FirstOrDefault() == "SIM";
            Silencioso = silencioso;
            OnConfigurar(parametro);
        }

        protected virtual void OnConfigurar(string parametro)
        {
        }

        public static string FormatarTelefone(string telefone)
        {
            // Non-digits are stripped and the digits are formatted right to left. For example, "51
            // 3333-4444" becomes 5133334444, which gives "(51) 3333-4444". Input with no digits
            // makes long.Parse throw FormatException.
            telefone = Regex.Replace(telefone, @"[^0-9]", "");
            return string.Format(@"{0:\(00\) 0000\-0000}", long.Parse(telefone));
        }

        /// <summary>
        /// Keeps digits only and normalises to a leading-zero form. Numbers starting with "05" are
        /// kept as they are, "5..." gets a "0" prefix, and anything else gets "051". Results longer
        /// than 11 characters are cut to 11, or to 12 when celular is true. For example,
        /// "3333-4444" becomes "05133334444".
        /// </summary>
        public static string GetSomentoUmTelefone(string telefone, bool celular = false, bool removeprimeirozero = false)
        {
            telefone = Regex.Replace(telefone, @"[^0-9]", "");
            int tamanho_maximo = celular ? 12 : 11;
            if (telefone.StartsWith("05"))
            {
                if (telefone.Length > 11)
                {
                    telefone = telefone.Substring(0, tamanho_maximo);
                }
            }
            else if (telefone.StartsWith("5"))
            {
                telefone = "0" + telefone;
                if (telefone.Length > 11)
                {
                    telefone = telefone.Substring(0, tamanho_maximo);
                }
            }
            else
            {
                telefone = "051" + telefone;
                if (telefone.Length > 11)
                {
                    telefone = telefone.Substring(0, tamanho_maximo);
                }
                else if (telefone.Length == 8)
                {
                    telefone = "051" + telefone;
                }
            }

            // Drops the first character, e.g. "05133334444" becomes "5133334444".
            if (removeprimeirozero && telefone.Length > 0)
            {
                telefone = telefone.Remove(0, 1);
            }
            return telefone;
        }

        public static string GetSomentoUmEmail(string email)
        {
            if (email == null)
            {
                email = string.Empty;
            }

            string[] vetor = email.Split(',', ';');

            if (vetor.Length > 0)
            {
                return vetor[0];
            }

            return String.Empty;
        }

        /// <summary>
        /// Schemas are looked up in a Schemas folder beside the executing assembly. In the national
        /// environment, non-event calls use DPS when Program.Schema_Utilizado_Ambiente_Nacional is
        /// 0 and evento otherwise, while event calls use pedRegEvento. These names get the layout
        /// version padded to seven digits. Otherwise the file is nfse_ plus the seven-digit city
        /// code.
        /// </summary>
        public string GetCaminhoArquivoXSD(bool evento = false)
        {
            string tempPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (Program.AMBIENTENACIONAL && evento == false)
            {
                string tipoLayoutAN = Program.Schema_Utilizado_Ambiente_Nacional == 0 ? "DPS" : "evento";
                //admin.nfse.gov.br/static/resources/sefinnacional/arquivos/schemas/1.00/DPS_v1.00.xsd
                tempPath = Path.Combine(Path.Combine(tempPath, "Schemas"), $"{tipoLayoutAN}_v{Program.VersaoLayoutAmbienteNacional:0000000}.xsd");
            }
            else
                if (Program.AMBIENTENACIONAL && evento != false)
            {
                string tipoLayoutAN = "pedRegEvento";
                //admin.nfse.gov.br/static/resources/sefinnacional/arquivos/schemas/1.00/DPS_v1.00.xsd
                tempPath = Path.Combine(Path.Combine(tempPath, "Schemas"), $"{tipoLayoutAN}_v{Program.VersaoLayoutAmbienteNacional:0000000}.xsd");
            }

            else
                tempPath = Path.Combine(Path.Combine(tempPath, "Schemas"), $"nfse_{CodigoCidade:0000000}.xsd");
            return tempPath;
        }

        /// <summary>
        /// Loads the client row for the link. It counts as unidentified when the name is CONSUMIDOR
        /// FINAL in any case, or when both Cic and CNPJ contain no digits. A null table or no rows
        /// returns false.
        /// </summary>
        public static bool IsClienteNaoIdentificado(int link)
        {
            using (DataTable dt = new DbNFSe().ConsultaCliente(link))
            {
                if ((dt != null) && (dt.Rows.Count > 0))
                {
                    string Nome = dt.Rows[0]["Nome"].ToString();
                    string Cic = StringUtil.SomenteNumeros(dt.Rows[0]["Cic"].ToString());
                    string CNPJ = StringUtil.SomenteNumeros(dt.Rows[0]["CNPJ"].ToString()); ;
                    if (Nome.ToUpper() == CONSUMIDOR || ((string.IsNullOrEmpty(Cic) && (string.IsNullOrEmpty(CNPJ)))))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only Nova Petrópolis, Esteio and Montenegro return false; every other code, including 0,
        /// returns true.
        /// </summary>
        public bool SuportaClienteNaoIdentificado()
        {
            if (CodigoCidade == PORTO_ALEGRE) return true;
            if (CodigoCidade == NOVA_PETROPOLIS) return false;
            if (CodigoCidade == ESTEIO) return false;
            if (CodigoCidade == MONTENEGRO) return false;
            if (CodigoCidade == OSORIO) return true;
            if (CodigoCidade == BENTO_GONCALVES) return true;
            if (CodigoCidade == ROLANTE) return true;
            if (CodigoCidade == AMBIENTE_NACIONAL) return true;
            return true;
        }

        public string InfoVersaoDll()
        {
            return Program.VersaoAtual;
        }

        /// <summary>
        /// One pass of Replace turns each pair of spaces into one, so four spaces become two. Ends
        /// are not trimmed. Accented and unaccented spellings are both accepted. An unknown name
        /// leaves CodigoCidade unchanged and returns false.
        /// </summary>
        public bool IdentificaCidade(string nome)
        {
            nome = nome.Replace("  ", " ").ToUpper();

            if (nome == "PORTO ALEGRE")
                CodigoCidade = PORTO_ALEGRE;
            else
                if (nome == "NOVA PETRÓPOLIS" || nome == "NOVA PETROPOLIS")
                CodigoCidade = NOVA_PETROPOLIS;
            else
                if (nome == "ESTEIO")
                CodigoCidade = ESTEIO;
            else
                if (nome == "MONTENEGRO")
                CodigoCidade = MONTENEGRO;
            else
                if (nome == "OSÓRIO" || nome == "OSORIO")
                CodigoCidade = OSORIO;
            else
                if (nome == "BENTO GONÇALVES" || nome == "BENTO GONCALVES")
                CodigoCidade = BENTO_GONCALVES;
            else
                if (nome == "ROLANTE")
                CodigoCidade = ROLANTE;
            else
                return false;

            return true;
        }

        /// <summary>
        /// Any unlisted code, including 0 and AMBIENTE_NACIONAL, is reported as Porto Alegre.
        /// </summary>
        public string InfoCidade()
        {
            if (CodigoCidade == PORTO_ALEGRE) return "Porto Alegre";
            if (CodigoCidade == NOVA_PETROPOLIS) return "Nova Petrópolis";
            if (CodigoCidade == ESTEIO) return "Esteio";
            if (CodigoCidade == MONTENEGRO) return "Montenegro";
            if (CodigoCidade == OSORIO) return "Osório";
            if (CodigoCidade == BENTO_GONCALVES) return "Bento Gonçalves";
            if (CodigoCidade == ROLANTE) return "Rolante";

            return "Porto Alegre";
        }

        /// <summary>
        /// Program.AMBIENTENACIONAL is checked first, so it overrides the city. Unlisted cities get
        /// "ABRASF 1.0".
        /// </summary>
        public string InfoVersaoXML()
        {
            if (Program.AMBIENTENACIONAL) return "DPS 1.0 Ambiente Nacional";
            if (CodigoCidade == PORTO_ALEGRE) return "ABRASF 1.0";
            if (CodigoCidade == ESTEIO) return "ABRASF 1.5";
            if (CodigoCidade == NOVA_PETROPOLIS) return "ABRASF 2.02";
            if (CodigoCidade == MONTENEGRO) return "ABRASF 1.0";
            if (CodigoCidade == OSORIO || CodigoCidade == BENTO_GONCALVES || CodigoCidade == ROLANTE)
            {
                return "IPM Fiscal";
            }

            return "ABRASF 1.0";
        }

        /// <summary>
        /// Opens the observations form bound to this service. It returns true whenever the dialog
        /// result is anything other than OK.
        /// </summary>
        public bool EditaDescricao()
        {
            bool retorno = false;
            using (FormObservacoes formObservacoes = new FormObservacoes())
            {
                formObservacoes.Editar(this);
                retorno = TemaUtil.ShowDialog(formObservacoes, null) != DialogResult.OK;
            }
            return retorno;
        }

        //Método para Calcular e Retornar o Número da Nota do RPS
        public int ConsultaNumeroRPS()
        {
            //As prefeituras de OSORIO, BENTO e ROLANTE - IPM FISCAL, solicitam que seja apresentado o Número do RPS sequencial com o DBNFSE
            if (CodigoCidade == OSORIO || CodigoCidade == BENTO_GONCALVES || CodigoCidade == ROLANTE)
            {
                // The IPM cities take their RPS number from DbNFSe's sequence calculation; all
                // other cities reuse LinkPrincipal.
                return new DbNFSe().CalcularNumeroRPs(false);
            }
            //Retorna o Link Principal da NFSe - Considerado Sequência do RPS
            return LinkPrincipal;
        }

        /// <summary>
        /// True for the same three IPM cities that ConsultaNumeroRPS and InfoVersaoXML single out.
        /// </summary>
        public bool SuporteServicosAgrupados()
        {
            //Osorio, Bento e Rolante passam a importar com itens de Serviços agrupados
            if (CodigoCidade == OSORIO || CodigoCidade == BENTO_GONCALVES || CodigoCidade == ROLANTE)
            {
                return true;
            }

            return false;
        }
    }
}
