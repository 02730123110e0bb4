/*
 * Prints receipt lines through DriverPrinter, addressed by printer name rather than by model and
 * port. Each accent-stripped line is prefixed with spacing and pitch sequences. FinalizarCupom
 * then feeds paper, either sends a cut sequence or feeds more, and closes the printer. The result
 * reports failure only when the printer cannot be opened, because per-line print results are not
 * checked.
 */
using System;
using System.Collections.Generic;

namespace Garlavel
{
    public class ImpCupomBematechSemDll : ImpCupom
    {
        DriverPrinter fPrinter;

        public ImpCupomBematechSemDll(String impressora, String porta, Int32 colunas)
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
                // Above 48 columns (for example 56 or 62) the prefix is Chr(15); at 48 or fewer it
                // is Chr(18).
                if (Colunas > 48)
                {
                    vInverso = Chr(15);
                }
                else
                {
                    vInverso = Chr(18);
                }

                String vEspacamento = "";
                if (Config.Atual.NFSe_Espacamento_Reduzido)
                {
                    // The spacing and pitch sequences are repeated in front of every line rather
                    // than sent once.
                    vEspacamento = Chr(27) + Chr(51) + Chr(18) + vInverso ;
                }
                else
                {
                    vEspacamento = Chr(27) + Chr(50) + vInverso;
                }

                // This is sent with false as the second argument, like the cut command, while text
                // lines use true.
                fPrinter.PrintLine(Chr(29) + Chr(249) + Chr(53) + Chr(0),false);

                foreach (String vTexto in linhas)
                {
                    fPrinter.PrintLine(vEspacamento + StringUtil.SemAcentos(vTexto), true);
                }

                FinalizarCupom();
            }
            else
            {
                vResult.Sucesso = false;
                vResult.Mensagem = String.Format("Não foi possível abrir a impressora [{0}].", Impressora);
            }

            return vResult;
        }

        private void FinalizarCupom()
        {
            // Four lines are always fed first, so without the cut flag eight lines follow the last
            // text line.
            fPrinter.PrintLines(4);
            if (Config.Atual.NFSe_Guilhotina)
            {
                fPrinter.PrintLine(Chr(27) + Chr(105),false);
            }
            else
            {
                fPrinter.PrintLines(4);
            }
            fPrinter.ClosePrinter();
        }

    }
}
