/*
 * A hidden form that holds one shared AxCommandBars control. The static Current property hands out
 * the single instance and creates a new one when none exists or the last one has been disposed.
 */
using System.Windows.Forms;

namespace Garlavel
{
    /// <summary>
    /// Formulário oculto que guarda os componentes ActiveX compartilhados pelo programa (a barra
    /// de comandos em que TemaUtil.SetTema aplica o tema). Nunca é mostrado.
    /// </summary>
    public class Repositorio : Form
    {
        #region Inicialização
        private static Repositorio fCurrent = null;

        public static Repositorio Current
        {
            get
            {
                // Checking IsDisposed as well as null means a closed instance is replaced rather
                // than returned.
                if (fCurrent == null || fCurrent.IsDisposed)
                {
                    fCurrent = new Repositorio();
                }
                return fCurrent;
            }
        }

        public Repositorio()
        {
            InitializeComponent();
        }
        #endregion

        #region Dispose
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Designer
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Public so other code can reach the command bars through
        /// Repositorio.Current.axCommandBars.
        /// </summary>
        public AxXtremeCommandBars.AxCommandBars axCommandBars;

        private void InitializeComponent()
        {
            this.axCommandBars = new AxXtremeCommandBars.AxCommandBars();
            ((System.ComponentModel.ISupportInitialize)(this.axCommandBars)).BeginInit();
            this.SuspendLayout();
            // 
            // axCommandBars
            // 
            this.axCommandBars.Enabled = true;
            this.axCommandBars.Location = new System.Drawing.Point(12, 12);
            this.axCommandBars.Name = "axCommandBars";
            this.axCommandBars.Size = new System.Drawing.Size(24, 24);
            this.axCommandBars.TabIndex = 0;
            // 
            // Repositorio
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Controls.Add(this.axCommandBars);
            this.Name = "Repositorio";
            this.ShowInTaskbar = false;
            this.Text = "Repositorio";
            ((System.ComponentModel.ISupportInitialize)(this.axCommandBars)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
