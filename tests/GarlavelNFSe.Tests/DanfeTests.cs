/*
 * Checks the DANFE command. For an authorized note, the PDF is written under the database's XML
 * folder and its text is read with pdftotext. Notes that are unauthorized, cancelled or missing
 * get an error, and no XML folder appears.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace Garlavel.Tests
{
    /// <summary>
    /// DANFE: o DANFSE (PDF) da nota autorizada, gravado onde o E-MAIL o anexa.
    /// </summary>
    public class DanfeTests
    {
        [Fact]
        public void DanfeDeNotaAutorizadaGravaOPdfComOsDadosDaNota()
        {
            string banco = Ambiente.CriarBanco(1);

            string resposta = Ambiente.Executar(Ambiente.Linha(banco, 104, "DANFE", 1));

            Assert.Equal("104;OK;Processo finalizado com sucesso!", resposta);
            // Mesmo caminho do ServicoEmail: pasta e ano pelo Dia da nota, número com 11 dígitos.
            DateTime dia = DateTime.Parse(Ambiente.Consultar(banco, "SELECT Dia FROM Tabela_Nota1 WHERE Link = 104"), CultureInfo.InvariantCulture);
            // For note number 57, the file name is the year of Dia followed by 57 padded to 11
            // digits (00000000057), inside a yyyy-MM folder.
            string pdf = Path.Combine(Path.GetDirectoryName(banco), "XML", "NFSe", dia.ToString("yyyy-MM"), dia.ToString("yyyy") + "00000000057.pdf");
            // The trailing - makes pdftotext write to standard output, which Rodar returns as a
            // string.
            string texto = Ambiente.Rodar("pdftotext", string.Format("-layout \"{0}\" -", pdf));
            foreach (string esperado in new[] { "A7KQ-29XM", "11.222.333/0001-81", "METALÚRGICA EXEMPLO LTDA", "20.304.050/0001-70", "Projeto de engenharia", "R$ 2.000,00", "R$ 100,00", "Prefeitura de Porto Alegre" })
            {
                Assert.Contains(esperado, texto);
            }
        }

        [Theory]
        [InlineData(102, "102;ERRO;Nota não autorizada.")]
        [InlineData(105, "105;ERRO;Nota está cancelada.")]
        [InlineData(999, "999;ERRO;ERRO-DB - Não foram encontrados dados para a RPS nº 999")]
        public void DanfeSemNotaAutorizadaRespondeErroSemPdf(int link, string esperado)
        {
            string banco = Ambiente.CriarBanco(1);

            string resposta = Ambiente.Executar(Ambiente.Linha(banco, link, "DANFE", 1));

            Assert.Equal(esperado, resposta);
            // An absent XML folder shows that nothing was written for any of these links.
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(banco), "XML")));
        }
    }
}
