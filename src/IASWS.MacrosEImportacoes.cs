/*
 * Exposes SOAP web methods that set up formatted-message macros for tracker terminals, import
 * fences, targets and routes through stored procedures, and list and transmit operation profiles.
 * Each public web method follows the same order: a call-interval check through
 * VerificaTempoComando, then a credential check through VerificaUsuario, and only then the
 * database work and the building of an XML-like response string. The two macro methods clear
 * temporary rows for each terminal, insert macro rows, and then ask ObtemDadosEnvioTeleComando
 * whether a command may be queued for each terminal. ObtemDadosEnvioTeleComando relies on
 * ObtemDetalhesRastreador and the two Iridium model/version checks. Operation listings pass names
 * through NormatizaTag, and Operacao_Transmitir runs spTransItemOperacao once per pending item
 * row.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using UtilsRoot;

public partial class IASWS : System.Web.Services.WebService{

    /// <summary>
    /// Builds one string by concatenating a PontoRota element, holding Latitude and Longitude, for
    /// each row of the route's points. If the route has no points it returns an empty string.
    /// </summary>
    string obterPontosRota(int idRota)
    {
        WSLog.saveLOG("obterPontosRota inicio");
        string sQuery = string.Format("select Latitude, Longitude from dbIxrivex..tPontoRota where IDRota = {0}", idRota);
        WSLog.saveLOG(sQuery);
        OSS ossConn = new OSS(sQuery, "dbZalnono");
        String Pontos = "";
        try
        {            
            // Rows are appended in reader order. For example, two rows give
            // "<PontoRota><Latitude>a</Latitude><Longitude>b</Longitude></PontoRota>" twice, with
            // no enclosing root element.
            while (ossConn.dr.Read())
            {
                Pontos += "<PontoRota>";
                Pontos += "<Latitude>" + ossConn.dr["Latitude"].ToString() + "</Latitude>";
                Pontos += "<Longitude>" + ossConn.dr["Longitude"].ToString() + "</Longitude>";
                Pontos += "</PontoRota>";
             }            
        }
        catch (Exception e)
        {
            WSLog.saveLOG("obterPontosRota Erro = " + e.Message);
            // After logging, the exception is rethrown, so the caller sees the read failure. The
            // finally block still disposes the connection.
            throw;
        }
        finally
        {
            ossConn.Dispose();
        }

        WSLog.saveLOG("obterPontosRota fim");

        return Pontos;
    }

    
    /// <summary>
    /// Registers formatted-message macros for the terminals listed in sNSXML and queues a
    /// configuration command for each of them. The response is a MsgFmt element holding the vehicle
    /// and message status codes plus one Veiculo element per terminal.
    /// </summary>
    [WebMethod(Description = "configuraMensagemFormatada")]
    public string configuraMensagemFormatada( string Usuario, string Senha,
                                     string sNSXML, string sNroSeqMacro, string sNomeGrupo, 
                                     string sTE, string sTC, string Terminal, string sMFCamposXML
                                    )
    {
        // The interval check runs before authentication, so a rejected call returns -202 without
        // checking the credentials.
        if (!VerificaTempoComando(Usuario, 41))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("configuraMensagemFormatada Inicio XML NS=[" + sNSXML +  "] XML Campos=[" + sMFCamposXML + "]");

        // VerificaUsuario returns -1 for rejected credentials, and in that case nothing is written
        // to the database.
        int idUsuarioMR=VerificaUsuario(Usuario, Senha);

        if (idUsuarioMR == -1)
        {
                return cRetorno.MontaRetorno("-200");
        }
        else
        {
            // Both XML inputs are cleaned before parsing, and the logs above hold the raw,
            // uncleaned text.
            sNSXML = XMLGen.clearXMLFull(sNSXML);
            sMFCamposXML = XMLGen.clearXMLFull(sMFCamposXML);
            // Int32.Parse throws if IDUSUARIO is missing or not numeric, and a missing key also
            // makes ToString throw, so both settings must be present.
            int idPrinc = Int32.Parse(System.Web.Configuration.WebConfigurationManager.AppSettings["IDUSUARIO"].ToString());
            string pOrigem = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
            string p_Erro = "";            
            string strErros = "";
            string p_StatusXMLVeic = "0";
            string p_StatusXMLMsg = "0";
            int patternID = 0;
            int[] arrIDs =new int[0];
            MsgFmtCampos[] vFCampos = new MsgFmtCampos[0];
            StringBuilder sbStatus=new StringBuilder("");
            
            // Pega no XML os IDTerminais para a macro e grupo
            strErros = XMLGen.getIDTerminal(sNSXML, ref arrIDs);

            // arrIDs now holds the terminals parsed from sNSXML, and strErros holds the entries
            // that could not be used. patternID is the group id looked up by name, and it is used
            // both in each header name and as a header column.
            patternID=DBGen.Obtem_Id_Grupo_MF_IASTURBO(sNomeGrupo);
            // apaga tabelas temporarias
            foreach (int rID in arrIDs)
            {
                // Earlier temporary macro rows for each terminal are deleted before any insert, so
                // a repeated call starts from a clean set.
                DBGen.Apaga_Grupo_MF_NS(rID);
            }

            // Fills vFCampos from the fields XML. A non-empty return is a parse error that skips
            // all inserts and selects the error response below.
            p_Erro = XMLGen.getMF_Campos(sMFCamposXML, ref vFCampos);


            // Veic por veic...
            int ID = 0;
            if (p_Erro.Length == 0)
            {
                int iSeqMacro=0;
                string theName="";

                // Fields must arrive grouped by sNomeMacro. Each change of name opens a new header
                // and restarts the field sequence at 1, so a macro name that reappears after a
                // different one gets a second header.
                foreach (MsgFmtCampos aCampo in vFCampos)
                {
                    // se mudou a macro, insere novo cabeçalho
                    if (theName != aCampo.sNomeMacro)
                    {
                        theName = aCampo.sNomeMacro;
                        // cria cabecalho da MF
                        iSeqMacro=0;
                        // Terminal, sTE and sTC go through Int32.Parse here, so a non-numeric
                        // value throws out of the web method after the temporary rows are already
                        // deleted.
                        DBGen.INSERE_MF(aCampo.idMacro, 0, aCampo.sNomeMacro + "-" + patternID.ToString(),
                                Int32.Parse(Terminal), patternID, 0, aCampo.idMacro, Int32.Parse(sTE), Int32.Parse(sTC));
                        foreach (int rID in arrIDs)
                        {
                            // ID keeps counting across all macros instead of restarting per
                            // header. With two macros and three terminals, the link rows get IDs 1
                            // to 6.
                            ID++;
                            DBGen.INSERE_MF_RI(aCampo.idMacro, rID, ID);
                        }
                    }
                    // cria body da MF
                    iSeqMacro++;
                    // iSeqMacro numbers the fields inside the current macro as 1, 2, 3 and so on,
                    // in the order they appear in the XML.
                    DBGen.INSERE_MF_Campo(aCampo.idMacro, iSeqMacro, aCampo.idMacro, aCampo.sNome, aCampo.iTipo,
                                            aCampo.iTam, aCampo.iLin, aCampo.iCol, aCampo.iPosEd, aCampo.iObrig, 0, 0);

                }

                // One Veiculo element is produced for each valid terminal, whether or not a
                // command could be queued for it.
                foreach (int rID in arrIDs)
                {
                    bool bModoSleepOn = false;
                    int DesabilitaGPRS = 0;
                    // The method resets and then fills DesabilitaGPRS and bModoSleepOn. When it
                    // returns true, the status written is whatever INSERE_MF_Cmd returns, and this
                    // method passes idPrinc from configuration as the user id.
                    if (ObtemDadosEnvioTeleComando(Constantes.MSG_ConfMacros, rID, ref DesabilitaGPRS, ref bModoSleepOn))
                    {
                        sbStatus.Append(String.Format("<Veiculo><idTerminal>{0}</idTerminal><Status>{1}</Status></Veiculo>",
                                                        rID,
                                                        DBGen.INSERE_MF_Cmd(
                                                            0, rID, pOrigem, 
                                                            DesabilitaGPRS, idPrinc, 0)));
                    }
                    else
                    {
                        // A refused terminal gets ERR_ followed by the sleep code when the tracker
                        // is in economy mode, and by the GPRS code otherwise.
                        sbStatus.Append(String.Format("<Veiculo><idTerminal>{0}</idTerminal><Status>{1}</Status></Veiculo>",
                                                        rID,
                                                        "ERR_" + (bModoSleepOn ? Constantes.Erro_XML_Sleep : Constantes.Erro_XML_TGPRS)));
                    }
                }

                // adiciona os erros de veic invalido
                if (strErros.Length > 0)
                {
                    // strErros is a list of entries separated by ';', each with fields separated
                    // by ':'. For "N:123:5;X:2", terminal 123 is reported as ERR_5 and
                    // StatusXMLVeic becomes "2". Entries with any other prefix, including an empty
                    // trailing one, are ignored.
                    string[] vErros = strErros.Split(';');
                    foreach (string vErr in vErros)
                    {
                        string[] vTags = vErr.Split(':');
                        if (vTags[0].Equals("N"))
                        {
                            sbStatus.Append(String.Format("<Veiculo><idTerminal>{0}</idTerminal><Status>{1}</Status></Veiculo>",
                                                                vTags[1], "ERR_" + vTags[2]));
                        }

                        if (vTags[0].Equals("X"))
                        {
                            p_StatusXMLVeic = vTags[1];
                        }
                        
                    }
                }
            }


            // Concatena os retornos...
            if (p_Erro.Length > 0)
            {
                // On a parse error the vehicle status is ERROR_NOTEVALUATED, the message status
                // carries the parse error text, and no Veiculo elements are included.
                p_Erro = String.Format("<MsgFmt><StatusXMLVeic>{0}</StatusXMLVeic><StatusXMLMsg>{1}</StatusXMLMsg>{2}</MsgFmt>",
                                            XMLGen.ERROR_NOTEVALUATED, p_Erro, "");
            }
            else
            {
                // On success both statuses stay "0" unless an X entry set the vehicle status, and
                // all Veiculo elements follow, valid terminals first and rejected ones after.
                p_Erro = String.Format("<MsgFmt><StatusXMLVeic>{0}</StatusXMLVeic><StatusXMLMsg>{1}</StatusXMLMsg>{2}</MsgFmt>",
                                            p_StatusXMLVeic, p_StatusXMLMsg, sbStatus.ToString());
            } 
            
            
            
            
            WSLog.saveLOG("configuraMensagemFormatada fim  retorno=" + p_Erro);
            WSLog.GravaLog(2, "Fim");
            return p_Erro;
         }

    }


    /// <summary>
    /// Links every macro already configured for idGrupo to the terminals in sNSXML and queues a
    /// configuration command for each terminal. It returns the same MsgFmt shape as
    /// configuraMensagemFormatada but creates no macro headers or fields.
    /// </summary>
    [WebMethod(Description = "AssociaMensagemFormatada")]
    public string AssociaMensagemFormatada(string Usuario, string Senha, string sNSXML, int idGrupo)
    {
        if (!VerificaTempoComando(Usuario, 42))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("AssociaMensagemFormatada Inicio XML NS=[" + sNSXML + "]");

        int idUsuarioMR = VerificaUsuario(Usuario, Senha);

        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        else
        {
            // Only the terminal XML is cleaned and parsed here, because the macros come from the
            // database and not from the caller.
            sNSXML = XMLGen.clearXMLFull(sNSXML);
            int idPrinc = Int32.Parse(System.Web.Configuration.WebConfigurationManager.AppSettings["IDUSUARIO"].ToString());
            string pOrigem = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
            string p_Erro = "";
            string strErros = "";
            string p_StatusXMLVeic = "0";
            string p_StatusXMLMsg = "0";
            int[] arrIDs = new int[0];
            StringBuilder sbStatus = new StringBuilder("");

            // Pega no XML os IDTerminais para a macro e grupo
            strErros = XMLGen.getIDTerminal(sNSXML, ref arrIDs);

            // apaga tabelas temporarias
            foreach (int rID in arrIDs)
            {
                // Temporary macro rows for each terminal are cleared before the new links are
                // inserted.
                DBGen.Apaga_Grupo_MF_NS(rID);
            }


            // Veic por veic...
            int ID = 0;
            // Each macro row of the group produces one link row per terminal, with ID counting up
            // across all of them. Two macros and two terminals give IDs 1 to 4.
            string sQueryMacro = string.Format("select idmacro from tcfgmacro where idgrupo= {0}", idGrupo);
            WSLog.saveLOG(sQueryMacro); 
            OSS ossCmdMacro = new OSS(sQueryMacro, "dbZalnono");
            try
            {
                while (ossCmdMacro.dr.Read())
                {
                    foreach (int rID in arrIDs)
                    {
                        ID++;
                        // idMacro is read as text and parsed, so a null or non-numeric value
                        // throws and lands in the catch below.
                        DBGen.INSERE_MF_RI(Int32.Parse(ossCmdMacro.dr["idMacro"].ToString()), rID, ID);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure while reading macros is only logged. Processing continues, so commands
                // are still queued for the links inserted up to that point.
                WSLog.saveLOG("obterPontosRota Erro = " + e.Message);
            }
            finally
            {
                ossCmdMacro.Dispose();
            }

            foreach (int rID in arrIDs)
            {
                bool bModoSleepOn = false;
                int DesabilitaGPRS = 0;
                if (ObtemDadosEnvioTeleComando(Constantes.MSG_ConfMacros, rID, ref DesabilitaGPRS, ref bModoSleepOn))
                {
                    // Unlike configuraMensagemFormatada, this method passes idUsuarioMR, the id
                    // returned by credential validation, as the user of the queued command.
                    sbStatus.Append(String.Format("<Veiculo><idTerminal>{0}</idTerminal><Status>{1}</Status></Veiculo>",
                                                    rID,
                                                    DBGen.INSERE_MF_Cmd(
                                                        0, rID, pOrigem,
                                                        DesabilitaGPRS, idUsuarioMR, 0)));
                }
                else
                {
                    sbStatus.Append(String.Format("<Veiculo><idTerminal>{0}</idTerminal><Status>{1}</Status></Veiculo>",
                                                    rID,
                                                    "ERR_" + (bModoSleepOn ? Constantes.Erro_XML_Sleep : Constantes.Erro_XML_TGPRS)));
                }
            }

            // adiciona os erros de veic invalido
            if (strErros.Length > 0)
            {
                string[] vErros = strErros.Split(';');
                foreach (string vErr in vErros)
                {
                    string[] vTags = vErr.Split(':');
                    if (vTags[0].Equals("N"))
                    {
                        sbStatus.Append(String.Format("<Veiculo><idTerminal>{0}</idTerminal><Status>{1}</Status></Veiculo>",
                                                            vTags[1], "ERR_" + vTags[2]));
                    }

                    if (vTags[0].Equals("X"))
                    {
                        p_StatusXMLVeic = vTags[1];
                    }

                }
            }

            // Concatena os retornos...
            if (p_Erro.Length > 0)
            {
                p_Erro = String.Format("<MsgFmt><StatusXMLVeic>{0}</StatusXMLVeic><StatusXMLMsg>{1}</StatusXMLMsg>{2}</MsgFmt>",
                                            XMLGen.ERROR_NOTEVALUATED, p_Erro, "");
            }
            else
            {
                p_Erro = String.Format("<MsgFmt><StatusXMLVeic>{0}</StatusXMLVeic><StatusXMLMsg>{1}</StatusXMLMsg>{2}</MsgFmt>",
                                            p_StatusXMLVeic, p_StatusXMLMsg, sbStatus.ToString());
            } 

            
            WSLog.saveLOG("AssociaMensagemFormatada fim  retorno=" + p_Erro);
            WSLog.GravaLog(2, "Fim");
            return p_Erro;
        }

    }

    /// <summary>
    /// Decides whether command NewCodMsg may be sent to the terminal now. Only terminals whose
    /// communication type is 6 can be refused. The ref outputs tell the caller why a command was
    /// refused, through ModoSleep, and whether an accepted command must go without GPRS, through
    /// DesabilitaGPRS = 1.
    /// </summary>
    public bool ObtemDadosEnvioTeleComando(string NewCodMsg, int pIdTerminal, ref int DesabilitaGPRS, ref bool ModoSleep)
    {
        int tecnologia, tipoComunicacao, modelo, StatusBatSolar;
        string Versao = "";
        bool retorno = true;
        // The outputs are reset first, so the values the caller passed in never leak into the
        // result.
        DesabilitaGPRS = 0;
        tecnologia = -1;
        ModoSleep = false;
        

        StatusBatSolar = -1;
        tipoComunicacao = 0;
        modelo = 0;
        // If the vehicle row is missing or the read fails, tipoComunicacao stays 0 and modelo
        // stays 0. In that case the type-6 branch is skipped and the result is true.
        ObtemDetalhesRastreador(pIdTerminal, ref tipoComunicacao, ref modelo, ref Versao, ref tecnologia, ref StatusBatSolar);

        // The command counts as accepted over the satellite path if the database allows it, or if
        // it is code 13 or 6B on a free-message Iridium model, or the fill-form message on an
        // Obvarix model, or the wake-up message, or code 11. This check runs its database call
        // even for terminals that are not type 6.
        bool v_CmdsAceitosIridium = DBGen.PermitidoEnviarViaDPlus(NewCodMsg) ||
                                    (IsSateliteIridiumMsgLivre(modelo, Versao) && (NewCodMsg.Equals("13") || NewCodMsg.Equals("6B"))) ||
                                    (IsSateliteIridiumObvarix(modelo, Versao) && NewCodMsg.Equals(Constantes.MSG_PreencheFormulario)) ||
                                    (NewCodMsg.Equals(Constantes.MSG_ACORDAR)) || NewCodMsg.Equals("11");             

        if (tipoComunicacao == 6)
        {

            // In economy mode only the wake-up message and code 11 get through. Everything else is
            // refused with ModoSleep set, and the GPRS timeout check is not reached.
            if (DBGen.RastreadorEmModoEconomia(pIdTerminal) && !(NewCodMsg.Equals(Constantes.MSG_ACORDAR)) && !(NewCodMsg.Equals("11")))
            {
                retorno = false;
                ModoSleep = true;
            }
            else if (DBGen.TempoExcedidoUltimaCnxGPRS(pIdTerminal))
            {
                // When the last GPRS connection is too old, a command outside the accepted set is
                // refused with ModoSleep still false, which the callers report as the GPRS error.
                // An accepted command is allowed with DesabilitaGPRS = 1.
                if (!v_CmdsAceitosIridium)
                {
                    retorno = false;
                }
                else if (v_CmdsAceitosIridium)
                {
                    DesabilitaGPRS = 1;
                }
            }
        }

        return retorno;
    }

    /// <summary>
    /// Fills the tracker's communication type, model and firmware version from tveiculo, and for
    /// models 1550 and 1560 also the latest event technology and the solar battery status. Any ref
    /// value the queries don't reach keeps the value the caller passed in. Exceptions are logged
    /// and never thrown.
    /// </summary>
    public void ObtemDetalhesRastreador(int IdTerminal, ref int TipoComunicacao, ref int Rastreador, ref string Versao, ref int Tecnologia, ref int StatusBatSolar)
    {
        string sQuery = "";
        OSS ossConn = null;

        try
        {
            sQuery = string.Format("SELECT tipocomunicacao, rastreador, versao FROM tveiculo (nolock) WHERE (idterminal = {0})", IdTerminal);
            ossConn = new OSS(sQuery, "dbZalnoNo");

            // Only the first row is used. The parsed values come from the columns tipocomunicacao
            // and rastreador, and a null in either makes Int32.Parse throw into the catch.
            if (ossConn.dr.Read())
            {
                TipoComunicacao = Int32.Parse(ossConn.dr["TipoComunicacao"].ToString());
                Rastreador = Int32.Parse(ossConn.dr["Rastreador"].ToString());
                Versao = ossConn.dr["Versao"].ToString();
            }
        }
        catch (System.Exception exc)
        {
            WSLog.saveLOG(String.Format("ObtemDetalhesRastreador Query=[{0}] Exception=[{1}] ", sQuery, exc.Message));
        }
        finally
        {
            if (ossConn != null)
                ossConn.Dispose();
        }


        string sQueryBatSolar = "";

        // Rastreador has already been assigned at this point, either from the query or from the
        // caller's value, so the second lookup depends on the first one.
        if (Rastreador == 1550 || Rastreador == 1560)
        {
            OSS ossConnBat = null;

            try
            {
                // The grid row is left-joined to events with TecnologiaEvento other than 255, and
                // the newest event by idSequencia wins. With no such event the technology defaults
                // to 2, and a null battery status defaults to 0. If there is no grid row, nothing
                // is read and both ref values keep their inputs.
                sQueryBatSolar = string.Format("SELECT TOP 1 IsNull(StatusBatSolar, 0) AS StatusBatSolar, " +
                                               " IsNull(TecnologiaEvento, 2) AS TecnologiaEvento " +
                                               "FROM (SELECT tg.StatusBatSolar, tg.idTerminal FROM tGridVeiculos AS tg WHERE tg.idTerminal = {0}) AS tr " +
                                               "LEFT JOIN tTeleEvento AS te (nolock) ON (te.idTerminal = tr.idTerminal) AND (te.TecnologiaEvento <> 255) " +
                                               "ORDER BY te.idSequencia DESC", IdTerminal);
                ossConnBat = new OSS(sQueryBatSolar, "dbZalnoNo");

                if (ossConnBat.dr.Read())
                {
                    Tecnologia = Int32.Parse(ossConnBat.dr["TecnologiaEvento"].ToString());
                    StatusBatSolar = Int32.Parse(ossConnBat.dr["StatusBatSolar"].ToString());
                }
            }
            catch (System.Exception excBat)
            {
                WSLog.saveLOG(String.Format("ObtemDetalhesRastreador Query=[{0}] Exception=[{1}] ", sQueryBatSolar, excBat.Message));
            }
            finally
            {
                if (ossConnBat != null)
                    ossConnBat.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns true for models 1484, 4484, 6481 and 6484 with any version. Model 1480 qualifies
    /// only by its version string, and every other model returns false.
    /// </summary>
    public bool IsSateliteIridiumMsgLivre(int Modelo, string Versao)
    {
        bool retorno = false;

        switch (Modelo)
        {
            case 1484:
            case 4484:
            case 6481:
            case 6484:
                retorno = true;
                break;
            case 1480:
                // Versions are compared as strings, not as numbers. The three ranges together
                // accept "4.02" up to but not including "4.50", and "4.51" up to but not including
                // "6.00". So "4.10" passes, "4.50" fails, and "10.00" fails because it sorts
                // before "4.02".
                retorno = ((Versao.CompareTo("4.02") >= 0 && Versao.CompareTo("4.50") < 0) ||
                            (Versao.CompareTo("4.51") >= 0 && Versao.CompareTo("5.00") < 0) ||
                            (Versao.CompareTo("5.00") >= 0 && Versao.CompareTo("6.00") < 0));
                break;
            default:
                retorno = false;
                break;
        }

        return retorno;
    }

    /// <summary>
    /// True only for models 4484, 6481 and 6484 whose version string sorts between "1.16" inclusive
    /// and "1.17" exclusive.
    /// </summary>
    public bool IsSateliteIridiumObvarix(int Modelo, string Versao)
    {
        bool retorno = false;

        switch (Modelo)
        {
            case 4484:
            case 6481:
            case 6484:
                // For example "1.16" and "1.16b" pass, while "1.17" and "1.2" fail, because "1.2"
                // sorts after "1.17".
                return Versao.CompareTo("1.16") >= 0 && Versao.CompareTo("1.17") < 0;
            default:
                retorno = false;
                break;
        }

        return retorno;
    }

    /// <summary>
    /// Passes the caller's XML to spImportarCerca and reports the integer it returns. A negative
    /// value, no row, or a database error all map to error 203, and any other value is returned
    /// through MontaRetornoOK.
    /// </summary>
    [WebMethod(Description = "ImportarCerca")]
    public string ImportarCerca(string Usuario, string Senha, string XML)
    {
        if (!VerificaTempoComando(Usuario, 43))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("ImportarCerca Inicio  XML=" + XML);

        if (VerificaUsuario(Usuario, Senha) == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        // A null XML becomes an empty literal, and each single quote is doubled so the text stays
        // inside the quoted SQL literal. For example, O'Brien becomes 'O''Brien'.
        string sQuery = "execute spImportarCerca '" + (XML ?? "").Replace("'", "''") + "'";
        WSLog.saveLOG("ImportarCerca comando=" + sQuery);

        int iRetorno = -1;
        OSS ossConn = new OSS(sQuery, "dbBase");
        try
        {
            if (ossConn.dr.Read())
            {
                // Only the first column of the first row is read. If no row comes back or the read
                // fails, iRetorno stays -1.
                iRetorno = Int32.Parse(ossConn.dr[0].ToString());
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG("ImportarCerca Erro = " + e.Message);
        }
        finally
        {
            ossConn.Dispose();
        }

        WSLog.saveLOG("ImportarCerca fim  retorno=" + iRetorno);
        WSLog.GravaLog(2, "Fim");

        // Zero counts as success here, and only values below zero are reported as 203.
        if (iRetorno < 0)
            return cRetorno.MontaRetorno("203");
        else
            return cRetorno.MontaRetornoOK(iRetorno);
    }

    /// <summary>
    /// Same flow as ImportarCerca, but it calls spImportarAlvo and uses its own interval-check
    /// code.
    /// </summary>
    [WebMethod(Description = "ImportarAlvo")]
    public string ImportarAlvo(string Usuario, string Senha, string XML)
    {
        if (!VerificaTempoComando(Usuario, 44))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("ImportarAlvo Inicio  XML=" + XML);

        if (VerificaUsuario(Usuario, Senha) == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        string sQuery = "execute spImportarAlvo '" + (XML ?? "").Replace("'", "''") + "'";
        WSLog.saveLOG("ImportarAlvo comando=" + sQuery);

        int iRetorno = -1;
        OSS ossConn = new OSS(sQuery, "dbBase");
        try
        {
            if (ossConn.dr.Read())
            {
                iRetorno = Int32.Parse(ossConn.dr[0].ToString());
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG("ImportarAlvo Erro = " + e.Message);
        }
        finally
        {
            ossConn.Dispose();
        }

        WSLog.saveLOG("ImportarAlvo fim  retorno=" + iRetorno);
        WSLog.GravaLog(2, "Fim");

        if (iRetorno < 0)
            return cRetorno.MontaRetorno("203");
        else
            return cRetorno.MontaRetornoOK(iRetorno);
    }

    /// <summary>
    /// Same flow as ImportarCerca, but it calls spImportarRota. Its command line in the log carries
    /// the ImportarAlvo label.
    /// </summary>
    [WebMethod(Description = "ImportarRota")]
    public string ImportarRota(string Usuario, string Senha, string XML)
    {
        if (!VerificaTempoComando(Usuario, 45))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("ImportarRota Inicio  XML=" + XML);

        if (VerificaUsuario(Usuario, Senha) == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        string sQuery = "execute spImportarRota '" + (XML ?? "").Replace("'", "''") + "'";
        WSLog.saveLOG("ImportarAlvo comando=" + sQuery);

        int iRetorno = -1;
        OSS ossConn = new OSS(sQuery, "dbBase");
        try
        {
            if (ossConn.dr.Read())
            {
                iRetorno = Int32.Parse(ossConn.dr[0].ToString());
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG("ImportarRota Erro = " + e.Message);
        }
        finally
        {
            ossConn.Dispose();
        }

        WSLog.saveLOG("ImportarRota fim  retorno=" + iRetorno);
        WSLog.GravaLog(2, "Fim");

        if (iRetorno < 0)
            return cRetorno.MontaRetorno("203");
        else
            return cRetorno.MontaRetornoOK(iRetorno);
    }

    /// <summary>
    /// Replaces accented letters and some symbols character by character, so names can be placed in
    /// the response text. The string keeps its length, because each match removes one character and
    /// inserts exactly one in its place, which keeps iLen and the indexes valid.
    /// </summary>
    static string NormatizaTag(string sText)
    {
        string sModified;
        sModified = sText;

        int iLen = sModified.Length;

        for (int i = 0; i < iLen; i++)
        {
            int posic;

            // The position of the character in the source table selects the character at the same
            // position in the replacement table. For example, 'Á' sits at position 1 and maps to
            // 'A'.
            posic = "ŠÁÀÃÂÄáàãâäÉÈÊËéèêëÍÌÎÏíìîïÓÕÒÔÖóòõôöÚÙÛÜúùûüÇçÑñ¹²³£¢¬§ªº°~^´`¨'".IndexOf(sModified[i]);
            if (posic>0)
            {
                sModified = sModified.Remove(i, 1);
                // The two tables are aligned position by position. Letters map to their plain
                // forms, and the symbols after 'ñ', including the apostrophe, map to a space.
                sModified = sModified.Insert(i, "eAAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUUuuuuCcNn                 "[posic].ToString());

            }
        }
        return sModified;
}

    //Associação de operações
    
    [WebMethod(Description = "Operacao_SolicitaListaPerfilConfiguracao")]
    public string Operacao_SolicitaListaPerfilConfiguracao(string Usuario, string Senha)
    {
        // Lists configuration profiles for each option type, as a timestamp element followed by
        // flat PerfilConfiguracao elements with no root element. If the interval check or the
        // credential check fails, it returns the usual -202 or -200 result instead.
        if (!VerificaTempoComando(Usuario, 46))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        string sRetorno = "";
        WSLog.saveLOG("Operacao_SolicitaListaPerfilConfiguracao Inicio");

        int idUsuarioMR = VerificaUsuario(Usuario, Senha);

        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        else
        {
            // DateTime.Now.ToString uses the server's local time and current culture format.
            sRetorno = " <DataHoraEm> " + DateTime.Now.ToString() + " </DataHoraEm> ";
            string sQuery = "SELECT IdOpcao, NomeOpcao, CodMsgHex FROM tOpcoesOperacao where idOpcao<= 16 order by idOpcao";
            WSLog.saveLOG(sQuery);
            OSS ossConn = new OSS(sQuery, "dbZalnono");
            int Opcao = 0;


            try
            {

                // Options come from tOpcoesOperacao in ascending id order, limited to ids up to
                // 16.
                while (ossConn.dr.Read() && Opcao<=16)
                {
                    Opcao = Int32.Parse(ossConn.dr["IdOpcao"].ToString());
                    if (Opcao < 16)
                    {
                        // Option 16 is read but never expanded, so only option ids below 16 run
                        // spOpcoesOperacao and contribute profiles.
                        string sQueryItem = "EXEC  spOpcoesOperacao " + Opcao.ToString();
                        using (OSS ossConnItem = new OSS(sQueryItem, "dbZalnono"))
                        while (ossConnItem.dr.Read() && Opcao < 16)
                        {
                            // Each profile's TipoConfiguracao is the option id it came from. Only
                            // the profile name passes through NormatizaTag, and the profile id is
                            // written as read.
                            sRetorno += " <PerfilConfiguracao> <IdPerfilConfiguracao> " +
                                        ossConnItem.dr["IdConfiguracao"].ToString() +
                                        " </IdPerfilConfiguracao><NomePerfilConfiguracao> " +
                                        NormatizaTag(ossConnItem.dr["NomeConfiguracao"].ToString()) +
                                        " </NomePerfilConfiguracao><TipoConfiguracao> " +
                                        Opcao + " </TipoConfiguracao> </PerfilConfiguracao> ";
                        }
                    }
                }
                ossConn.Dispose();
            }
            catch (Exception e)
            {
                // On an error the partial text built so far is returned as the result, with no
                // error code.
                WSLog.saveLOG("Operacao_SolicitaListaPerfilConfiguracao Erro = " + e.Message);
            }
            finally
            {
                ossConn.Dispose();
            }

            WSLog.saveLOG("Operacao_SolicitaListaPerfilConfiguracao Fim  retorno=" + sRetorno);
            WSLog.GravaLog(2, "Fim");
            return sRetorno;
        }

    }

    /// <summary>
    /// Lists every operation with its items, as a timestamp followed by Operacao elements that each
    /// hold IdOperacao, NomeOperacao and one Item per configuration row of the join. If the
    /// interval check or the credential check fails, it returns -202 or -200 instead.
    /// </summary>
    [WebMethod(Description = "Operacao_SolicitaListaOperacoes")]
    public string Operacao_SolicitaListaOperacoes(string Usuario, string Senha)
    {
        if (!VerificaTempoComando(Usuario, 47))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        string sRetorno = "";
        WSLog.saveLOG("Operacao_SolicitaListaOperacoes Inicio");

        int idUsuarioMR = VerificaUsuario(Usuario, Senha);

        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        else
        {
            sRetorno = " <DataHoraEm> " + DateTime.Now.ToString() + " </DataHoraEm> ";
            string sQuery = "SELECT OP.IdOperacao, OP.Nome, ItemO.IDConfiguracao, ItemO.NomeConfiguracao,ItemO.IdOpcao as idOpcao,ItemO.NomeOpcaoConf " +
                            "FROM tOperacao AS OP INNER JOIN tItensOperacao AS ItemO ON OP.IdOperacao = ItemO.IdOperacao";


            WSLog.saveLOG(sQuery);
            OSS ossConn = new OSS(sQuery, "dbZalnono");
            string IdOperacaoVelho = "";

            try
            {
                // The first Operacao tag is opened before any row is read, so an empty join still
                // returns an empty "<Operacao> </Operacao>" pair after the timestamp.
                sRetorno += " <Operacao> ";
                while (ossConn.dr.Read())
                {

                    // The first row writes the header of the Operacao element that is already
                    // open, and it records its id as the current group.
                    if (IdOperacaoVelho == "")
                    {
                        sRetorno = sRetorno + "<IdOperacao> " + ossConn.dr["IdOperacao"].ToString() + " </IdOperacao>" +
                                              "<NomeOperacao> " + NormatizaTag(ossConn.dr["Nome"].ToString()) + " </NomeOperacao>";
                        IdOperacaoVelho = ossConn.dr["IdOperacao"].ToString();
                    }

                    // A change of IdOperacao closes the current element and opens a new one. Rows
                    // (1,a), (1,b), (2,c) give Operacao 1 with items a and b, then Operacao 2 with
                    // item c. The query has no ORDER BY, so rows of one operation that are not
                    // adjacent produce separate Operacao elements.
                    if (IdOperacaoVelho != ossConn.dr["IdOperacao"].ToString())
                    {
                        IdOperacaoVelho = ossConn.dr["IdOperacao"].ToString();
                        sRetorno += "</Operacao> ";
                        sRetorno = sRetorno + " <Operacao> <IdOperacao> " + ossConn.dr["IdOperacao"].ToString() + " </IdOperacao>" +
                                              "<NomeOperacao> " + NormatizaTag(ossConn.dr["Nome"].ToString()) + " </NomeOperacao>";
                    }

                    // NomeItem is normalized, while NomeTipoItem is copied as read.
                    sRetorno = sRetorno +   " <Item>" +
                                            "<IdItem> " + ossConn.dr["IdConfiguracao"].ToString() + " </IdItem>" +
                                            "<NomeItem> " + NormatizaTag(ossConn.dr["NomeConfiguracao"].ToString())  + " </NomeItem>" +
                                            "<IdTipoItem> " + ossConn.dr["IdOpcao"].ToString() + " </IdTipoItem>" +
                                            "<NomeTipoItem> " + ossConn.dr["NomeOpcaoConf"].ToString() + " </NomeTipoItem>" +
                                            "</Item>";

                }

                // The last open group is closed only after the loop. An exception before this
                // point skips the closing tag in the returned text.
                sRetorno += "</Operacao> ";
                ossConn.Dispose();
            }
            catch (Exception e)
            {
                WSLog.saveLOG("Operacao_SolicitaListaOperacoes Erro = " + e.Message);
            }
            finally
            {
                ossConn.Dispose();
            }

            WSLog.saveLOG("Operacao_SolicitaListaOperacoes Fim  retorno=" + sRetorno);
            WSLog.GravaLog(2, "Fim");
            return sRetorno;
        }

    }

    /// <summary>
    /// Runs spTransItemOperacao for one item of a pending operation and returns the first column of
    /// its first row, or -1 if there is no row or an error occurs. The id arguments are inserted
    /// into the SQL as written, so they must already be numeric text, as they are when
    /// Operacao_Transmitir reads them from the database.
    /// </summary>
    public int spTransItemOperacao(string IdTransOperacao, string IdConfiguracao, string NomeConfiguracao,
                                    string IdOpcao, string NomeOpcaoConf, string idVeiculo)
    {
        string pOrigem = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();

        // The two name arguments are quoted with single quotes doubled, the same way the import
        // methods quote their XML. The last four arguments are fixed values.
        string sQuery = "EXECUTE spTransItemOperacao " + IdTransOperacao + "," + IdConfiguracao + ",'" + (NomeConfiguracao ?? "").Replace("'", "''") + "'," +
                                                        IdOpcao + ",'" + (NomeOpcaoConf ?? "").Replace("'", "''") + "'," + idVeiculo + ",'ModCom01',0,3,0";


        WSLog.saveLOG("spTransItemOperacao comando=" + sQuery);

        int iRetorno = -1;
        OSS ossConn = new OSS(sQuery, "dbZalnoNo");
        try
        {
            if (ossConn.dr.Read())
            {
                iRetorno = Int32.Parse(ossConn.dr[0].ToString());
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG("spTransItemOperacao Erro = " + e.Message);
        }
        finally
        {
            ossConn.Dispose();
        }

        WSLog.saveLOG("spTransItemOperacao fim  retorno=" + iRetorno);
        return iRetorno;
    }

    /// <summary>
    /// Sends every pending operation item (Status = 0) of one vehicle through spTransItemOperacao,
    /// and then marks those operations as transmitted. The result is a plain message string, an
    /// ERR_ code, or whatever VerificaVeiculo returns.
    /// </summary>
    [WebMethod(Description = "Operacao_Transmitir")]
    public string Operacao_Transmitir(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 48))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        string sRetorno = "";
        string pOrigem = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
        WSLog.saveLOG("Operacao_Transmitir Inicio");

        int idUsuarioMR = VerificaUsuario(Usuario, Senha);

        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        else
        {
           // A non-empty result from VerificaVeiculo is returned to the caller as is, and no query
           // runs.
           string  ret = DBGen.VerficaVeiculo(idVeiculo);

           if (ret != "")
            {
                return ret;
            }

            long idVeiculoNum;
            // TryParse turns text that is not numeric into 0 and strips leading zeros, so "007"
            // becomes "7". Only this normalized number reaches the SQL.
            long.TryParse(idVeiculo, out idVeiculoNum);
            idVeiculo = idVeiculoNum.ToString();

            // The join yields one row for each item of each pending operation, so one
            // IdTransOperacao can appear on several rows.
            string sQuery = "SELECT TT.IdOperacao,   TT.IdTransOperacao, TI.IdConfiguracao, TI.IdOpcao, TI.NomeConfiguracao, TI.NomeOpcaoConf FROM  tTransOperacao AS TT " +
                            "inner join tItensOperacao AS TI ON TT.IdOperacao = TI.IdOperacao " +
                            "WHERE TT.IdTerminal = " + idVeiculo + " AND TT.Status = 0 " ;
                            

            WSLog.saveLOG(sQuery);
            OSS ossConn = new OSS(sQuery, "dbZalnono");
            string idTransOp = "";

            try
            {
                // The first row is handled before the loop so that idTransOp starts without a
                // leading comma. The return value of spTransItemOperacao is not checked.
                if (ossConn.dr.Read())
                {
                    spTransItemOperacao(
                                        ossConn.dr["IdTransOperacao"].ToString(), 
                                        ossConn.dr["IdConfiguracao"].ToString(), 
                                        ossConn.dr["NomeConfiguracao"].ToString(), 
                                        ossConn.dr["IdOpcao"].ToString(), 
                                        ossConn.dr["NomeOpcaoConf"].ToString(), 
                                        idVeiculo);

                    idTransOp = ossConn.dr["IdTransOperacao"].ToString();

                    while (ossConn.dr.Read())
                    {
                        spTransItemOperacao(
                                            ossConn.dr["IdTransOperacao"].ToString(), 
                                            ossConn.dr["IdConfiguracao"].ToString(), 
                                            ossConn.dr["NomeConfiguracao"].ToString(), 
                                            ossConn.dr["IdOpcao"].ToString(), 
                                            ossConn.dr["NomeOpcaoConf"].ToString(), 
                                            idVeiculo);
                        // The list grows once per row, so it can hold repeats, such as "5, 5, 7",
                        // and the IN clause accepts those.
                        idTransOp += ", " + ossConn.dr["IdTransOperacao"].ToString();
                    }

                    // The operations are marked only after all their items have been sent, and
                    // they all get the same timestamp and Status 1.
                    OSS.ExecClose("update tTransOperacao set DtTransmissao = getDate(), Status = 1 where IdTransOperacao in (" + idTransOp + ")","dbZalnono");
                    sRetorno = "Operação concluida.";

                }
                else
                    sRetorno = "Não existe Operação associado a esse veículo";


                ossConn.Dispose();
            }
            catch (Exception e)
            {
                WSLog.saveLOG("Operacao_Transmitir Erro = " + e.Message);
                // Any failure, whether in sending the items or in the update, replaces the message
                // with ERR_ followed by ERROR_INVALIDIDBEXEC. Items already sent before the
                // failure are not undone.
                sRetorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
            }
            finally
            {
                ossConn.Dispose();
            }

            WSLog.saveLOG("Operacao_Transmitir Fim  retorno=" + sRetorno);
            WSLog.GravaLog(2, "Fim");
            return sRetorno;
        }

    }

}
