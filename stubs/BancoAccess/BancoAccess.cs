// Stand-in do motor de banco Access/Jet (Microsoft.Jet.OLEDB.4.0), que esta máquina não tem.
// Substitui o provedor System.Data.OleDb do Windows: é um provedor ADO.NET, registrado com o nome
// invariante "BancoAccess", cuja conexão lê a connection string do Jet, abre o arquivo indicado em
// "Data Source" como banco SQLite (Mono.Data.Sqlite) e cujo comando traduz o SQL do Access antes de
// executá-lo (veja TradutorSql).
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace BancoAccess
{
    /// <summary>
    /// Fábrica do provedor. DbProviderFactories exige o campo estático público Instance.
    /// </summary>
    public sealed class FabricaAccess : DbProviderFactory
    {
        public static readonly FabricaAccess Instance = new FabricaAccess();

        private FabricaAccess()
        {
        }

        public override DbConnection CreateConnection()
        {
            return new ConexaoAccess();
        }

        public override DbCommand CreateCommand()
        {
            return new ComandoAccess();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new AdaptadorAccess();
        }
    }

    /// <summary>
    /// Conexão: "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=arquivo;Jet OLEDB:Database Password=senha".
    /// Só "Data Source" é usado; o banco de demonstração não tem senha.
    /// </summary>
    public sealed class ConexaoAccess : DbConnection
    {
        private string fConnectionString = string.Empty;
        private string fArquivo = string.Empty;
        private SqliteConnection fInterna = new SqliteConnection();

        internal SqliteConnection Interna
        {
            get { return fInterna; }
        }

        public override string ConnectionString
        {
            get { return fConnectionString; }
            set
            {
                if (State != ConnectionState.Closed)
                {
                    throw new InvalidOperationException("A conexão está aberta.");
                }

                fConnectionString = value ?? string.Empty;
                var jet = new DbConnectionStringBuilder { ConnectionString = fConnectionString };
                object arquivo;
                fArquivo = jet.TryGetValue("Data Source", out arquivo) ? Convert.ToString(arquivo) : string.Empty;

                // Como o Jet, um arquivo inexistente é erro (o SQLite criaria um banco vazio).
                var sqlite = new SqliteConnectionStringBuilder { DataSource = fArquivo, FailIfMissing = true };
                fInterna.ConnectionString = sqlite.ConnectionString;
            }
        }

        public override string Database
        {
            get { return string.Empty; }
        }

        public override string DataSource
        {
            get { return fArquivo; }
        }

        public override string ServerVersion
        {
            get { return fInterna.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return fInterna.State; }
        }

        public override void Open()
        {
            fInterna.Open();
        }

        public override void Close()
        {
            fInterna.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new ComandoAccess { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                fInterna.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Comando: guarda o SQL do Access e executa a tradução para SQLite.
    /// </summary>
    public sealed class ComandoAccess : DbCommand
    {
        private readonly SqliteCommand fInterno = new SqliteCommand();

        public override string CommandText { get; set; }

        public override int CommandTimeout
        {
            get { return fInterno.CommandTimeout; }
            set { fInterno.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return CommandType.Text; }
            set
            {
                if (value != CommandType.Text)
                {
                    throw new NotSupportedException();
                }
            }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection { get; set; }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return fInterno.Parameters; }
        }

        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
            fInterno.Cancel();
        }

        protected override DbParameter CreateDbParameter()
        {
            return fInterno.CreateParameter();
        }

        public override void Prepare()
        {
        }

        private SqliteCommand Preparar()
        {
            var conexao = DbConnection as ConexaoAccess;
            if (conexao == null)
            {
                throw new InvalidOperationException("O comando não tem uma conexão BancoAccess.");
            }
            fInterno.Connection = conexao.Interna;
            fInterno.CommandText = TradutorSql.Traduzir(CommandText);
            return fInterno;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Preparar().ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            return Preparar().ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return Preparar().ExecuteScalar();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                fInterno.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Adaptador: o DbDataAdapter comum basta para Fill.
    /// </summary>
    public sealed class AdaptadorAccess : DbDataAdapter
    {
    }
}
