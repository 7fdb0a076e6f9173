// Stand-in for SQL Server: the provider factory that DbProviderFactories hands to OSS for the
// connection strings whose providerName registers it. Its connections run the project's T-SQL on
// one SQLite file (Mono.Data.Sqlite).
using System.Data.Common;

namespace SqlServerStandIn
{
    public sealed class FabricaSqlServer : DbProviderFactory
    {
        public static readonly FabricaSqlServer Instance = new FabricaSqlServer();

        public override DbConnection CreateConnection()
        {
            return new ConexaoSqlServer();
        }
    }
}
