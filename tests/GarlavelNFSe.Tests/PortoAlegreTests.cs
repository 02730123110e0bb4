using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Garlavel.Tests
{
    /// <summary>
    /// Porto Alegre (ABRASF 1.0, GerarNfse) contra o stand-in do web service da prefeitura.
    /// </summary>
    public class PortoAlegreTests
    {
        const string OK = ";OK;Processo finalizado com sucesso!";

        public PortoAlegreTests()
        {
            Ambiente.IniciarPrefeituras();
        }

        /// <summary>
        /// A nota autorizada recebe número, protocolo, código, data e o ISS que a prefeitura calcula
        /// (base × alíquota); a NFS-e e o DANFSE ficam na pasta do mês; o cancelamento dá status 5.
        /// </summary>
        [Fact]
        public void TransmitirECancelar()
        {
            string banco = Ambiente.CriarBanco(1);

            Assert.Equal("101" + OK, Ambiente.Executar(Ambiente.Linha(banco, 101, "TRANSMITIR", 1)));
            string[] nota = Ambiente.Consultar(banco, "SELECT StatusNFe, Numero, ProtocoloNFe, ChaveNFe, DataTxNfe, Valor_ISS FROM Tabela_Nota1 WHERE Link = 101").Split('|');
            Assert.Equal("4", nota[0]);
            Assert.NotEqual("0", nota[1]);
            Assert.NotEqual("", nota[2]);
            Assert.StartsWith(DateTime.Today.ToString("yyyy-MM-dd"), nota[4]);
            Assert.Equal("40.0", nota[5]);
            string xml = Path.Combine(Path.GetDirectoryName(banco), "XML", "NFSe", DateTime.Today.ToString("yyyy-MM"), DateTime.Today.Year + nota[1].PadLeft(11, '0'));
            Assert.Contains("<CodigoVerificacao>" + nota[3] + "<", File.ReadAllText(xml + ".xml"));
            Assert.True(File.Exists(xml + ".pdf"));
            // O DANFSE traz a base da nota inteira e o IR retido, como a NFS-e: 1000 - 6,50 - 30 - 15.
            string danfe = Regex.Replace(Ambiente.Rodar("pdftotext", string.Format("-layout \"{0}.pdf\" -", xml)), @"\s+", " ");
            Assert.Contains("R$ 1.000,00 4,00% R$ 40,00", danfe);
            Assert.Contains("R$ 15,00 R$ 0,00 R$ 0,00 R$ 51,50 R$ 948,50", danfe);

            Assert.Equal("101" + OK, Ambiente.Executar(Ambiente.Linha(banco, 101, "CANCELAR", 1)));
            Assert.Equal("5", Ambiente.Consultar(banco, "SELECT StatusNFe FROM Tabela_Nota1 WHERE Link = 101"));
            Assert.True(File.Exists(xml + "-Can.xml"));
        }

        /// <summary>
        /// "Validar (Testes)" (série LFG-, o primeiro botão da janela de homologação) simula a NFS-e
        /// com os valores do RPS: a nota guarda o ISS declarado (36,00), não um centésimo dele.
        /// </summary>
        [Fact]
        public void ValidarEmTestesGuardaOIssDaNota()
        {
            string banco = Ambiente.CriarBanco(1);
            Process.Start("timeout", "90 xdotool search --sync --name Homologa windowfocus --sync key space");

            Assert.Equal("101" + OK, Ambiente.Executar(string.Join(";", banco, 101, "10.00.00", "1", "TRANSMITIR", "SILENCIOSO=SIM", Ambiente.Licenca(1, "LFG-0001"))));
            Assert.Equal("36.0", Ambiente.Consultar(banco, "SELECT Valor_ISS FROM Tabela_Nota1 WHERE Link = 101"));
        }

        /// <summary>
        /// Um RPS que a prefeitura já numerou (a mesma nota em outro banco) volta com E10 e é
        /// reenviado uma vez com a série B; quando a série B também já foi usada, o E10 fica na nota.
        /// </summary>
        [Fact]
        public void RpsJaInformadoReenviaComSerieB()
        {
            string primeiro = Ambiente.CriarBanco(1), segundo = Ambiente.CriarBanco(1), terceiro = Ambiente.CriarBanco(1);

            Assert.Equal("102" + OK, Ambiente.Executar(Ambiente.Linha(primeiro, 102, "TRANSMITIR", 1)));
            Assert.Equal("102" + OK, Ambiente.Executar(Ambiente.Linha(segundo, 102, "TRANSMITIR", 1)));
            string numero = Ambiente.Consultar(segundo, "SELECT Numero FROM Tabela_Nota1 WHERE Link = 102");
            Assert.NotEqual(Ambiente.Consultar(primeiro, "SELECT Numero FROM Tabela_Nota1 WHERE Link = 102"), numero);
            string xml = Path.Combine(Path.GetDirectoryName(segundo), "XML", "NFSe", DateTime.Today.ToString("yyyy-MM"), DateTime.Today.Year + numero.PadLeft(11, '0') + ".xml");
            Assert.Contains("<Serie>B</Serie>", File.ReadAllText(xml));

            Assert.StartsWith("102;ERRO;E10 - ", Ambiente.Executar(Ambiente.Linha(terceiro, 102, "TRANSMITIR", 1)));
            Assert.StartsWith("0|E10 - ", Ambiente.Consultar(terceiro, "SELECT StatusNFe, ErroNFe FROM Tabela_Nota1 WHERE Link = 102"));
        }

        /// <summary>
        /// A nota com protocolo e sem código de verificação é recuperada pela consulta do lote:
        /// volta com o número e o código que a prefeitura emitiu, sem nova emissão; sem certificado,
        /// a consulta responde o erro do certificado. (103 é do CONSUMIDOR FINAL, que Porto Alegre
        /// aceita.)
        /// </summary>
        [Fact]
        public void NotaComProtocoloSemCodigoRecuperaPeloLote()
        {
            string banco = Ambiente.CriarBanco(1);
            const string consulta = "SELECT StatusNFe, Numero, ProtocoloNFe, ChaveNFe FROM Tabela_Nota1 WHERE Link = 103";

            Assert.Equal("103" + OK, Ambiente.Executar(Ambiente.Linha(banco, 103, "TRANSMITIR", 1)));
            string emitida = Ambiente.Consultar(banco, consulta);
            Ambiente.Consultar(banco, "UPDATE Tabela_Nota1 SET StatusNFe = 0, Numero = 0, ChaveNFe = NULL WHERE Link = 103");

            Assert.Equal("103;ERRO;ERRO-CERTIFICADO - Nenhum certificado informado!", Ambiente.Executar(Ambiente.Linha(banco, 103, "TRANSMITIR", 1), 30, true));
            Assert.Equal("103" + OK, Ambiente.Executar(Ambiente.Linha(banco, 103, "TRANSMITIR", 1)));
            Assert.Equal(emitida, Ambiente.Consultar(banco, consulta));
        }
    }
}
