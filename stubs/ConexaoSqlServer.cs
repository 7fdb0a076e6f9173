// Stand-in for SQL Server: a connection to the SQLite file named by the connection string
// ("Data Source=..."), which holds the tables of every logical database of the center.
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class ConexaoSqlServer : DbConnection
    {
        internal readonly SqliteConnection Sqlite = new SqliteConnection();

        static ConexaoSqlServer()
        {
            SqliteFunction.RegisterFunction(typeof(FuncaoGetDate));
            SqliteFunction.RegisterFunction(typeof(FuncaoDateDiff));
            SqliteFunction.RegisterFunction(typeof(FuncaoGetStatusTeleCmd));
        }

        public override string ConnectionString
        {
            get { return Sqlite.ConnectionString; }
            set { Sqlite.ConnectionString = value; }
        }

        public override string Database { get { return Sqlite.Database; } }
        public override string DataSource { get { return Sqlite.DataSource; } }
        public override string ServerVersion { get { return Sqlite.ServerVersion; } }
        public override ConnectionState State { get { return Sqlite.State; } }

        public override void Open()
        {
            Sqlite.Open();
            // SQL Server waits for a lock; so does the stand-in, for the file's other users.
            using (SqliteCommand c = Sqlite.CreateCommand())
            {
                c.CommandText = "PRAGMA busy_timeout = 10000";
                c.ExecuteNonQuery();
            }
        }

        public override void Close()
        {
            Sqlite.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return Sqlite.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new ComandoSqlServer(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Sqlite.Dispose();
            base.Dispose(disposing);
        }
    }
}
