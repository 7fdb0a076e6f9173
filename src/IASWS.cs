/*
 * Serves batches of event records from database tables through web methods, after a per-user call
 * check and a username and password lookup. The constructor runs several startup loaders in turn.
 * Each web method then copies settings into static fields of CProcessaEvento, which every later
 * call shares. Next it queries the highest NumSeq and pulls the client's last sequence back below
 * it when the client asked past the end. It then reads rows after that number in NumSeq order and
 * appends each row's packed text to one returned string. ObtemDados pages through the control
 * table for two of the methods, and ExecSqlRetInt and VerificaUsuario supply the single-value
 * lookups.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Configuration;
using System.Web.Configuration;

using UtilsRoot;

using System.Xml.Serialization;
using System.IO;
using System.Text.RegularExpressions;
using System.Data.SqlClient;

[WebService(Namespace = "http://microsoft.com/webservices/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public partial class IASWS : System.Web.Services.WebService
{

    /// <summary>
    /// Appends a line to an hourly log file only when the GravaLogFull setting is exactly "1". A
    /// missing setting makes ToString throw, and the empty catch swallows that and any write error,
    /// so logging can never break the constructor that calls it.
    /// </summary>
    public void GravaLogFull(string sVal)
    {
        try
        {
            if (WebConfigurationManager.AppSettings["GravaLogFull"].ToString() == "1")
            {
                string sDir = WebConfigurationManager.AppSettings["LogDirectory"].ToString();
                // The name changes every clock hour, so all calls within one hour share a file,
                // e.g. a call at hour 14 writes to a file ending in 14.LOG.
                string sFile = string.Format("Full_{0}.LOG", DateTime.Now.ToString("yyyyMMddHH"));
                // The directory and file name are joined with no separator added, so LogDirectory
                // must already end with one.
                System.IO.File.AppendAllText(sDir + sFile, string.Format("{0}[{1}]\r\n", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), sVal));

            }
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Runs five startup steps, each in its own try block, so a failing step is logged through
    /// GravaLogFull and the later steps still run. The PointCalculations log lines record
    /// Carregado, ContReferencia and idTabela as they stand before each load.
    /// </summary>
    public IASWS()
    {
        try
        {
            GravaLogFull("WSLog.Inicia()");
            UtilsRoot.WSLog.Inicia();
        }
        catch (Exception ex)
        {
            GravaLogFull("WSLog.Inicia() erro = " + ex.Message );
        }

        try
        {
            GravaLogFull("Token.CarregaToken()");
            UtilsRoot.cToken.CarregaToken();
        }
        catch (Exception ex)
        {
            GravaLogFull("cToken.CarregaToken() erro = " + ex.Message);
        }

        try
        {
            GravaLogFull("PointCalculations.CarregaCidades " + UtilsRoot.PointCalculations.Carregado + " " + UtilsRoot.PointCalculations.ContReferencia + " " + UtilsRoot.PointCalculations.idTabela);
            UtilsRoot.PointCalculations.CarregaCidades();
        }
        catch (Exception ex)
        {
            GravaLogFull("PointCalculations.CarregaCidades() erro = " + ex.Message);
        }

        try
        {
            GravaLogFull("PointCalculations.CarregaReferencias() " + UtilsRoot.PointCalculations.Carregado + " " + UtilsRoot.PointCalculations.ContReferencia + " " + UtilsRoot.PointCalculations.idTabela);
            UtilsRoot.PointCalculations.CarregaReferencias();
        }
        catch (Exception ex)
        {
            GravaLogFull("PointCalculations.CarregaReferencias() erro = " + ex.Message);
        }
        
        try
        {
            GravaLogFull("cRetorno.Inicia()");
            UtilsRoot.cRetorno.Inicia();
            
        }
        catch (Exception ex)
        {
            GravaLogFull("cRetorno.Inicia() erro = " + ex.Message);
        }



    }

    /// <summary>
    /// Returns idUsuarioMR only when a row exists for the user and its Senha equals the given
    /// password by exact, case-sensitive string comparison. In every other case, including a
    /// missing row or any exception, it returns -1, which the web methods treat as rejected
    /// credentials.
    /// </summary>
    public int VerificaUsuario(string Usuario, string Senha)
    {
        int idUsuarioMR = -1;
        try
        {

            // A null user becomes empty, and single quotes are doubled so the name stays inside
            // the SQL literal, e.g. a'b becomes a''b. The top 1 limit means the loop below sees at
            // most one row.
            string sqlCmd = string.Format("select top 1 Senha, idUsuarioMR from tUsuarioIASWS (nolock) where Usuario='" + (Usuario ?? "").Replace("'", "''") + "'");
            UtilsRoot.WSLog.saveLOG(sqlCmd); 
            OSS xOSSAux = new OSS(sqlCmd, "dbBase");
            while (xOSSAux.dr.Read())
            {
                if (Senha == xOSSAux.dr["Senha"].ToString())
                {
                    idUsuarioMR = int.Parse(xOSSAux.dr["idUsuarioMR"].ToString());
                }
            }

            xOSSAux.Dispose();

        }
        catch (Exception ex)
        {
            UtilsRoot.WSLog.saveLOG("VerificaUsuario Erro = " + ex.Message);
        }

        return idUsuarioMR;

    }


    /// <summary>
    /// Returns the first column of the first row as an int, or -1 when there is no row or anything
    /// fails. A max() over no matching rows gives NULL, whose text is empty, so int.Parse throws
    /// and the result is also -1. The finally block disposes the reader on every path.
    /// </summary>
    private int ExecSqlRetInt(string sqlCmd, string BD)
    {
        int Resultado = -1;
        OSS xOSSAux = null;
        try
        {
            xOSSAux = new OSS(sqlCmd, BD);
            if (xOSSAux.dr.Read())
            {
                Resultado = int.Parse(xOSSAux.dr[0].ToString());
            }

            
        }
        catch (Exception ex)
        {
            UtilsRoot.WSLog.saveLOG("ExecSqlRetInt erro = " + ex.Message + " comando=" + sqlCmd);
        }
        finally {
            if (xOSSAux != null)
            {
                xOSSAux.Dispose();
            }


        } 




        return Resultado;

    }

    /// <summary>
    /// Accepts one or more comma-separated items, each an unsigned integer or a single-quoted text
    /// without inner quotes, with optional spaces. For example "1, 2,'AB'" matches, but "", null,
    /// "1,,2" and "1;2" do not. The result decides whether the caller's list may be placed inside
    /// an SQL in (...) clause.
    /// </summary>
    private static bool ListaCodigosValida(string lista)
    {
        return Regex.IsMatch(lista ?? "", @"^\s*(\d+|'[^']*')(\s*,\s*(\d+|'[^']*'))*\s*$");
    }

    /// <summary>
    /// Returns normal, control and import events in that order from one call, with one starting
    /// sequence per source. A negative starting value skips that source. An exception in any
    /// section stops the later sections, but the text gathered so far is still returned.
    /// </summary>
    [WebMethod(Description = "ObtemEventos")]
    public string ObtemEventos(string Usuario, string Senha, int UltimoSequencial, int UltimoSequencialCtrl, int UltimoSeqCtrlImport)
    {
        string Retorno = "";

        // "1" for hours 0 to 11 and "2" from noon on; the value is handed to ObtemDados as
        // LetraTurno.
        string sDeslocado;
        DateTime Agora = System.DateTime.Now;

        if (Agora.Hour < 12)
            sDeslocado = "1";
        else
            sDeslocado = "2";

        // The call check for this user with mode 1 runs before the credentials are checked. When
        // it fails, the method returns code -201 without touching the database.
        if (!VerificaTempoEvento(Usuario, 1))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO (Usuario=" + Usuario + ")   UltimoSequencial=" + UltimoSequencial.ToString() + " UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " UltimoSeqCtrlImport=" + UltimoSeqCtrlImport.ToString() + " Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-201");
        }

        UtilsRoot.WSLog.GravaLog(1, "Inicio (Usuario=" + Usuario + ") UltimoSequencial=" + UltimoSequencial.ToString() + " UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " UltimoSeqCtrlImport=" + UltimoSeqCtrlImport.ToString());


        // A -1 from VerificaUsuario covers bad credentials and lookup errors alike, and both
        // return code -200.
        int UsuarioID = VerificaUsuario(Usuario, Senha);

        if (UsuarioID == -1)
        {
            UtilsRoot.WSLog.GravaLog(1, "Usuario ou Senha Invalida - UltimoSequencial=" + UltimoSequencial.ToString() + " UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " UltimoSeqCtrlImport=" + UltimoSeqCtrlImport.ToString());
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        // These static fields are shared by every request that reaches PackXML calls. A missing
        // key throws here, outside any try block, so the exception leaves the web method.
        UtilsRoot.CProcessaEvento.VerificaLocalizacao = System.Web.Configuration.WebConfigurationManager.AppSettings["VerificaLocalizacao"].ToString();
        UtilsRoot.CProcessaEvento.ObtemCidadeRegiao = System.Web.Configuration.WebConfigurationManager.AppSettings["ObtemCidadeRegiao"].ToString();
        
        // QtdEventos and QtdEventosCtrl are placed as text into "top N", and TELEEVT is placed
        // inside "CodMsg in (...)", so they must hold a number and an SQL list respectively.
        string QtdEventos = System.Web.Configuration.WebConfigurationManager.AppSettings["QtdEventos"].ToString();
        string QtdEventosCtrl = System.Web.Configuration.WebConfigurationManager.AppSettings["QtdEventosCtrl"].ToString();
        string TELEEVT = System.Web.Configuration.WebConfigurationManager.AppSettings["TELEEVT"].ToString();
        string TempoLocalizacaoStr;
        int TempoLocalizacao;

        TempoLocalizacaoStr = "";
        // 180 stays in force when TEMPO_LOCALIZACAO is empty, missing or not an integer.
        TempoLocalizacao = 180;
        try
        {
            TempoLocalizacaoStr = System.Web.Configuration.WebConfigurationManager.AppSettings["TEMPO_LOCALIZACAO"].ToString();
            if (TempoLocalizacaoStr != "")
            {
                TempoLocalizacao = int.Parse(TempoLocalizacaoStr);
            }
        }
        catch (Exception)
        {
        }

        bool Continua = true;
        
        UtilsRoot.WSLog.saveLOG("ObtemEventos Inicio  UltimoSequencial=" + UltimoSequencial.ToString() + " UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString());

        int qtdEventos=0;
        int qtdEventosCtrl=0;
        int qtdEventosImport = 0;

        // Each section's elapsed milliseconds are measured from this tick count, which is reset
        // before the next section.
        int inicio = System.Environment.TickCount;

        try
        {

            //EVENTOS

            if (UltimoSequencial >= 0)
            {


                // This clamp uses the highest NumSeq among the configured codes. If the client
                // asks past it, the start becomes max - 1 so the newest row is sent again, e.g.
                // max 500 and request 800 gives 499 and returns row 500. An empty result or an
                // error gives -1, then -2, and the check below skips the query.
                int UltimoSequencialAux = ExecSqlRetInt("select max(NumSeq) from tEvtPostPartition (nolock)  where CodMsg in (" + TELEEVT + ") ", "dbBase");

                if (UltimoSequencialAux < UltimoSequencial)
                {
                    UtilsRoot.WSLog.saveLOG("Pedido Maior que o ultimo UltimoSequencial=" + UltimoSequencial.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                    UltimoSequencial = UltimoSequencialAux - 1;
                }

                if (UltimoSequencial >= 0)
                {

                    // Reads at most QtdEventos rows strictly after the start, in ascending NumSeq
                    // order.
                    string sqlCmd = string.Format("select top " + QtdEventos + " NumSeq, Post from tEvtPostPartition (nolock) where NumSeq > " + UltimoSequencial.ToString() + " and CodMsg in (" + TELEEVT + ")  order by NumSeq");
                    UtilsRoot.WSLog.saveLOG(sqlCmd); 
                    // The loop also ends early once PackXMLTeleEvento sets Continua to false
                    // through its ref argument; the using block disposes the reader either way.
                    using (OSS xOSSAux = new OSS(sqlCmd, "dbBase"))
                    while (xOSSAux.dr.Read() && Continua != false)
                    {

                        Retorno += UtilsRoot.CProcessaEvento.PackXMLTeleEvento(xOSSAux.dr["Post"].ToString(), xOSSAux.dr["NumSeq"].ToString(), ref Continua, TempoLocalizacao);
                        qtdEventos++;
                    }



                }
            }

            UtilsRoot.WSLog.GravaLog(1, "Eventos Normais Fim - UltimoSequencial=" + UltimoSequencial.ToString() + " quantidade=" + qtdEventos.ToString() + " tempo=" + (System.Environment.TickCount - inicio).ToString());


            //CONTROLE

            inicio =  System.Environment.TickCount;

            if (UltimoSequencialCtrl >= 0)
            {

                // Same clamp as above, but against the control table with the same code filter.
                int UltimoSequencialAux = ExecSqlRetInt("select max(NumSeq) from tEvtPostPartitionCtrl (nolock)  where CodMsg in (" + TELEEVT + ")  ", "dbBase");

                if (UltimoSequencialAux < UltimoSequencialCtrl)
                {
                    UtilsRoot.WSLog.saveLOG("Pedido Maior que o ultimo UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                    UltimoSequencialCtrl = UltimoSequencialAux - 1;
                }


                if (UltimoSequencialCtrl >= 0)
                {
                    // ObtemDados may fetch several pages. It updates UltimoSequencialCtrl and
                    // qtdEventosCtrl through ref, so the log line below shows the values it left.
                    Retorno += ObtemDados(QtdEventosCtrl, sDeslocado, ref UltimoSequencialCtrl, TELEEVT, TempoLocalizacao, ref qtdEventosCtrl);
                }

            }

            UtilsRoot.WSLog.GravaLog(1, "Eventos Controle Fim - UltimoSequencial=" + UltimoSequencialCtrl.ToString() + " quantidade=" + qtdEventosCtrl.ToString() + " tempo=" + (System.Environment.TickCount - inicio).ToString());


            //IMPORT
            inicio = System.Environment.TickCount;

            if (UltimoSeqCtrlImport >= 0)
            {

                // The import table's maximum is taken without any code filter.
                int UltimoSequencialAux = ExecSqlRetInt("select max(NumSeq) from tEvtPostCtrlIASWS01 (nolock)  ", "dbBase");

                if (UltimoSequencialAux < UltimoSeqCtrlImport)
                {
                    UtilsRoot.WSLog.saveLOG("Pedido Maior que o ultimo UltimoSeqCtrlImport=" + UltimoSeqCtrlImport.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                    UltimoSeqCtrlImport = UltimoSequencialAux - 1;
                }

                // Unlike the other two sections, there is no second non-negative check, no code
                // filter, no nolock hint and no Continua stop here. The row limit comes from
                // QtdEventosCtrl.
                string sqlCmd = string.Format("select top " + QtdEventosCtrl + " NumSeq, Post from tEvtPostCtrlIASWS01 where NumSeq > " + UltimoSeqCtrlImport.ToString() + " order by NumSeq");
                UtilsRoot.WSLog.saveLOG(sqlCmd); 
                using (OSS xOSSAux = new OSS(sqlCmd, "dbBase"))
                while (xOSSAux.dr.Read())
                {
                    Retorno += UtilsRoot.CProcessaEvento.PackXMLTeleEventoCtrlImport(xOSSAux.dr["Post"].ToString(), xOSSAux.dr["NumSeq"].ToString());
                    qtdEventosImport++;
                }


            }


            UtilsRoot.WSLog.GravaLog(1, "Eventos Import Fim - UltimoSequencial=" + UltimoSeqCtrlImport.ToString() + " quantidade=" + qtdEventosImport.ToString() + " tempo=" + (System.Environment.TickCount - inicio).ToString());
        }
        catch (Exception ex)
        {
            // The error is logged with the sequence values as they stood after any clamping.
            UtilsRoot.WSLog.saveLOG("ObtemEventos Erro = " + ex.Message);
            UtilsRoot.WSLog.GravaLog(1, "Erro UltimoSequencial=" + UltimoSequencial.ToString() + " UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " UltimoSeqCtrlImport=" + UltimoSeqCtrlImport.ToString() + " Erro=" + ex.Message);
        }

        // The whole returned text goes to the log.
        UtilsRoot.WSLog.saveLOG("ObtemEventos Fim - retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(1, "Fim UltimoSequencial=" + UltimoSequencial.ToString() + " UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " UltimoSeqCtrlImport=" + UltimoSeqCtrlImport.ToString());
        return Retorno;
    }


    /// <summary>
    /// Returns only normal events, and the call check uses mode 2. Unlike ObtemEventos, the maximum
    /// and the query both cover every CodMsg in the table, and the "Inicio" line is logged only
    /// after the credentials pass.
    /// </summary>
    [WebMethod(Description = "ObtemEventosNormais")]
    public string ObtemEventosNormais(string Usuario, string Senha, int UltimoSequencial)
    {
        string Retorno = "";

        if (!VerificaTempoEvento(Usuario, 2))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO  (Usuario=" + Usuario + ")  UltimoSequencial=" + UltimoSequencial.ToString()  + " Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-201");
        }

        int UsuarioID = VerificaUsuario(Usuario, Senha);

        if (UsuarioID == -1)
        {
            UtilsRoot.WSLog.GravaLog(1, "Usuario ou Senha Invalida - UltimoSequencial=" + UltimoSequencial.ToString() );
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        UtilsRoot.WSLog.GravaLog(1, "Inicio (Usuario=" + Usuario + ")  UltimoSequencial=" + UltimoSequencial.ToString() );

        UtilsRoot.CProcessaEvento.VerificaLocalizacao = System.Web.Configuration.WebConfigurationManager.AppSettings["VerificaLocalizacao"].ToString();
        UtilsRoot.CProcessaEvento.ObtemCidadeRegiao = System.Web.Configuration.WebConfigurationManager.AppSettings["ObtemCidadeRegiao"].ToString();

        string QtdEventos = System.Web.Configuration.WebConfigurationManager.AppSettings["QtdEventos"].ToString();
        string TELEEVT = System.Web.Configuration.WebConfigurationManager.AppSettings["TELEEVT"].ToString();
        string TempoLocalizacaoStr;
        int TempoLocalizacao;

        TempoLocalizacaoStr = "";
        TempoLocalizacao = 180;

        int qtdEventos = 0;
        int inicio = 0;

        // Timing starts before the settings are read, so the final "tempo" value covers the
        // setting lookups as well as the query.
        inicio = System.Environment.TickCount;

        try
        {
            TempoLocalizacaoStr = System.Web.Configuration.WebConfigurationManager.AppSettings["TEMPO_LOCALIZACAO"].ToString();
            if (TempoLocalizacaoStr != "")
            {
                TempoLocalizacao = int.Parse(TempoLocalizacaoStr);
            }
        }
        catch (Exception)
        {
        }

        bool Continua = true;
        UtilsRoot.WSLog.saveLOG("Inicio  UltimoSequencial=" + UltimoSequencial.ToString()  );

        try
        {
            if (UltimoSequencial >= 0)
            {

                int UltimoSequencialAux = ExecSqlRetInt("select max(NumSeq) from tEvtPostPartition (nolock) ", "dbBase");

                if (UltimoSequencialAux < UltimoSequencial)
                {
                    UtilsRoot.WSLog.saveLOG("Pedido Maior que o ultimo UltimoSequencial=" + UltimoSequencial.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                    // The clamp works as in ObtemEventos, and here it is also written to GravaLog.
                    // In that log line, UltimoSequencial already shows the new value in both
                    // places.
                    UltimoSequencial = UltimoSequencialAux - 1;
                    UtilsRoot.WSLog.GravaLog(1, "Erro UltimoSequencial=" + UltimoSequencial.ToString() + " Pedido Maior que o ultimo UltimoSequencial=" + UltimoSequencial.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                }


                if (UltimoSequencial >= 0)
                {

                    string sqlCmd = string.Format("select top " + QtdEventos + " NumSeq, Post from tEvtPostPartition (nolock) where NumSeq > " + UltimoSequencial.ToString() + " order by NumSeq");
                    UtilsRoot.WSLog.saveLOG(sqlCmd);
                    using (OSS xOSSAux = new OSS(sqlCmd, "dbBase"))
                    while (xOSSAux.dr.Read() && Continua != false)
                    {
                        Retorno += UtilsRoot.CProcessaEvento.PackXMLTeleEvento(xOSSAux.dr["Post"].ToString(), xOSSAux.dr["NumSeq"].ToString(), ref Continua, TempoLocalizacao);
                        qtdEventos++;
                    }

                }
            }

        }
        catch (Exception ex)
        {
            UtilsRoot.WSLog.saveLOG("ObtemEventosNormais Erro = " + ex.Message);
            UtilsRoot.WSLog.GravaLog(1, "Erro UltimoSequencial=" + UltimoSequencial.ToString() + " Erro = " + ex.Message);
        }

        UtilsRoot.WSLog.saveLOG("ObtemEventosNormais Fim - retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(1, "Fim UltimoSequencial=" + UltimoSequencial.ToString() + " quantidade=" + qtdEventos.ToString() + " tempo=" + (System.Environment.TickCount - inicio).ToString() );
        return Retorno;
    }


    /// <summary>
    /// Same flow as ObtemEventosNormais, but the caller supplies the code list, which is used both
    /// for the maximum and for the row filter.
    /// </summary>
    [WebMethod(Description = "ObtemEventosNormais")]
    public string ObtemEventosNormaisEvt(string Usuario, string Senha, int UltimoSequencial, string TELEEVT)
    {
        string Retorno = "";

        if (!VerificaTempoEvento(Usuario, 2))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO  (Usuario=" + Usuario+ ")  UltimoSequencial=" + UltimoSequencial.ToString() + " Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-201");
        }

        int UsuarioID = VerificaUsuario(Usuario, Senha);

        if (UsuarioID == -1)
        {
            UtilsRoot.WSLog.GravaLog(1, "Usuario ou Senha Invalida - UltimoSequencial=" + UltimoSequencial.ToString());
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        UtilsRoot.WSLog.GravaLog(1, "Inicio ObtemEventosNormaisEvt (Usuario=" + Usuario + ")  UltimoSequencial=" + UltimoSequencial.ToString() + " TELEEVT=" + TELEEVT);

        // The list is checked after the credentials and before any query. A list that fails the
        // pattern returns an empty string rather than an error code.
        if (!ListaCodigosValida(TELEEVT))
        {
            UtilsRoot.WSLog.GravaLog(1, "Erro ObtemEventosNormaisEvt TELEEVT invalido");
            return Retorno;
        }

        UtilsRoot.CProcessaEvento.VerificaLocalizacao = System.Web.Configuration.WebConfigurationManager.AppSettings["VerificaLocalizacao"].ToString();
        UtilsRoot.CProcessaEvento.ObtemCidadeRegiao = System.Web.Configuration.WebConfigurationManager.AppSettings["ObtemCidadeRegiao"].ToString();

        string QtdEventos = System.Web.Configuration.WebConfigurationManager.AppSettings["QtdEventos"].ToString();
        string TempoLocalizacaoStr;
        int TempoLocalizacao;

        TempoLocalizacaoStr = "";
        TempoLocalizacao = 180;

        int qtdEventos = 0;
        int inicio = 0;

        inicio = System.Environment.TickCount;

        try
        {
            TempoLocalizacaoStr = System.Web.Configuration.WebConfigurationManager.AppSettings["TEMPO_LOCALIZACAO"].ToString();
            if (TempoLocalizacaoStr != "")
            {
                TempoLocalizacao = int.Parse(TempoLocalizacaoStr);
            }
        }
        catch (Exception)
        {
        }

        bool Continua = true;
        UtilsRoot.WSLog.saveLOG("Inicio  ObtemEventosNormaisEvt UltimoSequencial=" + UltimoSequencial.ToString());

        try
        {
            if (UltimoSequencial >= 0)
            {

                // The clamp is computed only over the caller's codes, so the maximum matches the
                // filtered query below.
                int UltimoSequencialAux = ExecSqlRetInt("select max(NumSeq) from tEvtPostPartition (nolock)  where CodMsg in (" + TELEEVT + ") ", "dbBase");

                if (UltimoSequencialAux < UltimoSequencial)
                {
                    UtilsRoot.WSLog.saveLOG("ObtemEventosNormaisEvt Pedido Maior que o ultimo UltimoSequencial=" + UltimoSequencial.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                    UltimoSequencial = UltimoSequencialAux - 1;
                    UtilsRoot.WSLog.GravaLog(1, "Erro  ObtemEventosNormaisEvt UltimoSequencial=" + UltimoSequencial.ToString() + " Pedido Maior que o ultimo UltimoSequencial=" + UltimoSequencial.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                }


                if (UltimoSequencial >= 0)
                {

                    string sqlCmd = string.Format("select top " + QtdEventos + " NumSeq, Post from tEvtPostPartition  (nolock) where NumSeq > " + UltimoSequencial.ToString() + " and CodMsg in (" + TELEEVT + ")  order by NumSeq");
                    UtilsRoot.WSLog.saveLOG(sqlCmd); 
                    using (OSS xOSSAux = new OSS(sqlCmd, "dbBase"))
                    while (xOSSAux.dr.Read() && Continua != false)
                    {
                        Retorno += UtilsRoot.CProcessaEvento.PackXMLTeleEvento(xOSSAux.dr["Post"].ToString(), xOSSAux.dr["NumSeq"].ToString(), ref Continua, TempoLocalizacao);
                        qtdEventos++;
                    }

                }
            }

        }
        catch (Exception ex)
        {
            UtilsRoot.WSLog.saveLOG("ObtemEventosNormaisEvt Erro = " + ex.Message);
            UtilsRoot.WSLog.GravaLog(1, "Erro ObtemEventosNormaisEvt UltimoSequencial=" + UltimoSequencial.ToString() + " Erro = " + ex.Message);
        }

        UtilsRoot.WSLog.saveLOG("ObtemEventosNormaisEvt Fim - retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(1, "Fim UltimoSequencial=" + UltimoSequencial.ToString() + " quantidade=" + qtdEventos.ToString() + " tempo=" + (System.Environment.TickCount - inicio).ToString());
        return Retorno;
    }


    /// <summary>
    /// Pages through the control table. It reads up to QtdEventos rows after UltimoSequencial, then
    /// fetches the next page only when the Itens count that PackXMLTeleEventoCtrl reports equals
    /// the page size. On each full page the cursor moves to the last NumSeq read. The final,
    /// partial page does not move it, so on return UltimoSequencial holds the last full page's end.
    /// Example: QtdEventos "50" with Itens 50, then 12, returns two pages, and the cursor ends at
    /// the first page's last NumSeq.
    /// </summary>
    private string ObtemDados(string QtdEventos, string LetraTurno, ref int UltimoSequencial, string TELEEVT, int TempoLocalizacao, ref int qtdEventosProcessados)
    {
        int Itens = 0;
        // A non-numeric page size throws here and leaves the method before any query; the caller's
        // catch logs it.
        int TotalItens = Int32.Parse(QtdEventos);

        string Ret = "";

        int Formato = 1;

        try
        {
            // Formato falls back to 1 when GeraCallProgress is missing or not an integer.
            Formato = Int32.Parse(WebConfigurationManager.AppSettings["GeraCallProgress"].ToString());
        }
        catch (Exception)
        {
            Formato = 1;
        }
        int UltimoLido = UltimoSequencial;
        do
        {
            // Itens is reset on each page, because the loop condition compares only this page's
            // count.
            Itens = 0;

            bool Continua = true;

            string sqlCmd = "";

               
            // An empty list means no CodMsg filter. ObtemEventosCtrl passes "", and ObtemEventos
            // passes the configured list.
            if (TELEEVT == "")
            {
                sqlCmd = string.Format("select top " + QtdEventos + " NumSeq, Post from tEvtPostPartitionCtrl (nolock) where NumSeq > " + UltimoSequencial.ToString() + "  order by NumSeq");
            }
            else
            {
                sqlCmd = string.Format("select top " + QtdEventos + " NumSeq, Post from tEvtPostPartitionCtrl (nolock) where NumSeq > " + UltimoSequencial.ToString() + " and CodMsg in (" + TELEEVT + ")   order by NumSeq");
            }



            UtilsRoot.WSLog.saveLOG(sqlCmd);  
            using (OSS xOSSAux = new OSS(sqlCmd, "dbBase"))
            while (xOSSAux.dr.Read() && Continua != false)
            {
                Ret += UtilsRoot.CProcessaEvento.PackXMLTeleEventoCtrl(xOSSAux.dr["Post"].ToString(), xOSSAux.dr["NumSeq"].ToString(), ref Continua, TempoLocalizacao, ref Itens, Formato);
                qtdEventosProcessados++;
                // UltimoLido records the last NumSeq read and is only applied to the cursor after
                // a full page.
                UltimoLido = Int32.Parse(xOSSAux.dr["NumSeq"].ToString());
            }


            if (Itens == TotalItens)
            {
                UltimoSequencial = UltimoLido;
            }

        } while (Itens == TotalItens);


        return Ret;
    }


    /// <summary>
    /// Returns control events only, using mode 3 for the call check. Both the maximum and the
    /// paging in ObtemDados cover every CodMsg.
    /// </summary>
    [WebMethod(Description = "ObtemEventosCtrl")]
    public string ObtemEventosCtrl(string Usuario, string Senha, int UltimoSequencialCtrl)
    {
        string Retorno = "";

        if (!VerificaTempoEvento(Usuario, 3))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO  (Usuario=" + Usuario+ ")  UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-201");

        }

        int UsuarioID = VerificaUsuario(Usuario, Senha);

        if (UsuarioID == -1)
        {
            UtilsRoot.WSLog.GravaLog(1, "Usuario ou Senha Invalida - UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString());
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        UtilsRoot.WSLog.GravaLog(1, "Inicio (Usuario=" + Usuario + ")  UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString());

        UtilsRoot.CProcessaEvento.VerificaLocalizacao = System.Web.Configuration.WebConfigurationManager.AppSettings["VerificaLocalizacao"].ToString();
        UtilsRoot.CProcessaEvento.ObtemCidadeRegiao = System.Web.Configuration.WebConfigurationManager.AppSettings["ObtemCidadeRegiao"].ToString();

        string QtdEventosCtrl = System.Web.Configuration.WebConfigurationManager.AppSettings["QtdEventosCtrl"].ToString();
        string TELEEVT = System.Web.Configuration.WebConfigurationManager.AppSettings["TELEEVT"].ToString();
        string TempoLocalizacaoStr;
        int TempoLocalizacao;

        TempoLocalizacaoStr = "";
        TempoLocalizacao = 180;

        try
        {
            TempoLocalizacaoStr = System.Web.Configuration.WebConfigurationManager.AppSettings["TEMPO_LOCALIZACAO"].ToString();
            if (TempoLocalizacaoStr != "")
            {
                TempoLocalizacao = int.Parse(TempoLocalizacaoStr);
            }
        }
        catch (Exception)
        {
        }


        int qtdEventosCtrl = 0;
        int inicio = 0;
        inicio = System.Environment.TickCount;

        DateTime Agora2 = System.DateTime.Now;


        string sDeslocado2;
        // "1" before noon and "2" after, the same rule as in ObtemEventos.
        if (Agora2.Hour < 12)
            sDeslocado2 = "1";
        else
            sDeslocado2 = "2";


        UtilsRoot.WSLog.saveLOG("ObtemEventosCtrl Inicio  UltimoSequencial=" + UltimoSequencialCtrl.ToString());

        try
        {

            if (UltimoSequencialCtrl >= 0)
            {

                int UltimoSequencialAux = ExecSqlRetInt("select max(NumSeq) from tEvtPostPartitionCtrl (nolock) ", "dbBase");

                if (UltimoSequencialAux < UltimoSequencialCtrl)
                {
                    UtilsRoot.WSLog.saveLOG("Pedido Maior que o ultimo UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                    // The log line here is written before the clamp, so it still shows the
                    // client's requested value.
                    UtilsRoot.WSLog.GravaLog(1, "ERRO UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " Pedido Maior que o ultimo UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                    UltimoSequencialCtrl = UltimoSequencialAux - 1;
                }

                if (UltimoSequencialCtrl >= 0)
                {
                    // The empty code list makes ObtemDados read the control table without a CodMsg
                    // filter.
                    Retorno += ObtemDados(QtdEventosCtrl, sDeslocado2, ref UltimoSequencialCtrl, "", TempoLocalizacao, ref qtdEventosCtrl);
                }

            }

        }
        catch (Exception ex)
        {
            UtilsRoot.WSLog.saveLOG("ObtemEventosCtrl Erro = " + ex.Message);
            UtilsRoot.WSLog.GravaLog(1, "ObtemEventosCtrl ERRO UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + "  Erro = " + ex.Message);
        }

        UtilsRoot.WSLog.saveLOG("ObtemEventosCtrl Fim - retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(1, "Fim UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " quantidade=" + qtdEventosCtrl.ToString() + " tempo=" + (System.Environment.TickCount - inicio).ToString());
        return Retorno;
    }


}
