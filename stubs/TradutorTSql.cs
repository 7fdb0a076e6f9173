// Stand-in for SQL Server: translates the T-SQL constructs that the project sends into SQL that
// SQLite runs. String literals are set aside first, so that nothing inside them is touched.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal static class TradutorTSql
    {
        private const RegexOptions Op = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex Literal = new Regex("'(?:[^']|'')*'", Op);
        private static readonly Regex Marca = new Regex("\u0001(\\d+)\u0002", Op);
        private static readonly Regex DataDmy = new Regex(@"^(\d{1,2})/(\d{1,2})/(\d{4})(.*)$", Op);
        private static readonly Regex Cabecalho = new Regex(@"\GSELECT\s+(DISTINCT\s+)?(TOP\s+(\d+)\s+)?", Op);
        private static readonly HashSet<string> Inicios = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "SELECT", "INSERT", "UPDATE", "DELETE", "EXEC", "EXECUTE", "IF", "SET", "CREATE", "DROP" };

        /// <summary>
        /// Replaces each string literal by a mark that holds its index in literais.
        /// </summary>
        internal static string Mascara(string sql, List<string> literais)
        {
            return Literal.Replace(sql, m => { literais.Add(m.Value); return "\u0001" + (literais.Count - 1) + "\u0002"; });
        }

        /// <summary>
        /// Puts the literals back. After SET DATEFORMAT DMY a dd/MM/yyyy date becomes yyyy-MM-dd,
        /// the form in which the stand-in stores dates.
        /// </summary>
        internal static string Restaura(string sql, List<string> literais, bool dmy)
        {
            return Marca.Replace(sql, m =>
            {
                string lit = literais[int.Parse(m.Groups[1].Value)];
                Match d = dmy ? DataDmy.Match(Valor(lit)) : Match.Empty;
                if (!d.Success) return lit;
                return string.Format("'{0}-{1:00}-{2:00}{3}'", d.Groups[3].Value, int.Parse(d.Groups[2].Value), int.Parse(d.Groups[1].Value), d.Groups[4].Value.Replace("'", "''"));
            });
        }

        /// <summary>
        /// The text of a literal, or of a mark: quotes taken off, doubled quotes made single.
        /// </summary>
        internal static string Valor(string literal)
        {
            return literal.Substring(1, literal.Length - 2).Replace("''", "'");
        }

        internal static string TextoDe(string marca, List<string> literais)
        {
            Match m = Marca.Match(marca);
            return m.Success && m.Value == marca.Trim() ? Valor(literais[int.Parse(m.Groups[1].Value)]) : null;
        }

        /// <summary>
        /// Splits a batch into its statements: at ';' and where a statement keyword begins a new
        /// statement outside parentheses (SQL Server needs no semicolons between them).
        /// </summary>
        internal static List<string> Separa(string sql)
        {
            List<string> lista = new List<string>();
            int nivel = 0, inicio = 0;
            string primeiro = null, anterior = null;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '(') nivel++;
                else if (c == ')') nivel--;
                else if (c == ';' && nivel == 0)
                {
                    lista.Add(sql.Substring(inicio, i - inicio));
                    inicio = i + 1;
                    primeiro = null;
                }
                else if (char.IsLetter(c) && (i == 0 || !Palavra(sql[i - 1])))
                {
                    int f = i;
                    while (f < sql.Length && Palavra(sql[f])) f++;
                    string w = sql.Substring(i, f - i).ToUpperInvariant();
                    if (nivel == 0)
                    {
                        bool separa = primeiro != null && Inicios.Contains(w);
                        if (separa && w == "SELECT") separa = anterior != "UNION" && anterior != "ALL" && primeiro != "INSERT" && primeiro != "CREATE";
                        if (separa && w == "SET") separa = primeiro != "UPDATE";
                        if (separa)
                        {
                            lista.Add(sql.Substring(inicio, i - inicio));
                            inicio = i;
                            primeiro = w;
                        }
                        else if (primeiro == null) primeiro = w;
                        anterior = w;
                    }
                    i = f - 1;
                }
            }
            lista.Add(sql.Substring(inicio));
            return lista.FindAll(s => s.Trim().Length > 0);
        }

        private static bool Palavra(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#';
        }

        /// <summary>
        /// Translates one masked statement.
        /// </summary>
        internal static string Traduz(string sql)
        {
            sql = Regex.Replace(sql, @"\s*(\bwith\s*)?\(\s*nolock\s*\)", " ", Op);
            sql = Regex.Replace(sql, @"\b[A-Za-z_]\w*\.(dbo)?\.(?=[A-Za-z_])", "", Op);
            sql = Regex.Replace(sql, @"\bdbo\.(?=[A-Za-z_])", "", Op);
            sql = Regex.Replace(sql, @"\bDELETE\s+(?!FROM\b)", "DELETE FROM ", Op);
            sql = Regex.Replace(sql, "\\+\\s*(\u0001\\d+\u0002)", "|| $1", Op);
            sql = Regex.Replace(sql, "(\u0001\\d+\u0002)\\s*\\+", "$1 ||", Op);
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", Op);
            sql = Regex.Replace(sql, @"\bDATEDIFF\s*\(\s*(\w+)\s*,", "DATEDIFF('$1',", Op);
            // The center's functions, as plain queries of the tables: the programmable functions of
            // a transition table model (its template items, IdSequencia 0), and whether a model
            // can go to a terminal (the model exists and the vehicle uses programmable functions).
            sql = Regex.Replace(sql, @"\bModeloDependencias\s*\(([^(),]*)\)",
                "(SELECT IdFuncProg FROM tCfgItemTransicao WHERE IdSequencia = 0 AND Classe = 10 AND IdModTransicao = $1)", Op);
            sql = Regex.Replace(sql, @"\bConsistencia_Tabela_Transicoes\s*\(([^(),]*),([^(),]*)\)",
                "(EXISTS (SELECT 1 FROM tModTransicao WHERE idModTransicao = $1) AND EXISTS (SELECT 1 FROM tVeiculo WHERE IdTerminal = $2 AND UsaFuncaoProgramavel = 1))", Op);

            MatchCollection selects = Regex.Matches(sql, @"\bSELECT\b", Op);
            for (int k = selects.Count - 1; k >= 0; k--)
            {
                sql = TraduzSelect(sql, selects[k].Index);
            }
            return sql;
        }

        /// <summary>
        /// In the SELECT that starts at inicio: `name = expr` items of the list become `expr AS
        /// name`, and TOP n becomes LIMIT n at the end of that SELECT.
        /// </summary>
        private static string TraduzSelect(string sql, int inicio)
        {
            int fim = inicio;
            int nivel = 0;
            int fimLista = -1;
            for (; fim < sql.Length; fim++)
            {
                char c = sql[fim];
                if (c == '(') nivel++;
                else if (c == ')') { if (nivel == 0) break; nivel--; }
                else if (nivel == 0 && fimLista < 0 && fim > inicio + 6 && !Palavra(sql[fim - 1])
                    && string.Compare(sql, fim, "FROM", 0, 4, StringComparison.OrdinalIgnoreCase) == 0 && (fim + 4 == sql.Length || !Palavra(sql[fim + 4])))
                    fimLista = fim;
            }
            if (fimLista < 0) fimLista = fim;

            Match cab = Cabecalho.Match(sql, inicio);
            int inicioLista = cab.Index + cab.Length;
            string lista = sql.Substring(inicioLista, fimLista - inicioLista);

            StringBuilder nova = new StringBuilder();
            int n = 0, ini = 0;
            for (int i = 0; i <= lista.Length; i++)
            {
                if (i == lista.Length || (lista[i] == ',' && n == 0))
                {
                    string item = lista.Substring(ini, i - ini);
                    item = Regex.Replace(item, @"^(\s*)([A-Za-z_]\w*)\s*=(?!=)\s*(.*?)(\s*)$", "$1$3 AS $2$4", Op);
                    nova.Append(item);
                    if (i < lista.Length) nova.Append(',');
                    ini = i + 1;
                }
                else if (lista[i] == '(') n++;
                else if (lista[i] == ')') n--;
            }

            string cabeca = cab.Groups[2].Success ? "SELECT " + cab.Groups[1].Value : sql.Substring(cab.Index, cab.Length);
            string resto = sql.Substring(fimLista, fim - fimLista);
            if (cab.Groups[2].Success) resto = resto.TrimEnd() + " LIMIT " + cab.Groups[3].Value + " ";
            return sql.Substring(0, inicio) + cabeca + nova + resto + sql.Substring(fim);
        }
    }
}
