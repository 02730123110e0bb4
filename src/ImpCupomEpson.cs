/*
 * Sends receipt lines to a printer through DriverPrinter and reports the outcome as an InfoResult.
 * ImprimirLinhas opens the printer by name, prefixes every line with control characters chosen
 * from the column count and the configuration, and then calls FinalizarCupom. FinalizarCupom feeds
 * paper, cuts or feeds more, and closes the printer, so it must run after an open that succeeded.
 */
#region " using "
using System.Collections.Generic;
using System.Windows.Forms;
#endregion

namespace Garlavel
{
    public class ImpCupomEpson : ImpCupom
    {
        private DriverPrinter fPrinter = new DriverPrinter();

        public ImpCupomEpson(string impressora, string porta, int colunas)
            : base(impressora, porta, colunas)
        {
        }

        protected override InfoResult ImprimirLinhas(List<string> linhas)
        {
            InfoResult resul = new InfoResult { Sucesso = true };

            // A new driver is created on every call, and FinalizarCupom later uses this same
            // instance.
            fPrinter = new DriverPrinter();

            if (fPrinter.OpenPrinter(this.Impressora))
            {
                string controle = "";
                if (this.Colunas > 48)
                {
                    // With 62 columns, two spaces are appended after the control bytes as padding.
                    controle = Chr(27) + Chr(77) + Chr(1) + (this.Colunas == 62 ? "  " : "");
                }
                else
                {
                    controle = Chr(27) + Chr(77) + Chr(0);
                }

                // The line-spacing bytes go before the column bytes, so each line carries both.
                if (Config.Atual.NFSe_Espacamento_Reduzido)
                    controle = Chr(27) + Chr(51) + Chr(45) + controle;
                else
                    controle = Chr(27) + Chr(50) + controle;

                foreach (var linha in linhas)
                {
                    // Accents are stripped before each line is sent.
                    fPrinter.PrintLine(controle + StringUtil.SemAcentos(linha), true);
                }

                FinalizarCupom();
            }
            else
            {
                resul.Sucesso = false;
                resul.Mensagem = string.Format("Não foi possível abrir a impressora [{0}].", this.Impressora);
            }
            
            return resul;
        }

        private void FinalizarCupom()
        {
            // With the guillotine option on, the paper feeds 5 lines and is then cut; with it off,
            // it feeds 10 lines.
            fPrinter.PrintLines(5);

            if (Config.Atual.NFSe_Guilhotina)
                fPrinter.PrintLine(Chr(27) + Chr(105), false);
            else
                fPrinter.PrintLines(5);

            fPrinter.ClosePrinter();
        }
    }
}
