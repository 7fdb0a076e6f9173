/*
 * Exposes ASMX web methods that send a predefined message command to the terminals listed in an
 * XML payload, list fence, target and route groups and their entries from the database, and
 * transmit fences, targets or routes to one vehicle. Every method runs the same gate first:
 * VerificaTempoComando with its own number (31 to 40), then logging, then VerificaUsuario, where
 * -1 rejects the call. Listing methods read up to 1000 rows through a UtilsRoot.OSS reader on
 * "dbZalnono" and build XML by string concatenation. Failures come back as MontaRetorno codes
 * (-202, -200), as text from DBGen.VerficaVeiculo, or as "ERR_" plus a code.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Web.Services;
using System.Web.Configuration;
using System.Text;

public partial class IASWS : System.Web.Services.WebService
{
    #region Comandos

    /// <summary>
    /// Validates its inputs in order, and the first failure is recorded in sRetOrigem. Later checks
    /// test sRetOrigem.Length == 0, so they only run while no error is set. On any failure the
    /// reply is a MsgPreDef element whose StatusCmd holds that error and which lists no vehicles.
    /// When all checks pass, StatusCmd is "0". One command row is inserted per terminal taken from
    /// sNSXML, and each terminal gets a Veiculo entry with its own status.
    /// </summary>
    [WebMethod(Description = "enviaMensagemPreDefinida")]
    public string enviaMensagemPreDefinida(String Usuario, String Senha,
       string sIDMsgPreDef, string sIDMsg, string sConfRec, string sConfLeit, string sNSXML)
    {
        // Each web method passes its own number to VerificaTempoComando: 31 here and 32 to 40 in
        // the methods below. A false result is logged as a too-short interval between calls and
        // answered with -202.
        if (!VerificaTempoComando(Usuario, 31))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            // The -202 and -200 rejections come back through MontaRetorno, not as a MsgPreDef
            // element, so callers must handle a second reply shape.
            return UtilsRoot.cRetorno.MontaRetorno("-202");
        }

        UtilsRoot.WSLog.GravaLog(2, "Inicio");
        UtilsRoot.WSLog.saveLOG("enviaMensagemPreDefinida Inicio XML NS=" + sNSXML);

        // VerificaUsuario returns -1 for rejected credentials. Any other value is the user id,
        // which is passed to INSERE_Cmd_Avulso for each inserted command.
        int id = VerificaUsuario(Usuario, Senha);
        if (id == -1)
        {
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        string Cmd = "";
        string sStatusCmd = "";
        string sRes = "";
        string sRetOrigem = "";
        // Msg
        string sMsg = "";
        // Defaults to "0" and is replaced only by an "X" entry in the terminal list that
        // getIDTerminal returns.
        string sXMLStatusVeic = "0";
        // DesabilitaGPRS and bModoSleepOn are filled through ref by ObtemDadosEnvioTeleComando
        // inside the terminal loop. They are then read for that same terminal.
        int DesabilitaGPRS = 0;
        bool bModoSleepOn = false;
        int iIDMsgPreDef;

        if (!int.TryParse(sIDMsgPreDef, out iIDMsgPreDef))
        {
            sRetOrigem = "ERR_" + XMLGen.ERROR_INVALIDIDMSGPRE;
        }
        // This runs even when the parse above failed. In that case iIDMsgPreDef is 0, and the error
        // already set in sRetOrigem decides the outcome, not this text.
        string sMPD_Texto = DBGen.getMPD_Texto(iIDMsgPreDef);
        // An empty text for the id means the predefined message is unknown. The check is skipped
        // when the parse above already failed.
        if (sRetOrigem.Length == 0 && sMPD_Texto.Length < 1)
        {
            sRetOrigem = "ERR_" + XMLGen.ERROR_INVALIDIDMSGPRE;
        }

        int tsIDMsg = 0;
        // tsIDMsg is the first message id. It is incremented once per terminal in the loop below.
        if (sRetOrigem.Length == 0 && !int.TryParse(sIDMsg, out tsIDMsg))
        {
            sRetOrigem = "ERR_" + XMLGen.ERROR_INVALIDIDMSGREC;
        }

        // The receipt and read confirmation flags must each be exactly "1" or "0": both are
        // later passed through int.Parse when the receipt row is written.
        if (sRetOrigem.Length == 0 && ((sConfRec != "1" && sConfRec != "0") || (sConfLeit != "1" && sConfLeit != "0")))
        {
            sRetOrigem = "ERR_" + XMLGen.ERROR_INVALIDIDFLGREC;
        }

        // Gets one Veiculo element per terminal, then one per "N" entry from getIDTerminal. It
        // stays empty when validation fails.
        StringBuilder sbStatusVeic = new StringBuilder("");

        if (sRetOrigem.Length == 0)
        {
            // "0" in StatusCmd only means the request passed validation. Each terminal's own
            // outcome is in its Veiculo Status.
            sRetOrigem = "0";

            // Fields are length-prefixed, and the raw string is used rather than the parsed int.
            // For example, sIDMsgPreDef "12" gives "E4,1,0#D5,2,12", and "012" would give
            // "E4,1,0#D5,3,012".
            Cmd = "E4,1,0#D5," + sIDMsgPreDef.Length + "," + sIDMsgPreDef;

            int[] idTerminal = new int[0];
            // The XML is passed through clearXMLFull before it is parsed. getIDTerminal then fills
            // idTerminal through ref and returns a semicolon-separated list of entries that is
            // read after the loop. If it supplies no terminals, the loop does not run and only
            // those entries show up in the reply.
            sNSXML = XMLGen.clearXMLFull(sNSXML);
            string sNSXMLRet = XMLGen.getIDTerminal(sNSXML, ref idTerminal);

            foreach (int terminal in idTerminal)
            {
                // Builds the length-prefixed message fields for one terminal. Example: sConfRec
                // "1", sConfLeit "0", tsIDMsg 41 give "29,1,1#24,1,0#25,2,41".
                sMsg = string.Format("29,{0},{1}#24,{2},{3}#25,{4},{5}",
                    sConfRec.Length, sConfRec, sConfLeit.Length, sConfLeit, tsIDMsg.ToString().Length, tsIDMsg.ToString());

                // The increment happens before the send check, so every terminal uses up one id
                // even if it is skipped. With sIDMsg "41" and three terminals, they get 41, 42 and
                // 43.
                tsIDMsg++;

                // When this returns false, no command is inserted for the terminal. bModoSleepOn, set by
                // the call, decides which error code that terminal reports.
                if (ObtemDadosEnvioTeleComando(UtilsRoot.Constantes.MSG_ConfMacros, terminal, ref DesabilitaGPRS, ref bModoSleepOn))
                {
                    // The returned status string goes into the Veiculo entry as-is and also
                    // decides whether a receipt row is written.
                    sStatusCmd = DBGen.INSERE_Cmd_Avulso(UtilsRoot.Constantes.MSG_MsgPreDefinida, id, terminal, DesabilitaGPRS, Cmd, sMsg);

                    sbStatusVeic.Append(string.Format("<Veiculo><idTerminal>{0}</idTerminal><Status>{1}</Status></Veiculo>", terminal, sStatusCmd));
                    UtilsRoot.WSLog.saveLOG("enviaMensagemPreDefinida sRes=" + sStatusCmd);
                    // A status containing "CMD_" carries the new command id as its second
                    // underscore-separated field. For example, "CMD_123" gives 123. That field
                    // must parse as an int, or int.Parse throws. The receipt row then gets the
                    // message text, the read flag and the receipt flag (in that argument order)
                    // and -1.
                    if (sStatusCmd.IndexOf("CMD_") > -1)
                    {
                        UtilsRoot.WSLog.saveLOG("enviaMensagemPreDefinida vai chamar INSERE_MPD_Rec");
                        DBGen.INSERE_MPD_Rec(int.Parse(sStatusCmd.Split('_')[1]), sMPD_Texto, int.Parse(sConfLeit), int.Parse(sConfRec), -1);
                    }
                }
                else
                {
                    // Code 308 is used when bModoSleepOn was set by ObtemDadosEnvioTeleComando, otherwise
                    // 301. The status has the same shape as a successful entry, so clients parse
                    // both the same way.
                    sbStatusVeic.Append(string.Format("<Veiculo><idTerminal>{0}</idTerminal><Status>{1}</Status></Veiculo>", terminal, ("ERR_" + (bModoSleepOn ? UtilsRoot.Constantes.Erro_XML_Sleep : UtilsRoot.Constantes.Erro_XML_TGPRS))));
                }
            }

            // Entries look like "letter:field:field". "N" entries add a Veiculo with the terminal
            // in the second field and "ERR_" plus the third field as status. An "X" entry sets
            // StatusXMLVeic. For example, "N:15:305;X:2" adds terminal 15 with ERR_305 and sets
            // StatusXMLVeic to 2. Other letters are ignored.
            if (sNSXMLRet.Length > 0)
            {
                String[] sParsedRespTerminal = sNSXMLRet.Split(';');

                foreach (String sParsedResp in sParsedRespTerminal)
                {
                    String[] sParsedResp2 = sParsedResp.Split(':');

                    if (sParsedResp2[0].Equals("N"))
                    {
                        sbStatusVeic.Append(string.Format("<Veiculo><idTerminal>{0}</idTerminal><Status>{1}</Status></Veiculo>", sParsedResp2[1], ("ERR_" + sParsedResp2[2])));

                    }
                    if (sParsedResp2[0].Equals("X")) // X = Erro na estrutura do XML de entrada.
                    {
                        sXMLStatusVeic = sParsedResp2[1];
                    }
                }
            }
        }

        // Reply shape: StatusXMLVeic, then StatusCmd, then all Veiculo entries, in the order they
        // were appended.
        sRes = string.Format("<MsgPreDef><StatusXMLVeic>{0}</StatusXMLVeic><StatusCmd>{1}</StatusCmd>{2}</MsgPreDef>",
                    sXMLStatusVeic, sRetOrigem, sbStatusVeic.ToString());
        UtilsRoot.WSLog.saveLOG("enviaMensagemPreDefinida Final");
        UtilsRoot.WSLog.GravaLog(2, "Fim");

        return sRes;
    }

    #endregion


    #region Alarmes

    /// <summary>
    /// Returns a GrupoCerca element with one NomeGrupo per fence group that has an id above zero,
    /// sorted by name, up to 1000 rows. With no rows the reply is
    /// "&lt;GrupoCerca&gt;&lt;/GrupoCerca&gt;".
    /// </summary>
    [WebMethod(Description = "listarGrupoCercas")]
    public String listarGrupoCercas(String Usuario, String Senha)
    {
        String Retorno = "";

        if (!VerificaTempoComando(Usuario, 32))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-202");
        }

        UtilsRoot.WSLog.GravaLog(2, "Inicio");
        UtilsRoot.WSLog.saveLOG("listarGrupoCercas Inicio");
        int id = VerificaUsuario(Usuario, Senha);
        if (id == -1)
        {
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        // The query takes no caller input; string.Format is given only the literal.
        string sSQLq = string.Format("select top 1000 Nome from dbModRas..tGrupoCerca where IDGrupoCerca > 0 order by Nome");
        UtilsRoot.WSLog.saveLOG(sSQLq);
        // OSS runs the query on the connection named "dbZalnono" and exposes the reader as dr,
        // which the loop below reads row by row.
        UtilsRoot.OSS oSS = new UtilsRoot.OSS(sSQLq, "dbZalnono");
        // If reading fails partway, the exception is logged and the reply is the database error
        // code in place of a partial list.
        try
        {
            Retorno += "<GrupoCerca>";
            while (oSS.dr.Read())
            {
                // Names are copied into the XML as read, with no XML escaping.
                Retorno += "<NomeGrupo>" + oSS.dr["Nome"].ToString() + "</NomeGrupo>";
            }
            Retorno += "</GrupoCerca>";
            oSS.Dispose();
        }
        catch (Exception ex)
        {
            UtilsRoot.WSLog.saveLOG("listarGrupoCercas Erro = " + ex.Message);
            // Replaces everything built so far, so the caller gets either the whole list or only
            // the error code.
            Retorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            oSS.Dispose();
        }

        UtilsRoot.WSLog.saveLOG("listarGrupoCercas Fim  retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(2, "Fim");
        return Retorno;
    }

    /// <summary>
    /// Lists fences with their group name, address fields, geometry (Formato, Tipo, Lado_A, Lado_B)
    /// and entry and exit action flags. A blank or whitespace-only nomeGrupo returns fences from
    /// all groups ordered by group name. Any other value filters on that exact group name and
    /// orders by fence name.
    /// </summary>
    [WebMethod(Description = "listarCercas")]
    public String listarCercas(String Usuario, String Senha, String nomeGrupo)
    {
        String Retorno = "";

        if (!VerificaTempoComando(Usuario, 33))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-202");
        }

        UtilsRoot.WSLog.GravaLog(2, "Inicio");
        UtilsRoot.WSLog.saveLOG("listarCercas Inicio");
        int id = VerificaUsuario(Usuario, Senha);
        if (id == -1)
        {
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        string sSQLq;
        if (nomeGrupo.Trim().Equals(""))
        {
            sSQLq = string.Format("select top 1000 G.Nome AS NomeGrupo, C.IDCerca, C.Nome as NomeCerca, C.Latitude, C.Longitude, isnull(C.Cidade,'') as Cidade , isnull(C.UF,'') as UF, isnull(C.CEP,'') as CEP, isnull(C.Endereco,'') as Endereco, isnull(C.Numero,'') as Numero, isnull(C.Bairro,'') as Bairro, isnull(C.Fone1,'') as Fone1, isnull(C.Fone2,'') as Fone2, isnull(C.Fax,'') as Fax, C.Formato, C.Tipo, C.Lado_A, C.Lado_B, C.EntDeslacreBau, C.EntDeslacreCabine, C.EntDeslacreCarreta, C.EntLibPortas, C.EntDestrava, C.EntLibMov, C.EntLacreBau, C.EntLacreCabine, C.EntLacreCarreta, C.EntAcao, C.SaiLacreBau, C.SaiLacreCabine, C.SaiLacreCarreta, C.SaiAtivaRastreador, C.SaiAcao from dbModRas..tCerca AS C INNER JOIN dbModRas..tGrupoCerca  AS G ON C.IdGrupoCerca = G.IdGrupoCerca  ORDER BY G.Nome", nomeGrupo);
        }
        else
        {
            // Single quotes are doubled so the name stays inside the SQL literal. For example,
            // O'Brien becomes O''Brien.
            sSQLq = string.Format("select top 1000 G.Nome AS NomeGrupo, C.IDCerca, C.Nome as NomeCerca, C.Latitude, C.Longitude, isnull(C.Cidade,'') as Cidade , isnull(C.UF,'') as UF, isnull(C.CEP,'') as CEP, isnull(C.Endereco,'') as Endereco, isnull(C.Numero,'') as Numero, isnull(C.Bairro,'') as Bairro, isnull(C.Fone1,'') as Fone1, isnull(C.Fone2,'') as Fone2, isnull(C.Fax,'') as Fax, C.Formato, C.Tipo, C.Lado_A, C.Lado_B, C.EntDeslacreBau, C.EntDeslacreCabine, C.EntDeslacreCarreta, C.EntLibPortas, C.EntDestrava, C.EntLibMov, C.EntLacreBau, C.EntLacreCabine, C.EntLacreCarreta, C.EntAcao, C.SaiLacreBau, C.SaiLacreCabine, C.SaiLacreCarreta, C.SaiAtivaRastreador, C.SaiAcao from dbModRas..tCerca AS C INNER JOIN dbModRas..tGrupoCerca  AS G ON C.IdGrupoCerca = G.IdGrupoCerca where G.Nome = '{0}' ORDER BY C.Nome", nomeGrupo.Replace("'", "''"));
        }
        UtilsRoot.WSLog.saveLOG(sSQLq);
        UtilsRoot.OSS oSS = new UtilsRoot.OSS(sSQLq, "dbZalnono");
        try
        {
            Retorno += "<GrupoCerca>";
            while (oSS.dr.Read())
            {
                // NomeGrupo is written before every Cerca, not once as a wrapper. A group with
                // three fences produces three NomeGrupo/Cerca pairs, and consumers must pair each
                // NomeGrupo with the Cerca that follows it.
                Retorno += "<NomeGrupo>" + oSS.dr["NomeGrupo"].ToString() + "</NomeGrupo>";
                Retorno += "<Cerca>";
                Retorno += string.Format("<IdCerca>{0}</IdCerca>", oSS.dr["IdCerca"].ToString());
                Retorno += string.Format("<NomeCerca>{0}</NomeCerca>", oSS.dr["NomeCerca"].ToString());
                Retorno += string.Format("<Latitude>{0}</Latitude>", oSS.dr["Latitude"].ToString());
                Retorno += string.Format("<Longitude>{0}</Longitude>", oSS.dr["Longitude"].ToString());
                Retorno += string.Format("<Cidade>{0}</Cidade>", oSS.dr["Cidade"].ToString());
                Retorno += string.Format("<UF>{0}</UF>", oSS.dr["UF"].ToString());
                Retorno += string.Format("<CEP>{0}</CEP>", oSS.dr["CEP"].ToString());
                Retorno += string.Format("<Endereco>{0}</Endereco>", oSS.dr["Endereco"].ToString());
                Retorno += string.Format("<Numero>{0}</Numero>", oSS.dr["Numero"].ToString());
                Retorno += string.Format("<Bairro>{0}</Bairro>", oSS.dr["Bairro"].ToString());
                Retorno += string.Format("<Fone1>{0}</Fone1>", oSS.dr["Fone1"].ToString());
                Retorno += string.Format("<Fone2>{0}</Fone2>", oSS.dr["Fone2"].ToString());
                Retorno += string.Format("<Fax>{0}</Fax>", oSS.dr["Fax"].ToString());
                Retorno += string.Format("<Formato>{0}</Formato>", oSS.dr["Formato"].ToString());

                // Some XML tag names differ from the column names: Tipo becomes TipoCerca, Lado_A
                // becomes LadoA, and EntAcao and SaiAcao become EntradaExcecao and SaidaExcecao.
                Retorno += string.Format("<TipoCerca>{0}</TipoCerca>", oSS.dr["Tipo"].ToString());
                Retorno += string.Format("<LadoA>{0}</LadoA>", oSS.dr["Lado_A"].ToString());
                Retorno += string.Format("<LadoB>{0}</LadoB>", oSS.dr["Lado_B"].ToString());

                Retorno += string.Format("<EntradaDeslacreBau>{0}</EntradaDeslacreBau>", oSS.dr["EntDeslacreBau"].ToString());
                Retorno += string.Format("<EntradaDeslacreCabine>{0}</EntradaDeslacreCabine>", oSS.dr["EntDeslacreCabine"].ToString());
                Retorno += string.Format("<EntradaDeslacreCarreta>{0}</EntradaDeslacreCarreta>", oSS.dr["EntDeslacreCarreta"].ToString());
                Retorno += string.Format("<EntradaLiberacaoPortas>{0}</EntradaLiberacaoPortas>", oSS.dr["EntLibPortas"].ToString());
                Retorno += string.Format("<EntradaDestrava>{0}</EntradaDestrava>", oSS.dr["EntDestrava"].ToString());
                Retorno += string.Format("<EntradaLiberacaoMovimento>{0}</EntradaLiberacaoMovimento>", oSS.dr["EntLibMov"].ToString());
                Retorno += string.Format("<EntradaLacreBau>{0}</EntradaLacreBau>", oSS.dr["EntLacreBau"].ToString());
                Retorno += string.Format("<EntradaLacreCabine>{0}</EntradaLacreCabine>", oSS.dr["EntLacreCabine"].ToString());
                Retorno += string.Format("<EntradaLacreCarreta>{0}</EntradaLacreCarreta>", oSS.dr["EntLacreCarreta"].ToString());
                Retorno += string.Format("<EntradaExcecao>{0}</EntradaExcecao>", oSS.dr["EntAcao"].ToString());
                Retorno += string.Format("<SaidaLacreBau>{0}</SaidaLacreBau>", oSS.dr["SaiLacreBau"].ToString());
                Retorno += string.Format("<SaidaLacreCabine>{0}</SaidaLacreCabine>", oSS.dr["SaiLacreCabine"].ToString());
                Retorno += string.Format("<SaidaLacreCarreta>{0}</SaidaLacreCarreta>", oSS.dr["SaiLacreCarreta"].ToString());
                Retorno += string.Format("<SaidaAtivarRastreador>{0}</SaidaAtivarRastreador>", oSS.dr["SaiAtivaRastreador"].ToString());
                Retorno += string.Format("<SaidaExcecao>{0}</SaidaExcecao>", oSS.dr["SaiAcao"].ToString());
                Retorno += "</Cerca>";
            }
            Retorno += "</GrupoCerca>";
            oSS.Dispose();
        }
        catch (Exception ex)
        {
            UtilsRoot.WSLog.saveLOG("listarCercas Erro = " + ex.Message);
            Retorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            oSS.Dispose();
        }
        UtilsRoot.WSLog.saveLOG("listarCercas Fim  retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(2, "Fim");
        return Retorno;
    }

    /// <summary>
    /// Asks DBGen to transmit fences to one vehicle after the interval, credential and vehicle
    /// checks. It returns DBGen's result text, or the database error code if the call throws.
    /// </summary>
    [WebMethod(Description = "transmitirCerca")]
    public String transmitirCerca(String Usuario, String Senha, String idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 34))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-202");
        }

        UtilsRoot.WSLog.GravaLog(2, "Inicio");
        // IDUSUARIO and MR_ORIGEM must both exist in appSettings, and IDUSUARIO must be numeric.
        // These reads run before the credential check, and a failure throws out of the method.
        int idUser = int.Parse(System.Web.Configuration.WebConfigurationManager.AppSettings["IDUSUARIO"].ToString());
        string Origem = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
        // Passed to DBGen as the automatic-command flag; 0 here for calls made through this
        // method.
        int iCmdAutomatico = 0;

        UtilsRoot.WSLog.saveLOG("transmitirCerca Inicio  idVeiculo=" + idVeiculo);
        int id = VerificaUsuario(Usuario, Senha);
        if (id == -1)
        {
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        // An empty string means the vehicle id was accepted. Any other text is returned to the
        // caller as-is, and nothing is transmitted.
        String verificaVeiculo = DBGen.VerficaVeiculo(idVeiculo);
        if (verificaVeiculo != "")
        {
            return verificaVeiculo;
        }

        string Retorno = "";
        // If the transmission throws, the error is logged and the caller gets the database error
        // code.
        try
        {
            // The user id from VerificaUsuario and the configured origin are passed along with the
            // vehicle id.
            Retorno = DBGen.transmitirCerca(idVeiculo, Origem, iCmdAutomatico, id);
        }
        catch (Exception Erro)
        {
            UtilsRoot.WSLog.saveLOG("transmitirCerca Erro = " + Erro.Message);
            Retorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }

        UtilsRoot.WSLog.saveLOG("transmitirCerca fim  retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(2, "Fim");
        return Retorno;
    }
    
    /// <summary>
    /// Follows the same steps as transmitirCerca. It also forwards tipoAlvos, persistencia and
    /// EmSobreposicao to DBGen.transmitirAlvo with no range checks here, so their validity depends
    /// on that call.
    /// </summary>
    [WebMethod(Description = "transmitirAlvo")]
    public String transmitirAlvo(String Usuario, String Senha, String idVeiculo, Int32 tipoAlvos, Int32 persistencia, Int32 EmSobreposicao)
    {
        if (!VerificaTempoComando(Usuario, 35))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-202");
        }

        UtilsRoot.WSLog.GravaLog(2, "Inicio");
        // Same appSettings requirement as in transmitirCerca: a missing or non-numeric IDUSUARIO
        // throws before the user is checked.
        int idUser = int.Parse(System.Web.Configuration.WebConfigurationManager.AppSettings["IDUSUARIO"].ToString());
        string Origem = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
        int iCmdAutomatico = 0;

        UtilsRoot.WSLog.saveLOG("transmitirAlvo Inicio  idVeiculo=" + idVeiculo);
        int id = VerificaUsuario(Usuario, Senha);
        if (id == -1)
        {
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        // A non-empty result from the vehicle check ends the call with that text.
        String verificaVeiculo = DBGen.VerficaVeiculo(idVeiculo);
        if (verificaVeiculo != "")
        {
            return verificaVeiculo;
        }

        string Retorno = "";
        try
        {
            // Any exception from the transmission becomes the database error code instead of
            // escaping to the SOAP caller.
            Retorno = DBGen.transmitirAlvo(idVeiculo, Origem, iCmdAutomatico, id, tipoAlvos, persistencia, EmSobreposicao);
        }
        catch (Exception Erro)
        {
            UtilsRoot.WSLog.saveLOG("transmitirAlvo Erro = " + Erro.Message);
            Retorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }

        UtilsRoot.WSLog.saveLOG("transmitirAlvo fim  retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(2, "Fim");
        return Retorno;
    }

    /// <summary>
    /// Follows the same steps as transmitirCerca, but sends routes through DBGen.transmitirRota for
    /// the given vehicle.
    /// </summary>
    [WebMethod(Description = "transmitirRota")]
    public String transmitirRota(String Usuario, String Senha, String idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 36))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-202");
        }

        UtilsRoot.WSLog.GravaLog(2, "Inicio");
        // Same appSettings requirement as the other transmit methods.
        int idUser = int.Parse(System.Web.Configuration.WebConfigurationManager.AppSettings["IDUSUARIO"].ToString());
        string Origem = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
        int iCmdAutomatico = 0;

        UtilsRoot.WSLog.saveLOG("transmitirRota Inicio  idVeiculo=" + idVeiculo);
        int id = VerificaUsuario(Usuario, Senha);
        if (id == -1)
        {
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        String verificaVeiculo = DBGen.VerficaVeiculo(idVeiculo);
        if (verificaVeiculo != "")
        {
            return verificaVeiculo;
        }

        string Retorno = "";
        try
        {
            // Only the vehicle id, origin, automatic flag and user id are passed; the route to
            // send is not chosen by this method.
            Retorno = DBGen.transmitirRota(idVeiculo, Origem, iCmdAutomatico, id);
        }
        catch (Exception Erro)
        {
            UtilsRoot.WSLog.saveLOG("transmitirRota Erro = " + Erro.Message);
            Retorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }

        UtilsRoot.WSLog.saveLOG("transmitirRota fim  retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(2, "Fim");
        return Retorno;
    }

    /// <summary>
    /// Returns a GrupoAlvo element with the names of target groups whose IDGrupo is above zero,
    /// ordered by name and capped at 1000.
    /// </summary>
    [WebMethod(Description = "listarGrupoAlvos")]
    public String listarGrupoAlvos(String Usuario, String Senha)
    {
        if (!VerificaTempoComando(Usuario, 37))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-202");
        }

        UtilsRoot.WSLog.GravaLog(2, "Inicio");
        String Retorno = "";
        UtilsRoot.WSLog.saveLOG("listarGrupoAlvos Inicio");
        int id = VerificaUsuario(Usuario, Senha);
        if (id == -1)
        {
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        string sSQLq = string.Format("select top 1000 Nome_Grupo from dbModRas..tGrupo where IDGrupo > 0 order by Nome_Grupo");
        UtilsRoot.WSLog.saveLOG(sSQLq);
        UtilsRoot.OSS oSS = new UtilsRoot.OSS(sSQLq, "dbZalnono");
        try
        {
            Retorno += "<GrupoAlvo>";
            while (oSS.dr.Read())
            {
                // Reads the Nome_Grupo column and writes it under the tag NomeGrupo.
                Retorno += "<NomeGrupo>" + oSS.dr["Nome_Grupo"].ToString() + "</NomeGrupo>";
            }
            Retorno += "</GrupoAlvo>";
            oSS.Dispose();
        }
        catch (Exception ex)
        {
            UtilsRoot.WSLog.saveLOG("listarGrupoAlvos Erro = " + ex.Message);
            Retorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            oSS.Dispose();
        }

        UtilsRoot.WSLog.saveLOG("listarGrupoAlvos Fim  retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(2, "Fim");
        return Retorno;
    }

    /// <summary>
    /// Lists targets with address, contact and per-target settings, each preceded by its group
    /// name. A blank nomeGrupo returns all groups, and any other value filters on the exact group
    /// name. Both queries order only by group id, so the order of targets within a group is not
    /// fixed by the query.
    /// </summary>
    [WebMethod(Description = "listarAlvos")]
    public String listarAlvos(String Usuario, String Senha, String nomeGrupo)
    {
        if (!VerificaTempoComando(Usuario, 38))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-202");
        }

        UtilsRoot.WSLog.GravaLog(2, "Inicio");
        String Retorno = "";
        UtilsRoot.WSLog.saveLOG("listarAlvos Inicio");
        int id = VerificaUsuario(Usuario, Senha);
        if (id == -1)
        {
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        string sSQLq;
        if (nomeGrupo.Trim().Equals(""))
        {
            sSQLq = string.Format("SELECT top 1000 G.Nome_Grupo AS NomeGrupo, C.IdAlvo, C.Nome_Alvo AS NomeAlvo, C.Lat_Alvo as Latitude, C.Lon_Alvo as Longitude, isnull(cid_alvo,'') as Cidade, isnull(UF_Alvo,'') as UF, isnull(CEP_Alvo,'') as CEP, isnull(End_Alvo,'') as Endereco, isnull(Num_Alvo,'') as Numero, isnull(Bairro_Alvo,'') as Bairro, isnull(Fone1_Alvo,'') as Fone1, isnull(Fone2_Alvo,'') as Fone2, isnull(Fax_Alvo,'') as Fax, isnull(Email_Alvo,'') as Email, Nabert_Alvo, Tabert_Alvo, Deseng_Alvo, Tmanobra_Alvo, Dmanobra_Alvo, PManobra, PAbertBau, Tolerancia_Alvo FROM dbModRas..tAlvo AS C INNER JOIN dbModRas..tGrupo  AS G ON C.IdGrupo  = G.IdGrupo ORDER BY G.IdGrupo");
        }
        else
        {
            // Quotes in the group name are doubled before it is placed in the SQL literal, as in
            // listarCercas.
            sSQLq = string.Format("SELECT top 1000 G.Nome_Grupo AS NomeGrupo, C.IdAlvo, C.Nome_Alvo AS NomeAlvo, C.Lat_Alvo as Latitude, C.Lon_Alvo as Longitude, isnull(cid_alvo,'') as Cidade, isnull(UF_Alvo,'') as UF, isnull(CEP_Alvo,'') as CEP, isnull(End_Alvo,'') as Endereco, isnull(Num_Alvo,'') as Numero, isnull(Bairro_Alvo,'') as Bairro, isnull(Fone1_Alvo,'') as Fone1, isnull(Fone2_Alvo,'') as Fone2, isnull(Fax_Alvo,'') as Fax, isnull(Email_Alvo,'') as Email, Nabert_Alvo, Tabert_Alvo, Deseng_Alvo, Tmanobra_Alvo, Dmanobra_Alvo, PManobra, PAbertBau, Tolerancia_Alvo FROM dbModRas..tAlvo AS C INNER JOIN dbModRas..tGrupo  AS G ON C.IdGrupo  = G.IdGrupo WHERE G.Nome_Grupo = '{0}' ORDER BY G.IdGrupo", nomeGrupo.Replace("'", "''"));
        }
        UtilsRoot.WSLog.saveLOG(sSQLq);
        UtilsRoot.OSS oSS = new UtilsRoot.OSS(sSQLq, "dbZalnono");
        try
        {
            Retorno += "<GrupoAlvo>";
            while (oSS.dr.Read())
            {
                // As in listarCercas, the group name repeats before each Alvo rather than
                // enclosing the group's targets.
                Retorno += "<NomeGrupo>" + oSS.dr["NomeGrupo"].ToString() + "</NomeGrupo>";
                Retorno += "<Alvo>";
                Retorno += string.Format("<IdAlvo>{0}</IdAlvo>", oSS.dr["IdAlvo"].ToString());
                Retorno += string.Format("<NomeAlvo>{0}</NomeAlvo>", oSS.dr["NomeAlvo"].ToString());
                Retorno += string.Format("<Latitude>{0}</Latitude>", oSS.dr["Latitude"].ToString());
                Retorno += string.Format("<Longitude>{0}</Longitude>", oSS.dr["Longitude"].ToString());
                Retorno += string.Format("<Cidade>{0}</Cidade>", oSS.dr["Cidade"].ToString());
                Retorno += string.Format("<UF>{0}</UF>", oSS.dr["UF"].ToString());
                Retorno += string.Format("<CEP>{0}</CEP>", oSS.dr["CEP"].ToString());
                Retorno += string.Format("<Endereco>{0}</Endereco>", oSS.dr["Endereco"].ToString());
                Retorno += string.Format("<Numero>{0}</Numero>", oSS.dr["Numero"].ToString());
                Retorno += string.Format("<Bairro>{0}</Bairro>", oSS.dr["Bairro"].ToString());
                Retorno += string.Format("<Fone1>{0}</Fone1>", oSS.dr["Fone1"].ToString());
                Retorno += string.Format("<Fone2>{0}</Fone2>", oSS.dr["Fone2"].ToString());
                Retorno += string.Format("<Fax>{0}</Fax>", oSS.dr["Fax"].ToString());
                Retorno += string.Format("<Email>{0}</Email>", oSS.dr["Email"].ToString());

                // These settings keep their database column names as XML tags. Tolerancia_Alvo is
                // written before PAbertBau and PManobra, which is not the order of the select
                // list.
                Retorno += string.Format("<Nabert_Alvo>{0}</Nabert_Alvo>", oSS.dr["Nabert_Alvo"].ToString());
                Retorno += string.Format("<Tabert_Alvo>{0}</Tabert_Alvo>", oSS.dr["Tabert_Alvo"].ToString());
                Retorno += string.Format("<Deseng_Alvo>{0}</Deseng_Alvo>", oSS.dr["Deseng_Alvo"].ToString());
                Retorno += string.Format("<Tmanobra_Alvo>{0}</Tmanobra_Alvo>", oSS.dr["Tmanobra_Alvo"].ToString());
                Retorno += string.Format("<Dmanobra_Alvo>{0}</Dmanobra_Alvo>", oSS.dr["Dmanobra_Alvo"].ToString());
                Retorno += string.Format("<Tolerancia_Alvo>{0}</Tolerancia_Alvo>", oSS.dr["Tolerancia_Alvo"].ToString());
                Retorno += string.Format("<PAbertBau>{0}</PAbertBau>", oSS.dr["PAbertBau"].ToString());
                Retorno += string.Format("<PManobra>{0}</PManobra>", oSS.dr["PManobra"].ToString());

                Retorno += "</Alvo>";
            }
            Retorno += "</GrupoAlvo>";
            oSS.Dispose();
        }
        catch (Exception ex)
        {
            UtilsRoot.WSLog.saveLOG("listarAlvos Erro = " + ex.Message);
            Retorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            oSS.Dispose();
        }
        UtilsRoot.WSLog.saveLOG("listarAlvos Fim  retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(2, "Fim");
        return Retorno;
    }

    /// <summary>
    /// Returns a GrupoRota element with the route group names whose id is above zero, ordered by
    /// name, up to 1000.
    /// </summary>
    [WebMethod(Description = "listarGrupoRotas")]
    public String listarGrupoRotas(String Usuario, String Senha)
    {
        if (!VerificaTempoComando(Usuario, 39))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-202");
        }

        UtilsRoot.WSLog.GravaLog(2, "Inicio");
        String Retorno = "";
        UtilsRoot.WSLog.saveLOG("listarGrupoRotas Inicio");
        int id = VerificaUsuario(Usuario, Senha);
        if (id == -1)
        {
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        // Nome is aliased to Nome_Grupo so the reader lookup below can use the same column name as
        // listarGrupoAlvos.
        string sSQLq = string.Format("select top 1000 Nome as Nome_Grupo from dbModRas..tGrupoRota where IDGrupoRota > 0 order by Nome");
        UtilsRoot.WSLog.saveLOG(sSQLq);
        UtilsRoot.OSS oSS = new UtilsRoot.OSS(sSQLq, "dbZalnono");
        try
        {
            Retorno += "<GrupoRota>";
            while (oSS.dr.Read())
            {
                Retorno += "<NomeGrupo>" + oSS.dr["Nome_Grupo"].ToString() + "</NomeGrupo>";
            }
            Retorno += "</GrupoRota>";
            oSS.Dispose();
        }
        catch (Exception ex)
        {
            UtilsRoot.WSLog.saveLOG("listarGrupoRotas Erro = " + ex.Message);
            Retorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            oSS.Dispose();
        }

        UtilsRoot.WSLog.saveLOG("listarGrupoRotas Fim  retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(2, "Fim");
        return Retorno;
    }

    /// <summary>
    /// Lists routes with their tolerance and points, each preceded by its group name. A blank
    /// nomeGrupo returns every route with no ORDER BY, so row order is whatever the database
    /// returns. A named group is filtered by exact name and ordered by group id, then route name.
    /// </summary>
    [WebMethod(Description = "listarRotas")]
    public String listarRotas(String Usuario, String Senha, String nomeGrupo)
    {
        if (!VerificaTempoComando(Usuario, 40))
        {
            UtilsRoot.WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return UtilsRoot.cRetorno.MontaRetorno("-202");
        }

        UtilsRoot.WSLog.GravaLog(2, "Inicio");
        String Retorno = "";
        UtilsRoot.WSLog.saveLOG("listarRotas Inicio");
        int id = VerificaUsuario(Usuario, Senha);
        if (id == -1)
        {
            return UtilsRoot.cRetorno.MontaRetorno("-200");
        }

        string sSQLq;
        if (nomeGrupo.Trim().Equals(""))
        {
            sSQLq = string.Format("SELECT top 1000 G.Nome AS NomeGrupo, C.IdRota, C.Nome as NomeRota, C.Tolerancia from dbModRas..tRota as C inner join dbModRas..tGrupoRota AS G on C.IdGrupoRota = G.idGrupoRota");
        }
        else
        {
            // Quotes in the group name are doubled before it is placed in the SQL literal.
            sSQLq = string.Format("SELECT top 1000 G.Nome AS NomeGrupo, C.IdRota, C.Nome as NomeRota, C.Tolerancia from dbModRas..tRota as C inner join dbModRas..tGrupoRota AS G on C.IdGrupoRota = G.idGrupoRota WHERE G.Nome = '{0}' ORDER BY G.idGrupoRota, C.Nome", nomeGrupo.Replace("'", "''"));
        }
        UtilsRoot.WSLog.saveLOG(sSQLq);
        UtilsRoot.OSS oSS = new UtilsRoot.OSS(sSQLq, "dbZalnono");
        try
        {
            Retorno += "<GrupoRota>";
            while (oSS.dr.Read())
            {
                // As in the other listings, a NomeGrupo precedes every Rota, so one group with
                // several routes repeats its name.
                Retorno += "<NomeGrupo>" + oSS.dr["NomeGrupo"].ToString() + "</NomeGrupo>";
                Retorno += "<Rota>";
                Retorno += string.Format("<IdRota>{0}</IdRota>", oSS.dr["IdRota"].ToString());
                Retorno += string.Format("<NomeRota>{0}</NomeRota>", oSS.dr["NomeRota"].ToString());
                Retorno += string.Format("<Tolerancia>{0}</Tolerancia>", oSS.dr["Tolerancia"].ToString());
                // A separate query fetches each route's points while this reader is still open, so
                // the work grows with the number of routes, up to 1000. IdRota must parse as an
                // int. If it does not, or the points can't be read, the exception ends the loop
                // and the database error code is returned.
                Retorno += obterPontosRota(int.Parse(oSS.dr["IdRota"].ToString()));
                Retorno += "</Rota>";
            }
            Retorno += "</GrupoRota>";
            oSS.Dispose();
        }
        catch (Exception ex)
        {
            UtilsRoot.WSLog.saveLOG("listarRotas Erro = " + ex.Message);
            // Any failure, including one inside a route's point query, discards the whole partial
            // list and returns only the error code.
            Retorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            oSS.Dispose();
        }

        UtilsRoot.WSLog.saveLOG("listarRotas Fim  retorno=" + Retorno);
        UtilsRoot.WSLog.GravaLog(2, "Fim");
        return Retorno;
    }

    #endregion
}
