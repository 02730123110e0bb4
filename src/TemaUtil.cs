using System.Windows.Forms;

namespace Garlavel
{
    /// <summary>
    /// Tema visual do funcionário (Tabela_Fun.TemaGarlavel) e abertura dos diálogos do programa.
    /// </summary>
    public static class TemaUtil
    {
        /// <summary>
        /// Pasta do banco do Garlavel, onde ficam os arquivos de tema.
        /// </summary>
        public static string BasePath { get; set; }

        /// <summary>
        /// Aplica o tema do funcionário à barra de comandos (Repositorio.Current.axCommandBars).
        /// A barra de comandos desta compilação (stubs/XtremeSuite) não tem tema visual, então não
        /// há o que aplicar.
        /// </summary>
        public static void SetTema(int tema, object commandBars)
        {
        }

        /// <summary>
        /// Abre o formulário como diálogo modal sobre o dono, quando há um dono visível.
        /// </summary>
        public static DialogResult ShowDialog(Form form, Form owner)
        {
            if (owner != null && !owner.IsDisposed && owner.Visible)
            {
                return form.ShowDialog(owner);
            }
            return form.ShowDialog();
        }
    }
}
