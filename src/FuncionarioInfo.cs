namespace Garlavel
{
    /// <summary>
    /// Funcionário que se identifica pela senha (ver DbCustomizacao.Logar).
    /// </summary>
    public class FuncionarioInfo
    {
        public int Codigo { get; set; }
        public string Senha { get; set; }
        public string Nome { get; set; }
        public bool SenhaOk { get; set; }
        public bool Gerencia { get; set; }
        public bool Vendedor { get; set; }
        public bool Menos { get; set; }
        public bool Flag { get; set; }
    }
}
