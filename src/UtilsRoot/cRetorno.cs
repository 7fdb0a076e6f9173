/*
 * Builds the XML-style reply strings returned to callers from a static table of error codes and
 * messages. Inicia fills that table once and must run before either MontaRetorno overload, since
 * both read from it. MontaRetornoOK needs no table and reports success with the given sequence id.
 */
using System.Collections;

namespace UtilsRoot
{
    /// <summary>
    /// Summary description for cRetorno
    /// </summary>
    public class cRetorno
    {
        private static bool Iniciado = false;
        public static Hashtable retornos = new Hashtable();

        public cRetorno()
        {
        }

        /// <summary>
        /// Fills the table only on the first call; later calls return at once through Iniciado. The
        /// -201 and -202 texts embed the cToken timings as they are at that first call and are not
        /// refreshed afterwards.
        /// </summary>
        public static void Inicia()
        {
            if (Iniciado) return;

            Iniciado = true;

            retornos.Add("-200", "Usuario ou Senha Invalida!!!");
            retornos.Add("-201", "Intervalo entre chamadas muito pequeno. Favor aguardar "+ cToken.TempoEntreChamadas.ToString() + " milesegundos");
            retornos.Add("-202", "Intervalo entre chamadas muito pequeno. Favor aguardar " + cToken.TempoEntreComandos.ToString() + " milesegundos");
            retornos.Add("203", "Erro enviando comando!!!"); 
            retornos.Add("-204", "Parametro Inválido!!!");

        }
         /// <summary>
         /// Looks CodErro up in retornos, so Inicia must have run first. A code missing from the
         /// table makes the Hashtable indexer yield null, and the ToString call then throws.
         /// </summary>
         public static string MontaRetorno(string CodErro)
         {
             return "<teleevento><codmsg>" + CodErro + "</codmsg> <msgerro>" + retornos[CodErro].ToString() + "</msgerro> </teleevento>";
         }

         public static string MontaRetorno(string CodErro, string Mensagem)
         {
             return "<teleevento><codmsg>" + CodErro + "</codmsg> <msgerro>" + retornos[CodErro].ToString() + " " + Mensagem + "</msgerro> </teleevento>";
         }

         public static string MontaRetornoOK(int idSequencia)
         {
             return "<teleevento><codmsg>0</codmsg> <msgerro>Comando enviado com sucesso</msgerro> <idSequencia>" + idSequencia.ToString() + "</idSequencia> </teleevento>";
         }
    }
}
