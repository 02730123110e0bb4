using System;

namespace Garlavel.Servicos
{
    /// <summary>
    /// Gera e mostra o DANFSE (PDF) da nota.
    /// </summary>
    [OpeID("DANFE")]
    public class ServicoDANFE : Servico
    {
    }
}
