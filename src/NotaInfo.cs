/*
 * Holds the data of one service invoice and the values derived from it for printing. Total
 * withholding and net value are computed from the stored amounts on each read. The logo images,
 * the city-office text block and the consultation address are chosen from CodigoCidade or loaded
 * from disk on first read, then cached, so CodigoCidade must be set before they are read.
 * GetServicoDescricao merges the product names of the attached service entries into one
 * description.
 */
using System;

using System.Collections.Generic;

using System.Linq;


using Garlavel;

using System.Drawing;

using System.IO;

using System.Reflection;



#pragma warning disable 1591



namespace Garlavel {
    /// <summary>
    /// One service entry attached to an invoice. In this file, only Produtos is read, by
    /// GetServicoDescricao.
    /// </summary>
    public class ServicoInfo {

        public string Codigo { get; set; }

        public string Descricao { get; set; }

        public decimal Aliquota { get; set; }

        public String[] Produtos { get; set; }

    }

    public class NotaInfo {

        /// <summary>
        /// Only SubItemServicoCodigo starts as an empty string; every other string property starts
        /// as null.
        /// </summary>
        public NotaInfo() {

            SubItemServicoCodigo = "";


        }



        private List<ServicoInfo> fServicos;

        /// <summary>
        /// The list is created on first read and has no setter, so callers fill it through the
        /// returned instance. It is never null.
        /// </summary>
        public List<ServicoInfo> Servicos {

            get {

                if (fServicos == null) {

                    fServicos = new List<ServicoInfo>();

                }

                return fServicos;

            }

        }



        public int Link { get; set; }

        public string Numero { get; set; }

        public DateTime DataEmissao { get; set; }

        public DateTime DataCompetencia { get; set; }

        public string CodigoVerificacao { get; set; }

        //Prestador

        public string PrestadorCNPJ { get; set; }

        public string PrestadorRazaoSocial { get; set; }

        public string PrestadorInscricaoMunicipal { get; set; }

        public string PrestadorEndereco { get; set; }

        public string PrestadorLogradouro { get; set; }

        public string PrestadorBairro { get; set; }

        public string PrestadorCidade { get; set; }

        public string PrestadorCEP { get; set; }

        public string PrestadorTelefone { get; set; }

        public string PrestadorUF { get; set; }

        public string PrestadorEmail { get; set; }

        public string PrestadorSite { get; set; }

        public string PrestadorFantasia { get; set; }

        public string PrestadorInscricaoEstadual { get; set; }

        //Prestacao

        public string MunicipioIncidenciaISSQN { get; set; }

        //Tomador

        public string TomadorCNPJ { get; set; }

        public string TomadorRazaoSocial { get; set; }

        public string TomadorInscricaoMunicipal { get; set; }

        public string TomadorInscricaoEstadual { get; set; }

        public string TomadorEndereco { get; set; }

        public string TomadorNumero { get; set; }

        public string TomadorComplemento { get; set; }

        public string TomadorCidade { get; set; }

        public string TomadorCEP { get; set; }

        public string TomadorBairro { get; set; }

        public string TomadorLogradouro { get; set; }

        public string TomadorTelefone { get; set; }

        public string TomadorUF { get; set; }

        public string TomadorEmail { get; set; }

        public string TomadorSite { get; set; }

        public string TomadorFantasia { get; set; }

        //Servico

        public string ServicoDescricao { get; set; }

        public string CodigoTributacaoMunicipal { get; set; }

        public string SubItemServicoCodigo { get; set; }

        public string SubItemServicoCodigo_Original { get; set; }

        public string SubItemServicoDescricao { get; set; }

        public string NaturezaOperacao { get; set; }

        public string RegimeEspecial { get; set; }

        //Valores

        public decimal ValorServicos { get; set; }

        public decimal ValorDescontos { get; set; }

        public decimal ValorISSRF { get; set; }

        public decimal ValorDeducoes { get; set; }

        public decimal ValorDescontoIncondicionado { get; set; }

        public decimal ValorBaseISS { get; set; }

        public decimal AliquotaISS { get; set; }

        public decimal ValorISS { get; set; }

        //Retenções

        public decimal ValorRetencaoPIS { get; set; }

        public decimal ValorRetencaoCOFINS { get; set; }

        public decimal ValorRetencaoIR { get; set; }

        public decimal ValorRetencaoINSS { get; set; }

        public decimal ValorRetencaoISS { get; set; }

        /// <summary>
        /// Sum of the five withholding amounts, recomputed on each read.
        /// </summary>
        public decimal ValorRetencaoTotal {

            get {

                return ValorRetencaoPIS + ValorRetencaoCOFINS + ValorRetencaoIR + ValorRetencaoINSS + ValorRetencaoISS;

            }

        }

        //Outros

        public decimal ValorLiquido {

            // Net value subtracts total withholding and both discount fields from ValorServicos;
            // ValorDeducoes and ValorISSRF play no part. With services 1000, withholdings 50,
            // ValorDescontos 10 and ValorDescontoIncondicionado 5, the result is 935.
            get {

                return this.ValorServicos - this.ValorRetencaoTotal - this.ValorDescontos - this.ValorDescontoIncondicionado;

            }

        }

        public string OutrasInformacoes { get; set; }



        private string[] fListaTributosAproximados;

        public string[] ListaTributosAproximados {

            // Never returns null. An unset or null-assigned list reads as an empty array, which is
            // created once and then kept.
            get {

                if (fListaTributosAproximados == null) {

                    fListaTributosAproximados = new string[0];

                }

                return fListaTributosAproximados;

            }

            set {

                fListaTributosAproximados = value;

            }

        }



        /// <summary>
        /// Drives the city-specific logo, text and address below. A code not listed there gives
        /// null for the logo and the address, and an empty string for the text.
        /// </summary>
        public int CodigoCidade { get; set; }



        private byte[] fImagemEmpresa;

        public byte[] ImagemEmpresa {

            get {

                // The bytes come from the file beside the executing assembly, read through
                // NFSeService. A null result is not cached, so the load is tried again on the next
                // read.
                if (fImagemEmpresa == null) {

                    string fArquivo = "LogoDanfe.jpg";

                    fArquivo = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fArquivo);

                    fImagemEmpresa = Garlavel.Servicos.NFSeService.GetImagemBytesFromImage(fArquivo);

                }

                return fImagemEmpresa;

            }

        }



        private Image fImgEmpresa;

        public Image ImgEmpresa {

            get {

                if (fImgEmpresa == null) {

                    // Reads from a Dlls subfolder next to DbSql.ArquivoPadrao, which is a
                    // different location from the file used by ImagemEmpresa.
                    string fArquivo = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(DbSql.ArquivoPadrao), "Dlls");

                    fArquivo = System.IO.Path.Combine(fArquivo, "LogoDanfe.jpg");

                    if (ArquivoUtil.ExisteArquivo(fArquivo)) {

                        try {

                            // Image.FromFile keeps the file open for the life of the Image.
                            // Because the instance is cached, the file stays locked while this
                            // object holds it.
                            fImgEmpresa = Image.FromFile(fArquivo);

                        }

                        catch (Exception) {

                            // A missing or unreadable file leaves the property null, so the load
                            // is retried on the next read.
                            fImgEmpresa = null;

                        }

                    }

                }

                return fImgEmpresa;

            }

        }



        private Image fImgPrefeitura;

        public Image ImgPrefeitura {

            get {

                if (fImgPrefeitura == null) {

                    // Seven codes have a bundled resource. Any other code returns null, and
                    // because nothing is cached the chain runs again on every read.
                    if (CodigoCidade == 4314902) {

                        //POA

                        fImgPrefeitura = Properties.Resources.Log4314902;

                    }

                    else if (CodigoCidade == 4313201) {

                        //NOVA PETROPOLIS

                        fImgPrefeitura = Properties.Resources.Log4313201;

                    }

                    else if (CodigoCidade == 4307708) {

                        //ESTEIO

                        fImgPrefeitura = Properties.Resources.Log4307708;

                    }

                    else if (CodigoCidade == 4312401) {

                        //MONTENEGRO

                        fImgPrefeitura = Properties.Resources.Log4312401;

                    }

                    else if (CodigoCidade == 4313508) {

                        //OSÓRIO

                        fImgPrefeitura = Properties.Resources.Log4313508;

                    }

                    else if (CodigoCidade == 4302105) {

                        //BENTO GONÇALVES

                        fImgPrefeitura = Properties.Resources.Log4302105;

                    }

                    else if (CodigoCidade == 4316006) {

                        //ROLANTE

                        fImgPrefeitura = Properties.Resources.Log4316006;

                    }

                }

                return fImgPrefeitura;

            }

        }



        private string fDadosPrefeitura;

        public string DadosPrefeitura {

            get {

                if (fDadosPrefeitura == null) {

                    List<string> list = new List<string>();

                    // Each known code adds its lines in order, and they are joined below into one
                    // block.
                    if (CodigoCidade == 4314902) {

                        //POA

                        list.Add("Prefeitura de Porto Alegre - Secretaria da Fazenda");

                        list.Add("Rua Siqueira Campos, 1300 - 4º Andar - Centro Histórico - CEP: 90.010-907 - Porto Alegre RS.");

                        list.Add("Tel: 156 (opção 4) ou (51) 3289-0140 (chamadas de outras cidades) ");

                        list.Add("Email: nfse@smf.prefpoa.com.br");

                    }

                    else if (CodigoCidade == 4313201) {

                        //NOVA PETROPOLIS

                        list.Add("Prefeitura de Nova Petrópolis - Secretaria da Fazenda");

                        list.Add("Rua 7 de Setembro, 330 - CEP: 95150-000 - Nova Petrópolis RS");

                        list.Add("Tel: (54) 3281.8400");

                        list.Add("E-mail: comunicacao@novapetropolis.rs.gov.br");

                    }

                    else if (CodigoCidade == 4307708) {

                        //ESTEIO

                        list.Add("Prefeitura de Esteio - Secretaria Municipal da Fazenda");

                        list.Add("Rua Engenheiro Hener de Souza Nunes, 150 - CEP: 93260-120 - Esteio RS");

                        list.Add("Tel: (51) 3433-8100");

                        list.Add("E-mail: ouvidoria@esteio.rs.gov.br");

                    }

                    else if (CodigoCidade == 4312401) {

                        //MONTENEGRO

                        list.Add("Prefeitura de Montenegro - Secretaria Municipal da Fazenda");

                        list.Add("Rua João Pessoa, 1363 CEP 95780-000 - Montenegro RS");

                        list.Add("Tel: (51) 3649 8200");

                        list.Add("E-mail: smf@montenegro.rs.gov.br");

                    }

                    else if (CodigoCidade == 4313508) {

                        //OSÓRIO

                        list.Add("PREFEITURA MUNICIPAL DE OSÓRIO");

                        list.Add("Secretaria de Finanças");

                        list.Add("Fiscalização Tributária");

                        list.Add("Av. Jorge Dariva, 1251 - CENTRO / OSÓRIO - RS / CEP 95520-000");

                    }

                    else if (CodigoCidade == 4302105) {

                        //BENTO GONÇALVES

                        list.Add("PREFEITURA MUNICIPAL DE BENTO GONÇALVES");

                        list.Add("Secretaria de Finanças");

                        list.Add("Fiscalização Tributária");

                        list.Add("Av. Osvaldo Aranha, 1105 - CENTRO / BENTO GONÇALVES - RS / CEP 95700-010");

                    }

                    // Joining with the platform newline gives one multi-line string. Code 4316006
                    // has a logo and an address but no branch here. It and any other unlisted code
                    // join an empty list and cache an empty string, so the text is never rebuilt.
                    fDadosPrefeitura = string.Join(Environment.NewLine, list.ToArray());

                }

                return fDadosPrefeitura;

            }

        }



        private string fLinkImpressaoChaveAcesso;

        public string LinkImpressaoChaveAcesso {

            get {

                if (fLinkImpressaoChaveAcesso == null) {

                    // Uses the same code chain as ImgPrefeitura. An unlisted code leaves null,
                    // which is not cached and is re-evaluated on each read.
                    if (CodigoCidade == 4314902) {

                        //POA

                        fLinkImpressaoChaveAcesso = "https://nfe.portoalegre.rs.gov.br/nfse/pages/consultaNFS-e_cidadao.jsf";

                    }

                    else if (CodigoCidade == 4313201) {

                        //NOVA PETROPOLIS

                        fLinkImpressaoChaveAcesso = "http://www.novapetropolis.rs.gov.br/nota_fiscal.php";

                    }

                    else if (CodigoCidade == 4307708) {

                        //ESTEIO

                        fLinkImpressaoChaveAcesso = "https://grp.esteio.rs.gov.br/grp/acessoexterno/programaAcessoExternoPortal.faces";

                    }

                    else if (CodigoCidade == 4312401) {

                        //MONTENEGRO

                        fLinkImpressaoChaveAcesso = "http://www.montenegro.rs.gov.br/?titulo=NFSe?nomeCategoria=NFSe&codigoCategoria=869&template=hotSite";

                    }

                    else if (CodigoCidade == 4313508) {

                        //OSÓRIO

                        fLinkImpressaoChaveAcesso = "http://nfse.osorio.rs.gov.br:81/auth/login";

                    }

                    else if (CodigoCidade == 4302105) {

                        //BENTO GONÇALVES

                        fLinkImpressaoChaveAcesso = "http://nfse.bentogoncalves.rs.gov.br:81/auth/login";

                    }

                    else if (CodigoCidade == 4316006) {

                        //ROLANTE

                        fLinkImpressaoChaveAcesso = "http://nfse.rolante.rs.gov.br:81/auth/login";

                    }

                }

                return fLinkImpressaoChaveAcesso;

            }

        }

        public string Codigo { get; set; }



        public string GetServicoDescricao() {

            // With no service entries, the free-text ServicoDescricao is returned as is, and it
            // may be null.
            if (Servicos.Count == 0) {

                return ServicoDescricao;

            }

            List<string> list = new List<string>();

            foreach (ServicoInfo item in Servicos) {

                // Every entry must have a non-null Produtos array, because AddRange rejects null.
                list.AddRange(item.Produtos);

            }

            // Distinct drops repeated names and keeps first-seen order, so entries holding A, B
            // and B, C give A, B, C.
            return string.Join(", ", list.Distinct().ToArray());

        }

    }

}
