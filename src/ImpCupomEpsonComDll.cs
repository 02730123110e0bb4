/*
 * ImprimirLinhas returns a successful InfoResult for any list without sending lines to the
 * printer.
 */
#region " using "
using System.Collections.Generic;
using System.Windows.Forms;
#endregion

namespace Garlavel
{
    public class ImpCupomEpsonComDll : ImpCupom
    {
        /// <summary>
        /// The driver is created with the instance.
        /// </summary>
        private DriverEpson fPrinter = new DriverEpson();

        public ImpCupomEpsonComDll(string impressora, string porta, int colunas)
            : base(impressora, porta, colunas)
        {
        }

        protected override InfoResult ImprimirLinhas(List<string> linhas)
        {
            InfoResult resul = new InfoResult { Sucesso = true };

           
            return resul;
        }

        /// <summary>
        /// The method has no body, so calling it does nothing.
        /// </summary>
        private void FinalizarCupom()
        {
   
        }
    }
}
