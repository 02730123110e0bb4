using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Garlavel
{
    /// <summary>
    /// Acesso ao banco de dados do Garlavel (Access/Jet).
    /// O provedor ADO.NET vem da chave ProvedorBanco do arquivo de configuração
    /// (padrão System.Data.OleDb) e os métodos Con_* escrevem SQL do Access.
    /// </summary>
    public class DbSql : IDisposable
    {
        #region Estáticos

        /// <summary>
        /// Arquivo do banco usado pelo construtor sem parâmetros.
        /// </summary>
        public static string ArquivoPadrao { get; set; }

        /// <summary>
        /// Senha do banco usada pelo construtor sem parâmetros.
        /// </summary>
        public static string SenhaPadrao { get; set; }

        #endregion

        private readonly DbProviderFactory fFabrica;
        private readonly DbConnection fConexao;

        #region Construtores

        public DbSql()
            : this(ArquivoPadrao, SenhaPadrao)
        {
        }

        public DbSql(string arquivo)
            : this(arquivo, null)
        {
        }

        public DbSql(string arquivo, string senha)
        {
            fFabrica = DbProviderFactories.GetFactory(ConfigurationManager.AppSettings["ProvedorBanco"] ?? "System.Data.OleDb");

            var cs = new DbConnectionStringBuilder();
            cs["Provider"] = "Microsoft.Jet.OLEDB.4.0";
            cs["Data Source"] = arquivo;
            if (!string.IsNullOrEmpty(senha))
            {
                cs["Jet OLEDB:Database Password"] = senha;
            }

            fConexao = fFabrica.CreateConnection();
            fConexao.ConnectionString = cs.ConnectionString;
        }

        #endregion

        #region Conexão

        /// <summary>
        /// Mantém a conexão aberta entre os comandos, até CloseConnection ou Dispose.
        /// Sem ela, cada comando abre e fecha a conexão.
        /// </summary>
        public void OpenConnection()
        {
            if (fConexao.State != ConnectionState.Open)
            {
                fConexao.Open();
            }
        }

        public void CloseConnection()
        {
            if (fConexao.State != ConnectionState.Closed)
            {
                fConexao.Close();
            }
        }

        private T Executar<T>(string sql, Func<DbCommand, T> acao)
        {
            bool abriu = fConexao.State != ConnectionState.Open;
            if (abriu)
            {
                fConexao.Open();
            }

            try
            {
                using (DbCommand cmd = fConexao.CreateCommand())
                {
                    cmd.CommandText = sql;
                    return acao(cmd);
                }
            }
            finally
            {
                if (abriu)
                {
                    fConexao.Close();
                }
            }
        }

        public void Dispose()
        {
            fConexao.Dispose();
        }

        #endregion

        #region Comandos

        /// <summary>
        /// Retorna os dados da consulta, ou null em caso de erro.
        /// </summary>
        public DataTable Fill(string sql)
        {
            return FillResult(sql).Dados;
        }

        /// <summary>
        /// Retorna os dados da consulta em Dados; em caso de erro não lança exceção,
        /// Sucesso fica false e Mensagem traz o erro.
        /// </summary>
        public ItemResult<DataTable> FillResult(string sql)
        {
            var r = new ItemResult<DataTable>();
            try
            {
                r.Dados = Executar(sql, cmd =>
                {
                    var dt = new DataTable();
                    using (DbDataAdapter da = fFabrica.CreateDataAdapter())
                    {
                        da.SelectCommand = cmd;
                        da.Fill(dt);
                    }
                    return dt;
                });
                r.Sucesso = true;
            }
            catch (Exception ex)
            {
                r.Sucesso = false;
                r.Codigo = "ERRO-DB";
                r.Mensagem = ex.Message;
            }
            return r;
        }

        /// <summary>
        /// Primeira coluna da primeira linha; null quando não há linhas.
        /// </summary>
        public object ExecuteScalar(string sql)
        {
            return Executar(sql, cmd => cmd.ExecuteScalar());
        }

        /// <summary>
        /// Executa o comando e retorna o número de linhas afetadas.
        /// </summary>
        public int ExecuteNonQuery(string sql)
        {
            return Executar(sql, cmd => cmd.ExecuteNonQuery());
        }

        #endregion

        #region Estrutura

        public bool TabelaExiste(string tabela)
        {
            return Colunas(tabela) != null;
        }

        public bool CampoExiste(string tabela, string campo)
        {
            string[] colunas = Colunas(tabela);
            return colunas != null && Array.Exists(colunas, c => string.Equals(c, campo, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Nomes das colunas da tabela, ou null se ela não existe.
        /// </summary>
        private string[] Colunas(string tabela)
        {
            try
            {
                return Executar(string.Format("SELECT * FROM [{0}] WHERE 1 = 0", tabela), cmd =>
                {
                    using (DbDataReader leitor = cmd.ExecuteReader())
                    {
                        var colunas = new string[leitor.FieldCount];
                        for (int i = 0; i < colunas.Length; i++)
                        {
                            colunas[i] = leitor.GetName(i);
                        }
                        return colunas;
                    }
                });
            }
            catch (DbException)
            {
                return null;
            }
        }

        /// <summary>
        /// Cria o campo na tabela quando ele ainda não existe.
        /// </summary>
        public void UpdateDatabaseAdicionaCampo<T>(string tabela, string campo)
        {
            if (!CampoExiste(tabela, campo))
            {
                ExecuteNonQuery(string.Format("ALTER TABLE [{0}] ADD COLUMN [{1}] {2}", tabela, campo, TipoAccess(typeof(T))));
            }
        }

        private static string TipoAccess(Type tipo)
        {
            if (tipo == typeof(int)) return "INT";
            if (tipo == typeof(decimal)) return "CURRENCY";
            if (tipo == typeof(double)) return "DOUBLE";
            if (tipo == typeof(bool)) return "YESNO";
            if (tipo == typeof(DateTime)) return "DATETIME";
            if (tipo == typeof(string)) return "TEXT(255)";
            throw new NotSupportedException(tipo.FullName);
        }

        /// <summary>
        /// Unidade de negócio desta instalação (Tabela_Config.Minha_UN); 0 quando não configurada.
        /// </summary>
        public int IdUnidadeAtual
        {
            get
            {
                object o = ExecuteScalar("SELECT Minha_UN FROM Tabela_Config");
                return (o == null || o == DBNull.Value) ? 0 : Convert.ToInt32(o);
            }
        }

        #endregion

        #region SQL do Access

        public string Con_IIf(string condicao, string seVerdadeiro, string seFalso)
        {
            return string.Format("IIf({0}, {1}, {2})", condicao, seVerdadeiro, seFalso);
        }

        /// <summary>
        /// IsNull(expressao); com negar, NOT IsNull(expressao).
        /// </summary>
        public string Con_IsNull(string expressao, bool negar)
        {
            return string.Format("{0}IsNull({1})", negar ? "NOT " : string.Empty, expressao);
        }

        /// <summary>
        /// Literal de data do Access, #yyyy-MM-dd HH:mm:ss#. somenteData zera a hora,
        /// fimDoDia usa 23:59:59.
        /// </summary>
        public string Con_DataHora(DateTime data, bool somenteData = false, bool fimDoDia = false)
        {
            if (somenteData || fimDoDia)
            {
                data = fimDoDia ? data.Date.AddDays(1).AddSeconds(-1) : data.Date;
            }
            return string.Format(CultureInfo.InvariantCulture, "#{0:yyyy-MM-dd HH:mm:ss}#", data);
        }

        /// <summary>
        /// O Jet não tem COALESCE nem Nz: IIf(IsNull(expressao), padrao, expressao).
        /// </summary>
        public string Con_COALESCE(string expressao, string padrao)
        {
            return Con_IIf(Con_IsNull(expressao, false), padrao, expressao);
        }

        public string Con_Boolean(bool valor)
        {
            return valor ? "True" : "False";
        }

        public string Con_Valor(decimal valor)
        {
            return valor.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Texto entre aspas simples, com as aspas internas dobradas; null vira NULL.
        /// </summary>
        public string Con_Texto(string texto)
        {
            return texto == null ? "NULL" : "'" + texto.Replace("'", "''") + "'";
        }

        public string Con_Now()
        {
            return "Now()";
        }

        #endregion
    }
}
