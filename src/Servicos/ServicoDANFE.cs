/*
 * Builds the DANFSE as a one-page A4 PDF with PdfSharp and, unless running silently, opens it with
 * the associated program. Processar loads the note, refuses cancelled or non-authorised notes,
 * builds the file name from the competence date and the note number, and calls GerarPdf. GerarPdf
 * stores the four fonts in fields that Secao and Campo read, so those helpers work only during a
 * GerarPdf call. It draws the boxes from top to bottom, passing the running y coordinate, in
 * points, through each step. FontesDANFE supplies the font bytes when PdfSharp has no resolver
 * yet.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using Garlavel.Db;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Garlavel.Servicos
{
    /// <summary>
    /// Gera e mostra o DANFSE (PDF) da nota.
    /// </summary>
    [OpeID("DANFE")]
    public class ServicoDANFE : Servico
    {
        private static readonly CultureInfo BRASIL = new CultureInfo("pt-BR");

        /// <summary>
        /// Coordinates are in points. A 20-point margin plus 555 points of width leaves about 20
        /// points on the right of the 595-point A4 page.
        /// </summary>
        private const double MARGEM = 20;
        private const double LARGURA = 555;

        /// <summary>
        /// GerarPdf assigns these fonts before any drawing, and Secao and Campo rely on them.
        /// </summary>
        private XFont fRotulo;
        private XFont fTexto;
        private XFont fNegrito;
        private XFont fTitulo;

        /// <summary>
        /// Grava o DANFSE da nota autorizada no arquivo que o E-MAIL anexa e o abre, a não ser no
        /// modo silencioso.
        /// </summary>
        public override InfoResult Processar()
        {
            InfoResult result = new InfoResult { Sucesso = true };
            ShowMess("Gerando DANFSE...");

            using (ItemResult<NotaInfo> nota = new DbNFSe().ConsultaDadosNFSeDANFE(LinkPrincipal, CodigoCidade, Modo, SuporteServicosAgrupados()))
            {
                // A null status is read as 0.
                int status = new DbNFSe().ConsultaStatusNFSe(LinkPrincipal).GetValueOrDefault();
                if (!nota.Sucesso)
                {
                    result = nota.ToInfoResult();
                }
                else if (status == 5)
                {
                    // Status 5 is tested before the authorised list, so it gets
                    // Program.MSG_Nota_Cancelada instead of the generic not-authorised message.
                    result = new InfoResult { Mensagem = Program.MSG_Nota_Cancelada, Sucesso = false };
                }
                else if (!STATUS_AUTORIZADOS.Contains(status))
                {
                    result = new InfoResult { Mensagem = Program.MSG_Nota_Nao_Autorizada, Sucesso = false };
                }
                else
                {
                    // If naming or writing the PDF fails, the catch turns the exception into the
                    // result and the viewer is skipped. This includes a note number that
                    // Convert.ToInt64 rejects. In the name, the number is padded to 11 digits, so
                    // 123 becomes 00000000123 after the year.
                    string arquivoPdf = null;
                    try
                    {
                        // O mesmo nome e a mesma pasta do PDF que o ServicoEmail anexa: ano e pasta
                        // pelo dia da nota (Tabela_Nota1.Dia), número com 11 dígitos.
                        arquivoPdf = GetCaminhoArquivoPdf(string.Format("{0:yyyy}{1:00000000000}.pdf", nota.Dados.DataCompetencia, Convert.ToInt64(nota.Dados.Numero)), nota.Dados.DataCompetencia);
                        GerarPdf(nota.Dados, arquivoPdf);
                    }
                    catch (Exception ex)
                    {
                        result = new InfoResult { Sucesso = false, Mensagem = "Erro ao gerar o DANFSE: " + ex.Message };
                    }

                    // Silencioso skips only the viewer; the PDF is written either way.
                    if (result.Sucesso && !Silencioso)
                    {
                        try
                        {
                            // Process.Start with a file path opens the file in the program
                            // registered for .pdf.
                            Process.Start(arquivoPdf);
                        }
                        catch (Exception ex)
                        {
                            result = new InfoResult { Sucesso = false, Mensagem = string.Format("O DANFSE foi gravado em {0}, mas não pôde ser aberto: {1}", arquivoPdf, ex.Message) };
                        }
                    }
                }
            }

            HideMess();
            return result;
        }

        #region PDF

        private void GerarPdf(NotaInfo nota, string arquivo)
        {
            // The resolver is global to PdfSharp, so it is installed only once and a resolver that
            // is already set is kept.
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new FontesDANFE();
            }
            // The fonts are recreated on every call. With FontesDANFE as resolver, "Arial" is only
            // a family name: the file is chosen by the bold flag alone.
            fRotulo = new XFont("Arial", 6);
            fTexto = new XFont("Arial", 8);
            fNegrito = new XFont("Arial", 8, XFontStyleEx.Bold);
            fTitulo = new XFont("Arial", 11, XFontStyleEx.Bold);

            using (PdfDocument documento = new PdfDocument())
            {
                documento.Info.Title = "DANFSE " + nota.Numero;
                documento.Info.Creator = "Garlavel NFS-e";
                PdfPage pagina = documento.AddPage();
                pagina.Size = PdfSharp.PageSize.A4;

                using (XGraphics g = XGraphics.FromPdfPage(pagina))
                {
                    // y is the running top edge. Each block is drawn at y and then y moves past
                    // it.
                    double y = MARGEM;

                    // Cabeçalho: brasão e dados da prefeitura, número, datas e código de verificação.
                    g.DrawRectangle(XPens.Black, MARGEM, y, LARGURA, 100);
                    // The coat of arms is scaled into a 90 by 60 box on the left of the header.
                    DesenharImagem(g, nota.ImgPrefeitura, MARGEM + 5, y + 5, 90, 60);
                    Texto(g, "NOTA FISCAL DE SERVIÇOS ELETRÔNICA\nNFS-e", fTitulo, MARGEM + 100, y + 5, 280, 28, XParagraphAlignment.Center);
                    Texto(g, nota.DadosPrefeitura, fRotulo, MARGEM + 100, y + 38, 280, 58, XParagraphAlignment.Center);
                    // The right column starts 385 points from the margin and takes the last 170
                    // (385 + 170 = 555). Its four 25-point fields fill the 100-point header
                    // exactly.
                    double x = MARGEM + 385;
                    Campo(g, "Número da NFS-e", nota.Numero, x, y, 170, 25, fTitulo);
                    Campo(g, "Data e Hora de Emissão", Data(nota.DataEmissao, "dd/MM/yyyy HH:mm:ss"), x, y + 25, 170, 25, fNegrito);
                    Campo(g, "Competência", Data(nota.DataCompetencia, "dd/MM/yyyy"), x, y + 50, 170, 25, fNegrito);
                    // A chave de acesso do ambiente nacional (50 dígitos) só cabe em letra menor.
                    Campo(g, Program.AMBIENTENACIONAL ? "Chave de Acesso" : "Código de Verificação", nota.CodigoVerificacao, x, y + 75, 170, 25, nota.CodigoVerificacao.Length > 30 ? new XFont("Arial", 5) : fNegrito);
                    // 105 skips the 100-point header plus a 5-point gap.
                    y += 105;

                    // Secao draws a frame of the given height and returns y below its 12-point
                    // title band, where the fields start. Adding 77 afterwards gives 12 + 77 = 89
                    // from the top of the section, which is the 84-point frame plus the same
                    // 5-point gap used by every section below.
                    y = Secao(g, "PRESTADOR DE SERVIÇOS", y, 84);
                    // O logotipo da empresa, quando há, ocupa a esquerda do quadro.
                    Image logo = nota.ImgEmpresa;
                    DesenharImagem(g, logo, MARGEM + 5, y + 3, 75, 66);
                    // Without a logo the fields start at the left inset. With one, they shift 80
                    // points to the right and l shrinks to match, to 465 points instead of 545.
                    x = logo == null ? MARGEM + 5 : MARGEM + 85;
                    double l = MARGEM + LARGURA - 5 - x;
                    // Each row splits l into fractions that add up to one: 0.6 and 0.4, then three
                    // thirds, then 0.28, 0.06, 0.23 and 0.43.
                    Campo(g, "Nome / Razão Social", nota.PrestadorRazaoSocial, x, y, l * 0.6, 18, fNegrito);
                    Campo(g, "Nome Fantasia", nota.PrestadorFantasia, x + l * 0.6, y, l * 0.4, 18, fTexto);
                    Campo(g, "CPF / CNPJ", nota.PrestadorCNPJ, x, y + 18, l / 3, 18, fTexto);
                    Campo(g, "Inscrição Municipal", nota.PrestadorInscricaoMunicipal, x + l / 3, y + 18, l / 3, 18, fTexto);
                    Campo(g, "Inscrição Estadual", nota.PrestadorInscricaoEstadual, x + l * 2 / 3, y + 18, l / 3, 18, fTexto);
                    Campo(g, "Endereço", nota.PrestadorEndereco, x, y + 36, l, 18, fTexto);
                    Campo(g, "Município", nota.PrestadorCidade, x, y + 54, l * 0.28, 18, fTexto);
                    Campo(g, "UF", nota.PrestadorUF, x + l * 0.28, y + 54, l * 0.06, 18, fTexto);
                    Campo(g, "Telefone", nota.PrestadorTelefone, x + l * 0.34, y + 54, l * 0.23, 18, fTexto);
                    Campo(g, "E-mail", nota.PrestadorEmail, x + l * 0.57, y + 54, l * 0.43, 18, fTexto);
                    y += 77;

                    y = Secao(g, "TOMADOR DE SERVIÇOS", y, 84);
                    x = MARGEM + 5;
                    // The taker rows use fixed widths that each add up to 545, the frame width
                    // less 5 points on each side.
                    Campo(g, "Nome / Razão Social", nota.TomadorRazaoSocial, x, y, 340, 18, fNegrito);
                    Campo(g, "Nome Fantasia", nota.TomadorFantasia, x + 340, y, 205, 18, fTexto);
                    Campo(g, "CPF / CNPJ", nota.TomadorCNPJ, x, y + 18, 180, 18, fTexto);
                    Campo(g, "Inscrição Municipal", nota.TomadorInscricaoMunicipal, x + 180, y + 18, 180, 18, fTexto);
                    Campo(g, "Inscrição Estadual", nota.TomadorInscricaoEstadual, x + 360, y + 18, 185, 18, fTexto);
                    Campo(g, "Endereço", nota.TomadorEndereco, x, y + 36, 545, 18, fTexto);
                    Campo(g, "Município", nota.TomadorCidade, x, y + 54, 150, 18, fTexto);
                    Campo(g, "UF", nota.TomadorUF, x + 150, y + 54, 30, 18, fTexto);
                    Campo(g, "Telefone", nota.TomadorTelefone, x + 180, y + 54, 130, 18, fTexto);
                    Campo(g, "E-mail", nota.TomadorEmail, x + 310, y + 54, 235, 18, fTexto);
                    y += 77;

                    y = Secao(g, "DISCRIMINAÇÃO DOS SERVIÇOS", y, 172);
                    // The description is given 154 points of height inside the 160 left under the
                    // title band of the 172-point frame.
                    Texto(g, nota.GetServicoDescricao(), fTexto, MARGEM + 5, y + 3, LARGURA - 10, 154, XParagraphAlignment.Left);
                    y += 165;

                    y = Secao(g, "SERVIÇO", y, 66);
                    x = MARGEM + 5;
                    Campo(g, "Item da Lista de Serviços", nota.SubItemServicoDescricao, x, y, 545, 18, fTexto);
                    Campo(g, "Código de Tributação Municipal", nota.CodigoTributacaoMunicipal, x, y + 18, 545, 18, fTexto);
                    Campo(g, "Município de Incidência do ISSQN", nota.MunicipioIncidenciaISSQN, x, y + 36, 180, 18, fTexto);
                    Campo(g, "Natureza da Operação", nota.NaturezaOperacao, x + 180, y + 36, 365, 18, fTexto);
                    y += 59;

                    y = Secao(g, "VALORES E RETENÇÕES", y, 54);
                    // Seven equal columns of about 79.3 points each cover the full frame width
                    // from MARGEM, without the 5-point inset used in the other sections.
                    double c = LARGURA / 7;
                    Campo(g, "Valor dos Serviços", Valor(nota.ValorServicos), MARGEM, y, c, 20, fNegrito);
                    Campo(g, "Descontos", Valor(nota.ValorDescontos), MARGEM + c, y, c, 20, fTexto);
                    Campo(g, "Deduções", Valor(nota.ValorDeducoes), MARGEM + c * 2, y, c, 20, fTexto);
                    Campo(g, "Desconto Incondicionado", Valor(nota.ValorDescontoIncondicionado), MARGEM + c * 3, y, c, 20, fTexto);
                    Campo(g, "Base de Cálculo", Valor(nota.ValorBaseISS), MARGEM + c * 4, y, c, 20, fTexto);
                    Campo(g, "Alíquota", nota.AliquotaISS.ToString("N2", BRASIL) + "%", MARGEM + c * 5, y, c, 20, fTexto);
                    Campo(g, "Valor do ISS", Valor(nota.ValorISS), MARGEM + c * 6, y, c, 20, fTexto);
                    Campo(g, "PIS", Valor(nota.ValorRetencaoPIS), MARGEM, y + 20, c, 20, fTexto);
                    Campo(g, "COFINS", Valor(nota.ValorRetencaoCOFINS), MARGEM + c, y + 20, c, 20, fTexto);
                    Campo(g, "IR", Valor(nota.ValorRetencaoIR), MARGEM + c * 2, y + 20, c, 20, fTexto);
                    Campo(g, "INSS", Valor(nota.ValorRetencaoINSS), MARGEM + c * 3, y + 20, c, 20, fTexto);
                    Campo(g, "ISS Retido", Valor(nota.ValorRetencaoISS), MARGEM + c * 4, y + 20, c, 20, fTexto);
                    Campo(g, "Total das Retenções", Valor(nota.ValorRetencaoTotal), MARGEM + c * 5, y + 20, c, 20, fTexto);
                    Campo(g, "VALOR LÍQUIDO", Valor(nota.ValorLiquido), MARGEM + c * 6, y + 20, c, 20, fNegrito);
                    y += 47;

                    y = Secao(g, "TRIBUTOS APROXIMADOS (LEI Nº 12.741/2012)", y, 24);
                    // All the approximate-tax entries share one 12-point line, separated by three
                    // spaces.
                    Texto(g, string.Join("   ", nota.ListaTributosAproximados), fTexto, MARGEM + 5, y + 2, LARGURA - 10, 12, XParagraphAlignment.Left);
                    y += 17;

                    // Outras informações, e onde conferir a nota com o código de verificação; a nota
                    // do ambiente nacional se confere no portal nacional, não no site da prefeitura.
                    string outras = nota.OutrasInformacoes;
                    if (Program.AMBIENTENACIONAL)
                    {
                        outras += string.Format("\nConsulte a autenticidade desta NFS-e no Portal Nacional da NFS-e com a chave de acesso {0}.", nota.CodigoVerificacao);
                    }
                    else if (!string.IsNullOrEmpty(nota.LinkImpressaoChaveAcesso))
                    {
                        outras += string.Format("\nConsulte a autenticidade desta NFS-e em {0} com o código de verificação {1}.", nota.LinkImpressaoChaveAcesso, nota.CodigoVerificacao);
                    }
                    // The last box runs from the current y down to 822, 20 points above the bottom
                    // of the A4 page. Its return value is not used, and the text is placed at y +
                    // 15 instead.
                    Secao(g, "OUTRAS INFORMAÇÕES", y, 822 - y);
                    // Trim removes the leading '\n' added above when OutrasInformacoes is empty.
                    Texto(g, outras.Trim(), fTexto, MARGEM + 5, y + 15, LARGURA - 10, 822 - y - 18, XParagraphAlignment.Left);
                }

                // Saving happens after the XGraphics using block has ended and before the document
                // is disposed.
                documento.Save(arquivo);
            }
        }

        /// <summary>
        /// Quadro com a faixa de título; devolve o y logo abaixo da faixa.
        /// </summary>
        private double Secao(XGraphics g, string titulo, double y, double altura)
        {
            // The grey title band, with a black border, is drawn over the top 12 points of the
            // frame, with the title centred in it.
            g.DrawRectangle(XPens.Black, MARGEM, y, LARGURA, altura);
            g.DrawRectangle(XPens.Black, XBrushes.LightGray, MARGEM, y, LARGURA, 12);
            g.DrawString(titulo, fNegrito, XBrushes.Black, new XRect(MARGEM, y, LARGURA, 12), XStringFormats.Center);
            return y + 12;
        }

        private void Campo(XGraphics g, string rotulo, string valor, double x, double y, double largura, double altura, XFont fonte)
        {
            // The label takes the top 8 points in the 6-point font and the value fills the rest,
            // so an 18-point field leaves 10 points for the value.
            g.DrawString(rotulo, fRotulo, XBrushes.Black, new XRect(x + 2, y + 1, largura - 4, 7), XStringFormats.TopLeft);
            Texto(g, valor, fonte, x + 2, y + 8, largura - 4, altura - 8, XParagraphAlignment.Left);
        }

        private static void Texto(XGraphics g, string texto, XFont fonte, double x, double y, double largura, double altura, XParagraphAlignment alinhamento)
        {
            // A null or empty value draws nothing, so empty fields show only their label.
            if (string.IsNullOrEmpty(texto))
            {
                return;
            }
            // XTextFormatter wraps text at word boundaries within the rectangle. It takes only a
            // TopLeft format, which is why the alignment goes through its Alignment property
            // instead.
            XTextFormatter formatador = new XTextFormatter(g) { Alignment = alinhamento };
            // Replacing \r\n with \n keeps Windows line endings to a single line break.
            formatador.DrawString(texto.Replace("\r\n", "\n"), fonte, XBrushes.Black, new XRect(x, y, largura, altura), XStringFormats.TopLeft);
        }

        /// <summary>
        /// Desenha a imagem dentro do quadro, sem deformar; sem imagem não desenha nada.
        /// </summary>
        private static void DesenharImagem(XGraphics g, Image imagem, double x, double y, double largura, double altura)
        {
            if (imagem == null)
            {
                return;
            }
            // Saving to PNG in memory gives XImage a stream it can read from any GDI+ image.
            MemoryStream png = new MemoryStream();
            imagem.Save(png, ImageFormat.Png);
            png.Position = 0;
            XImage ximagem = XImage.FromStream(png);
            // The smaller of the two ratios keeps the proportions. For example, a 180 by 60 image
            // in a 90 by 60 box scales by 0.5 to 90 by 30, anchored at the top left.
            double escala = Math.Min(largura / ximagem.PointWidth, altura / ximagem.PointHeight);
            g.DrawImage(ximagem, x, y, ximagem.PointWidth * escala, ximagem.PointHeight * escala);
        }

        private static string Valor(decimal valor)
        {
            return "R$ " + valor.ToString("N2", BRASIL);
        }

        private static string Data(DateTime data, string formato)
        {
            // An unset DateTime (the default value) prints as empty instead of 01/01/0001.
            return data == new DateTime() ? string.Empty : data.ToString(formato, BRASIL);
        }

        /// <summary>
        /// Fontes do DANFSE: Arial da pasta de fontes do Windows; nos outros sistemas, DejaVu Sans
        /// (pacote fonts-dejavu-core).
        /// </summary>
        private class FontesDANFE : IFontResolver
        {
            /// <summary>
            /// Every family maps to one of two face names. Italic requests and any family name
            /// therefore get the regular or the bold file.
            /// </summary>
            public FontResolverInfo ResolveTypeface(string familia, bool negrito, bool italico)
            {
                return new FontResolverInfo(negrito ? "Negrito" : "Normal");
            }

            public byte[] GetFont(string face)
            {
                bool negrito = face == "Negrito";
                string arquivo;
                // A backslash directory separator is taken to mean Windows, where the Arial files
                // come from the system Fonts folder.
                if (Path.DirectorySeparatorChar == '\\')
                {
                    arquivo = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts"), negrito ? "arialbd.ttf" : "arial.ttf");
                }
                else
                {
                    arquivo = negrito ? "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf" : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
                }
                // A missing font file throws here. This happens during GerarPdf, so Processar
                // reports it as an error generating the DANFSE.
                return File.ReadAllBytes(arquivo);
            }
        }

        #endregion
    }
}
