using System;
using System.Web.Configuration;

namespace UtilsRoot
{
    /// <summary>
    /// Logs of the service: each call appends one line to a file of the day (of the hour for
    /// saveLOG2) in LogDirectory. The settings GravaLog, SaveLOG and SaveLOG2 ("1" writes) switch
    /// each kind, as GravaLogFull does in IASWS. A log never stops the service, so nothing here
    /// throws.
    /// </summary>
    public class WSLog
    {
        private static string Diretorio = "";
        private static bool bGravaLog = false;
        private static bool bSaveLOG = false;
        private static bool bSaveLOG2 = false;

        public static void Inicia()
        {
            try
            {
                Diretorio = Configuracao("LogDirectory");
                bGravaLog = Configuracao("GravaLog") == "1";
                bSaveLOG = Configuracao("SaveLOG") == "1";
                bSaveLOG2 = Configuracao("SaveLOG2") == "1";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Tipo 1 is the events' log, 2 the commands' log. The line names the method that called.
        /// </summary>
        public static void GravaLog(int Tipo, string Texto)
        {
            if (!bGravaLog) return;
            string Metodo = "";
            try
            {
                Metodo = new System.Diagnostics.StackFrame(1).GetMethod().Name;
            }
            catch (Exception)
            {
            }
            Grava(string.Format("IASWS{0}_{1}.LOG", Tipo, DateTime.Now.ToString("yyyyMMdd")), Metodo + " " + Texto);
        }

        public static void saveLOG(string Texto)
        {
            if (bSaveLOG) Grava(string.Format("LOG_{0}.LOG", DateTime.Now.ToString("yyyyMMdd")), Texto);
        }

        public static void saveLOG2(string Texto)
        {
            if (bSaveLOG2) Grava(string.Format("LOG2_{0}.LOG", DateTime.Now.ToString("yyyyMMddHH")), Texto);
        }

        private static string Configuracao(string Nome)
        {
            string sVal = WebConfigurationManager.AppSettings[Nome];
            return sVal == null ? "" : sVal;
        }

        private static void Grava(string Arquivo, string Texto)
        {
            try
            {
                lock (typeof(WSLog))
                {
                    System.IO.File.AppendAllText(System.IO.Path.Combine(Diretorio, Arquivo), string.Format("{0}[{1}]\r\n", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), Texto));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
