using System;
using System.Collections.Generic;

namespace Garlavel
{
    /// <summary>
    /// Impressora configurada no Project: texto puro pelo spooler do Windows, sem comandos da
    /// impressora, com as linhas em branco no lugar do corte.
    /// </summary>
    public class ImpCupomProject : ImpCupom
    {
        DriverPrinter fPrinter;

        public ImpCupomProject(String impressora, String porta, Int32 colunas)
            : base(impressora, porta, colunas)
        {

        }

        protected override InfoResult ImprimirLinhas(List<String> linhas)
        {
            InfoResult vResult = new InfoResult();

            vResult.Sucesso = true;

            fPrinter = new DriverPrinter();

            if (fPrinter.OpenPrinter(Impressora))
            {
                foreach (String vTexto in linhas)
                {
                    fPrinter.PrintLine(StringUtil.SemAcentos(vTexto.Replace("#<BARRAS:", "")), true);
                }
                fPrinter.PrintLines(8);
                fPrinter.ClosePrinter();
            }
            else
            {
                vResult.Sucesso = false;
                vResult.Mensagem = string.Format("Não foi possível abrir a impressora [{0}].", Impressora);
            }

            return vResult;
        }
    }
}
