/*
 * Prints receipt lines on a Star TSP100 through DriverPrinter, using the printer named in
 * Impressora. Each line gets an ESC z line-spacing prefix, chosen from
 * Config.Atual.NFSe_Espacamento_Reduzido. Barcode marker lines are printed as text between blank
 * lines. FinalizarCupom then feeds paper, cuts or feeds more, and closes the printer. Sucesso is
 * false only when the printer cannot be opened.
 */
using System;
using System.Collections.Generic;

namespace Garlavel
{
    /// <summary>
    /// Star TSP100 pelo spooler do Windows: a impressora não aceita os prefixos de largura, então
    /// cada linha vai só com o espaçamento e sem acentos; o corte usa o comando da Star (ESC d).
    /// </summary>
    public class ImpCupomStarTSP100 : ImpCupom
    {
        DriverPrinter fPrinter;

        public ImpCupomStarTSP100(String impressora, String porta, Int32 colunas)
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
                String vEspacoPadrao = "";
                if (Config.Atual.NFSe_Espacamento_Reduzido) {
                    // ESC z with n = 0 for reduced spacing and n = 1 otherwise. The same three
                    // characters go at the start of every printed line.
                    vEspacoPadrao = Chr(27) + Chr(122) + Chr(0);
                } else {
                    vEspacoPadrao = Chr(27) + Chr(122) + Chr(1);
                }

                foreach (String vTexto in linhas)
                {
                    // Any line starting with "#<" takes this branch, but only "#<BARRAS:" is
                    // removed, so other markers print as they are. The code text is sent without
                    // SemAcentos.
                    if (vTexto.StartsWith("#<"))
                    {
                        String vCodigo = vTexto.Replace("#<BARRAS:", "");

                        fPrinter.PrintLine("", true);
                        fPrinter.PrintLine(vEspacoPadrao + vCodigo, true);
                        fPrinter.PrintLine("", true);
                    }
                    else
                    {
                        fPrinter.PrintLine(vEspacoPadrao + StringUtil.SemAcentos(vTexto), true);
                    }
                }
                // FinalizarCupom also closes the printer, so it must run after the last line.
                FinalizarCupom();
            }
            else
            {
                vResult.Sucesso = false;
                vResult.Mensagem = string.Format("Não foi possível abrir a impressora [{0}].", Impressora);
            }

            return vResult;
        }

        private void FinalizarCupom()
        {
            // Feeds 4 blank lines. With the guillotine set, it then sends ESC d 3 with no line
            // break. Without it, it feeds 4 more lines, 8 in all.
            fPrinter.PrintLines(4);
            if (Config.Atual.NFSe_Guilhotina) {
                fPrinter.PrintLine(Chr(27) + Chr(100) + Chr(3), false);
            } else {
                fPrinter.PrintLines(4);
            }
            fPrinter.ClosePrinter();
        }
    }
}
