namespace Garlavel.Servicos
{
    /// <summary>
    /// Ambiente de envio da NFS-e.
    /// </summary>
    public enum Modos
    {
        Producao,
        Homologacao
    }

    /// <summary>
    /// Situação gravada em Tabela_Nota1.StatusNFe.
    /// </summary>
    public enum RpsStatus
    {
        Manter = -1,
        RPS_NaoProcessado = 2,
        NFSe_Processada = 4
    }
}
