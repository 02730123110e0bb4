/*
 * Runs service-mode command lines for unit 1 and checks each answer. Cancelling note 105 must
 * answer OK and leave no Terminar.nfse. An unsupported command, an empty licence city or another
 * city must answer FALHA or ERRO.
 */
using System.IO;
using Xunit;

namespace Garlavel.Tests
{
    /// <summary>
    /// O programa em modo serviço: cada linha de Nota.nfse é um comando, a resposta vai para Nota.rsp.
    /// </summary>
    public class ProgramaTests
    {
        [Fact]
        public void CancelarNotaJaCanceladaRespondeOK()
        {
            string banco = Ambiente.CriarBanco(1);

            string resposta = Ambiente.Executar(Ambiente.Linha(banco, 105, "CANCELAR", 1));

            Assert.Equal("105;OK;Processo finalizado com sucesso!", resposta);
            Assert.False(File.Exists(Path.Combine(Ambiente.PastaNFSe, "Terminar.nfse")));
        }

        [Theory]
        [InlineData("IMPRIMIR", "Porto Alegre", "101;FALHA;Não há suporte para a operação IMPRIMIR.")]
        [InlineData("CANCELAR", "", "101;FALHA;Os dados da Licença (Cidade e/ou CNPJ) não foram cadastrados")]
        [InlineData("CANCELAR", "Canoas", "101;ERRO;O arquivo obrigatório [")]
        public void ComandoOuLicencaInvalidosRespondemErro(string comando, string cidade, string esperado)
        {
            string banco = Ambiente.CriarBanco(1);
            string linha = string.Join(";", banco, 101, "10.00.00", "1", comando, "SILENCIOSO=SIM", Ambiente.Licenca(cidade, "11222333000181"));

            string resposta = Ambiente.Executar(linha);

            // StartsWith is used because some messages go on past the expected text, such as the
            // Canoas one after "[".
            Assert.StartsWith(esperado, resposta);
        }
    }
}
