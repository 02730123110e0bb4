/*
 * Opens a port through IniciaPorta from InterfaceEpsonNF.dll and reports success only when that
 * call returns exactly 1.
 */
using System.Runtime.InteropServices;

using System.IO.Ports;
using System.Drawing.Printing;

namespace Garlavel
{
	public class DriverEpson
	{
        [DllImport("InterfaceEpsonNF.dll")]
        private static extern int IniciaPorta(string pszPorta);

        public bool OpenPrinter(string porta)
		{
            int iRetorno = IniciaPorta(porta);
			return (iRetorno == 1);
		}
    }
}
