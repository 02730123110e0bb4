using System;
using System.IO;
using Xunit;

namespace Garlavel.Tests
{
    /// <summary>
    /// Esteio e Montenegro (web services Thema) contra o stand-in stubs/Prefeituras/Thema.cs.
    /// </summary>
    public class ThemaTests
    {
        [Fact]
        public void TransmitirECancelarEmEsteio()
        {
            Ambiente.IniciarPrefeituras();
            string banco = Ambiente.CriarBanco(3);

            Assert.Equal("301;OK;Processo finalizado com sucesso!", Ambiente.Executar(Ambiente.Linha(banco, 301, "TRANSMITIR", 3)));

            string[] nota = Ambiente.Consultar(banco, "SELECT StatusNFe, Numero, ProtocoloNFe, ChaveNFe, Valor_ISS FROM Tabela_Nota1 WHERE Link = 301").Split('|');
            Assert.Equal("4", nota[0]);
            Assert.NotEqual("0", nota[1]);
            Assert.NotEmpty(nota[2]);
            Assert.NotEmpty(nota[3]);
            // O ISS vem da NFS-e: base 500 pela alíquota do primeiro item (4%).
            Assert.Equal("20.0", nota[4]);
            string pasta = Path.Combine(Path.GetDirectoryName(banco), "XML", "NFSe", DateTime.Today.ToString("yyyy-MM"));
            // A NFS-e fica onde o E-MAIL a procura: <aaaa><número com 11 dígitos>.xml.
            Assert.Contains("<CompNfse", File.ReadAllText(Path.Combine(pasta, string.Format("{0:yyyy}{1:00000000000}.xml", DateTime.Today, long.Parse(nota[1])))));
            string xml = Path.Combine(pasta, DateTime.Today.Year + nota[1]);

            Assert.Equal("301;OK;Processo finalizado com sucesso!", Ambiente.Executar(Ambiente.Linha(banco, 301, "CANCELAR", 3)));

            Assert.Equal("5", Ambiente.Consultar(banco, "SELECT StatusNFe FROM Tabela_Nota1 WHERE Link = 301"));
            Assert.Contains("<NfseCancelamento", File.ReadAllText(xml + "-Can.xml"));
        }

        /// <summary>
        /// Recusas: do programa (cliente não identificado), do servidor na recepção do lote
        /// (prestador não habilitado) e no cancelamento (NFS-e que o servidor não emitiu).
        /// </summary>
        [Theory]
        [InlineData(4, 404, "TRANSMITIR", "", "404;ERRO;A Prefeitura de Montenegro não dá suporte", "0")]
        [InlineData(4, 401, "TRANSMITIR", "UPDATE Tabela_Unidade_Negocio SET InscricaoMunicipal = '99999' WHERE Codigo = 4;", "401;ERRO;E45 - Prestador", "2")]
        [InlineData(3, 303, "CANCELAR", "", "303;ERRO;E78 - NFS-e", "4")]
        public void RecusasDeixamANotaSemNFSe(int unidade, int link, string comando, string sql, string esperado, string status)
        {
            Ambiente.IniciarPrefeituras();
            string banco = Ambiente.CriarBanco(unidade);
            if (sql.Length > 0)
            {
                Ambiente.Consultar(banco, sql);
            }

            Assert.StartsWith(esperado, Ambiente.Executar(Ambiente.Linha(banco, link, comando, unidade)));

            Assert.Equal(status, Ambiente.Consultar(banco, "SELECT StatusNFe FROM Tabela_Nota1 WHERE Link = " + link));
        }
    }
}
