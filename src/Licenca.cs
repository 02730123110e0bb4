/*
 * Reads the licence text that the caller passes in, splits it on '|', and fills ten trimmed string
 * properties. Field 0 of the split is skipped, so Nome comes from the second field and NumeroSerie
 * from the eleventh.
 */
using System;

namespace Garlavel
{
    /// <summary>
    /// Dados da licença que o Garlavel repassa ao programa, separados por '|':
    /// 1|Nome|Endereço|Bairro|Cidade|CEP|UF|Telefone|CNPJ|IE|NúmeroSérie|...
    /// </summary>
    public class Licenca
    {
        public string Nome { get; private set; } = string.Empty;
        public string Endereco { get; private set; } = string.Empty;
        public string Bairro { get; private set; } = string.Empty;
        public string Cidade { get; private set; } = string.Empty;
        public string CEP { get; private set; } = string.Empty;
        public string UF { get; private set; } = string.Empty;
        public string Telefone { get; private set; } = string.Empty;
        public string CNPJ { get; private set; } = string.Empty;
        public string IE { get; private set; } = string.Empty;
        public string NumeroSerie { get; private set; } = string.Empty;

        /// <summary>
        /// Lê o texto da licença; os campos que faltarem ficam vazios.
        /// </summary>
        public void Load(string serial)
        {
            string[] campos = (serial ?? string.Empty).Split('|');
            // An index past the end gives an empty string instead of an exception. For example,
            // "1|Acme" sets Nome to "Acme" and leaves the other nine fields empty. A null serial
            // becomes one empty field, so every property ends up empty.
            Func<int, string> campo = (i) => i < campos.Length ? campos[i].Trim() : string.Empty;

            Nome = campo(1);
            Endereco = campo(2);
            Bairro = campo(3);
            Cidade = campo(4);
            CEP = campo(5);
            UF = campo(6);
            Telefone = campo(7);
            CNPJ = campo(8);
            IE = campo(9);
            NumeroSerie = campo(10);
        }
    }
}
