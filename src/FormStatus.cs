using System;
using System.Drawing;
using System.Windows.Forms;

namespace Garlavel
{
    /// <summary>
    /// Janela de status do programa: mostra a mensagem da etapa em andamento enquanto um comando
    /// é processado. Há uma só instância, criada por Start() no início de Program.Main; ShowMess e
    /// HideMess a mostram e escondem sem bloquear (nada aqui é modal), de modo que o laço do modo
    /// serviço segue rodando.
    /// </summary>
    public class FormStatus : Form
    {
        #region Inicialização
        private static FormStatus fAtual = null;

        public FormStatus()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Cria a janela de status (ainda oculta). Chamado uma vez, antes de qualquer mensagem.
        /// </summary>
        public static void Start()
        {
            if (fAtual == null || fAtual.IsDisposed)
            {
                Application.EnableVisualStyles();
                fAtual = new FormStatus();
            }
        }
        #endregion

        #region Métodos
        /// <summary>
        /// Mostra a janela com a mensagem e a pinta na hora, pois o processamento segue na mesma
        /// thread sem laço de mensagens.
        /// </summary>
        public static void ShowMess(string mensagem)
        {
            Start();

            fAtual.labelMensagem.Text = mensagem;
            if (!fAtual.Visible)
            {
                fAtual.Show();
            }
            fAtual.Refresh();
            Application.DoEvents();
        }

        public static void HideMess()
        {
            if (EstaVisivel())
            {
                fAtual.Hide();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Janela de status para ser dona de um diálogo, ou null quando ela não está visível.
        /// </summary>
        public static Form GetOwnerForm()
        {
            return EstaVisivel() ? fAtual : null;
        }

        /// <summary>
        /// Handle da janela de status quando ela está visível; IntPtr.Zero caso contrário.
        /// </summary>
        public static IntPtr GetVisibleHandle()
        {
            if (EstaVisivel() && fAtual.IsHandleCreated)
            {
                return fAtual.Handle;
            }
            return IntPtr.Zero;
        }

        private static bool EstaVisivel()
        {
            return fAtual != null && !fAtual.IsDisposed && fAtual.Visible;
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
        private Label labelMensagem;

        private void InitializeComponent()
        {
            this.labelMensagem = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelMensagem
            // 
            this.labelMensagem.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelMensagem.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelMensagem.Location = new System.Drawing.Point(10, 10);
            this.labelMensagem.Name = "labelMensagem";
            this.labelMensagem.Size = new System.Drawing.Size(364, 61);
            this.labelMensagem.TabIndex = 0;
            this.labelMensagem.Text = "Aguarde...";
            this.labelMensagem.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FormStatus
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 81);
            this.ControlBox = false;
            this.Controls.Add(this.labelMensagem);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormStatus";
            this.Padding = new System.Windows.Forms.Padding(10);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Garlavel NFS-e";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
