using System;

namespace Garlavel
{
    /// <summary>
    /// Nome do comando que o Garlavel envia para executar o serviço (TRANSMITIR, CANCELAR, E-MAIL...).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class OpeIDAttribute : Attribute
    {
        public string Operacao { get; private set; }

        public OpeIDAttribute(string operacao)
        {
            Operacao = operacao;
        }
    }
}
