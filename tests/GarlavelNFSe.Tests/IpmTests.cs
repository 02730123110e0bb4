using System;
using System.IO;
using Xunit;

namespace Garlavel.Tests
{
    /// <summary>
    /// Osório, Bento Gonçalves e Rolante (IPM Fiscal) contra o stand-in do IPM.
    /// </summary>
    public class IpmTests
    {
        public IpmTests()
        {
            Ambiente.IniciarPrefeituras();
        }

        /// <summary>
        /// Osório envia login e senha em campos do formulário; Bento Gonçalves, em autenticação
        /// Basic e com outro XML de cancelamento.
        /// </summary>
        [Theory]
        [InlineData(5, 501)]
        [InlineData(6, 601)]
        public void TransmitirECancelar(int unidade, int link)
        {
            string banco = Ambiente.CriarBanco(unidade);

            Assert.Equal(link + ";OK;Processo finalizado com sucesso!", Ambiente.Executar(Ambiente.Linha(banco, link, "TRANSMITIR", unidade)));
            string[] nota = Ambiente.Consultar(banco, "SELECT StatusNFe, Numero, ChaveNFe, DataTxNfe FROM Tabela_Nota1 WHERE Link = " + link).Split('|');
            Assert.Equal("4", nota[0]);
            Assert.NotEqual("0", nota[1]);
            Assert.NotEqual("", nota[2]);
            Assert.StartsWith(DateTime.Today.ToString("yyyy-MM-dd"), nota[3]);
            string xml = Path.Combine(Path.GetDirectoryName(banco), "XML", "NFSe", DateTime.Today.ToString("yyyy-MM"), DateTime.Today.Year + nota[1].PadLeft(11, '0'));
            Assert.Contains("<cod_verificador_autenticidade>" + nota[2] + "<", File.ReadAllText(xml + ".xml"));
            // O DANFSE traz o valor da nota inteira, somados os itens de listas diferentes (1.000,00).
            Assert.Contains("R$ 1.000,00", Ambiente.Rodar("pdftotext", string.Format("\"{0}.pdf\" -", xml)));

            Assert.Equal(link + ";OK;Processo finalizado com sucesso!", Ambiente.Executar(Ambiente.Linha(banco, link, "CANCELAR", unidade)));
            Assert.Equal("5", Ambiente.Consultar(banco, "SELECT StatusNFe FROM Tabela_Nota1 WHERE Link = " + link));
            Assert.True(File.Exists(xml + "-Can.xml"));
        }

        /// <summary>
        /// Serviços sem alíquota no cadastro (Tabela_Pro.Aliquota_ISS nula) também são transmitidos.
        /// </summary>
        [Fact]
        public void TransmitirServicosSemAliquota()
        {
            string banco = Ambiente.CriarBanco(7);
            Ambiente.Consultar(banco, "UPDATE Tabela_Pro SET Aliquota_ISS = NULL");

            Assert.Equal("701;OK;Processo finalizado com sucesso!", Ambiente.Executar(Ambiente.Linha(banco, 701, "TRANSMITIR", 7)));
            Assert.Equal("4", Ambiente.Consultar(banco, "SELECT StatusNFe FROM Tabela_Nota1 WHERE Link = 701"));
        }

        /// <summary>
        /// Uma NFS-e que o IPM não emitiu não é cancelada; um CNPJ sem licença do IPM não envia nada.
        /// </summary>
        [Theory]
        [InlineData("CANCELAR", 7, 703, "33333333000133", "703;ERRO;00020 - NFS-e 5 não encontrada", "4|5")]
        [InlineData("TRANSMITIR", 6, 602, "99888777000166", "602;ERRO;CNPJ: 99.888.777/0001-66 sem licença para utilizar NFS-e pela [IPM Fiscal]", "0|0")]
        public void RecusasNaoAlteramANota(string comando, int unidade, int link, string cnpj, string esperado, string situacao)
        {
            string banco = Ambiente.CriarBanco(unidade);
            string linha = string.Join(";", banco, link, "10.00.00", "1", comando, "SILENCIOSO=SIM", Ambiente.Licenca(Ambiente.Unidades[unidade - 1, 0], cnpj));

            Assert.StartsWith(esperado, Ambiente.Executar(linha));
            Assert.Equal(situacao, Ambiente.Consultar(banco, "SELECT StatusNFe, Numero FROM Tabela_Nota1 WHERE Link = " + link));
        }
    }
}
