using System;

namespace Garlavel
{
    /// <summary>
    /// Resultado de uma operação: sucesso, código e mensagem de retorno.
    /// </summary>
    public class InfoResult
    {
        public bool Sucesso { get; set; }
        public string Codigo { get; set; }
        public string Mensagem { get; set; }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(Codigo))
            {
                return Mensagem ?? string.Empty;
            }
            return string.Format("{0} - {1}", Codigo, Mensagem);
        }
    }

    /// <summary>
    /// Resultado de uma operação que devolve dados.
    /// </summary>
    public class ItemResult<T> : InfoResult, IDisposable
    {
        public T Dados { get; set; }

        /// <summary>
        /// Copia sucesso, código e mensagem de outro resultado.
        /// </summary>
        public void From(InfoResult outro)
        {
            Sucesso = outro.Sucesso;
            Codigo = outro.Codigo;
            Mensagem = outro.Mensagem;
        }

        public InfoResult ToInfoResult()
        {
            return new InfoResult { Sucesso = Sucesso, Codigo = Codigo, Mensagem = Mensagem };
        }

        public void Dispose()
        {
            IDisposable dados = Dados as IDisposable;
            if (dados != null)
            {
                dados.Dispose();
            }
        }
    }
}
