/*
 * Runs the SQL that a web application needs against the dbZalnoNo connection, as static methods
 * whose only shared data are the two query-text constants. Queries are built as SQL text by
 * formatting values in, and string values placed in SQL go through SqlTexto first. Reads open a
 * new OSS, use its o.dr and dispose it in finally, while writes go through OSS.ExecClose. Most
 * lookups catch errors, log them through WSLog and fall back to false or zero, command methods
 * answer "CMD_" plus a result or "ERR_" plus XMLGen.ERROR_INVALIDIDBEXEC, and the list builders
 * turn rows into XML strings and let exceptions pass. INSERE_MF deletes the field rows of its
 * macro, so INSERE_MF_Campo calls for that macro must come after it.
 */
using System;
using System.Configuration;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using UtilsRoot;
using System.Text;
using System.Globalization;

/// <summary>
/// All members are static and the constructor does nothing, so an instance carries no data.
/// </summary>
public class DBGen
{
    /// <summary>
    /// Vehicle listing for getRI_Lista. Each column alias becomes an element name in the XML, so
    /// renaming an alias renames that element. The {0} slot sits after the WHERE condition and
    /// receives either the scRI_Cn1 filter or an empty string, so any filter must start with AND;
    /// the text must hold no other braces because it passes through string.Format. Each sensorN
    /// column is the tVeicSensor label whose UsoSensorN flag is 1, or '' when no such row exists.
    /// The LEFT JOIN keeps vehicles that have no tVeicDPLUS row.
    /// </summary>
    private const string scRI_Gen = @"
		  SET DATEFORMAT DMY
		  SELECT 
				Transportadora, Frota = Nome_Frota, 
				V.DataAlteracao,
				V.IdTerminal, Veiculo, Marca, Modelo, V.Tipo, Cor, Ano, Placa = Placas, Chassi, 
				V.Cidade, V.UF, 
				TipoComunicacao,Telefone = DadosCnx1,Terminal = Console, TipoTerminal = TipoConsole, 
				SensorBau = Bau, SensorCarreta = Carreta, SensorPortas = Portas, 
				BloqCombustivel = BloqComb, Sirene, Pisca, 
				BotaoPanico = BotPanico, Hodometro = Odometro, 
				Nobreak = Bateria, Versao, ModeloRastreador = Rastreador, 
				CarretaId, TravaBau, 
				TipoHodometro = TipoOdometro, TipoBloqueador, TipoTrava,
				AlertaAudivel_MMA = AlertaAudivel,
				SensorTemperatura = Termometro,  TipoTermometro,
				OperadoraCEL,
				Login_Sat = VD.ControlStationID,
				Password_Sat = VD.Password,
				Endereco_Destino_Sat = VD.DestinationAddress,
				Identificacao_Terminal_Sat = VD.TerminalID,
				Central_Principal_Auxiliar_Sat = V.CentralPrincipal,
                IsNull((SELECT s1.StrSensor1  FROM tVeicSensor AS s1 (NOLOCK) WHERE (s1.idTerminal = v.idTerminal) AND (s1.UsoSensor1=1)),'') AS sensor1,
                IsNull((SELECT s2.StrSensor2  FROM tVeicSensor AS s2 (NOLOCK) WHERE (s2.idTerminal = v.idTerminal) AND (s2.UsoSensor2=1)),'') AS sensor2,
                IsNull((SELECT s3.StrSensor3  FROM tVeicSensor AS s3 (NOLOCK) WHERE (s3.idTerminal = v.idTerminal) AND (s3.UsoSensor3=1)),'') AS sensor3,
                IsNull((SELECT s4.StrSensor4  FROM tVeicSensor AS s4 (NOLOCK) WHERE (s4.idTerminal = v.idTerminal) AND (s4.UsoSensor4=1)),'') AS sensor4,
                UsaFuncaoProgramavel AS UsaFP, 
                BotBau

			FROM tVeiculo V
			LEFT  JOIN tVeicDPLUS VD (NOLOCK) 
					ON (V.IdTerminal = VD.IdTerminal)
			INNER JOIN tTransp     T (NOLOCK) ON (V.IDTransp   = T.IdTransp   )
			INNER JOIN tFrota      F (NOLOCK) ON (V.IdFrota    = F.IdFrota    )
		    where rastreador not in (5400, 5422) {0}
		  ORDER BY transportadora, nome_frota, veiculo
	  ";
    /// <summary>
    /// Date range for scRI_Gen, with {0} as the first day and {1} as the last. Under the DATEFORMAT
    /// DMY setting both are read as dd/mm/yyyy, and the fixed times make both days inclusive, so
    /// passing the same day twice selects every change made on that day.
    /// </summary>
    private const string scRI_Cn1 = " AND (V.DataAlteracao >= '{0} 00:00:00') AND (V.DataAlteracao <= '{1} 23:59:59') ";

    public DBGen()
    {
    }

    /// <summary>
    /// True when sNS is a whole number and the count of tVeiculo rows with that idTerminal is above
    /// zero. iNS receives the parsed number; for non-numeric text TryParse sets it to 0, no query
    /// runs and the result is false. A query failure is logged and also gives false.
    /// </summary>
    static public bool ExisteVeiculo(string sNS, ref int iNS)
    {
        bool bRet = false;
        if (int.TryParse(sNS, out iNS))
        {
            OSS o = null;
            try
            {
                string sQuery = string.Format(@"SELECT COUNT(*) AS Result FROM tVeiculo (nolock) WHERE (idTerminal = {0})", iNS);
                int iRes = 0;
                o = new OSS(sQuery, "dbZalnoNo");
                // COUNT(*) yields a row even when nothing matches, so the answer depends on the
                // count and not on whether a row came back.
                if (o.dr.Read())
                {
                    iRes = int.Parse(o.dr["Result"].ToString());
                    bRet = iRes > 0;
                }
            }
            catch (Exception e)
            {
                WSLog.saveLOG("ExisteVeiculo Erro = " + e.Message);
            }
            finally
            {
                if (o != null)
                    o.Dispose();
            }
        }
        return bRet;
    }

    /// <summary>
    /// Answers an empty string when the terminal is registered, and a teleevento XML with codmsg
    /// -40 when the count is 0. An empty string also comes back if no row is read. A query failure
    /// gives cRetorno.MontaRetorno("203") instead.
    /// </summary>
    static public string VerficaVeiculo(string idTerminal)
    {
        string sRet = "";
        // Unlike ExisteVeiculo, the terminal id is compared here as quoted text.
        string sQuery = "SELECT COUNT(*) AS Result FROM tVeiculo (nolock) WHERE (idTerminal = '" + SqlTexto(idTerminal) + "')";
        OSS o = null;
        try
        {
            int iRes = 0;
            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                iRes = int.Parse(o.dr["Result"].ToString());
                if (iRes == 0)
                {
                    sRet = "<teleevento><codmsg> -40</codmsg> <msgerro> Terminal " + idTerminal + " não cadastrado </msgerro> </teleevento>";
                }
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG("ExisteVeiculo Erro = " + e.Message);
            sRet = cRetorno.MontaRetorno("203");
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return sRet;
    }

    /// <summary>
    /// True when macro iIDMacro is linked to terminal iNS in tMacroVeic and has at least one field
    /// in tCfgMacroCampos; iQtd then gets the sum of the field sizes (Tam), so fields of sizes 10
    /// and 20 give 30. Otherwise the inner joins and GROUP BY yield no row, iQtd is left as it was
    /// and the result is false. The query is logged both on success and on failure.
    /// </summary>
    static public bool ExisteMacroVeiculo(int iNS, int iIDMacro, ref int iQtd)
    {
        bool bRet = false;
        OSS o = null;
        string sQuery = "";
        try
        {
            sQuery = string.Format(@"SELECT 
                        cm.idMacro , 
                        Soma = SUM(mc.Tam) 
                        FROM tCfgMacro AS cm (nolock)
                        INNER JOIN tMacroVeic      mv (nolock) ON (cm.idMacro=mv.idMacro)
                        INNER JOIN tCfgMacroCampos mc (nolock) ON (cm.idMacro=mc.idMacro)
                        WHERE (mv.idTerminal={0}) and (cm.idMacro = {1})
                        GROUP BY cm.IdMacro", iNS, iIDMacro);
            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                // Soma is parsed with int.Parse, so a value that cannot be parsed lands in the
                // catch and the method returns false.
                iQtd = int.Parse(o.dr["Soma"].ToString());
                bRet = true;
            }
            WSLog.saveLOG(String.Format("ExisteMacroVeiculo Query=[{0}]", sQuery));
        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("ExisteMacroVeiculo Erro=[{0}] Query=[{1}]", e.Message, sQuery));
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return bRet;
    }

    /// <summary>
    /// True when the BaseDigital row of tDiagnostico was updated no more than IntervaloAtualizacao
    /// seconds before server time, with 3 seconds used when the interval is null. For example, an
    /// update 2 seconds ago with a null interval gives 2 &lt;= 3, so the result is 1 and the method
    /// returns true; an update 5 seconds ago gives 0. A null timestamp gives 0, and a missing row
    /// or an error gives false.
    /// </summary>
    static public bool BaseNoAr()
    {
        bool bRet = false;
        OSS o = null;
        string sQuery = "";
        try
        {
            sQuery = @"SELECT 
                        CASE WHEN DATEDIFF(second, DataHoraUltimaAtualizacao, getdate()) IS NULL
                             THEN 0
                             WHEN DATEDIFF(second, DataHoraUltimaAtualizacao, getdate()) <= IsNull(IntervaloAtualizacao, 3) THEN 1
                             ELSE 0 
                        END AS Result
                        FROM tDiagnostico (nolock)
                        WHERE (NomePrograma = 'BaseDigital') ";


            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                bRet = int.Parse(o.dr["Result"].ToString()) == 1;
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG("ExisteMacroVeiculo Erro = " + e.Message);
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return bRet;
    }

    /// <summary>
    /// Returns the id of the group named NomeGrupo, creating the group with spInsertGrupoMacro when
    /// tGrupoMacro has no row of that name. The IF governs only the first EXECUTE, so
    /// spOpenGrupoMacro 4 runs in every case. The IdGrupo column of the first row read is the
    /// answer, and no row or a failure yields 0.
    /// </summary>
    static public int Obtem_Id_Grupo_MF_IASTURBO(string NomeGrupo)
    {

        int iRes = 0;
        string sNomeGrupo = SqlTexto(NomeGrupo);
        string sQuery = "IF NOT EXISTS(SELECT IdGrupo FROM tGrupoMacro (nolock) WHERE (Nome_Grupo = '" + sNomeGrupo + "')) EXECUTE spInsertGrupoMacro '" + sNomeGrupo + "', NULL EXECUTE spOpenGrupoMacro 4, '" + sNomeGrupo + "' ";
        OSS o = null;
        try
        {
            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                iRes = int.Parse(o.dr["IdGrupo"].ToString());
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("Obtem_Id_Grupo_MF_IASTURBO Query=[{0}] [Exception={1}]", sQuery, e.Message));
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return iRes;
    }

    /// <summary>
    /// Removes every macro link of terminal iNS from tMacroVeic. There is no try/catch here, so any
    /// exception reaches the caller.
    /// </summary>
    static public void Apaga_Grupo_MF_NS(int iNS)
    {
        // limpa tabela
        OSS.ExecClose(string.Format("DELETE tMacroVeic WHERE (IdTerminal = {0})", iNS), "dbZalnoNo");
    }

    /// <summary>
    /// Replaces macro iIDMacro in one batch: its tcfgmacrocampos rows are deleted, then its
    /// tcfgmacro row, and then the new header is inserted. Fields are not written here; each must
    /// be added afterwards with INSERE_MF_Campo. Only sTitulo is text, and it is the only value
    /// passed through SqlTexto.
    /// </summary>
    static public void INSERE_MF(int iIDMacro, int iIDultimo, string sTitulo, int iTerminal, int iIDGrupo, int iEnviado, int iHash, int iTE, int iTC)
    {
        // {0} appears three times and string.Format fills every occurrence with iIDMacro, so the
        // deletes and the insert all target the same macro.
        string sQuery = "DELETE tcfgmacrocampos WHERE (idmacro = {0}) DELETE tcfgmacro WHERE (idmacro = {0}) INSERT INTO tCfgMacro (idMacro, idultimo, Titulo, Terminal, idGrupo, Enviado, Hash, TE, TC) VALUES ({0}, {1}, '{2}', {3}, {4}, {5}, {6}, {7}, {8}) ";
        string sCmd = string.Format(sQuery, iIDMacro, iIDultimo, SqlTexto(sTitulo), iTerminal, iIDGrupo, iEnviado, iHash, iTE, iTC);
        OSS.ExecClose(sCmd, "dbZalnoNo");
    }

    /// <summary>
    /// Adds one field row for a macro. The placeholders {0} to {11} follow the column list in
    /// order, so a new column needs both a name and a matching argument in the same position. There
    /// is no catch, so failures reach the caller.
    /// </summary>
    static public void INSERE_MF_Campo(int iIDMacro, int iIDCampo, int iHash, string sNome, int iTipo, int iTam, int iLin, int iCol, int iAlin, int iObrig, int iRepet, int iOrdem)
    {
        string sQuery = "INSERT INTO tCfgMacroCampos (idMacro, idCampo, Hash, Nome, Tipo, Tam, lin, col, alin, Obrig, Repet, Ordem) VALUES ({0}, {1}, {2}, '{3}', {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11})";
        string sCmd = string.Format(sQuery, iIDMacro, iIDCampo, iHash, SqlTexto(sNome), iTipo, iTam, iLin, iCol, iAlin, iObrig, iRepet, iOrdem);
        OSS.ExecClose(sCmd, "dbZalnoNo");
    }

    /// <summary>
    /// Links macro iIDMacro to terminal iIDTerminal with Status 3 and Central 0 fixed. This
    /// tMacroVeic link is what ExisteMacroVeiculo joins on and what Apaga_Grupo_MF_NS deletes.
    /// </summary>
    static public void INSERE_MF_RI(int iIDMacro, int iIDTerminal, int iIDSeq)
    {
        string sQuery = string.Format("INSERT INTO tMacroVeic(idMacro, idTerminal, Status, Central, IdSeq) VALUES ({0}, {1}, 3, 0, {2}) ", iIDMacro, iIDTerminal, iIDSeq);
        OSS.ExecClose(sQuery, "dbZalnoNo");
    }

    /// <summary>
    /// Queues a macro command through spRecMacro_V2. The answer is "CMD_" plus the first column of
    /// the first row, an empty string when no row is read, or "ERR_" plus
    /// XMLGen.ERROR_INVALIDIDBEXEC on failure. The query is logged before it runs.
    /// </summary>
    static public string INSERE_MF_Cmd(int iIDConfig, int iIDTerminal, string sOrigem, int iDESABILITAR_GPRS, int iIDUsuario, int iIDSeqMsg)
    {
        string sRet = "";
        OSS o = null;
        string sQuery = "";
        try
        {
            sQuery = string.Format("EXECUTE spRecMacro_V2 {0}, {1},'{2}', {3}, {4}, {5}", iIDConfig, iIDTerminal, SqlTexto(sOrigem), iDESABILITAR_GPRS, iIDUsuario, iIDSeqMsg);
            WSLog.saveLOG(String.Format("INSERE_MF_Cmd Query=[{0}]", sQuery));
            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                sRet = "CMD_" + o.dr[0].ToString();
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("INSERE_MF_Cmd Exception =[{0}] Query=[{1}]", e.Message, sQuery));
            sRet = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return sRet;
    }

    /// <summary>
    /// Parametros para chamada da cmdAvulso
    /// </summary>
    /// <param name="iIDTerminal">ID do Terminal</param>
    /// <param name="sIDCMsg">Msg aserenviada em HexaDecimal</param>
    static public string INSERE_Cmd_Avulso(string sIDCMsg, int idUsuarioMR, int iIDTerminal, int iDESABILITAR_GPRS, string sTk1, string sTk2)
    {
        // Queues the command held in sIDCMsg through spCmdAvulso, answering with the same
        // CMD_/ERR_ convention as INSERE_MF_Cmd.
        string sRet = "";

        int idUsuario = Int32.Parse(System.Web.Configuration.WebConfigurationManager.AppSettings["IDUSUARIO"].ToString());

        // Both AppSettings reads run before the try, so a missing key, or an IDUSUARIO that is not
        // numeric, throws to the caller instead of producing an ERR_ answer. The origin sent to
        // the procedure comes from MR_ORIGEM.
        string sMRAplicacao = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();


        OSS o = null;
        string sQuery = "";
        try
        {
            // Arguments go in this order: message, terminal, origin, GPRS flag, user, sTk1, sTk2.
            // The four text values are quoted and escaped.
            sQuery = string.Format("EXECUTE spCmdAvulso '{0}', {1}, '{2}', {3}, {4}, '{5}', '{6}'", SqlTexto(sIDCMsg), iIDTerminal, SqlTexto(sMRAplicacao), iDESABILITAR_GPRS, idUsuarioMR, SqlTexto(sTk1), SqlTexto(sTk2));
            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                sRet = "CMD_" + o.dr[0].ToString();
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("INSERE_Cmd_Avulso Exception =[{0}] Query=[{1}]", e.Message, sQuery));
            sRet = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return sRet;
    }

    /// <summary>
    /// Sends the fence of a terminal through spTransmitirCerca, with the terminal id passed as
    /// quoted text, and answers with the CMD_/ERR_ convention.
    /// </summary>
    static public string transmitirCerca(string iIDTerminal, string sOrigem, int iDESABILITAR_GPRS, int iIDUsuario)
    {
        string sRet = "";
        OSS o = null;
        string sQuery = "";
        try
        {
            sQuery = string.Format("EXECUTE dbZalnoNo..spTransmitirCerca '{0}', '{1}', {2}, {3}", SqlTexto(iIDTerminal), SqlTexto(sOrigem), iDESABILITAR_GPRS, iIDUsuario);
            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                sRet = "CMD_" + o.dr[0].ToString();
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("transmitirCerca Exception =[{0}] Query=[{1}]", e.Message, sQuery));
            sRet = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return sRet;
    }

    /// <summary>
    /// Queues formatted-message content through spMensagemFormatada. The message text and origin
    /// are quoted; the rest are numbers placed in positional order. The answer follows the
    /// CMD_/ERR_ convention.
    /// </summary>
    static public string INSERE_MF_Conteudo_Cmd(int iIDTerminal, string sMensagem, int iConfRec, int iIDConfig, string sOrigem, int iDESABILITAR_GPRS, int iIDUsuario, int iIDSeqMsg, int iIDMensagem)
    {
        string sRet = "";
        OSS o = null;
        string sQuery = "";
        try
        {

            sQuery = string.Format("EXECUTE spMensagemFormatada {0},'{1}',{2},{3}, '{4}',{5},{6},{7},{8}", iIDTerminal, SqlTexto(sMensagem), iConfRec, iIDConfig, SqlTexto(sOrigem), iDESABILITAR_GPRS, iIDUsuario, iIDSeqMsg, iIDMensagem);
            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                sRet = "CMD_" + o.dr[0].ToString();
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("INSERE_MF_Conteudo_Cmd Query=[{0}] Execption=[{1}]", sQuery, e.Message));
            sRet = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return sRet;
    }

    /// <summary>
    /// CodMsg is read as hexadecimal, so "1A" selects the tmensagem row with CodMsg 26. The result
    /// is true only when that row's DPLUS is exactly "S", using a case-sensitive comparison with no
    /// trimming. A code that is not hex throws inside the try before sQuery is set, so the log
    /// shows an empty query and the result is false.
    /// </summary>
    static public bool PermitidoEnviarViaDPlus(string CodMsg)
    {
        bool bRet = false;
        OSS o = null;
        string sQuery = "";
        try
        {
            sQuery = string.Format("SELECT DPLUS FROM tmensagem (nolock) WHERE (CodMsg = {0})", int.Parse(CodMsg, System.Globalization.NumberStyles.HexNumber));
            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                bRet = o.dr["DPLUS"].ToString().Equals("S");
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("PermitidoEnviarViaDPlus Query=[{0}] Exception=[{1}]", sQuery, e.Message));
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return bRet;
    }

    /// <summary>
    /// Reads the event of the last connection that tGridVeiculos.idseq_lastcnx points to, and
    /// returns true only when it equals Constantes.EVT_INICIO_MODO_SLEEP. No row, or an evento that
    /// cannot be parsed, gives false.
    /// </summary>
    static public bool RastreadorEmModoEconomia(int IdTerminal)
    {
        bool bRet = false;
        OSS o = null;
        string sQuery = "";
        try
        {

            sQuery = string.Format("SELECT te.idsequencia, te.codmsg, datahoraem, datahorarec, te.evento " +
                                "FROM tTeleevento te with (NOLOCK) " +
                                "INNER JOIN tGridVeiculos gv with (NOLOCK) ON (te.idsequencia = gv.idseq_lastcnx) WHERE (gv.idterminal = {0})", IdTerminal);

            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                bRet = int.Parse(o.dr["evento"].ToString()) == Constantes.EVT_INICIO_MODO_SLEEP;
            }

        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("RastreadorEmModoEconomia Query=[{0}] Exception=[{1}]", sQuery, e.Message));
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return bRet;
    }

    /// <summary>
    /// Decides in two steps whether the TecnologiaEvento = 2 contact of the terminal is older than
    /// TIMEOUT_DESABILITAR_GPRS_TELECMD minutes. If the last connection row has no such event, the
    /// answer is true. If it does and it is older, the newest such event in tteleevento must also
    /// be older. With a timeout of 30, a last connection 45 minutes old and a newest event 10
    /// minutes old give false; if both are 45 minutes old, the answer is true.
    /// </summary>
    static public bool TempoExcedidoUltimaCnxGPRS(int IdTerminal)
    {
        bool bRet = false;
        OSS o = null;
        OSS o2 = null;

        // The setting is read before the try, so a missing or non-integer value throws to the
        // caller.
        double DESABILITAR_GPRS_TIMEOUT = int.Parse(System.Web.Configuration.WebConfigurationManager.AppSettings["TIMEOUT_DESABILITAR_GPRS_TELECMD"].ToString());


        try
        {

            // Dif is the absolute difference in minutes between server time and datahorarec, so a
            // timestamp 40 minutes ahead of the server clock counts the same as one 40 minutes
            // old.
            o = new OSS(string.Format("SELECT te.idsequencia, te.codmsg, te.datahoraem, te.datahorarec, datahorasrv = getdate(), ABS(DATEDIFF(MINUTE, getdate(), te.datahorarec)) AS Dif " +
                                    "FROM tteleevento te (nolock) " +
                                    "INNER JOIN tgridveiculos gv (nolock) ON (te.idsequencia = gv.idseq_lastcnx)" +
                                    "WHERE (gv.idterminal = {0}) AND (te.TecnologiaEvento = 2)", IdTerminal), "dbZalnoNo");
            if (o.dr.Read())
            {
                if (int.Parse(o.dr["Dif"].ToString()) > DESABILITAR_GPRS_TIMEOUT)
                {
                    try
                    {
                        o2 = new OSS(string.Format("SELECT TOP 1 te.idsequencia, te.codmsg, te.datahoraem, te.datahorarec, datahorasrv = getdate(), ABS(DATEDIFF(MINUTE, getdate(), te.datahorarec)) AS Dif " +
                                                                "FROM tteleevento te (nolock) " +
                                                                "WHERE (idterminal = {0}) AND (te.TecnologiaEvento = 2) ORDER BY te.idsequencia DESC",
                                                                IdTerminal), "dbZalnoNo");
                        // If the second query returns no row, bRet stays false even though the
                        // first check passed.
                        if (o2.dr.Read() && (int.Parse(o2.dr["Dif"].ToString()) > DESABILITAR_GPRS_TIMEOUT))
                        {
                            bRet = true;
                        }
                    }
                    catch (Exception e)
                    {
                        WSLog.saveLOG(String.Format("PermitidoEnviarViaDPlus Query=[{0}] Exception=[{1}]", "SELECT TOP 1 te.idsequencia, te.codmsg, te.datahoraem, te.datahorarec, datahorasrv = getdate(), ABS(DATEDIFF(MINUTE, getdate(), te.datahorarec)) AS Dif FROM tteleevento te (nolock) WHERE (idterminal = {0}) AND (te.TecnologiaEvento = 2) ORDER BY te.idsequencia DESC", e.Message));
                    }
                    finally
                    {
                        if (o2 != null)
                            o2.Dispose();
                    }
                }
            }
            else
            {
                bRet = true; // não existe cnx pelo GPRS
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("PermitidoEnviarViaDPlus Query=[{0}] Exception=[{1}]", "SELECT te.idsequencia, te.codmsg, te.datahoraem, te.datahorarec, datahorasrv = getdate(), ABS(DATEDIFF(MINUTE, getdate(), te.datahorarec)) AS Dif FROM tteleevento te (nolock) INNER JOIN tgridveiculos gv (nolock) ON (te.idsequencia = gv.idseq_lastcnx)WHERE (gv.idterminal = {0}) AND (te.TecnologiaEvento = 2)", e.Message));
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return bRet;
    }
    /// <summary>
    /// Retorna lista das mensagens formatadas configuradas no database
    /// como XML
    /// </summary>
    static public string getMF_Lista()
    {
        // Rows are sorted by macro and then by field, so all fields of a macro are contiguous. A
        // new MensagemFormatada element opens whenever IdMensagemFormatada changes, and the
        // previous one is closed first unless the builder is still empty. The inner join leaves
        // out macros that have no fields.
        StringBuilder sbRes = new StringBuilder("");
        // OSS is created before the try, so a failure in its constructor reaches the caller with
        // nothing to dispose. Read errors also propagate, because there is no catch.
        OSS o = new OSS("SELECT GETDATE() AS DH, MF.idMacro AS IdMensagemFormatada, MF.Titulo AS NomeMensagemFormatada, isnull(MF.Hash,0) AS NroSeqMacro, MF.TE, MF.TC, MFC.idCampo AS IdCampo, MFC.Nome AS NomeCampo, MFC.Tam AS TamCampo, MFC.Obrig AS ObrigCampo, MFC.Tipo AS TipoCampo, MF.idGrupo as idGrupo FROM tCfgMacro AS MF (nolock) INNER JOIN tCfgMacroCampos AS MFC (nolock) ON (MF.idMacro = MFC.idMacro) ORDER BY MF.idMacro, MFC.idCampo", "dbZalnoNo");
        try
        {
            string sIDLast = "";
            while (o.dr.Read())
            {
                if (!sIDLast.Equals(o.dr["IdMensagemFormatada"].ToString()))
                {
                    sIDLast = o.dr["IdMensagemFormatada"].ToString();
                    if (sbRes.ToString().Length > 0)
                    {
                        sbRes.Append("</MensagemFormatada>");
                    }

                    // NroSeqMacro is written in lowercase hexadecimal, so Hash 255 becomes "ff"; a
                    // null Hash becomes 0 through isnull and is written as "0".
                    sbRes.Append(string.Format(@"<MensagemFormatada><IdMensagemFormatada>{0}</IdMensagemFormatada><NroSeqMacro>{1}</NroSeqMacro><TE>{2}</TE><TC>{3}</TC><NomeMensagemFormatada>{4}</NomeMensagemFormatada><idGrupo>{5}</idGrupo>", o.dr["IdMensagemFormatada"].ToString(), long.Parse(o.dr["NroSeqMacro"].ToString()).ToString("x"), o.dr["TE"].ToString(), o.dr["TC"].ToString(), XMLGen.clearXMLField(o.dr["NomeMensagemFormatada"].ToString()), o.dr["idGrupo"].ToString()));
                }
                sbRes.Append(string.Format(@"<Campo><IdCampo>{0}</IdCampo><NomeCampo>{1}</NomeCampo><TamCampo>{2}</TamCampo><ObrigCampo>{3}</ObrigCampo><TipoCampo>{4}</TipoCampo></Campo>", o.dr["IdCampo"].ToString(), XMLGen.clearXMLField(o.dr["NomeCampo"].ToString()), o.dr["TamCampo"].ToString(), o.dr["ObrigCampo"].ToString(), o.dr["TipoCampo"].ToString()));
            }
            // With no rows the result is an empty string with no root element. Otherwise the root
            // is inserted at the front, and the last macro is closed together with the root.
            if (sbRes.ToString().Length > 0)
            {
                sbRes.Insert(0, "<MensagensFormatadas>");
                sbRes.Append("</MensagemFormatada></MensagensFormatadas>");
            }
        }
        finally
        {
            o.Dispose();
        }

        return sbRes.ToString();
    }

    static public string getMPD_Lista()
    {
        StringBuilder sbRes = new StringBuilder("");
        // The root element is written before any row, so an empty table still yields the opening
        // and closing tags.
        sbRes.Append("<MensagensPreDefinidas>");
        // Only IdMsg 32 and above are listed. The ordering places the sub-rows of each IdMsg right
        // after its IdMsgSub 0 row, which the read-ahead below relies on.
        OSS o = new OSS("SELECT IdMsg, IdMsgSub, Mensagem FROM tMensagemPre_DPlus WHERE IdMsg >= 32 ORDER BY   IdMsg,IdMsgSub", "dbZalnoNo");
        try
        {
            string msg = "";
            string msgBrk = "";
            int idMsg = 0;
            int idMsgSub = 0;
            int iSub = 0;
            int iIDMsgPre = 0;
            // The next row is read before the current one is emitted, so the loop can see whether
            // the following row shares the same IdMsg.
            bool bLoop = o.dr.Read();
            while (bLoop)
            {
                idMsg = int.Parse(o.dr["IdMsg"].ToString());
                idMsgSub = int.Parse(o.dr["IdMsgSub"].ToString());
                msg = msgBrk + o.dr["Mensagem"].ToString();
                bLoop = o.dr.Read();
                if (bLoop)
                {
                    if (int.Parse(o.dr["IdMsg"].ToString()) != idMsg)
                    {
                        msgBrk = "";
                    }
                    else
                    {
                        // A row with IdMsgSub 0 that is followed by rows of the same IdMsg is not
                        // emitted; its text becomes msgBrk, which prefixes every following text of
                        // that IdMsg. For rows (40,0,A), (40,1,B), (40,2,C), (41,0,D), A is held
                        // as a prefix, "A B" gets id 320, "A C" gets 321, and D, which stands
                        // alone, gets 328.
                        if (idMsgSub == 0)
                        {
                            msgBrk = msg + " ";
                            continue;
                        }
                    }
                    iSub = 0;
                    if (idMsgSub > 0)
                    {
                        iSub = idMsgSub - 1;
                    }
                    // The id is IdMsg * 8 plus IdMsgSub - 1, or plus 0 when IdMsgSub is 0, so
                    // IdMsgSub 0 and 1 share the same low part. IdMsg 40 with IdMsgSub 3 gives
                    // 322.
                    iIDMsgPre = idMsg * 8 + iSub;

                    sbRes.Append("<MensagemPre>");
                    sbRes.Append("<IdMensagemPre> " + iIDMsgPre.ToString() + " </IdMensagemPre>");
                    // The id and the text are wrapped in single spaces inside their tags, so a
                    // reader of these values has to trim them.
                    sbRes.Append("<Mensagem> " + msg + " </Mensagem>");
                    sbRes.Append("</MensagemPre>");
                }
                else
                {
                    // The last row has no following row to check, so it is emitted directly with
                    // the same id rule.
                    iSub = 0;
                    if (idMsgSub > 0)
                    {
                        iSub = idMsgSub - 1;
                    }
                    iIDMsgPre = idMsg * 8 + iSub;
                    sbRes.Append("<MensagemPre>");
                    sbRes.Append("<IdMensagemPre> " + iIDMsgPre.ToString() + " </IdMensagemPre>");
                    sbRes.Append("<Mensagem> " + msg + " </Mensagem>");
                    sbRes.Append("</MensagemPre>");
                }
            }
        }
        finally
        {
            o.Dispose();
        }
        sbRes.Append("</MensagensPreDefinidas>");

        return sbRes.ToString();
    }

    /// <summary>
    /// Lista rastreadores
    /// </summary>
    /// <param name="iTodos">Se == 0 monta lista com data</param>
    /// <param name="sD1">Data Inicial</param>
    /// <param name="sD2">Data Final</param>
    /// <returns>String com conteudo em XML</returns>
    static public string getRI_Lista(int iTodos, string sD1, string sD2)
    {
        // iTodos 0 adds the date filter built from sD1 and sD2; any other value lists every
        // vehicle that the base query selects.
        string scRI_Cn2 = iTodos == 0 ? string.Format(scRI_Cn1, SqlTexto(sD1), SqlTexto(sD2)) : "";
        StringBuilder sbRes = new StringBuilder("");
        string sQuery = string.Format(scRI_Gen, scRI_Cn2);
        sbRes.Append("<Rastreadores>");
        OSS o = new OSS(sQuery, "dbZalnoNo");
        try
        {
            string sVal = "";
            while (o.dr.Read())
            {
                sbRes.Append("<Rastreador>");
                // Each column becomes an element named after its scRI_Gen alias, holding the value
                // passed through XMLGen.clearXMLField and then trimmed.
                for (int i = 0; i < o.dr.FieldCount; i++)
                {
                    sVal = XMLGen.clearXMLField(o.dr[i].ToString()).Trim();
                    sbRes.Append(string.Format("<{0}>{1}</{0}>", o.dr.GetName(i), sVal));
                }
                sbRes.Append("</Rastreador>");
            }
        }
        finally
        {
            o.Dispose();
        }
        sbRes.Append("</Rastreadores>");
        return sbRes.ToString();
    }

    static public string getMPD_Texto(int iMsgPreDef)
    {
        string sRes = "";
        // This reverses the id built in getMPD_Lista. 322 gives iMsg 40 and iSub 3, and rows 0 and
        // 3 are joined with a space in IdMsgSub order, so the instruction comes first. Id 328
        // gives iSub 1, and only row 0 exists, so its text alone is returned.
        int iMsg = iMsgPreDef / 8;
        // Como em getMPD_Lista: o sub-indice do id e' IdMsgSub - 1, precedido da instrucao (IdMsgSub 0)
        int iSub = iMsgPreDef % 8 + 1;
        string sSub = "";

        string sQuery = string.Format("SELECT Mensagem, IdMsgSub FROM tMensagemPre_Dplus WHERE idmsg = {0} and idmsgsub in (0, {1}) ORDER BY idmsgsub", iMsg, iSub);

        OSS o = new OSS(sQuery, "dbZalnoNo");
        try
        {
            while (o.dr.Read())
            {
                // After the loop sSub holds the IdMsgSub of the last row read; it is still "0"
                // when only the instruction row came back.
                sSub = o.dr[1].ToString();
                sRes = (sRes + " " + o.dr[0].ToString()).Trim();
            }
            // so' a instrucao, sem o sub-indice pedido: vale apenas para o id da mensagem sem respostas
            if (sSub == "0" && iSub > 1)
            {
                sRes = "";
            }
        }
        finally
        {
            o.Dispose();
        }
        return sRes;
    }

    /// <summary>
    /// Recebe a post com o conteudo vindo do database
    /// </summary>
    /// <param name="iIDSeqMsg">Id da sequencia da mensagem enviada</param>
    /// <param name="sTexto">Conteudo da MPD enviada</param>
    /// <param name="iStsConfLeit">1=Confirmar 0=nao confirmar</param>
    /// <param name="iStsRec">Status Received Idem iRecStatus</param>
    /// <param name="iIDMensagem">IDMensagem Idem iIDEvento</param>
    static public void INSERE_MPD_Rec(int iIDSeqMsg, string sTexto, int iStsConfLeit, int iStsRec, int iIDMensagem)
    {
        // Records the reception of a predefined message through spRecMensagemEnv. iStsConfLeit 1
        // is sent as 'P' and any other value as 'N', and iStsRec is passed quoted. Failures are
        // only logged, so the caller gets no sign of them.
        string sQuery = "";
        try
        {
            sQuery = string.Format("EXECUTE spRecMensagemEnv {0}, '{1}', {2}, '{3}', {4}", iIDSeqMsg, SqlTexto(sTexto), iStsConfLeit == 1 ? "P" : "N", iStsRec, iIDMensagem);
            OSS.ExecClose(sQuery, "dbZalnoNo");
        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("INSERE_MPD_Rec Exception =[{0}] Query=[{1}]", e.Message, sQuery));
        }
    }

    static public string transmitirAlvo(string idVeiculo, string MR_Origem, int DESABILITAR_GPRS, int idUsuario, int tipoAlvos, int persistencia, int EmSobreposicao)
    {
        string sRet = "";
        OSS o = null;
        string sQuery = "";
        try
        {
            // The procedure receives the vehicle, tipoAlvos, persistencia, EmSobreposicao, origin,
            // GPRS flag and user in that order, which differs from the parameter order of this
            // method. The answer follows the CMD_/ERR_ convention.
            sQuery = string.Format("EXECUTE dbZalnoNo..spTransmitirAlvo '{0}', {1}, {2}, {3}, '{4}', {5}, {6}", SqlTexto(idVeiculo), tipoAlvos, persistencia, EmSobreposicao, SqlTexto(MR_Origem), DESABILITAR_GPRS, idUsuario);
            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                sRet = "CMD_" + o.dr[0].ToString();
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("transmitirAlvo Exception =[{0}] Query=[{1}]", e.Message, sQuery));
            sRet = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return sRet;
    }

    static public string transmitirRota(string idVeiculo, string MR_Origem, int DESABILITAR_GPRS, int idUsuario)
    {
        string sRet = "";
        OSS o = null;
        string sQuery = "";
        try
        {
            // Same pattern as transmitirCerca, but through spTransmitirRota and keyed by the
            // vehicle id as quoted text.
            sQuery = string.Format("EXECUTE dbZalnoNo..spTransmitirRota '{0}', '{1}', {2}, {3}", SqlTexto(idVeiculo), SqlTexto(MR_Origem), DESABILITAR_GPRS, idUsuario);
            o = new OSS(sQuery, "dbZalnoNo");
            if (o.dr.Read())
            {
                sRet = "CMD_" + o.dr[0].ToString();
            }
        }
        catch (Exception e)
        {
            WSLog.saveLOG(String.Format("transmitirRota Exception =[{0}] Query=[{1}]", e.Message, sQuery));
            sRet = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            if (o != null)
                o.Dispose();
        }
        return sRet;
    }

    static public string getMF_ListaPorGrupo(string IdGrupo)
    {

        // Produces the same XML as getMF_Lista, limited to group IdGrupo, which is compared as
        // quoted text; the two builders must be changed together. A group with no macros that have
        // fields yields an empty string.
        string query = "SELECT GETDATE() AS DH, " +
                "MF.idMacro AS IdMensagemFormatada, MF.Titulo AS NomeMensagemFormatada, isnull(MF.Hash,0) AS NroSeqMacro, MF.TE, MF.TC, " +
                "MFC.idCampo AS IdCampo, MFC.Nome AS NomeCampo, MFC.Tam AS TamCampo, MFC.Obrig AS ObrigCampo, MFC.Tipo AS TipoCampo, MF.idGrupo as idGrupo " +
                "FROM tCfgMacro AS MF (nolock) " +
                "INNER JOIN tCfgMacroCampos AS MFC (nolock) ON (MF.idMacro = MFC.idMacro) " +
                "WHERE MF.idGrupo = '" + SqlTexto(IdGrupo) + "' ORDER BY MF.idMacro, MFC.idCampo";

        StringBuilder sbRes = new StringBuilder("");
        OSS o = new OSS(query, "dbZalnoNo");
        try
        {
            string sIDLast = "";
            while (o.dr.Read())
            {
                if (!sIDLast.Equals(o.dr["IdMensagemFormatada"].ToString()))
                {
                    sIDLast = o.dr["IdMensagemFormatada"].ToString();
                    if (sbRes.ToString().Length > 0)
                    {
                        sbRes.Append("</MensagemFormatada>");
                    }
                    // As in getMF_Lista, NroSeqMacro is written in lowercase hexadecimal.
                    sbRes.Append(string.Format(@"<MensagemFormatada><IdMensagemFormatada>{0}</IdMensagemFormatada><NroSeqMacro>{1}</NroSeqMacro><TE>{2}</TE><TC>{3}</TC><NomeMensagemFormatada>{4}</NomeMensagemFormatada><idGrupo>{5}</idGrupo>", o.dr["IdMensagemFormatada"].ToString(), long.Parse(o.dr["NroSeqMacro"].ToString()).ToString("x"), o.dr["TE"].ToString(), o.dr["TC"].ToString(), XMLGen.clearXMLField(o.dr["NomeMensagemFormatada"].ToString()), o.dr["idGrupo"].ToString()));
                }
                sbRes.Append(string.Format(@"<Campo><IdCampo>{0}</IdCampo><NomeCampo>{1}</NomeCampo><TamCampo>{2}</TamCampo><ObrigCampo>{3}</ObrigCampo><TipoCampo>{4}</TipoCampo></Campo>", o.dr["IdCampo"].ToString(), XMLGen.clearXMLField(o.dr["NomeCampo"].ToString()), o.dr["TamCampo"].ToString(), o.dr["ObrigCampo"].ToString(), o.dr["TipoCampo"].ToString()));
            }
            if (sbRes.ToString().Length > 0)
            {
                sbRes.Insert(0, "<MensagensFormatadas>");
                sbRes.Append("</MensagemFormatada></MensagensFormatadas>");
            }
        }
        finally
        {
            o.Dispose();
        }

        return sbRes.ToString();
    }

    static public string getMF_Grupos()
    {
        StringBuilder sbRes = new StringBuilder("");
        // Lists every group from tGrupoMacro, naming the database and schema explicitly in the
        // query. No rows gives an empty string with no root element.
        OSS o = new OSS("select idGrupo, Nome_Grupo from dbZalnono.dbo.tGrupoMacro", "dbZalnoNo");
        try
        {
            while (o.dr.Read())
            {
                // SecurityElement.Escape turns <, >, &, quotes and apostrophes in the group name
                // into XML entities; the numeric id is written as read.
                sbRes.Append("<GrupoMensagemFormatada><IdGrupo>" + o.dr["idGrupo"].ToString() + "</IdGrupo><NomeGrupo>" + System.Security.SecurityElement.Escape(o.dr["Nome_Grupo"].ToString()) + "</NomeGrupo></GrupoMensagemFormatada>");
            }
            if (sbRes.ToString().Length > 0)
            {
                sbRes.Insert(0, "<GruposMensagensFormatadas>");
                sbRes.Append("</GruposMensagensFormatadas>");
            }
        }
        finally
        {
            o.Dispose();
        }

        return sbRes.ToString();
    }

    /// <summary>
    /// Doubles each single quote so the value stays inside a '...' SQL literal, turning d'agua into
    /// d''agua. Null returns null, which string.Format and concatenation write as empty text, so it
    /// reaches SQL as ''. It is used only for quoted text; numbers are formatted in directly.
    /// </summary>
    private static string SqlTexto(string sValor)
    {
        return sValor == null ? null : sValor.Replace("'", "''");
    }
}
