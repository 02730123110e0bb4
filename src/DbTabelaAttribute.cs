using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using Garlavel.Properties;

namespace Garlavel
{
    /// <summary>
    /// Atributo que mapeia as classes do Desk para as 
    /// tabelas do banco de dados.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    [AttributeUsage(AttributeTargets.Class)]
    public class DbTabelaAttribute : Attribute
    {
        private string fTabela;
        /// <summary>
        /// Retorna o nome da tabela no banco de dados.
        /// </summary>
        public string Tabela { get { return fTabela; } }

        /// <summary>
        /// DbTabelaAttribute
        /// </summary>
        /// <param name="tabela">Nome da tabela</param>
        public DbTabelaAttribute(string tabela)
            : base()
        {
            // Stored as given, with no check for null or empty names.
            fTabela = tabela;
        }

        /// <summary>
        /// Verifica se a classe foi marcada com o atributo DbTabelaAttribute
        /// </summary>
        public static bool IsDefined(Type type)
        {
            // Also true for subclasses of a marked class, since this overload searches base
            // classes. A null type throws ArgumentNullException.
            return Attribute.IsDefined(type, typeof(DbTabelaAttribute));
        }

    }
}
