using System;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;

namespace Garlavel.Garlavel_Util
{
    /// <summary>
    /// Funções úteis relacionadas a formulários
    /// </summary>
    public static class UtilFormulario
    {
        /// <summary>
        /// Deixa os controles de acordo com o padrão definido pelo administrador.
        /// </summary>
        public static void PadronizarControles(Control controle, string nomeFonte = "Segoe UI", float tamanhoFonte = 8, FontStyle style = FontStyle.Regular, bool usarCompatibilidade = false)
        {          
            // Only major versions 10 and 11 are styled; any other major version leaves every
            // control unchanged.
            int versao_programa = Func_Get_Versao_Programa();
            if (versao_programa == 10 || versao_programa == 11)
            {
                foreach (Control c in controle.Controls)
                {
                    // Fonts are replaced only under version 11; under 10 only the text-rendering
                    // flag below is applied.
                    if (versao_programa != 10)
                    {
                        // Bold is kept on controls that already use it, so the style argument
                        // applies only to non-bold controls.
                        FontStyle st = c.Font.Bold ? FontStyle.Bold : style;
                        if (versao_programa == 11)
                            c.Font = new Font(nomeFonte, tamanhoFonte, st);
                    }

                    // Looked up by reflection because only some control types expose
                    // UseCompatibleTextRendering, and only writable ones are set.
                    PropertyInfo piCompaciblidade = c.GetType().GetProperty("UseCompatibleTextRendering");
                    if (piCompaciblidade != null && piCompaciblidade.CanWrite)
                    {
                        piCompaciblidade.SetValue(c, usarCompatibilidade);
                    }


                    // Children are styled with the arguments passed to this call.
                    if (c.HasChildren)
                        PadronizarControles(c, nomeFonte, tamanhoFonte, style, usarCompatibilidade);
                }
            }
        }

        public static int Func_Get_Versao_Programa()
        {
            // The major part of the executing assembly's version decides styling and the ini file
            // name.
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return v.Major;
        }

        /// <summary>
        /// Retorna o Nome da Versão do arquivo pdv.ini
        /// </summary>
        /// <returns>Nome da Versão do arquivo pdv.ini</returns>
        public static string Func_Get_Nome_Arq_PDV_INI()
        {
            int int_Versao_Programa = Func_Get_Versao_Programa();
            string nomeArquivoPdvIni = "";
            // Any major version other than 10 or 11 yields an empty file name.
            if (int_Versao_Programa == 10)
            {
                nomeArquivoPdvIni = "PDV10.ini";
            }
            else if (int_Versao_Programa == 11)
            {
                nomeArquivoPdvIni = "PDV11.ini";
            }

            return nomeArquivoPdvIni;
        }
    }
}
