using System;
using System.Collections;
using System.Web.Configuration;

namespace UtilsRoot
{
    /// <summary>
    /// Token names of the trackers' posts (tToken) kept in memory, and the minimum intervals, in
    /// milliseconds, between two calls of an event method (TempoEntreChamadas) and of a command
    /// method (TempoEntreComandos) by the same user.
    /// </summary>
    public class cToken
    {
        public static int TempoEntreChamadas = 0;
        public static int TempoEntreComandos = 0;

        /// <summary>
        /// idToken to NomeToken, "" for a private token. Replaced whole at each load.
        /// </summary>
        private static Hashtable Tokens = new Hashtable();

        public static void CarregaToken()
        {
            TempoEntreChamadas = int.Parse(WebConfigurationManager.AppSettings["TempoEntreChamadas"].ToString());
            TempoEntreComandos = int.Parse(WebConfigurationManager.AppSettings["TempoEntreComandos"].ToString());

            Hashtable Novos = new Hashtable();
            OSS conexao = new OSS("select idToken, NomeToken, TipoToken from tToken", "dbZalnoNo");
            try
            {
                while (conexao.dr.Read())
                {
                    // TipoToken 1 is a public token, 0 a private one.
                    Novos[int.Parse(conexao.dr["idToken"].ToString())] = conexao.dr["TipoToken"].ToString().TrimEnd() == "1" ? conexao.dr["NomeToken"].ToString() : "";
                }
            }
            finally
            {
                conexao.Dispose();
            }
            Tokens = Novos;
        }

        /// <summary>
        /// The same name that CProcessaEvento.FindTokenNameBD reads from the database: NomeToken of
        /// a public token, "" for a private one, "Token" and the id for a token not in tToken.
        /// </summary>
        public static string GetToken2(int IdToken)
        {
            object NomeToken = Tokens[IdToken];
            return NomeToken == null ? "Token" + IdToken.ToString() : (string)NomeToken;
        }
    }
}
