/*
 * Declares a configuration table type, derived from DbTabelaDef, that holds Minha_UN and e-mail
 * server settings, with DbTamanho attributes on its string properties and Unico always returning
 * true.
 */
namespace Garlavel.Db
{
    public class Tabela_Config : DbTabelaDef
    {
      
        public int Minha_UN { get; set; }
        [DbTamanho(100)]
        public string Email_Host { get; set; }
        [DbTamanho(5)]
        public string Email_Port { get; set; }
        public bool Email_Autenticacao { get; set; }
        [DbTamanho(100)]
        public string Email_Usuario { get; set; }
        [DbTamanho(20)]
        public string Email_Senha { get; set; }


        public override bool Unico()
        {
            return true;
        }
        
    }
}
