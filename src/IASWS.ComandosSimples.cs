/*
 * Serves the IASWS web methods that hand out event batches by sequence number, list trackers and
 * messages, report a queued command's status and queue single commands for a vehicle. Each web
 * method first runs an interval check for the user with its own method number, then validates user
 * and password before issuing any query of its own; each rejection returns a fixed code through
 * cRetorno.MontaRetorno. Command methods check the vehicle with DBGen.VerficaVeiculo and then call
 * a helper that builds an spCmdAvulso statement, runs it through OSS on dbZalnoNo and reads the
 * new command id from the first column. Free-text messages are reduced to an allowed character set
 * by Filtra_msg_livre before they are queued.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Text;
using System.Web.Services;
using System.Collections.Generic;

using UtilsRoot;


public partial class IASWS : System.Web.Services.WebService
{
    #region WEBMETODOS PARA SERVICO


    /// <summary>
    /// Returns the concatenated output of ObtemDados for events after UltimoSequencialCtrl whose
    /// CodMsg is in the TELEEVT list. Exceptions raised after the checks are logged and swallowed,
    /// so the caller then gets whatever ret held, normally an empty string.
    /// </summary>
    [WebMethod(Description = "ObtemEventosCtrlEvt")]
    public string ObtemEventosCtrlEvt(string Usuario, string Senha, int UltimoSequencialCtrl, string TELEEVT)
    {
        string ret = "";

        int id_usuario;
        string QtdEventosCtrl, sTEMPO_LOCALIZACAO;
        int TEMPO_LOCALIZACAO;

        int qtd_eventos, tempo;
        string LetraTurno;

        int UltimoSequencialAux;

        // The interval check runs before authentication, so a caller that is too frequent gets
        // -201 even with wrong credentials.
        if (!VerificaTempoEvento(Usuario, 3))
        {
            WSLog.GravaLog(1, "ERRO  (Usuario=" + Usuario + ")  UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-201");
        }

        // VerificaUsuario reports bad credentials as -1, which maps to -200; the id itself is not
        // used further in this method.
        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            WSLog.GravaLog(1, "Usuario ou Senha Invalida - UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString());
            return cRetorno.MontaRetorno("-200");
        }


        WSLog.GravaLog(1, "ObtemEventosCtrlEvt Inicio (Usuario=" + Usuario + ")  UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " TELEEVT=" + TELEEVT);

        // Leitura de Parametros
        CProcessaEvento.VerificaLocalizacao = System.Web.Configuration.WebConfigurationManager.AppSettings["VerificaLocalizacao"].ToString();
        // These are static fields of CProcessaEvento, so they are shared across requests and are
        // set again on each call before ObtemDados runs. A missing key makes ToString throw
        // outside the try block, and the exception leaves the web method.
        CProcessaEvento.ObtemCidadeRegiao = System.Web.Configuration.WebConfigurationManager.AppSettings["ObtemCidadeRegiao"].ToString();

        // The batch size stays text and is handed to ObtemDados unchecked.
        QtdEventosCtrl = System.Web.Configuration.WebConfigurationManager.AppSettings["QtdEventosCtrl"].ToString();
        sTEMPO_LOCALIZACAO = "";
        // 180 is kept when TEMPO_LOCALIZACAO is missing, empty or not an integer; the empty catch
        // absorbs both the null ToString and the int.Parse failure, e.g. a value of "abc" leaves
        // 180.
        TEMPO_LOCALIZACAO = 180;
        try
        {
            sTEMPO_LOCALIZACAO = System.Web.Configuration.WebConfigurationManager.AppSettings["TEMPO_LOCALIZACAO"].ToString();
            if (sTEMPO_LOCALIZACAO != "") TEMPO_LOCALIZACAO = int.Parse(sTEMPO_LOCALIZACAO);
        }
        catch (Exception)
        { }


        qtd_eventos = 0;
        // TickCount is in milliseconds; the difference is logged at the end as the elapsed time.
        tempo = Environment.TickCount;


        DateTime dt = DateTime.Now;
        // Hours 0 to 11 give "1" and hours 12 to 23 give "2", e.g. 11:59 gives "1" and 12:00 gives
        // "2".
        LetraTurno = (dt.Hour > 11 ? "2" : "1");

        WSLog.saveLOG("ObtemEventosCtrlEvt Inicio  UltimoSequencial=" + UltimoSequencialCtrl.ToString());
        try
        {

            // A negative sequence skips every query and the method returns an empty string.
            if (UltimoSequencialCtrl >= 0)
            {
                // FiltraLista keeps only letters and digits of each TELEEVT item, so the IN clause
                // receives bare numbers or quoted alphanumeric items.
                UltimoSequencialAux = ExecSqlRetInt("select max(NumSeq) from tEvtPostPartitionCtrl (nolock)  where CodMsg in (" + FiltraLista(TELEEVT) + ") ", "dbBase");
                if (UltimoSequencialAux < UltimoSequencialCtrl)
                {
                    WSLog.saveLOG("Pedido Maior que o ultimo UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                    WSLog.GravaLog(1, "ERRO UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " Pedido Maior que o ultimo UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                    // A request beyond the newest matching row is pulled back to one below that
                    // maximum, so the next batch still contains the newest event; e.g. a request
                    // of 500 with a maximum of 420 becomes 419.
                    UltimoSequencialCtrl = UltimoSequencialAux - 1;
                }

                // The pull-back can leave the value negative, e.g. a maximum of 0 gives -1, and
                // then no data is fetched.
                if (UltimoSequencialCtrl >= 0)
                {
                    // Sequence and counter go by ref, so the final log shows the values ObtemDados
                    // left behind.
                    ret = ret + ObtemDados(QtdEventosCtrl , LetraTurno, ref UltimoSequencialCtrl, TELEEVT, TEMPO_LOCALIZACAO, ref qtd_eventos);
                }
            }
        }
        catch (Exception erro)
        {
            WSLog.saveLOG("ObtemEventosCtrlEvt Erro = " + erro.Message);
            WSLog.GravaLog(1, "ObtemEventosCtrlEvt ERRO UltimoSequencialCtrl=" + UltimoSequencialCtrl.ToString() + "  Erro = " + erro.Message);
        }



        WSLog.saveLOG("ObtemEventosCtrlEvt Fim - retorno=" + ret);

        WSLog.GravaLog(1, "Fim ObtemEventosCtrlEvt=" + UltimoSequencialCtrl.ToString() + " quantidade=" + qtd_eventos.ToString() + " tempo=" + (Environment.TickCount - tempo).ToString());
        return ret;
    }

    /// <summary>
    /// Returns the concatenated CProcessaEvento.PackXMLTeleEventoCtrlImport output for rows of
    /// tEvtPostCtrlIASWS01 after UltimoSeqCtrlImport, in NumSeq order. Exceptions are logged and
    /// swallowed, leaving ret with whatever was built before the failure.
    /// </summary>
    [WebMethod(Description = "ObtemEventosImportacao")]
    public string ObtemEventosImportacao(string Usuario, string Senha, int UltimoSeqCtrlImport)
    {
        string ret = "";

        int id_usuario, qtd_eventos, tempo;
        string QtdEventosCtrl;
        OSS oss = null;
        string sSql;
        int UltimoSequencialAux;

        // Same ordering as ObtemEventosCtrlEvt: interval check (method number 4) first,
        // credentials second.
        if (!VerificaTempoEvento(Usuario, 4))
        {
            WSLog.GravaLog(1, "ERRO (Usuario=" + Usuario + ")   UltimoSequencialCtrl=" + UltimoSeqCtrlImport.ToString() + " Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-201");
        }

        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            WSLog.GravaLog(1, "Usuario ou Senha Invalida - UltimoSeqCtrlImport=" + UltimoSeqCtrlImport.ToString());
            return cRetorno.MontaRetorno("-200");
        }


        WSLog.GravaLog(1, "Inicio (Usuario=" + Usuario + ")  UltimoSeqCtrlImport=" + UltimoSeqCtrlImport.ToString());

        // Leitura de Parametros
        QtdEventosCtrl = System.Web.Configuration.WebConfigurationManager.AppSettings["QtdEventosCtrl"].ToString();


        WSLog.saveLOG("ObtemEventosImportacao Inicio  UltimoSequencial=" + UltimoSeqCtrlImport.ToString());

        qtd_eventos = 0;
        tempo = Environment.TickCount;

        try
        {

            if (UltimoSeqCtrlImport >= 0)
            {
                // Unlike the control-event query, this maximum is taken over the whole table with
                // no code filter.
                UltimoSequencialAux = ExecSqlRetInt("select max(NumSeq) from tEvtPostCtrlIASWS01 (nolock)  ", "dbBase");
                if (UltimoSequencialAux < UltimoSeqCtrlImport)
                {
                    WSLog.saveLOG("Pedido Maior que o ultimo UltimoSeqCtrlImport=" + UltimoSeqCtrlImport.ToString() + " UltimoSequencialAux=" + UltimoSequencialAux.ToString());
                    // Same pull-back as in ObtemEventosCtrlEvt; a request of 90 with a maximum of
                    // 60 becomes 59, so row 60 is returned.
                    UltimoSeqCtrlImport = UltimoSequencialAux - 1;
                }

                // QtdEventosCtrl is written verbatim after TOP, so the setting must be a plain
                // number for the query to run; a value of 50 gives at most 50 rows. Ordering by
                // NumSeq lets the caller resume from the last NumSeq it received.
                sSql = "select top " + QtdEventosCtrl + " NumSeq, Post from tEvtPostCtrlIASWS01 where NumSeq > " + UltimoSeqCtrlImport.ToString() + " order by NumSeq";
                WSLog.saveLOG(sSql);
                oss = new OSS(sSql, "dbBase");

                // Each row appends one packed element and increments the count; with no rows the
                // result stays empty.
                while (oss.dr.Read())
                {
                    ret = ret + CProcessaEvento.PackXMLTeleEventoCtrlImport(oss.dr["Post"].ToString(), oss.dr["NumSeq"].ToString());
                    qtd_eventos++;

                }
                // Dispose runs here on success and in the catch on failure; oss is still null if
                // the OSS constructor throws, hence the null check there.
                oss.Dispose();

            }
        }
        catch (Exception erro)
        {
            WSLog.saveLOG("ObtemEventosImportacao Erro = " + erro.Message);
            if (oss != null)
                oss.Dispose();
            WSLog.GravaLog(1, "ERRO - UltimoSeqCtrlImport=" + UltimoSeqCtrlImport.ToString() + " Erro = " + erro.Message);
        }


        WSLog.saveLOG("ObtemEventosImportacao Fim - retorno=" + ret);

        WSLog.GravaLog(1, "Inicio UltimoSeqCtrlImport=" + UltimoSeqCtrlImport.ToString() + " quantidade=" + qtd_eventos.ToString() + " tempo=" + (Environment.TickCount - tempo).ToString());
        return ret;
    }

    /// <summary>
    /// Returns DBGen.getRI_Lista called with 1 and two empty date strings.
    /// </summary>
    [WebMethod(Description = "ObtemRastreadores_Todos")]
    public string ObtemRastreadores_Todos(string Usuario, string Senha)
    {
        // The interval check precedes the start log, and the credential check comes after it, so
        // rejected credentials still leave a start entry.
        if (!VerificaTempoComando(Usuario, 5))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG(String.Format("ObtemRastreadores_Todos Inicio DH={0}", DateTime.Now));


        string ret = "";

        int id_usuario;


        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        ret = DBGen.getRI_Lista(1, "", "");

        WSLog.saveLOG(String.Format("ObtemRastreadores_Todos Fim DH={0}", DateTime.Now));
        WSLog.GravaLog(2, "Fim");
        return ret;
    }


    /// <summary>
    /// Returns DBGen.getRI_Lista called with 0 and the two date strings as received; DI and DF are
    /// parsed only to validate the format.
    /// </summary>
    [WebMethod(Description = "ObtemRastreadores_Periodo")]
    public string ObtemRastreadores_Periodo(string Usuario, string Senha, string sDI, string sDF)
    {
        if (!VerificaTempoComando(Usuario, 6))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG(String.Format("ObtemRastreadores_Periodo Inicio DH={0}", DateTime.Now));


        string ret = "";
        int id_usuario;
        DateTime DI, DF;

        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        // Both strings must match dd/MM/yyyy exactly, with two-digit day and month and a
        // four-digit year; with a null provider the current culture's date separator stands for
        // the slash. No check is made that the start date precedes the end date.
        if (DateTime.TryParseExact(sDI, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out DI) && DateTime.TryParseExact(sDF, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out DF))
        {
            ret = DBGen.getRI_Lista(0, sDI, sDF);
        }
        else
        {
            // A bad format returns ERR_ followed by XMLGen.ERROR_INVALIDDT instead of going
            // through cRetorno.
            ret = "ERR_" + XMLGen.ERROR_INVALIDDT;

        }

        WSLog.saveLOG(String.Format("ObtemRastreadores_Periodo Fim DH={0}", DateTime.Now));
        WSLog.GravaLog(2, "ObtemRastreadores_Periodo Fim");
        return ret;
    }


    /// <summary>
    /// Reports delivery status and attempt count for a queued command as a teleevento element whose
    /// codmsg is 0 on success, -100 when the id is not found and -1 on error.
    /// </summary>
    [WebMethod(Description = "ObtemStatusComando")]
    public string ObtemStatusComando(string Usuario, string Senha, Int64 idComando)
    {
        if (!VerificaTempoComando(Usuario, 61))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "ObtemStatusComando Inicio");
        WSLog.saveLOG(String.Format("ObtemStatusComando Inicio DH={0}", DateTime.Now));
        int id_usuario;
        // Starts with the -1 shape so every path returns the same element layout.
        string ret = "<teleevento><codmsg>-1</codmsg><msgerro></msgerro><status></status><tentativas></tentativas></teleevento>";
        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        // Column 0 is CallProgress and column 1 is StatusEnvio; the indexes below depend on this
        // select order.
        string sSql = "select top 1 CallProgress, StatusEnvio from ttelecomando where idsequencia=" + idComando.ToString();
        // OSS is built before the try, so a failure in its constructor is not caught here and the
        // finally does not run.
        OSS oss = new OSS(sSql, "dbZalnoNo");
        try
        {
            if (oss.dr.Read() == true)
            {
                // Column 1 fills status and column 0 fills tentativas.
                ret = "<teleevento><codmsg>0</codmsg><msgerro></msgerro><status>" + oss.dr[1].ToString() + "</status><tentativas>" + oss.dr[0].ToString() + "</tentativas></teleevento>";

            }
            else ret = "<teleevento><codmsg>-100</codmsg><msgerro>id nao encontrado</msgerro><status></status><tentativas></tentativas></teleevento>";
        }

        catch (Exception erro)
        {
            // The exception text goes into msgerro with codmsg -1.
            ret = "<teleevento><codmsg>-1</codmsg><msgerro>" + erro.Message + "</msgerro><status></status><tentativas></tentativas></teleevento>";
            WSLog.saveLOG("EnviaComandoSimples Erro = " + erro.Message);
        }
        finally
        {
            oss.Dispose();
        }
        WSLog.saveLOG(String.Format("ObtemStatusComando Fim DH={0}", DateTime.Now));
        WSLog.GravaLog(2, "ObtemStatusComando Fim");
        return ret;
    }

    /// <summary>
    /// Returns the list built by DBGen.getMF_Lista and logs the whole returned XML at the end.
    /// </summary>
    [WebMethod(Description = "ObtemMensagensFormatadas")]
    public string ObtemMensagensFormatadas(string Usuario, string Senha)
    {
        if (!VerificaTempoComando(Usuario, 7))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG(String.Format("ObtemMensagensFormatadas Inicio DH={0}", DateTime.Now));

        string ret = "";

        int id_usuario;


        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        ret = DBGen.getMF_Lista();

        WSLog.saveLOG(String.Format("ObtemMensagensFormatadas Fim DH={0} XML={1}", DateTime.Now, ret));
        WSLog.GravaLog(2, "Fim");
        return ret;
    }

    /// <summary>
    /// Returns the list built by DBGen.getMPD_Lista.
    /// </summary>
    [WebMethod(Description = "ObtemMensagensPreDefinidas")]
    public string ObtemMensagensPreDefinidas(string Usuario, string Senha)
    {
        if (!VerificaTempoComando(Usuario, 8))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG(String.Format("ObtemMensagensPreDefinidas Inicio DH={0}", DateTime.Now));


        string ret = "";

        int id_usuario;


        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        ret = DBGen.getMPD_Lista();

        WSLog.saveLOG(String.Format("ObtemMensagensPreDefinidas Fim DH={0}", DateTime.Now));
        WSLog.GravaLog(2, "Fim");
        return ret;
    }

    #endregion

    #region Metodos para clientes

    #region Internos

    /// <summary>
    /// Accepts only text that long.TryParse reads as a 64-bit integer with its default integer
    /// style, e.g. "12345", " 42 " or "-7"; null and empty text fail. Callers rely on this before
    /// writing idVeiculo unquoted into the spCmdAvulso statement.
    /// </summary>
    private static bool IdValido(string idVeiculo)
    {
        long id;
        return long.TryParse(idVeiculo, out id);
    }

    /// <summary>
    /// Doubles every single quote so the value can sit inside a quoted T-SQL literal, e.g. a'b
    /// becomes a''b; null becomes empty.
    /// </summary>
    private static string SqlTexto(string valor)
    {
        return valor == null ? "" : valor.Replace("'", "''");
    }

    /// <summary>
    /// Rebuilds a comma-separated list for an SQL IN clause: each item keeps only ASCII letters and
    /// digits, empty items are dropped, all-digit items are written bare and the rest in single
    /// quotes. E.g. "12, 3A,x-y,," gives 12,'3A','xy'; null gives an empty string.
    /// </summary>
    private static string FiltraLista(string lista)
    {
        if (lista == null) return "";
        StringBuilder sb = new StringBuilder();
        foreach (string parte in lista.Split(','))
        {
            StringBuilder item = new StringBuilder();
            bool soDigitos = true;
            foreach (char ch in parte)
            {
                if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
                {
                    item.Append(ch);
                    if (ch < '0' || ch > '9') soDigitos = false;
                }
            }
            if (item.Length == 0) continue;
            if (sb.Length > 0) sb.Append(',');
            // An all-digit item whose raw text held a quote is still quoted, e.g. 1'2 becomes
            // '12'.
            if (soDigitos && parte.IndexOf('\'') < 0) sb.Append(item.ToString());
            else sb.Append('\'').Append(item.ToString()).Append('\'');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Queues one command through spCmdAvulso with the given command code, the vehicle, the
    /// MR_ORIGEM setting and the user, passing 'E4,1,0' and an empty last argument. Returns "203"
    /// for an invalid vehicle id or failed call, otherwise cRetorno.MontaRetornoOK with the new
    /// command id.
    /// </summary>
    public string EnviaComandoSimples(string idVeiculo, int idUsuarioMR, string idComando)
    {
        string MR_ORIGEM;
        string comando;
        int ret;
        OSS oss;

        MR_ORIGEM = WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
        if (!IdValido(idVeiculo)) return cRetorno.MontaRetorno("203");
        // Every caller in this class passes a fixed code literal as idComando.
        comando = "execute spCmdAvulso '" + idComando + "', " + idVeiculo + ", '" + MR_ORIGEM + "',  0,  " + idUsuarioMR + ", 'E4,1,0', '' ";
        WSLog.saveLOG("EnviaComandoSimples comando=" + comando);
        // -1 remains when no row comes back or the first column does not parse, and both cases end
        // in 203.
        ret = -1;
        oss = new OSS(comando, "dbZalnoNo");
        try
        {
            if (oss.dr.Read() == true)
            {
                // A non-integer first column makes int.Parse throw; the catch only logs it and ret
                // stays -1.
                ret = int.Parse(oss.dr[0].ToString());
            }

        }
        catch (Exception erro)
        {
            WSLog.saveLOG("EnviaComandoSimples Erro = " + erro.Message);
        }
        finally
        {
            oss.Dispose();
        }
        WSLog.saveLOG("EnviaComandoSimples fim  retorno=" + ret);
        // Zero counts as success: only negative ids map to 203.
        if (ret < 0) return cRetorno.MontaRetorno("203");
        return cRetorno.MontaRetornoOK(ret);
    }

    /// <summary>
    /// Same flow and return codes as EnviaComandoSimples, except the last spCmdAvulso argument is
    /// '72,1,0' instead of empty.
    /// </summary>
    public string EnviaComandoAutorizar(string idVeiculo, int idUsuarioMR, string idComando)
    {
        string MR_ORIGEM;
        string comando;
        int ret;
        OSS oss;

        MR_ORIGEM = WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
        if (!IdValido(idVeiculo)) return cRetorno.MontaRetorno("203");
        comando = "execute spCmdAvulso '" + idComando + "', " + idVeiculo + ", '" + MR_ORIGEM + "',  0,  " + idUsuarioMR.ToString() + ", 'E4,1,0', '72,1,0' ";
        WSLog.saveLOG("EnviaComandoAutorizar comando=" + comando);
        ret = -1;
        oss = new OSS(comando, "dbZalnoNo");
        try
        {
            if (oss.dr.Read() == true)
            {
                ret = int.Parse(oss.dr[0].ToString());
            }

        }
        catch (Exception erro)
        {
            WSLog.saveLOG("EnviaComandoAutorizar Erro = " + erro.Message);
        }
        finally
        {
            oss.Dispose();
        }
        WSLog.saveLOG("EnviaComandoAutorizar fim  retorno=" + ret);
        if (ret < 0) return cRetorno.MontaRetorno("203");
        return cRetorno.MontaRetornoOK(ret);
    }


    /// <summary>
    /// Always sends command code E6; the last argument is 23, the length of tempo and tempo escaped
    /// by SqlTexto, e.g. "30" gives '23,2,30'. Return codes follow EnviaComandoSimples.
    /// </summary>
    public string EnviaComandoLacrarMotor(string idVeiculo, int idUsuarioMR, string tempo)
    {
        string MR_ORIGEM;
        string comando;
        int ret;
        OSS oss;

        MR_ORIGEM = WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
        if (!IdValido(idVeiculo)) return cRetorno.MontaRetorno("203");
        // The length is taken before escaping, which matches the text once SQL reads the doubled
        // quote back: "a'b" gives '23,3,a''b'. A null tempo throws at tempo.Length before any
        // query.
        comando = "execute spCmdAvulso 'E6', " + idVeiculo + ", '" + MR_ORIGEM + "',  0,  " + idUsuarioMR.ToString() + ", 'E4,1,0', '23," + tempo.Length + "," + SqlTexto(tempo) + "' ";
        WSLog.saveLOG("EnviaComandoLacrarMotor comando=" + comando);
        ret = -1;
        oss = new OSS(comando, "dbZalnoNo");
        try
        {
            if (oss.dr.Read() == true)
            {
                ret = int.Parse(oss.dr[0].ToString());
            }

        }
        catch (Exception erro)
        {
            WSLog.saveLOG("EnviaComandoLacrarMotor Erro = " + erro.Message);
        }
        finally
        {
            oss.Dispose();
        }
        WSLog.saveLOG("EnviaComandoLacrarMotor fim  retorno=" + ret);
        if (ret < 0) return cRetorno.MontaRetorno("203");
        return cRetorno.MontaRetornoOK(ret);
    }


    #endregion

    /// <summary>
    /// Queues command code "11" for the vehicle after the usual interval and credential checks.
    /// </summary>
    [WebMethod(Description = "PedePosicaoAvulsa")]
    public string PedePosicaoAvulsa(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 9))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("PedePosicaoAvulsa Inicio  idVeiculo=" + idVeiculo);

        int id_usuario;
        string ret;


        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        // VerficaVeiculo returns an empty string when the vehicle passes; any other text is
        // returned to the caller as is.
        ret = DBGen.VerficaVeiculo(idVeiculo);
        if (ret != "") return ret;


        ret = EnviaComandoSimples(idVeiculo, id_usuario, "11");

        WSLog.GravaLog(2, "Fim");

        return ret;
    }

    /// <summary>
    /// Uppercases the text with the current culture and removes each character not in the allowed
    /// set. E.g. "olá" plus a tab plus "1" becomes "OL1": Á and the tab are not in the set, while a
    /// lowercase ç survives as Ç. A null input throws at ToUpper.
    /// </summary>
    private string Filtra_msg_livre(string str_ini)
    {
        string str_fim, aux;
        int x, y;
        str_fim = str_ini.ToUpper();
        WSLog.saveLOG("Filtra_msg_livre str_ini=" + str_ini);
        for (x = 0; x < str_fim.Length; x++)
        {
            // Logs one entry per character examined, so long messages produce many log lines.
            WSLog.saveLOG("Filtra_msg_livre aux =" + str_fim[x].ToString());
            // The allowed set is space, digits, A to Z, the listed punctuation including the
            // single quote, Ç, backslash and newline.
            aux = " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ!\"#$%&,()'*+-./:;=?Ç><_@\\\n";
            y = aux.IndexOf(str_fim[x]);
            if (y < 0)
            {
                WSLog.saveLOG("y =" + y.ToString());
                str_fim = str_fim.Remove(x, 1); // limpa o caracter invalido
                // After a removal the next character has shifted into position x, so x is stepped
                // back to examine it on the next pass.
                x--;
            }

        }
        WSLog.saveLOG("Filtra_msg_livre aux =" + str_fim);
        return str_fim;
    }

    #region ModoBlink

    /// <summary>
    /// Returns the raw command id from spCmdAvulso, or -1 for an invalid vehicle id or a failed
    /// call, instead of a formatted reply; MensagemLivre turns it into one.
    /// </summary>
    public int EnviaComandoMensagem(string idVeiculo, int idUsuarioMR, string Mensagem, int idMensagem, Boolean ConfirmaLeitura)
    {
        string MR_ORIGEM;
        string comando, str, temp;
        int ret;
        OSS oss;


        temp = Filtra_msg_livre(Mensagem);
        // Uses the filtered text and its length, e.g. "OI" gives #26,2,OI.
        str = "#26," + temp.Length + "," + temp;

        // E.g. ConfirmaLeitura true and idMensagem 75 give 24,1,1#25,2,75#29,1,0.
        temp = "24,1," + (ConfirmaLeitura ? 1 : 0) + "#25," + idMensagem.ToString().Length + "," + idMensagem + "#29,1,0";
        MR_ORIGEM = WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
        // The vehicle check comes after filtering, so a null Mensagem has already thrown inside
        // Filtra_msg_livre.
        if (!IdValido(idVeiculo)) return -1;
        // The message block follows E4,1,0 inside the first quoted argument and goes through
        // SqlTexto because the filtered text may still contain a single quote; temp holds only an
        // integer and fixed text, so it is not escaped.
        comando = "execute spCmdAvulso '13', " + idVeiculo + ", '" + MR_ORIGEM + "',  0,  " + idUsuarioMR.ToString() + ", 'E4,1,0" + SqlTexto(str) + "', '" + temp + "' ";

        WSLog.saveLOG("EnviaComandoMensagem comando=" + comando);
        ret = -1;
        oss = new OSS(comando, "dbZalnoNo");
        try
        {
            if (oss.dr.Read() == true)
            {
                ret = int.Parse(oss.dr[0].ToString());
            }

        }
        catch (Exception erro)
        {
            WSLog.saveLOG("EnviaComandoMensagem Erro = " + erro.Message);
        }
        finally
        {
            oss.Dispose();
        }
        WSLog.saveLOG("EnviaComandoMensagem fim  retorno=" + ret);
        return ret;
    }



    /// <summary>
    /// Queues a free-text message through EnviaComandoMensagem and, when an id comes back, records
    /// it with DBGen.INSERE_MPD_Rec.
    /// </summary>
    [WebMethod(Description = "MensagemLivre")]
    public string MensagemLivre(string Usuario, string Senha, string idVeiculo, string Mensagem, int idMensagem, Boolean ConfirmaLeitura)
    {
        if (!VerificaTempoComando(Usuario, 10))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("MensagemLivre Inicio  idVeiculo=" + idVeiculo);

        int id_usuario;
        string ret;
        int idcomando;


        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        ret = DBGen.VerficaVeiculo(idVeiculo);
        if (ret != "") return ret;


        idcomando = EnviaComandoMensagem(idVeiculo, id_usuario, Mensagem, idMensagem, ConfirmaLeitura);
        // Only positive ids are recorded, and the stored text is the original Mensagem, not the
        // filtered one; an id of 0 is still reported as OK without a record.
        if (idcomando > 0)
        {
            DBGen.INSERE_MPD_Rec(idcomando, Mensagem, (ConfirmaLeitura ? 1 : 0), 0, -1);
        }

        WSLog.GravaLog(2, "Fim");
        // Negative ids map to 203 as in the other command methods.
        if (idcomando < 0) return cRetorno.MontaRetorno("203");
        return cRetorno.MontaRetornoOK(idcomando);
    }
    #endregion

    #region Bloquear / DesbAtMI

    /// <summary>
    /// Queues command code "15" after the usual interval (method number 11), credential and vehicle
    /// checks.
    /// </summary>
    [WebMethod(Description = "BloquearRastreador")]
    public string BloquearRastreador(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 11))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("BloquearRastreador Inicio  idVeiculo=" + idVeiculo);


        int id_usuario;
        string ret;


        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        ret = DBGen.VerficaVeiculo(idVeiculo);
        if (ret != "") return ret;


        ret = EnviaComandoSimples(idVeiculo, id_usuario, "15");

        WSLog.GravaLog(2, "Fim");

        return ret;
    }

    /// <summary>
    /// Queues command code "16" with the same checks, using interval number 12.
    /// </summary>
    [WebMethod(Description = "DesbloquearRastreador")]
    public string DesbloquearRastreador(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 12))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("DesbloquearRastreador Inicio  idVeiculo=" + idVeiculo);


        int id_usuario;
        string ret;


        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        ret = DBGen.VerficaVeiculo(idVeiculo);
        if (ret != "") return ret;


        ret = EnviaComandoSimples(idVeiculo, id_usuario, "16");

        WSLog.GravaLog(2, "Fim");

        return ret;
    }

    /// <summary>
    /// Queues command code "2F" with the same checks, using interval number 13.
    /// </summary>
    [WebMethod(Description = "AtivarModoRastreado")]
    public string AtivarModoRastreado(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 13))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("AtivarModoRastreado Inicio  idVeiculo=" + idVeiculo);

        int id_usuario;
        string ret;


        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        ret = DBGen.VerficaVeiculo(idVeiculo);
        if (ret != "") return ret;


        ret = EnviaComandoSimples(idVeiculo, id_usuario, "2F");

        WSLog.GravaLog(2, "Fim");

        return ret;
    }

    /// <summary>
    /// Queues command code "52" with the same checks, using interval number 14.
    /// </summary>
    [WebMethod(Description = "AtivarModoInterativo")]
    public string AtivarModoInterativo(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 14))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("AtivarModoInterativo Inicio  idVeiculo=" + idVeiculo);

        int id_usuario;
        string ret;

        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        ret = DBGen.VerficaVeiculo(idVeiculo);
        if (ret != "") return ret;


        ret = EnviaComandoSimples(idVeiculo, id_usuario, "52");

        WSLog.GravaLog(2, "Fim");

        return ret;
    }

    /// <summary>
    /// Queues command code "14" with the same checks, using interval number 15.
    /// </summary>
    [WebMethod(Description = "Desativar")]
    public string Desativar(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 15))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("Desativar Inicio  idVeiculo=" + idVeiculo);


        int id_usuario;
        string ret;


        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        ret = DBGen.VerficaVeiculo(idVeiculo);
        if (ret != "") return ret;


        ret = EnviaComandoSimples(idVeiculo, id_usuario, "14");

        WSLog.GravaLog(2, "Inicio");

        return ret;
    }
	
    #endregion
    #region Bip

    /// <summary>
    /// Queues command code "3F" with the same checks, using interval number 16.
    /// </summary>
    [WebMethod(Description = "EnviaBip")]
    public string EnviaBip(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 16))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("EnviaBip Inicio  idVeiculo=" + idVeiculo);


        int id_usuario;
        string ret;


        id_usuario = VerificaUsuario(Usuario, Senha);
        if (id_usuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        ret = DBGen.VerficaVeiculo(idVeiculo);
        if (ret != "") return ret;


        ret = EnviaComandoSimples(idVeiculo, id_usuario, "3F");

        WSLog.GravaLog(2, "Fim");

        return ret;
    }
    #endregion


    #endregion


}
