namespace Garlavel.Controls
{
    /// <summary>
    /// Controle ligado a um campo do banco pelo nome.
    /// </summary>
    public interface IDataField
    {
        string DataField { get; set; }
    }
}
