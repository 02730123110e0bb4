/*
 * Sends raw text to a named Windows printer through the winspool spooler API. OpenPrinter opens a
 * handle into lhPrinter, starts a document named "Garlavel" and one page, and writes a leading
 * newline. PrintLine and PrintLines then write through that same handle, and ClosePrinter ends the
 * page and the document, closes the handle and clears it. Calls must therefore go in the order
 * open, print, close, because every write uses whatever handle lhPrinter holds at that moment.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Garlavel
{
	public class DriverPrinter
	{
        
        /// <summary>
        /// Spooler handle shared by all methods; it is zero until OpenPrinter sets it and again
        /// after ClosePrinter runs.
        /// </summary>
        IntPtr lhPrinter = new IntPtr(0);
        DOC_INFO_1 DocInfo;

        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);
        [DllImport("winspool.drv", EntryPoint = "GetPrinter", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool GetPrinter(IntPtr hPrinter, int dwLevel, IntPtr pPrinter, int dwBuf, out int dwNeeded);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern int ClosePrinter(IntPtr hPrinter);
        
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOC_INFO_1 di);
        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern Boolean EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern Boolean EndDocPrinter(IntPtr hPrinter);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOC_INFO_1
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        } 
        
        struct PRINTER_DEFAULTS
		{
			public IntPtr pDatatype;
			public IntPtr pDevMode;
			public int DesiredAccess;
		}
		
		public bool OpenPrinter(string printerName)
		{
		
			// All fields stay at their defaults, so both pointers are null and DesiredAccess is 0.
			PRINTER_DEFAULTS printerDefault = new PRINTER_DEFAULTS();

            int iRetorno = OpenPrinter(printerName, out lhPrinter, ref printerDefault);

            DocInfo = new DOC_INFO_1();
            DocInfo.pDocName = "Garlavel";            
            bool b = StartDocPrinter(lhPrinter, 1, DocInfo);
            // Because of the &&, StartPagePrinter is called only when StartDocPrinter returned
            // true.
            b = b && StartPagePrinter(lhPrinter);
            // Resolves to the private string overload below, which writes through the handle just
            // stored.
            WritePrinter(Environment.NewLine);
            

            // The result reflects only the spooler open call returning nonzero, not whether the
            // document or page was started.
            return (iRetorno != 0);
        }

        public void ClosePrinter()
		{
            // Ends the page and then the document, the reverse of the order in which OpenPrinter
            // started them, before closing the handle and zeroing the field.
            EndPagePrinter(lhPrinter);
            EndDocPrinter(lhPrinter);
            ClosePrinter(lhPrinter);
            lhPrinter = IntPtr.Zero;
        }

		public void PrintLine(string texto, bool newLine)
		{
            // With newLine true, "abc" is sent as "abc" followed by Environment.NewLine; with
            // false the text goes out unchanged.
            WritePrinter(texto + ((newLine) ? Environment.NewLine : ""));
        }

		public void PrintLines(int count)
		{
			for (int i = 0; i < count; i++)
			{
                PrintLine("", true);
			}
		}

		/// <summary>
		/// Encodes the text with Encoding.Default, copies the bytes into an unmanaged buffer of
		/// exactly that length and hands it to the native WritePrinter, returning its success flag.
		/// The count of bytes actually written is discarded.
		/// </summary>
		private bool WritePrinter(String texto)
		{
            Int32 dwWritten = 0;
            /* 1. Allocate unmanaged memory for text.
               2. Get the default encoder for your code pade
               3. Convert string to byte array
               4. Copy unmanaged memory to IntPtr variable.
            */

            byte[] bytes = Encoding.Default.GetBytes(texto);
            IntPtr malloc = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, malloc, bytes.Length);
                return WritePrinter(lhPrinter, malloc, bytes.Length, out dwWritten);
            }
            finally
            {
                // Runs even if Copy or the native call throws, so the buffer is released on every
                // path.
                Marshal.FreeHGlobal(malloc);
            }
        }
    }
}
