/*
 * Prints a list of text lines through the Bematech driver: it opens the printer by model and port,
 * sends setup command sequences, writes each line with a column-dependent prefix and accents
 * removed, then cuts or feeds paper and closes. ImprimirLinhas creates a new driver on each call
 * and stores it in fPrinter, which FinalizarCupom then uses, so FinalizarCupom only runs after a
 * successful open. Failures come back in the returned InfoResult rather than as exceptions.
 */
using System;
using System.Collections.Generic;

namespace Garlavel
{
    public class ImpCupomBematech : ImpCupom
    {
        /// <summary>
        /// Set anew by each ImprimirLinhas call and shared with FinalizarCupom.
        /// </summary>
        DriverBematech fPrinter;

        public ImpCupomBematech(String impressora, String porta, Int32 colunas)
            : base(impressora, porta, colunas)
        {
        }

        protected override InfoResult ImprimirLinhas(List<String> linhas)
        {
            InfoResult vResult = new InfoResult();
            vResult.Sucesso = true;

            fPrinter = new DriverBematech();

            if (fPrinter.OpenPrinter(Modelo, Porta))
            {
                String vInverso = "";
                // The prefix depends on the configured column count. 40, 48 and any unlisted value
                // get Chr(18), and 56 gets Chr(15). 62 gets Chr(15) plus two spaces, which shifts
                // every line right by two columns.
                switch (Colunas) {
                    case 40:
                        vInverso = Chr(18);
                        break;
                    case 48:
                        vInverso = Chr(18);
                        break;
                    case 56:
                        vInverso = Chr(15);
                        break;
                    case 62:
                        vInverso = Chr(15) + "  ";
                        break;
                    default:
                        vInverso = Chr(18);
                        break;
                }

                // This four-character command is sent once, before any line, and its length
                // argument matches the string length.
                fPrinter.CmdTX(Chr(29) + Chr(249) + Chr(53) + Chr(0), 4);
                
                // Line spacing is set once for the whole receipt from the configuration flag.
                if (Config.Atual.NFSe_Espacamento_Reduzido) {
                    fPrinter.CmdTX(Chr(27) + Chr(51) + Chr(18), 3);
                } else {
                    fPrinter.CmdTX(Chr(27) + Chr(50), 2);
                }

                foreach (String vTexto in linhas)
                {
                    // Each line carries its own NewLine. The first failure stops the loop, but the
                    // receipt is still finalized and the port closed below.
                    if (!fPrinter.PrintLine(vInverso + StringUtil.SemAcentos(vTexto) + Environment.NewLine))
                    {
                        vResult.Sucesso = false;
                        vResult.Mensagem = String.Format("Problemas ao imprimir na porta de comunicação {0}.", Porta);
                        break;
                    }
                }

                // This runs even after a print failure, so an opened port is always closed.
                FinalizarCupom();
            }
            else
            {
                vResult.Sucesso = false;
                vResult.Mensagem = String.Format("Problemas ao abrir a porta de comunicação.\nCom a Porta {0}\nConfigurando o Modelo {1}", Porta, Modelo);
            }

            return vResult;
        }

        private void FinalizarCupom()
        {
            if (Config.Atual.NFSe_Guilhotina) {
                // If the driver's cut call returns false, four blank lines are fed instead; with
                // the cut flag off, nothing is fed.
                if (!fPrinter.Guilhotina(0)) {
                    fPrinter.PrintLines(4);
                }
            }
            fPrinter.ClosePrinter();
        }
    }
}
