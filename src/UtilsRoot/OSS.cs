using System;
using System.Configuration;
using System.Data.Common;
using System.Web.Configuration;

namespace UtilsRoot
{
    /// <summary>
    /// One query on one of the center's databases: the connection string named db (the name's case
    /// is ignored) through the factory of its providerName. The rows are read from dr; Dispose
    /// closes reader and connection. A failed query throws, as the provider does.
    /// </summary>
    public class OSS : IDisposable
    {
        public DbDataReader dr;
        private DbConnection conexao;

        public OSS(string sql, string db)
        {
            conexao = Conecta(db);
            try
            {
                DbCommand comando = conexao.CreateCommand();
                comando.CommandText = sql;
                dr = comando.ExecuteReader();
            }
            catch (Exception)
            {
                conexao.Dispose();
                throw;
            }
        }

        public static void ExecClose(string sql, string db)
        {
            using (DbConnection conexao = Conecta(db))
            {
                DbCommand comando = conexao.CreateCommand();
                comando.CommandText = sql;
                comando.ExecuteNonQuery();
            }
        }

        private static DbConnection Conecta(string db)
        {
            ConnectionStringSettings cs = WebConfigurationManager.ConnectionStrings[db];
            if (cs == null)
            {
                foreach (ConnectionStringSettings item in WebConfigurationManager.ConnectionStrings)
                {
                    if (string.Equals(item.Name, db, StringComparison.OrdinalIgnoreCase)) cs = item;
                }
            }
            if (cs == null) throw new ConfigurationErrorsException("Conexao " + db + " nao configurada");

            DbConnection conexao = DbProviderFactories.GetFactory(cs.ProviderName).CreateConnection();
            conexao.ConnectionString = cs.ConnectionString;
            try
            {
                conexao.Open();
            }
            catch (Exception)
            {
                conexao.Dispose();
                throw;
            }
            return conexao;
        }

        public void Dispose()
        {
            if (dr != null) dr.Dispose();
            if (conexao != null) conexao.Dispose();
            conexao = null;
        }
    }
}
