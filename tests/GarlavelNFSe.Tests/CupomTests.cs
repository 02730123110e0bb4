/*
 * Checks the CUPOM command by printing into files. Each case builds a fresh demo database, may
 * write a PDV10.ini with a [Cupom] section beside it, and points GARLAVEL_IMPRESSORAS at a folder
 * of that database. It then reads back what the program wrote there: the file name shows which
 * printer or port was chosen, and its bytes show the format.
 */
using System;
using System.IO;
using Xunit;

namespace Garlavel.Tests
{
    /// <summary>
    /// CUPOM: a nota impressa na impressora de cupom do PDV10.ini do banco; o que a impressora
    /// recebe fica no arquivo dela em $GARLAVEL_IMPRESSORAS (stubs/impressoras).
    /// </summary>
    public class CupomTests
    {
        /// <summary>
        /// Returns the response line. pasta is set even when nothing gets written, so callers can
        /// assert that the folder was never created.
        /// </summary>
        static string Imprimir(int link, string ini, out string pasta, string semPapel = null)
        {
            string banco = Ambiente.CriarBanco(1);
            if (ini != null)
            {
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(banco), "PDV10.ini"), ini);
            }
            pasta = Path.Combine(Path.GetDirectoryName(banco), "impressoras");
            // The program started by Executar inherits this process-wide variable. Resetting it on
            // each call works only because the assembly turns off test parallelization, so tests
            // run one at a time.
            Environment.SetEnvironmentVariable("GARLAVEL_IMPRESSORAS", pasta);
            if (semPapel != null)
            {
                // A porta abre, mas o stand-in não consegue gravar nada nela.
                Directory.CreateDirectory(Path.Combine(pasta, semPapel));
            }
            return Ambiente.Executar(Ambiente.Linha(banco, link, "CUPOM", 1));
        }

        [Fact]
        public void CupomDaNotaAutorizadaSaiNaImpressoraDoPDV()
        {
            string pasta;
            string resposta = Imprimir(104, null, out pasta);

            Assert.Equal("104;OK;Processo finalizado com sucesso!", resposta);
            string cupom = File.ReadAllText(Path.Combine(pasta, "CUPOM"));
            // Whole lines are matched, with their leading control bytes, padding and newline, so
            // any change to the layout fails the test.
            Assert.Contains("\u0012\u001b2Codigo de verificacao:                 A7KQ-29XM\n", cupom);
            Assert.Contains("\u0012\u001b2Valor dos servicos R$                   2.000,00\n", cupom);
            Assert.EndsWith("\n\u001bi", cupom);
        }

        [Theory]
        [InlineData(1, 104, "COM1", "[ConfiguraModeloImpressora(5)][IniciaPorta(COM1)]\u001d\u00f95\0\u001b2\u0012")]
        [InlineData(7, 104, "COM1", "<cespl>60</cespl><n>Numero:                                       57</n><l></l>")]
        [InlineData(12, 104, "CUPOM", "\u001bz\u0001Numero:                                       57\n")]
        [InlineData(13, 104, null, "104;ERRO;Sem suporta para impressão utilizando o modelo [Cód.: 13].")]
        [InlineData(0, 101, null, "101;ERRO;Nota não autorizada.")]
        [InlineData(0, 104, null, "104;ERRO;Não foi possível abrir a impressora [].", "")]
        [InlineData(3, 104, null, "104;ERRO;Não foi possível abrir a impressora [].", "")]
        [InlineData(9, 104, null, "104;ERRO;Não foi possível abrir a impressora [].", "")]
        public void ModeloEscolheAImpressora(int modelo, int link, string arquivo, string esperado, string impressora = "CUPOM")
        {
            string pasta;
            // Impressora defaults to CUPOM. The cases that pass an empty string (models 0, 3 and
            // 9) expect that empty name inside the brackets of the error.
            string resposta = Imprimir(link, "[Cupom]\nModelo=" + modelo + "\nImpressora=" + impressora + "\nPorta=COM1\nColunas=48\n", out pasta);

            // A null arquivo marks an error case: the response is compared whole, and the printer
            // folder must not exist.
            if (arquivo == null)
            {
                Assert.Equal(esperado, resposta);
                Assert.False(Directory.Exists(pasta));
            }
            else
            {
                Assert.EndsWith(";OK;Processo finalizado com sucesso!", resposta);
                Assert.Contains(esperado, File.ReadAllText(Path.Combine(pasta, arquivo), System.Text.Encoding.GetEncoding(28591)));
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(7)]
        public void PortaQueNaoImprimeDaErro(int modelo)
        {
            string pasta;
            string resposta = Imprimir(104, "[Cupom]\nModelo=" + modelo + "\nImpressora=CUPOM\nPorta=COM1\nColunas=48\n", out pasta, "COM1");

            // Models 1 and 7 both write to the port, so both report it by name when the write to
            // COM1 fails.
            Assert.Equal("104;ERRO;Problemas ao imprimir na porta de comunicação COM1.", resposta);
        }
    }
}
