/*
 * Prints receipt lines through DriverDaruma, opened by model and port, wrapping each line in tag
 * markup for the driver. Each line gets a spacing tag, an opening and closing pitch tag around the
 * accent-stripped text, and a trailing <l></l>. The tags depend on Colunas and the reduced-spacing
 * flag and are the same for every line. FinalizarCupom then cuts through the driver or sends a
 * <gui></gui> tag, and unlike the other printers here it does not call ClosePrinter.
 */
using System;
using System.Collections.Generic;

namespace Garlavel
{
    /// <summary>
    /// Impressão através de uma dll fornecida pelo fabricante da impressora
    /// </summary>
    public class ImpCupomDarumaComDll : ImpCupom
    {
        /// <summary>
        /// Replaced on each ImprimirLinhas call and then used by FinalizarCupom.
        /// </summary>
        DriverDaruma fPrinter;

        public ImpCupomDarumaComDll(String impressora, String porta, Int32 colunas)
            : base(impressora, porta, colunas)
        {

        }

        protected override InfoResult ImprimirLinhas(List<String> linhas)
        {
            InfoResult vResult = new InfoResult();

            vResult.Sucesso = true;

            fPrinter = new DriverDaruma();

            if (fPrinter.OpenPrinter(Modelo, Porta))
            {
                String vInverso = "";
                String vInversoEnd = "";
                // More than 48 columns uses the <c> tag pair, otherwise <n>; for example, 56
                // columns gives "<c>text</c>".
                if (Colunas > 48)
                {
                    vInverso = "<c>";
                    vInversoEnd = "</c>";
                }
                else
                {
                    vInverso = "<n>";
                    vInversoEnd = "</n>";
                }

                String vEspacoPadrao = "";
                // The spacing value is 45 when reduced and 60 otherwise, and it is sent before
                // every line.
                if (Config.Atual.NFSe_Espacamento_Reduzido)
                {
                    vEspacoPadrao = "<cespl>45</cespl>";
                }
                else
                {
                    vEspacoPadrao = "<cespl>60</cespl>";
                }

                foreach (String vTexto in linhas)
                {
                    // A failed line marks the result as failed, but the loop continues, so later
                    // lines are still attempted and the message stays the same.
                    if (!fPrinter.PrintLine(vEspacoPadrao + vInverso + StringUtil.SemAcentos(vTexto) + vInversoEnd + "<l></l>"))
                    {
                        vResult.Sucesso = false;
                        vResult.Mensagem = String.Format("Problemas ao imprimir na porta de comunicação {0}.", Porta);
                    }
                }


                FinalizarCupom();
            }
            else
            {
                vResult.Sucesso = false;
                vResult.Mensagem = String.Format("Problemas ao abrir a porta de comunicação.\nCom a Porta '{0}\nConfigurando o Modelo 'Daruma Com DLL'.", Porta);
            }

            return vResult;
        }

        private void FinalizarCupom()
        {

            if (Config.Atual.NFSe_Guilhotina)
            {
                // This falls back to the <gui></gui> tag when the driver's cut call returns false.
                // Without the cut flag the tag is sent directly, so it goes out in every case
                // except a successful driver cut.
                if (!fPrinter.Guilhotina(1)) {
                    fPrinter.PrintLine("<gui></gui>");    
                }
            }
            else
            {
                fPrinter.PrintLine("<gui></gui>");
            }

        }
    }
}
