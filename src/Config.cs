/*
 * Reads the single row of Tabela_Config through DbSql into a new Config and then publishes it as
 * the shared Config.Atual. Other code, such as the receipt printers, reads its settings from
 * there. Before Carregar runs, Atual is an instance with every default value. Each setting goes
 * through Valor, so a missing column or a NULL value falls back to the default given beside it.
 */
using System;
using System.Data;

namespace Garlavel
{
    /// <summary>
    /// Configurações do Garlavel lidas de Tabela_Config.
    /// </summary>
    public class Config
    {
        public enum ModoEmails
        {
            Direto,
            Outlook,
            OutlookExpress
        }

        /// <summary>
        /// Starts as a default instance, so Atual is not null before Carregar runs; Carregar swaps
        /// the reference rather than changing this object.
        /// </summary>
        private static Config fAtual = new Config();

        public static Config Atual
        {
            get { return fAtual; }
        }

        public int MinhaUN { get; set; }
        public bool SimplesNacional { get; set; }
        public bool NFSe_Guilhotina { get; set; }
        public bool NFSe_Espacamento_Reduzido { get; set; }
        public ModoEmails EnvioEmail { get; set; }
        public string Email_Host { get; set; }
        public string Email_Port { get; set; }
        public bool Email_Autenticacao { get; set; }
        public string Email_Usuario { get; set; }
        public string Email_Senha { get; set; }

        /// <summary>
        /// Carrega a linha única de Tabela_Config; colunas que não existirem ficam com o valor padrão.
        /// </summary>
        public static void Carregar()
        {
            // Fills a separate instance and assigns it to fAtual only at the end, so readers never
            // see a half-filled object. When Fill returns null on error, or the table has no rows,
            // Atual becomes all defaults and earlier values are dropped.
            Config config = new Config();
            using (DbSql cBase = new DbSql())
            {
                DataTable dt = cBase.Fill("SELECT * FROM Tabela_Config");
                if (dt != null && dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    config.MinhaUN = Convert.ToInt32(Valor(row, "Minha_UN", 0));
                    config.SimplesNacional = Convert.ToBoolean(Valor(row, "SimplesNacional", false));
                    config.NFSe_Guilhotina = Convert.ToBoolean(Valor(row, "NFSe_Guilhotina", false));
                    config.NFSe_Espacamento_Reduzido = Convert.ToBoolean(Valor(row, "NFSe_Espacamento_Reduzido", false));
                    // The stored number is cast with no range check: 0 gives Direto, 1 Outlook, 2
                    // OutlookExpress, and any other number becomes an enum value with no name.
                    config.EnvioEmail = (ModoEmails)Convert.ToInt32(Valor(row, "EnvioEmail", 0));
                    config.Email_Host = Convert.ToString(Valor(row, "Email_Host", string.Empty));
                    config.Email_Port = Convert.ToString(Valor(row, "Email_Port", string.Empty));
                    config.Email_Autenticacao = Convert.ToBoolean(Valor(row, "Email_Autenticacao", false));
                    config.Email_Usuario = Convert.ToString(Valor(row, "Email_Usuario", string.Empty));
                    config.Email_Senha = Convert.ToString(Valor(row, "Email_Senha", string.Empty));
                }
            }
            fAtual = config;
        }

        private static object Valor(DataRow row, string coluna, object padrao)
        {
            // Checks for the column before reading it, so a database that lacks a newer column
            // yields the default instead of throwing.
            if (!row.Table.Columns.Contains(coluna) || row[coluna] == DBNull.Value)
            {
                return padrao;
            }
            return row[coluna];
        }
    }
}
