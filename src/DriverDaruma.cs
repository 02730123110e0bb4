/*
 * Drives a printer through DarumaFrameWork.dll. OpenPrinter selects the fixed product name,
 * registers the port and then the speed. After that, PrintLine and Guilhotina call the library
 * directly and map a return of exactly 1 to true.
 */
using System.Runtime.InteropServices;

using System.IO.Ports;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace Garlavel
{
	public class DriverDaruma
    {
        // NOVOS COMANDOS - DUAL
        const string PRODUTO = "DUAL";
        const string VALOCIDADE = "115200";

        [DllImport("DarumaFrameWork.dll")]
        private static extern int iImprimirTexto_DUAL_DarumaFramework(string stTexto, int iTam);

        [DllImport("DarumaFrameWork.dll")]
        private static extern int eDefinirProduto_Daruma(string sProduto);
        
        [DllImport("DarumaFrameWork.dll")]
        private static extern int regPortaComunicacao_DUAL_DarumaFramework(string stParametro);
        
        [DllImport("DarumaFrameWork.dll")]
        private static extern int regVelocidade_DUAL_DarumaFramework(string stParametro);

        [DllImport("DarumaFrameWork.dll")]
        private static extern int iConfigurarGuilhotina_DUAL_DarumaFramework(int iHabilitar, int iQtdeLinha);       

        public bool OpenPrinter(int modelo, string porta)
		{
			//Daruma
            int iRetorno = eDefinirProduto_Daruma(PRODUTO);
            iRetorno = regPortaComunicacao_DUAL_DarumaFramework(porta);
            // The speed is registered only when port registration returned nonzero, and the speed
            // call's own result is ignored. A nonzero code other than 1 still sets the speed but
            // makes OpenPrinter return false.
            if (iRetorno != 0)
            {
                regVelocidade_DUAL_DarumaFramework(VALOCIDADE);
            }
            return (iRetorno == 1);
        }

        public bool PrintLine(string linha)
		{
            // Passes 0 as the size argument for every line.
            int iRetorno = iImprimirTexto_DUAL_DarumaFramework(linha, 0);
            return (iRetorno == 1);
        }
        public bool Guilhotina(int habilitar)
        {            
            // The line count passed alongside the flag is fixed at 4.
            int iRetorno = iConfigurarGuilhotina_DUAL_DarumaFramework(habilitar, 4);  
            return (iRetorno == 1);
        }

        public void ClosePrinter()
		{
            // Nada a fazer
        }
    }
}
