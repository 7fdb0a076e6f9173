// Stand-in for SQL Server: plain versions of the center's stored procedures that the project
// calls, written from their callers and computed from the tables. An unknown procedure fails, as
// on SQL Server.
using System;
using System.Data;

namespace SqlServerStandIn
{
    internal static class Procedimentos
    {
        internal static DataTable Executa(ComandoSqlServer c, string nome, object[] a)
        {
            switch (nome.ToLowerInvariant())
            {
                case "spverificatempocomando2": return spVerificaTempoComando2(c, Texto(a[0]), Inteiro(a[1]), Inteiro(a[2]));
                default: throw new InvalidOperationException("Could not find stored procedure '" + nome + "'.");
            }
        }

        private static string Texto(object valor)
        {
            return valor == null ? null : valor.ToString();
        }

        private static long Inteiro(object valor)
        {
            return long.Parse(valor.ToString());
        }

        private static DataTable Valor(object valor)
        {
            DataTable t = new DataTable();
            t.Columns.Add("", typeof(object));
            t.Rows.Add(valor);
            return t;
        }

        /// <summary>
        /// 1, and the call recorded, when the user's last call with that code is at least ms old
        /// or absent; else 0.
        /// </summary>
        private static DataTable spVerificaTempoComando2(ComandoSqlServer c, string usuario, long codigo, long ms)
        {
            c.Executa("CREATE TABLE IF NOT EXISTS tTempoComando (Usuario TEXT, CdComando INTEGER, Ticks INTEGER, PRIMARY KEY (Usuario, CdComando))");
            long agora = DateTime.Now.Ticks;
            DataTable t = c.Consulta("SELECT Ticks FROM tTempoComando WHERE Usuario = @p0 AND CdComando = @p1", usuario, codigo);
            if (t.Rows.Count > 0 && agora - Convert.ToInt64(t.Rows[0][0]) < ms * TimeSpan.TicksPerMillisecond) return Valor(0);
            c.Executa("INSERT OR REPLACE INTO tTempoComando (Usuario, CdComando, Ticks) VALUES (@p0, @p1, @p2)", usuario, codigo, agora);
            return Valor(1);
        }
    }
}
