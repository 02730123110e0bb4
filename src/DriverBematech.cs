/*
 * Wraps functions exported by MP2032.dll behind a few instance methods for opening a port, sending
 * text, cutting and closing. OpenPrinter has to run first: it sets the model number and then opens
 * the port, and only the port call decides whether it reports success. The other methods pass
 * their arguments straight to the library and either turn its integer return codes into booleans
 * or discard them. The class has no fields, so it does not track any connection that OpenPrinter
 * sets up.
 */
using System;
using System.Runtime.InteropServices;

using System.IO.Ports;
using System.Drawing.Printing;

namespace Garlavel
{
	public class DriverBematech
	{
		[DllImport("MP2032.dll")]
		private static extern int AcionaGuilhotina(int parcial_full);
		[DllImport("MP2032.dll")]
		private static extern int AjustaLarguraPapel(int iWidth);
		[DllImport("MP2032.dll")]
        private static extern int AutenticaDoc(string texto, int tempo);
        [DllImport("MP2032.dll")]
        private static extern int BematechTX(string texto);
		[DllImport("MP2032.dll")]
        private static extern int ComandoTX(string comando, int tComando);
		[DllImport("MP2032.dll")]
        private static extern int ConfiguraModeloImpressora(int model);
		[DllImport("MP2032.dll")]
        private static extern int ConfiguraTamanhoExtrato(int tamanho);
		[DllImport("MP2032.dll")]
        private static extern int ConfiguraTaxaSerial(int taxa);
		[DllImport("MP2032.dll")]
        private static extern int DocumentInserted();
		[DllImport("MP2032.dll")]
        private static extern int EsperaImpressao(int modo);
		[DllImport("MP2032.dll")]
        private static extern int FechaPorta();
		[DllImport("MP2032.dll")]
        private static extern int FormataTX(string texto, int TipoLetra, int italico, int sublinhado, int expandido, int enfatizado);
		[DllImport("MP2032.dll")]
        private static extern int HabilitaEsperaImpressao(int espera);
		[DllImport("MP2032.dll")]
        private static extern int HabilitaExtratoLongo(int ExLongo);
		[DllImport("MP2032.dll")]
        private static extern int HabilitaPresenterRetratil(int iFlag);
		[DllImport("MP2032.dll")]
        private static extern int IniciaPorta(string porta);
		[DllImport("MP2032.dll")]
        private static extern int Le_Status();
        [DllImport("MP2032.dll")]
        private static extern int Le_Status_gaveta();
		[DllImport("MP2032.dll")]
        private static extern int PrinterReset();
		[DllImport("MP2032.dll")]
        private static extern int ProgramaPresenterRetratil(int iTempo);
		[DllImport("MP2032.dll")]
        private static extern int SelecionaQualidadeImpressao(int TipoQualidade);
		[DllImport("MP2032.dll")]
        private static extern int AtualizaFirmware(string Local);
        [DllImport("MP2032.dll")]
        private static extern int VerificaPapelPresenter();
        
        /// <summary>
        /// Passes the command string and the count straight to ComandoTX and returns its raw
        /// integer code without interpreting it.
        /// </summary>
        public int CmdTX(string comando, int count)
		{
			return ComandoTX(comando, count);
		}

		public bool OpenPrinter(int modelo, string porta)
		{
			//Bematech
            int iRetorno = ConfiguraModeloImpressora(modelo);
			// The model code is configured before the port is opened, and its return value is
			// overwritten here, so OpenPrinter succeeds only when IniciaPorta returns exactly 1.
			iRetorno = IniciaPorta(porta);
            return (iRetorno == 1);
		}
        public void ClosePrinter()
		{
			FechaPorta();
		}

		public bool PrintLine(string texto)
		{
			int iRetorno = BematechTX(texto);
			// Unlike the other wrappers, which require exactly 1, this one treats any nonzero code
			// from BematechTX as success.
			return (iRetorno != 0);
		}

		public bool Guilhotina(int tipo)
		{
			int iRetorno = AcionaGuilhotina(tipo);
			return (iRetorno == 1);
		}
		
		public void PrintLines(int count)
		{
			// Sends one Environment.NewLine per iteration and ignores each return code; a count of
			// zero or less sends nothing.
			for (int i = 0; i < count; i++)
			{
				BematechTX(Environment.NewLine);
			}
		}
	}
}
