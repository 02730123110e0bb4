// Parte do stand-in do motor Access/Jet (veja BancoAccess.cs): traduz o SQL do Access que o
// programa envia (DbSql e os textos de DbNFSe/DbCustomizacao) para o dialeto do SQLite.
// O SQLite do Debian (3.40) já aceita IIf(...) (iif, desde 3.32) e True/False (desde 3.23), e aceita
// os FROM com JOINs entre parênteses, "NOT x IS NULL" e "ALTER TABLE x ADD COLUMN c INT".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BancoAccess
{
    public static class TradutorSql
    {
        private const char MARCA = '\u0001';

        /// <summary>
        /// Traduz: literais de data #...# para 'yyyy-MM-dd HH:mm:ss'; SELECT TOP n para LIMIT n;
        /// IsNull(x) para ((x) IS NULL); SUM(x) e a divisão "/" para resultado real (no Jet a
        /// divisão nunca é inteira); Now() para a hora local; Senha + Senha_Auxiliar para
        /// concatenação; e tira o ";" final.
        /// </summary>
        public static string Traduzir(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return sql;
            }

            // Os literais de texto e de data viram marcadores, para que as trocas não os alterem.
            var literais = new List<string>();
            var texto = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                int fim;
                if (c == '\'')
                {
                    fim = i + 1;
                    while (fim < sql.Length && (sql[fim] != '\'' || (fim + 1 < sql.Length && sql[fim + 1] == '\'')))
                    {
                        fim += sql[fim] == '\'' ? 2 : 1;
                    }
                    literais.Add(sql.Substring(i, Math.Min(fim + 1, sql.Length) - i));
                }
                else if (c == '#' && (fim = sql.IndexOf('#', i + 1)) > i)
                {
                    DateTime data = DateTime.Parse(sql.Substring(i + 1, fim - i - 1), CultureInfo.InvariantCulture);
                    literais.Add("'" + data.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'");
                }
                else
                {
                    texto.Append(c);
                    continue;
                }
                texto.Append(MARCA).Append(literais.Count - 1).Append(MARCA);
                i = fim;
            }

            string s = texto.ToString().TrimEnd(' ', '\t', '\r', '\n', ';');

            Match top = Regex.Match(s, @"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                s = "SELECT " + s.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            }

            s = Regex.Replace(s, @"\bNow\s*\(\s*\)", "datetime('now', 'localtime')", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\b(Senha)\s*\+\s*(Senha_Auxiliar)\b", "$1 || $2", RegexOptions.IgnoreCase);
            s = s.Replace("/", " * 1.0 /");
            // ISNULL é palavra reservada do SQLite, não uma função.
            s = TrocarFuncao(s, "IsNull", x => "((" + x + ") IS NULL)");
            // Colunas calculadas tomam o tipo do valor da primeira linha: SUM daria Int64 num grupo
            // de valores inteiros e truncaria os grupos seguintes; no Jet a soma de Currency nunca é inteira.
            s = TrocarFuncao(s, "SUM", x => "(sum(" + x + ") * 1.0)");

            return Regex.Replace(s, MARCA + @"(\d+)" + MARCA, m => literais[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>
        /// Troca cada chamada nome(argumento), também as aninhadas, pelo texto que troca(argumento) devolve.
        /// </summary>
        private static string TrocarFuncao(string s, string nome, Func<string, string> troca)
        {
            var regex = new Regex(@"\b" + nome + @"\s*\(", RegexOptions.IgnoreCase);
            for (Match m = regex.Match(s); m.Success; )
            {
                int inicio = m.Index + m.Length;
                int nivel = 1;
                int fim = inicio;
                for (; fim < s.Length && nivel > 0; fim++)
                {
                    nivel += s[fim] == '(' ? 1 : s[fim] == ')' ? -1 : 0;
                }
                if (nivel > 0)
                {
                    throw new ArgumentException("Parênteses sem par em " + nome + "(...)");
                }
                string novo = troca(TrocarFuncao(s.Substring(inicio, fim - 1 - inicio), nome, troca));
                s = s.Substring(0, m.Index) + novo + s.Substring(fim);
                m = regex.Match(s, m.Index + novo.Length);
            }
            return s;
        }
    }
}
