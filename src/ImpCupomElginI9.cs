/*
 * Prints receipt lines on a printer opened by name through DriverPrinter, putting a pitch sequence
 * and a line-spacing sequence before every accent-stripped line. FinalizarCupom feeds a number of
 * lines that depends on the spacing setting, then either sends a cut sequence or feeds more, and
 * closes the printer. Only a failed open sets Sucesso to false, and no message is given.
 */
using System;
using System.Collections.Generic;

namespace Garlavel
{
    public class ImpCupomElginI9 : ImpCupom
    {
        DriverPrinter fPrinter;

        public ImpCupomElginI9(String impressora, String porta, Int32 colunas)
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
                String vInverso = "";
                String vEspacamento = "";

                if (Colunas > 48) {
                    // Above 48 columns the third character is Chr(1), and at exactly 62 columns a
                    // space is appended, which indents each line by one column. At 48 or fewer it
                    // is Chr(0).
                    vInverso = Chr(27) + Chr(77) + Chr(1) + (Colunas == 62 ? " " : "");
                } else {
                    vInverso = Chr(27) + Chr(77) + Chr(0);
                }

                // Reduced spacing sends Chr(27)+Chr(51)+Chr(45); otherwise Chr(27)+Chr(50) is
                // sent.
                if (Config.Atual.NFSe_Espacamento_Reduzido) {
                    vEspacamento = Chr(27) + Chr(51) + Chr(45);
                } else {
                    vEspacamento = Chr(27) + Chr(50);
                }

                foreach (String vTexto in linhas)
                {
                    fPrinter.PrintLine(vInverso + vEspacamento + StringUtil.SemAcentos(vTexto), true);
                }

                FinalizarCupom();
            }
            else
            {
                vResult.Sucesso = false;
            }

            return vResult;
        }

        /// <summary>
        /// Finaliza a impressão
        /// </summary>
        private void FinalizarCupom()
        {
            // Seven lines are fed with reduced spacing and five otherwise, before the cut or the
            // extra four-line feed.
            fPrinter.PrintLines(Config.Atual.NFSe_Espacamento_Reduzido ? 7 : 5);
            if (Config.Atual.NFSe_Guilhotina) {
                fPrinter.PrintLine(Chr(29) + Chr(86) + Chr(0), false);
            } else {
                fPrinter.PrintLines(4);
            }            
            fPrinter.ClosePrinter();
        } 
    }
}
