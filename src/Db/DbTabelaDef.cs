using System;

namespace Garlavel.Db
{
    /// <summary>
    /// Base das classes que descrevem uma tabela do banco do Garlavel.
    /// </summary>
    public abstract class DbTabelaDef
    {
        /// <summary>
        /// True quando a tabela guarda uma única linha.
        /// </summary>
        public virtual bool Unico()
        {
            return false;
        }
    }

    /// <summary>
    /// Tamanho do campo texto no banco.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbTamanhoAttribute : Attribute
    {
        public int Tamanho { get; private set; }

        public DbTamanhoAttribute(int tamanho)
        {
            Tamanho = tamanho;
        }
    }
}
