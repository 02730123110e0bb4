/*
 * Prints receipt lines on a printer opened by name through DriverPrinter, prefixing each
 * accent-stripped line with a two-character sequence chosen by column count. It then feeds paper,
 * optionally sends a cut sequence, and closes the printer. Only a failed open is reported, and
 * then with no message set; individual line results are not checked.
 */
using System;
using System.Collections.Generic;

namespace Garlavel
{
    public class ImpCupomDarumaDR700 : ImpCupom
    {
        DriverPrinter fPrinter;
        
        public ImpCupomDarumaDR700(String impressora, String porta, Int32 colunas)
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
                // Above 48 columns the prefix is Chr(27)+Chr(15); at 48 or fewer it is
                // Chr(27)+Chr(18).
                if (Colunas > 48) {
                    vInverso = Chr(27) + Chr(15);
                } else {
                    vInverso = Chr(27) + Chr(18);
                }
                
                foreach (String vTexto in linhas)
                {
                    fPrinter.PrintLine(vInverso + StringUtil.SemAcentos(vTexto), true);
                }
                FinalizarCupom();
            }
            else
            {
                vResult.Sucesso = false;
            }

            return vResult;
        }

        private void FinalizarCupom()
        {
            // Four lines are fed first, and without the cut flag four more follow, eight in all.
            fPrinter.PrintLines(4);
            if (Config.Atual.NFSe_Guilhotina) {
                fPrinter.PrintLine(Chr(27) + Chr(109), false);
            } else {
                fPrinter.PrintLines(4);
            }
            fPrinter.ClosePrinter();
        }
    }
}
