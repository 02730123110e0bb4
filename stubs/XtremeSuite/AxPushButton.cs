// Stand-in do botão ActiveX Codejock "PushButton" (XtremeSuiteControls.PushButton), visto pelo
// wrapper AxImp AxXtremeSuiteControls.AxPushButton, que esta máquina não tem. Aqui é um Button do
// WinForms com os membros que o código do designer (Servicos/FormHomologacao.cs) usa: Caption,
// ClickEvent, OcxState e BeginInit/EndInit (ISupportInitialize, como no AxHost).
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AxXtremeSuiteControls
{
    public class AxPushButton : Button, ISupportInitialize
    {
        /// <summary>
        /// Texto do botão (no controle Codejock, a propriedade Caption).
        /// </summary>
        [DefaultValue("")]
        public string Caption
        {
            get { return Text; }
            set { Text = value; }
        }

        /// <summary>
        /// Estado persistido do OCX que o designer lê do .resx. O stand-in não tem estado a
        /// restaurar: aceita e guarda qualquer valor, inclusive null (recurso ausente).
        /// </summary>
        [Browsable(false)]
        [DefaultValue(null)]
        public AxHost.State OcxState { get; set; }

        /// <summary>
        /// Evento Click do controle ActiveX (o wrapper AxImp o expõe como ClickEvent).
        /// </summary>
        public event EventHandler ClickEvent;

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);

            EventHandler handler = ClickEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
