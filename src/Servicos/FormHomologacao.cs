/*
 * Shows a two-button choice dialog and reports which button closed it. Testes enables the transmit
 * button only when NFSeService reports homologation transmission support, opens the dialog through
 * TemaUtil.ShowDialog with the given owner, then returns fResultadoAcao. Each click handler stores
 * its enum value in fResultadoAcao before calling Close, so the caller reads the clicked choice.
 */
using System;
using System.Windows.Forms;

namespace Garlavel.Servicos
{
    public class FormHomologacao : Form
    {
        #region Inicialização
        #region Construtor
        public FormHomologacao()
        {
            InitializeComponent();
        }
        #endregion

        #region OnLoad
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            //Botao de autorizar em ambiente de TESTES
            buttonAutorizarTestes.Caption = "Validar (Testes)";
            // Both buttons reuse the form's own font family at 11pt bold, replacing the look
            // loaded from their OcxState.
            buttonAutorizarTestes.Font = new System.Drawing.Font(Font.Name, 11f, System.Drawing.FontStyle.Bold);

            //Botao de Transmitir
            buttonTransmitir.Caption = "Transmitir";
            buttonTransmitir.Font = new System.Drawing.Font(Font.Name, 11f, System.Drawing.FontStyle.Bold);
           }
        #endregion
        #endregion

        #region Métodos
        //Método de Ação de Testes
        public Acoes Testes(Form ownerForm)
        {
            //Verifica suporte a transmissão em homologação
            buttonTransmitir.Enabled = NFSeService.SuporteTransmissaoHomologacao();

            // fResultadoAcao is read right after this call, so the handlers must set it before the
            // form closes.
            TemaUtil.ShowDialog(this, ownerForm);

            return fResultadoAcao;
        }
        #endregion

        #region Eventos
        //Botao de efetuar testes em ambiente de homologação
        private void buttonAutorizarTestes_ClickEvent(object sender, EventArgs e)
        {
            fResultadoAcao = Acoes.Testes;
            // The result is assigned before Close so the value is in place when Testes reads it.
            Close();
        }

        //Botão de processar em ambiente de homologação
        private void buttonTransmitir_ClickEvent(object sender, EventArgs e)
        {
            fResultadoAcao = Acoes.Processar;
            Close();
        }
        #endregion

        #region Eventos de Ocorrência de Ambiente
        /// <summary>
        /// Stays Nenhuma when the dialog is closed without clicking either button, for example from
        /// the title bar.
        /// </summary>
        private Acoes fResultadoAcao = Acoes.Nenhuma;
        public enum Acoes { Nenhuma = 0, Testes = 1, Processar = 2 };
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
        private System.ComponentModel.IContainer components;
        private AxXtremeSuiteControls.AxPushButton buttonAutorizarTestes;
        private AxXtremeSuiteControls.AxPushButton buttonTransmitir;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormHomologacao));
            this.buttonTransmitir = new AxXtremeSuiteControls.AxPushButton();
            this.buttonAutorizarTestes = new AxXtremeSuiteControls.AxPushButton();
            ((System.ComponentModel.ISupportInitialize)(this.buttonTransmitir)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.buttonAutorizarTestes)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonTransmitir
            // 
            this.buttonTransmitir.Location = new System.Drawing.Point(12, 77);
            this.buttonTransmitir.Name = "buttonTransmitir";
            this.buttonTransmitir.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("buttonTransmitir.OcxState")));
            this.buttonTransmitir.Size = new System.Drawing.Size(260, 59);
            this.buttonTransmitir.TabIndex = 1;
            this.buttonTransmitir.ClickEvent += new System.EventHandler(this.buttonTransmitir_ClickEvent);
            // 
            // buttonAutorizarTestes
            // 
            this.buttonAutorizarTestes.Location = new System.Drawing.Point(12, 12);
            this.buttonAutorizarTestes.Name = "buttonAutorizarTestes";
            this.buttonAutorizarTestes.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("buttonAutorizarTestes.OcxState")));
            this.buttonAutorizarTestes.Size = new System.Drawing.Size(260, 59);
            this.buttonAutorizarTestes.TabIndex = 0;
            this.buttonAutorizarTestes.ClickEvent += new System.EventHandler(this.buttonAutorizarTestes_ClickEvent);
            // 
            // FormHomologacao
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(284, 147);
            this.Controls.Add(this.buttonTransmitir);
            this.Controls.Add(this.buttonAutorizarTestes);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormHomologacao";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Homologação/Testes";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.buttonTransmitir)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.buttonAutorizarTestes)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
