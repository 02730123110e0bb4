// Stand-in da barra de comandos ActiveX Codejock "CommandBars" (XtremeCommandBars.CommandBars),
// vista pelo wrapper AxImp AxXtremeCommandBars.AxCommandBars, que esta máquina não tem. O programa
// só a guarda (Repositorio.Current.axCommandBars) e a entrega a TemaUtil.SetTema; aqui é um
// controle vazio, sem tema visual, com BeginInit/EndInit (ISupportInitialize, como no AxHost).
using System.ComponentModel;
using System.Windows.Forms;

namespace AxXtremeCommandBars
{
    public class AxCommandBars : Control, ISupportInitialize
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
