using System;

namespace Garlavel.Servicos
{
    /// <summary>
    /// Imprime a nota na impressora de cupom.
    /// </summary>
    [OpeID("CUPOM")]
    public class ServicoCUPOM : Servico
    {
    }
}
