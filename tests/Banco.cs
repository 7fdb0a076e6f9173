using System;
using System.Data;
using System.IO;
using UtilsRoot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The test database: a SQLite file built from db/schema.sql through the SQL Server stand-in,
/// once for the run. Each test inserts the rows it needs, with ids of its own.
/// </summary>
public static class Banco
{
    static Banco()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        AppDomain.CurrentDomain.SetData("DataDirectory", dir.EndsWith("/") ? dir : dir + "/");
        File.Delete(Path.Combine(dir, "iasws-test.db"));
        OSS.ExecClose(File.ReadAllText(Path.Combine(dir, "schema.sql")), "dbBase");
    }

    public static void Executa(string sql)
    {
        OSS.ExecClose(sql, "dbBase");
    }

    /// <summary>
    /// The first row of a query, null when it has none.
    /// </summary>
    public static DataRow Linha(string sql)
    {
        using (OSS o = new OSS(sql, "dbBase"))
        {
            DataTable t = new DataTable();
            t.Load(o.dr);
            return t.Rows.Count == 0 ? null : t.Rows[0];
        }
    }

    /// <summary>
    /// The service as the host creates it for a call, with a login of its own for the test
    /// (password "s"): the call-rate check counts per user.
    /// </summary>
    public static IASWS Servico(string usuario)
    {
        Executa("INSERT OR IGNORE INTO tUsuarioIASWS (Usuario, Senha, idUsuarioMR) VALUES ('" + usuario + "', 's', 7)");
        return new IASWS();
    }
}
