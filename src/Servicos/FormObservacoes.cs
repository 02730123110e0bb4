/*
 * A dialog that loads a service description into an editable text box and saves the edited text
 * through DbNFSe when OK is pressed. Editar must run before ShowDialog, because it sets fLink, the
 * key that buttonOK_Click later uses to write. Cancel closes the form through the button's
 * DialogResult and saves nothing.
 */
using System;
using System.Windows.Forms;
using Garlavel.Db;

namespace Garlavel.Servicos
{
    /// <summary>
    /// Diálogo aberto antes de cada transmissão (Servico.EditaDescricao): mostra a descrição do
    /// serviço da nota para conferência. OK grava o texto em Tabela_Nota1.DadosAdicionais e a
    /// transmissão segue; Cancelar (ou fechar a janela) interrompe a transmissão.
    /// </summary>
    public class FormObservacoes : Form
    {
        #region Inicialização
        /// <summary>
        /// This stays 0 until Editar stores the service's LinkPrincipal.
        /// </summary>
        private int fLink = 0;

        public FormObservacoes()
        {
            InitializeComponent();
        }
        #endregion

        #region Métodos
        /// <summary>
        /// Carrega a descrição da nota principal do serviço. Sem dados adicionais gravados, mostra
        /// a descrição do produto, que é o texto que a nota levaria.
        /// </summary>
        public void Editar(Servico servico)
        {
            fLink = servico.LinkPrincipal;

            DbNFSe db = new DbNFSe();
            string descricao = db.ConsultaDadosAdicionais(fLink, servico.SuporteServicosAgrupados());
            if (string.IsNullOrEmpty(descricao))
            {
                descricao = db.ConsultaDescricao(fLink);
            }

            textBoxDescricao.Text = descricao;
            // This puts the caret after the last character, so typing adds to the text instead of
            // starting at the top.
            textBoxDescricao.SelectionStart = textBoxDescricao.TextLength;
        }
        #endregion

        #region Eventos
        private void buttonOK_Click(object sender, EventArgs e)
        {
            try
            {
                new DbNFSe().Update_NFSe_DadosAdicionais(fLink, textBoxDescricao.Text);
            }
            catch (Exception ex)
            {
                // If saving fails, the form stays open with the edited text intact, so the user
                // can try again or cancel.
                MessageBox.Show(this, "Não foi possível gravar a descrição da nota.\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // DialogResult becomes OK only after the update succeeds, so the caller never sees OK
            // for text that was not saved.
            DialogResult = DialogResult.OK;
            Close();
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
        private Label labelDescricao;
        private TextBox textBoxDescricao;
        private Button buttonOK;
        private Button buttonCancelar;

        private void InitializeComponent()
        {
            this.labelDescricao = new System.Windows.Forms.Label();
            this.textBoxDescricao = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancelar = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelDescricao
            // 
            this.labelDescricao.AutoSize = true;
            this.labelDescricao.Location = new System.Drawing.Point(12, 9);
            this.labelDescricao.Name = "labelDescricao";
            this.labelDescricao.Size = new System.Drawing.Size(232, 13);
            this.labelDescricao.TabIndex = 0;
            this.labelDescricao.Text = "Descrição do serviço (discriminação da NFS-e):";
            // 
            // textBoxDescricao
            // 
            this.textBoxDescricao.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxDescricao.Location = new System.Drawing.Point(12, 28);
            this.textBoxDescricao.Multiline = true;
            this.textBoxDescricao.Name = "textBoxDescricao";
            this.textBoxDescricao.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxDescricao.Size = new System.Drawing.Size(460, 180);
            this.textBoxDescricao.TabIndex = 1;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.Location = new System.Drawing.Point(316, 219);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 30);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancelar
            // 
            this.buttonCancelar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancelar.Location = new System.Drawing.Point(397, 219);
            this.buttonCancelar.Name = "buttonCancelar";
            this.buttonCancelar.Size = new System.Drawing.Size(75, 30);
            this.buttonCancelar.TabIndex = 3;
            this.buttonCancelar.Text = "Cancelar";
            this.buttonCancelar.UseVisualStyleBackColor = true;
            // 
            // FormObservacoes
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancelar;
            this.ClientSize = new System.Drawing.Size(484, 261);
            this.Controls.Add(this.buttonCancelar);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.textBoxDescricao);
            this.Controls.Add(this.labelDescricao);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormObservacoes";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Observações da NFS-e";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
