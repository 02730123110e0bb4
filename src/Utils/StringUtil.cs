using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Garlavel
{
    /// <summary>
    /// Funções de formatação e limpeza de textos.
    /// </summary>
    public static class StringUtil
    {
        /// <summary>
        /// Retorna apenas os dígitos do texto.
        /// </summary>
        public static string SomenteNumeros(string texto)
        {
            if (string.IsNullOrEmpty(texto))
            {
                return string.Empty;
            }
            return new string(texto.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Troca as letras acentuadas pelas sem acento.
        /// </summary>
        public static string SemAcentos(string texto)
        {
            if (string.IsNullOrEmpty(texto))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in texto.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Remove acentos e mantém apenas letras, números, espaço e a pontuação comum de endereços.
        /// </summary>
        public static string SemAcentosECaracteresEspeciais(string texto)
        {
            return new string(SemAcentos(texto).Where(c => char.IsLetterOrDigit(c) || " .,-/".IndexOf(c) >= 0).ToArray());
        }

        /// <summary>
        /// Verifica se o texto possui alguma letra.
        /// </summary>
        public static bool VerificarExistenciaLetras(string texto)
        {
            return !string.IsNullOrEmpty(texto) && texto.Any(char.IsLetter);
        }

        public static string FormatarCNPJ(string cnpj)
        {
            return Formatar(cnpj, 14, @"00\.000\.000\/0000\-00");
        }

        public static string FormatarCPF(string cpf)
        {
            return Formatar(cpf, 11, @"000\.000\.000\-00");
        }

        public static string FormatarCEP(string cep)
        {
            return Formatar(cep, 8, @"00000\-000");
        }

        /// <summary>
        /// Aplica a máscara quando o texto tem a quantidade de dígitos esperada; senão retorna o texto como veio.
        /// </summary>
        private static string Formatar(string texto, int digitos, string mascara)
        {
            string numeros = SomenteNumeros(texto);
            if (numeros.Length != digitos)
            {
                return texto ?? string.Empty;
            }
            return Convert.ToInt64(numeros).ToString(mascara);
        }
    }
}
