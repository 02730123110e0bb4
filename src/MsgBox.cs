/*
 * Shows the program's messages in one of two ways: the standard MessageBox, or a private form
 * built in code that counts down in its title and closes by itself. Show picks which one to use.
 * FormMsgBox builds the icon, text and buttons from the same MessageBoxIcon and MessageBoxButtons
 * values. Its Expirou flag tells Show whether the dialog closed because the timer ran out, and
 * Show then returns DialogResult.None instead of the form's result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Garlavel
{
    /// <summary>
    /// Caixa de mensagem do programa, com o título do aplicativo, que pode fechar sozinha.
    /// </summary>
    public static class MsgBox
    {
        /// <summary>
        /// Mostra a mensagem com os botões e o ícone pedidos. Com temporizado, a caixa fecha
        /// sozinha depois de segundos e retorna DialogResult.None (a contagem aparece no título).
        /// </summary>
        public static DialogResult Show(string texto, MessageBoxIcon icone, MessageBoxButtons botoes, bool temporizado, int segundos)
        {
            // A zero or negative count goes to the standard box, so the countdown form never opens
            // already expired.
            if (!temporizado || segundos <= 0)
            {
                return MessageBox.Show(texto, Program.AppName, botoes, icone);
            }

            using (FormMsgBox form = new FormMsgBox(texto, icone, botoes, segundos))
            {
                DialogResult resultado = form.ShowDialog();
                // A modal form closed from code without a DialogResult reports Cancel. Expirou is
                // therefore the only way to tell a timeout from the user pressing Cancel.
                return form.Expirou ? DialogResult.None : resultado;
            }
        }

        private class FormMsgBox : Form
        {
            /// <summary>
            /// The WinForms Timer raises Tick on the UI thread, so the handler can change the title
            /// and close the form directly.
            /// </summary>
            private readonly Timer fTimer = new Timer();
            private int fRestante;

            /// <summary>
            /// Only the timer tick sets this, just before it closes the form.
            /// </summary>
            public bool Expirou { get; private set; }

            public FormMsgBox(string texto, MessageBoxIcon icone, MessageBoxButtons botoes, int segundos)
            {
                fRestante = segundos;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                MinimizeBox = false;
                MaximizeBox = false;
                ShowInTaskbar = false;
                TopMost = true;
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                Padding = new Padding(12);
                // The title starts with the full count, for example "(10)" for ten seconds, before
                // the first tick lowers it.
                AtualizarTitulo();

                TableLayoutPanel tabela = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 2 };
                // Any icon other than the four that are mapped (None included) gives null, and the
                // picture cell stays empty.
                Icon icon = Icone(icone);
                if (icon != null)
                {
                    tabela.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Size = icon.Size, Margin = new Padding(0, 0, 12, 0) }, 0, 0);
                }
                // A maximum width of 420 with height 0 makes the AutoSize label wrap long text and
                // grow only downward.
                tabela.Controls.Add(new Label { Text = texto, AutoSize = true, MaximumSize = new Size(420, 0) }, 1, 0);

                FlowLayoutPanel painel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
                DialogResult[] resultados = Resultados(botoes);
                // With RightToLeft flow the first button added sits rightmost. Adding them in
                // reverse gives the MessageBox order; for example, YesNoCancel adds Cancel, No,
                // Yes and shows Yes No Cancel from left to right. Index 0 (Yes) becomes the Enter
                // button.
                for (int i = resultados.Length - 1; i >= 0; i--)
                {
                    // Each button carries its DialogResult, so a click closes the modal form with
                    // that value without needing a Click handler.
                    Button botao = new Button { Text = Nome(resultados[i]), DialogResult = resultados[i] };
                    painel.Controls.Add(botao);
                    if (i == 0)
                    {
                        AcceptButton = botao;
                    }
                }
                tabela.Controls.Add(painel, 0, 1);
                // The button row spans both columns of the table, so the buttons line up under the
                // icon and the text.
                tabela.SetColumnSpan(painel, 2);
                Controls.Add(tabela);

                fTimer.Interval = 1000;
                // Each tick lowers the count by one and redraws the title. At zero the timer stops
                // so it does not fire again, and Expirou is set before Close so Show can read it
                // after ShowDialog returns.
                fTimer.Tick += delegate
                {
                    fRestante--;
                    AtualizarTitulo();
                    if (fRestante <= 0)
                    {
                        fTimer.Stop();
                        Expirou = true;
                        Close();
                    }
                };
                // The timer starts on Shown, so the countdown covers only the time the dialog is
                // visible.
                Shown += delegate { fTimer.Start(); };
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The timer is not added to a components container, so it has to be disposed
                    // here.
                    fTimer.Dispose();
                }
                base.Dispose(disposing);
            }

            private void AtualizarTitulo()
            {
                Text = string.Format("{0} ({1})", Program.AppName, fRestante);
            }

            private static Icon Icone(MessageBoxIcon icone)
            {
                switch (icone)
                {
                    case MessageBoxIcon.Question: return SystemIcons.Question;
                    case MessageBoxIcon.Error: return SystemIcons.Error;
                    case MessageBoxIcon.Warning: return SystemIcons.Warning;
                    case MessageBoxIcon.Information: return SystemIcons.Information;
                    default: return null;
                }
            }

            private static DialogResult[] Resultados(MessageBoxButtons botoes)
            {
                switch (botoes)
                {
                    case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                    case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                    case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                    case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                    case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                    // OK and any value not listed give a single OK button.
                    default: return new[] { DialogResult.OK };
                }
            }

            private static string Nome(DialogResult resultado)
            {
                switch (resultado)
                {
                    case DialogResult.Cancel: return "Cancelar";
                    case DialogResult.Abort: return "Anular";
                    case DialogResult.Retry: return "Repetir";
                    case DialogResult.Ignore: return "Ignorar";
                    case DialogResult.Yes: return "Sim";
                    case DialogResult.No: return "Não";
                    // OK, and any result not listed above, is labelled "OK".
                    default: return "OK";
                }
            }
        }
    }
}
