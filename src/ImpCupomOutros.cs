/*
 * Prints receipt lines on a printer opened by name through DriverPrinter and handles two kinds of
 * line. Ordinary text is prefixed with pitch and spacing sequences and stripped of accents. Lines
 * starting with "#<" are printed as a bare code surrounded by blank lines. FinalizarCupom then
 * feeds, cuts or feeds more, and closes; only a failed open is reported in the result.
 */
using System;
using System.Collections.Generic;

namespace Garlavel
{
    public class ImpCupomOutros : ImpCupom
    {
        DriverPrinter fPrinter;

        public ImpCupomOutros(String impressora, String porta, Int32 colunas)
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
                String vEspacoPadrao = "";
                if (Colunas > 48) {
                    vInverso = Chr(15);
                } else {
                    vInverso = Chr(18);
                }

                if (Config.Atual.NFSe_Espacamento_Reduzido) {
                    vEspacoPadrao = Chr(27) + Chr(51) + Chr(18);
                } else {
                    // Chr(27) + "2" sends the same two characters as the Chr(27)+Chr(50) used by
                    // the other printers here.
                    vEspacoPadrao = Chr(27) + "2";
                }

                foreach (String vTexto in linhas)
                {
                    // Any line starting with "#<" takes this path, but only the text "#<BARRAS:"
                    // is removed, so "#<BARRAS:123" prints "123" while other "#<" lines print
                    // unchanged. The code line gets the spacing prefix but no pitch prefix, and
                    // accents are not stripped.
                    if (vTexto.StartsWith("#<"))
                    {
                        String vCodigo = vTexto.Replace("#<BARRAS:", "");

                        // One blank line before and two after separate the code from the
                        // surrounding text.
                        fPrinter.PrintLine("", true);
                        fPrinter.PrintLine(vEspacoPadrao + vCodigo, true);
                        fPrinter.PrintLine("", true);
                        fPrinter.PrintLine("", true);
                    }
                    else
                    {
                        fPrinter.PrintLine(vInverso + vEspacoPadrao + StringUtil.SemAcentos(vTexto), true);
                    }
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
            // Four lines are fed first, and without the cut flag four more follow, eight in all.
            fPrinter.PrintLines(4);
            if (Config.Atual.NFSe_Guilhotina) {
                fPrinter.PrintLine(Chr(27) + Chr(105), false);            
            } else {
                fPrinter.PrintLines(4);
            }            
            fPrinter.ClosePrinter();
        }
    }
}
