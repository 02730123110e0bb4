using System.IO;
using System.Linq;
using Xunit;

namespace Garlavel.Tests
{
    /// <summary>
    /// Nova Petrópolis (unidade 2, ABRASF 2.02) em modo serviço contra o stand-in
    /// stubs/Prefeituras/NovaPetropolis.cs: TRANSMITIR e CANCELAR e o que fica no banco.
    /// </summary>
    public class NovaPetropolisTests
    {
        const string OK = ";OK;Processo finalizado com sucesso!";

        public NovaPetropolisTests()
        {
            Ambiente.IniciarPrefeituras();
        }

        [Fact]
        public void TransmitirECancelar()
        {
            string banco = Ambiente.CriarBanco(2);

            // 202 substitui o RPS 201, que esta cidade numera na série 1; a cliente está sem o
            // código IBGE da cidade.
            Ambiente.Consultar(banco, "UPDATE Tabela_Cli SET Codigo_Cidade = NULL WHERE Codigo = 22");
            Assert.Equal("202" + OK, Ambiente.Executar(string.Join(";", banco, "202,201", "10.00.00", "1", "TRANSMITIR", "SILENCIOSO=SIM", Ambiente.Licenca(2))));

            // Status 4, número, protocolo e código de verificação; DadosAdicionais segue como o ERP
            // gravou ("descrição|outras informações").
            string[] nota = Ambiente.Consultar(banco, "SELECT StatusNFe, Numero, ProtocoloNFe, ChaveNFe, DadosAdicionais FROM Tabela_Nota1 WHERE Link = 202").Split('|');
            Assert.Equal("4", nota[0]);
            Assert.NotEqual("0", nota[1]);
            Assert.NotEmpty(nota[2]);
            Assert.NotEmpty(nota[3]);
            Assert.Equal("Contrato 15/2026", nota.Last());
            string xml = Directory.GetFiles(Path.GetDirectoryName(banco), "*" + int.Parse(nota[1]).ToString("00000000000") + ".xml", SearchOption.AllDirectories).Single();
            Assert.Matches(@"<RpsSubstituido>\s*<Numero>201</Numero>\s*<Serie>1</Serie>", File.ReadAllText(xml));

            Assert.Equal("202" + OK, Ambiente.Executar(Ambiente.Linha(banco, 202, "CANCELAR", 2)));

            Assert.Equal("5", Ambiente.Consultar(banco, "SELECT StatusNFe FROM Tabela_Nota1 WHERE Link = 202"));
            Assert.Contains("<NfseCancelamento", File.ReadAllText(xml.Replace(".xml", "-Can.xml")));
        }

        /// <summary>
        /// Um segundo banco manda o mesmo RPS: o servidor responde E10 e o programa busca a NFS-e já
        /// emitida. Cancelada pelo primeiro, o cancelamento do segundo recebe E79 e também vale.
        /// </summary>
        [Fact]
        public void RpsRepetidoRecebeANotaJaEmitida()
        {
            string primeiro = Ambiente.CriarBanco(2);
            string segundo = Ambiente.CriarBanco(2);
            const string sql = "SELECT StatusNFe, Numero, ChaveNFe FROM Tabela_Nota1 WHERE Link = 201";

            Assert.Equal("201" + OK, Ambiente.Executar(Ambiente.Linha(primeiro, 201, "TRANSMITIR", 2)));
            Assert.Equal("201" + OK, Ambiente.Executar(Ambiente.Linha(segundo, 201, "TRANSMITIR", 2)));

            Assert.StartsWith("4|", Ambiente.Consultar(segundo, sql));
            Assert.Equal(Ambiente.Consultar(primeiro, sql), Ambiente.Consultar(segundo, sql));

            Assert.Equal("201" + OK, Ambiente.Executar(Ambiente.Linha(primeiro, 201, "CANCELAR", 2)));
            Assert.Equal("201" + OK, Ambiente.Executar(Ambiente.Linha(segundo, 201, "CANCELAR", 2)));

            Assert.Equal("5", Ambiente.Consultar(segundo, "SELECT StatusNFe FROM Tabela_Nota1 WHERE Link = 201"));
        }

        [Fact]
        public void ConsumidorFinalRecusadoAntesDeEnviar()
        {
            string banco = Ambiente.CriarBanco(2);

            string resposta = Ambiente.Executar(Ambiente.Linha(banco, 204, "TRANSMITIR", 2));

            Assert.Equal("204;ERRO;A Prefeitura de Nova Petrópolis não dá suporte a emissão de Nota Fiscal de Serviço Eletrônico para clientes não identificados.", resposta);
            // Nada foi gravado: o status segue nulo e Tipo_Impressao segue 0.
            Assert.Equal("|0", Ambiente.Consultar(banco, "SELECT StatusNFe, Tipo_Impressao FROM Tabela_Nota1 WHERE Link = 204"));
        }
    }
}
