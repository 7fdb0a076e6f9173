// Stand-in for SQL Server: runs a T-SQL batch of the project on SQLite. Each statement is
// translated (TradutorTSql), or, for EXEC, run by the stand-in's own version of the stored
// procedure (Procedimentos). The reader gives the first result set of the batch.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class ComandoSqlServer : DbCommand
    {
        private const RegexOptions Op = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private ConexaoSqlServer conexao;
        private int afetadas;

        internal ComandoSqlServer(ConexaoSqlServer c)
        {
            conexao = c;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        /// <summary>
        /// CommandType and CommandTimeout are only stored, and the text always runs as a T-SQL
        /// batch, whereas SqlCommand calls a procedure by name for StoredProcedure and ends a
        /// command that runs past its timeout.
        /// </summary>
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get { return conexao; } set { conexao = (ConexaoSqlServer)value; } }
        /// <summary>
        /// Parameters are missing in this stub: this property and CreateDbParameter throw
        /// NotSupportedException, where SqlCommand has a parameter collection.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection { get { throw new NotSupportedException(); } }
        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            throw new NotSupportedException();
        }

        public override int ExecuteNonQuery()
        {
            ExecutaLote();
            return afetadas;
        }

        public override object ExecuteScalar()
        {
            DataTable t = ExecutaLote();
            return t == null || t.Rows.Count == 0 ? null : t.Rows[0][0];
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // The reader holds only the batch's first result set, and behavior is ignored,
            // CloseConnection included, whereas a SqlDataReader reaches later result sets through
            // NextResult.
            return (ExecutaLote() ?? new DataTable()).CreateDataReader();
        }

        /// <summary>
        /// Runs the batch and returns its first result set, or null when it has none.
        /// </summary>
        private DataTable ExecutaLote()
        {
            List<string> literais = new List<string>();
            string mascarado = TradutorTSql.Mascara(CommandText, literais);
            DataTable primeiro = null;
            bool dmy = false, pula = false;
            afetadas = 0;
            Match m;
            foreach (string instrucao in TradutorTSql.Separa(mascarado))
            {
                if (pula)
                {
                    pula = false;
                    continue;
                }
                if ((m = Regex.Match(instrucao, @"^\s*SET\s+DATEFORMAT\s+(\w+)\s*$", Op)).Success)
                {
                    dmy = m.Groups[1].Value.ToUpperInvariant() == "DMY";
                }
                else if ((m = Regex.Match(instrucao, @"^\s*IF\s+(NOT\s+)?EXISTS\s*\((.*)\)\s*$", Op)).Success)
                {
                    bool existe = Consulta(TradutorTSql.Restaura(TradutorTSql.Traduz(m.Groups[2].Value), literais, dmy)).Rows.Count > 0;
                    pula = existe == m.Groups[1].Success;
                }
                else if ((m = Regex.Match(instrucao, @"^\s*EXEC(UTE)?\s+([\w.]+)(.*)$", Op)).Success)
                {
                    List<object> args = new List<object>();
                    foreach (string a in m.Groups[3].Value.Split(','))
                    {
                        if (a.Trim().Length == 0) continue;
                        string texto = TradutorTSql.TextoDe(a, literais);
                        if (texto != null) args.Add(texto);
                        else if (a.Trim().ToUpperInvariant() == "NULL") args.Add(null);
                        else args.Add(a.Trim());
                    }
                    string nome = m.Groups[2].Value;
                    DataTable r = Procedimentos.Executa(this, nome.Substring(nome.LastIndexOf('.') + 1), args.ToArray());
                    if (primeiro == null) primeiro = r;
                }
                else
                {
                    string sql = TradutorTSql.Restaura(TradutorTSql.Traduz(instrucao), literais, dmy);
                    if (Regex.IsMatch(sql, @"^\s*SELECT\b", Op))
                    {
                        DataTable r = Consulta(sql);
                        if (primeiro == null) primeiro = r;
                    }
                    else afetadas += Executa(sql);
                }
            }
            return primeiro;
        }

        /// <summary>
        /// Runs SQL that SQLite takes, with values as parameters @p0, @p1...
        /// </summary>
        internal DataTable Consulta(string sql, params object[] valores)
        {
            using (SqliteCommand c = Cria(sql, valores))
            using (SqliteDataReader dr = c.ExecuteReader())
            {
                DataTable t = new DataTable();
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    string nome = dr.GetName(i);
                    while (t.Columns.Contains(nome) && t.Columns[nome].ColumnName == nome) nome += "_";
                    t.Columns.Add(nome, typeof(object));
                }
                while (dr.Read())
                {
                    object[] linha = new object[dr.FieldCount];
                    dr.GetValues(linha);
                    t.Rows.Add(linha);
                }
                return t;
            }
        }

        internal int Executa(string sql, params object[] valores)
        {
            using (SqliteCommand c = Cria(sql, valores))
            {
                return c.ExecuteNonQuery();
            }
        }

        private SqliteCommand Cria(string sql, object[] valores)
        {
            SqliteCommand c = conexao.Sqlite.CreateCommand();
            c.CommandText = sql;
            for (int i = 0; i < valores.Length; i++)
            {
                c.Parameters.AddWithValue("@p" + i, valores[i] ?? DBNull.Value);
            }
            return c;
        }
    }
}
