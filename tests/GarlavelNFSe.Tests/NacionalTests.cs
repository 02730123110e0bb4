/*
 * Runs the program for unit 8 with the extra field AN and checks what it leaves behind. Each test
 * starts the prefeituras, creates a fresh database, optionally runs preparation SQL and executes
 * one command line. It then checks Tabela_Nota1 and the files written beside the database. The
 * success theory checks the stored key, number, series and XML ids through transmission and
 * cancellation. The refusal theory reads the error code from Nota.rsp and checks that StatusNFe is
 * unchanged.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Garlavel.Tests
{
    /// <summary>
    /// Ambiente nacional (8º campo AN, unidade 8): a DPS e o cancelamento vão à API nacional
    /// (stand-in stubs/Prefeituras/Nacional.cs).
    /// </summary>
    public class NacionalTests
    {
        /// <summary>
        /// A DPS leva a série da nota no Id, e vServ é o total da nota também com dois serviços
        /// (2ª linha: série 2 e 1500 em 1000 + 500, em dois códigos).
        /// </summary>
        [Theory]
        [InlineData("", "1")]
        [InlineData("UPDATE Tabela_Nota1 SET Serie = '2' WHERE Link = 801; UPDATE Tabela_Nota2 SET Valor = 1000 WHERE Link = 801; INSERT INTO Tabela_Nota2 (Link, Codigo, Valor) VALUES (801, '1003', 500);", "2")]
        public void TransmitirECancelarPelaApiNacional(string preparo, string serie)
        {
            Ambiente.IniciarPrefeituras();
            string banco = Ambiente.CriarBanco(8);
            if (preparo.Length > 0)
            {
                Ambiente.Consultar(banco, preparo);
            }

            Assert.Equal("801;OK;Processo finalizado com sucesso!", Ambiente.Executar(Ambiente.Linha(banco, 801, "TRANSMITIR", 8, extra: "AN")));

            string[] nota = Ambiente.Consultar(banco, "SELECT StatusNFe, Numero, Serie, ChaveNFe, DataTxNfe FROM Tabela_Nota1 WHERE Link = 801").Split('|');
            Assert.Equal("4", nota[0]);
            Assert.Equal(50, nota[3].Length);
            // The number is the 13 characters starting at index 23 of the key, parsed so that
            // leading zeros drop; for example, "0000000000042" must match a stored Numero of "42".
            Assert.Equal(int.Parse(nota[3].Substring(23, 13)).ToString(), nota[1]);
            Assert.Equal(serie, nota[2]);
            Assert.NotEqual("", nota[4]);
            // The file is found by its number padded to 11 digits anywhere under XML; Single fails
            // the test if there is no match or more than one.
            string xml = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(banco), "XML"), "*" + nota[1].PadLeft(11, '0') + ".xml", SearchOption.AllDirectories).Single();
            Assert.Contains("Id=\"NFS" + nota[3] + "\"", File.ReadAllText(xml));
            // The series is padded to five digits ("2" becomes "00002") and the link to fifteen,
            // so the two rows check different ids.
            Assert.Contains("Id=\"DPS4314902210764374000137" + serie.PadLeft(5, '0') + "000000000000801\"", File.ReadAllText(xml));
            // In the second row the 1000 and 500 items, with different codes, must still add up to
            // 1500.00.
            Assert.Contains("<vServ>1500.00</vServ>", File.ReadAllText(xml));

            Assert.Equal("801;OK;Processo finalizado com sucesso!", Ambiente.Executar(Ambiente.Linha(banco, 801, "CANCELAR", 8, extra: "AN")));

            // Cancelling sets status 5 but keeps the key that transmission stored.
            Assert.Equal("5|" + nota[3], Ambiente.Consultar(banco, "SELECT StatusNFe, ChaveNFe FROM Tabela_Nota1 WHERE Link = 801"));
            Assert.Contains("<chNFSe>" + nota[3] + "</chNFSe>", File.ReadAllText(xml.Replace(".xml", "-Can.xml")));
        }

        /// <summary>
        /// Row 802 gives client 82 an 11-digit Cic and expects E0004 with status 0; row 803 cancels
        /// and expects E1001 with status 4.
        /// </summary>
        [Theory]
        [InlineData(802, "TRANSMITIR", "UPDATE Tabela_Cli SET Cic = '12345678900' WHERE Codigo = 82", "E0004", "0")]
        [InlineData(803, "CANCELAR", null, "E1001", "4")]
        public void ApiNacionalRecusaRespondeErroEMantemStatus(int link, string comando, string preparo, string codigo, string status)
        {
            Ambiente.IniciarPrefeituras();
            string banco = Ambiente.CriarBanco(8);
            if (preparo != null)
            {
                Ambiente.Consultar(banco, preparo);
            }

            // The return value is not used; the answer is read from Nota.rsp instead.
            Ambiente.Executar(Ambiente.Linha(banco, link, comando, 8, extra: "AN"));

            string resposta = File.ReadAllText(Path.Combine(Ambiente.PastaNFSe, "Nota.rsp"));
            Assert.Contains(link + ";ERRO;", resposta);
            Assert.Contains(codigo, resposta);
            Assert.Equal(status, Ambiente.Consultar(banco, "SELECT StatusNFe FROM Tabela_Nota1 WHERE Link = " + link));
        }
    }
}
