using System.Threading;
using System.Windows.Forms;

namespace Garlavel
{
    /// <summary>
    /// Esperas que mantêm a janela respondendo.
    /// </summary>
    public static class DateUtil
    {
        /// <summary>
        /// Aguarda os segundos informados processando as mensagens da janela.
        /// </summary>
        public static void Sleep(int segundos)
        {
            for (int i = 0; i < segundos * 10; i++)
            {
                Thread.Sleep(100);
                DoEvents();
            }
        }

        public static void DoEvents()
        {
            Application.DoEvents();
        }
    }
}
