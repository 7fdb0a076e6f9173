/*
 * Exposes web methods that queue commands to a tracked unit and return a formatted response
 * string. Nearly every method runs the same checks in order: a per-user, per-command throttle
 * through spVerificaTempoComando2, then a credential check, then DBGen.VerficaVeiculo, and only
 * then the send. Simple commands go through EnviaComandoSimples with a fixed code. The two
 * interval-change methods build a spCmdAvulso call through their own helper, which hands back a
 * sequence id by ref. The caller uses that id to record the requested values in tcfgposicao. The
 * other methods list profiles or queue a fixed-length formatted message.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using UtilsRoot;

public partial class IASWS : System.Web.Services.WebService{

	#region Métodos Web
    /// <summary>
    /// The throttle check runs before the credentials, so a caller who is too frequent is rejected
    /// with -202 without a login query. Here 17 is the throttle key for this method, which is
    /// separate from the command code "22" sent to the device.
    /// </summary>
    [WebMethod(Description = "DeslacrarBau")]
    public string DeslacrarBau(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 17))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("DeslacrarBau Inicio  idVeiculo=" + idVeiculo);

        // A result of -1 means the credentials were rejected. Any other value is the user id
        // passed on as the command's issuer.
        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        // An empty string means the vehicle was accepted. Any other text is an error response that
        // is already formatted, and it is returned unchanged.
        string error = DBGen.VerficaVeiculo(idVeiculo);
        if (error != "")
        {
            return error;
        }


        // The string returned by the helper becomes this method's response as is.
        string ret = EnviaComandoSimples(idVeiculo, idUsuarioMR, "22");
        WSLog.GravaLog(2, "Fim");
        return ret;
    }

    /// <summary>
    /// Runs spVerificaTempoComando2 with the user name, the throttle key and
    /// cToken.TempoEntreComandos. It returns true only when the procedure yields exactly 1; 0,
    /// negatives or any other value deny the call. Quotes are doubled, so a name like O'Neil
    /// becomes 'O''Neil' inside the literal, and a null user is sent as an empty string.
    /// </summary>
    private bool VerificaTempoComando(string usuario, int cdComando)
    {
        if (ExecSqlRetInt("exec spVerificaTempoComando2 '" + (usuario ?? "").Replace("'", "''") + "'," + cdComando.ToString() + ", " + cToken.TempoEntreComandos.ToString(), "dbBase") != 1)
            return false;
        else return true;
    }
    
    /// <summary>
    /// Same as VerificaTempoComando, except that the limit passed is cToken.TempoEntreChamadas
    /// instead of TempoEntreComandos.
    /// </summary>
    private bool VerificaTempoEvento(string usuario, int cdComando)
    {
        if (ExecSqlRetInt("exec spVerificaTempoComando2 '" + (usuario ?? "").Replace("'", "''") + "'," + cdComando.ToString() + ", " + cToken.TempoEntreChamadas.ToString(), "dbBase") != 1)
            return false;
        else return true;
    }
    
    /// <summary>
    /// Same flow as DeslacrarBau with throttle key 18. The command sent is the constant
    /// Constantes.MSG_ACORDAR rather than a literal code.
    /// </summary>
    [WebMethod(Description="AcordarRastreador")]
    public string AcordarRastreador(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 18))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("AcordarRastreador Inicio  idVeiculo=" + idVeiculo);
        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        string error = DBGen.VerficaVeiculo(idVeiculo);
        if (error != "")
        {
            return error;
        }
        string ret = EnviaComandoSimples(idVeiculo, idUsuarioMR, Constantes.MSG_ACORDAR);
        WSLog.GravaLog(2, "Fim");
        return ret;
    }

    /// <summary>
    /// Throttle key 19, command code "23".
    /// </summary>
    [WebMethod(Description = "DeslacrarCabine")]
    public string DeslacrarCabine(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 19))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("DeslacrarCabine Inicio  idVeiculo=" + idVeiculo);
        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        string error = DBGen.VerficaVeiculo(idVeiculo);
        if (error != "")
        {
            return error;
        }
        string ret = EnviaComandoSimples(idVeiculo, idUsuarioMR, "23");
        WSLog.GravaLog(2, "Fim");
        return ret;
    }

    /// <summary>
    /// Throttle key 20, command code "24".
    /// </summary>
    [WebMethod(Description = "DeslacrarCarreta")]
    public string DeslacrarCarreta(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 20))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("DeslacrarCarreta Inicio  idVeiculo=" + idVeiculo);
        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        string error = DBGen.VerficaVeiculo(idVeiculo);
        if (error != "")
        {
            return error;
        }
        string ret = EnviaComandoSimples(idVeiculo, idUsuarioMR, "24");
        WSLog.GravaLog(2, "Fim");
        return ret;
    }
    
    /// <summary>
    /// Throttle key 21, command code "E8".
    /// </summary>
    [WebMethod(Description = "DeslacrarMotor")]
    public string DeslacrarMotor(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 21))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("DeslacrarMotor Inicio  idVeiculo=" + idVeiculo);
        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        string error = DBGen.VerficaVeiculo(idVeiculo);
        if (error != "")
        {
            return error;
        }
        string ret = EnviaComandoSimples(idVeiculo, idUsuarioMR, "E8");
        WSLog.GravaLog(2, "Fim");
        return ret;
    }

    /// <summary>
    /// Throttle key 23, command code "1F".
    /// </summary>
    [WebMethod(Description = "LacrarBau")]
    public string LacrarBau(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 23))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("LacrarBau Inicio  idVeiculo=" + idVeiculo);
        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        string error = DBGen.VerficaVeiculo(idVeiculo);
        if (error != "")
        {
            return error;
        }
        string ret = EnviaComandoSimples(idVeiculo, idUsuarioMR, "1F");
        WSLog.GravaLog(2, "Fim");
        return ret;
    }

    /// <summary>
    /// Throttle key 24, command code "20".
    /// </summary>
    [WebMethod(Description = "LacrarCabine")]
    public string LacrarCabine(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 24))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("LacrarCabine Inicio  idVeiculo=" + idVeiculo);
        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        string error = DBGen.VerficaVeiculo(idVeiculo);
        if (error != "")
        {
            return error;
        }
        string ret = EnviaComandoSimples(idVeiculo, idUsuarioMR, "20");
        WSLog.GravaLog(2, "Fim");
        return ret;
    }

    /// <summary>
    /// Throttle key 25, command code "21".
    /// </summary>
    [WebMethod(Description = "LacrarCarreta")]
    public string LacrarCarreta(string Usuario, string Senha, string idVeiculo)
    {
        if (!VerificaTempoComando(Usuario, 25))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("LacrarCarreta Inicio  idVeiculo=" + idVeiculo);
        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        string error = DBGen.VerficaVeiculo(idVeiculo);
        if (error != "")
        {
            return error;
        }
        string ret = EnviaComandoSimples(idVeiculo, idUsuarioMR, "21");
        WSLog.GravaLog(2, "Fim");
        return ret;
    }

    /// <summary>
    /// Unlike the other sends, the start is logged before the throttle check, so rejected calls are
    /// logged too. The time argument is checked only after authentication. It is sent through
    /// EnviaComandoLacrarMotor as decimal text.
    /// </summary>
    [WebMethod(Description="LacrarMotor")]
    public string LacrarMotor(string Usuario, string Senha, string idVeiculo, int TempoLacreMotor)
    {
        WSLog.saveLOG("LacrarMotor Inicio  idVeiculo=" + idVeiculo);
        if (!VerificaTempoComando(Usuario, 26))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
    	WSLog.GravaLog(2, "Inicio");
    	int idUsuarioMR = VerificaUsuario(Usuario, Senha);
    	if (idUsuarioMR == -1) {
    		return cRetorno.MontaRetorno("-200");
    	}

		// The range is inclusive, so 0 and 1800 pass while -1 and 1801 fail. The rejection is
		// plain text, not a cRetorno envelope.
		if (TempoLacreMotor < 0 || TempoLacreMotor > 1800)
		{
			return "Tempo invalido. Deve ser entre 0 e 1800!!!";
		}
    	
    	string error = DBGen.VerficaVeiculo(idVeiculo);
    	if (error != "") {
    			return error;
    	}
    	
    	string ret = EnviaComandoLacrarMotor(idVeiculo, idUsuarioMR, TempoLacreMotor.ToString());
    	WSLog.GravaLog(2, "Fim");
    	return ret;
    }    
    
    /// <summary>
    /// Builds a spCmdAvulso call with command '65', the configured origin, the issuing user, the
    /// fixed part 'E4,1,0' and a two-field payload. It reports the first column of the result as
    /// the sequence id through idSequencia, or -1 when nothing usable came back, so the caller can
    /// decide whether to record the configuration.
    /// </summary>
    public string EnviaComandoAlterarIntervaloSateliteTemporario(string idVeiculo, int idUsuarioMR, int Intervalo, int Periodo, ref long idSequencia) {

		// The MR_ORIGEM key must exist in appSettings. If it is missing the lookup yields null,
		// and ToString throws NullReferenceException.
		string OriCom = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
		long idTerminal;
		// idVeiculo is spliced into the SQL text without quotes, so it has to parse as a long.
		// Non-numeric input returns 203 without touching the database.
		if (!long.TryParse(idVeiculo, out idTerminal))
		{
			idSequencia = -1;
			return cRetorno.MontaRetorno("203");
		}
        // Each payload field is written as code,length,value, and fields are joined by '#'. For
        // example, Intervalo=5 and Periodo=120 give 'D3,1,5#D4,3,120'.
        string ComandoTxt = 
            "execute spCmdAvulso '65', " + idVeiculo + ", '" + OriCom + "',  0,  " + idUsuarioMR.ToString() + ", 'E4,1,0', 'D3," 
            + Intervalo.ToString().Length.ToString() + "," + Intervalo.ToString() + "#D4," + Periodo.ToString().Length.ToString() + "," 
            + Periodo.ToString() + "' ";

		WSLog.saveLOG("EnviaComandoAlterarIntervaloSateliteTemporario comando=" + ComandoTxt);

		// ret stays -1 when there is no row or the read throws, and that maps to the 203 response
		// below.
		int ret = -1;

		OSS oss = new OSS(ComandoTxt, "dbZalnoNo");
		try 
		{
			// Only the first column of the first row is read. An Int32.Parse failure is caught
			// below and leaves ret at -1.
			if (oss.dr.Read())
			{
				ret = Int32.Parse(oss.dr[0].ToString());
			}
		}
		catch(Exception e)
		{
			WSLog.saveLOG("EnviaComandoAlterarIntervaloSateliteTemporario Erro = " + e.Message); 
		}
		finally 
		{
			// Disposes the query object on every path, including when the read threw.
			oss.Dispose();
		}

		WSLog.saveLOG("EnviaComandoAlterarIntervaloSateliteTemporario fim  retorno=" + ret);	
		// The ref value is set to ret whether or not the command succeeded, so the caller sees a
		// negative id on failure.
		idSequencia = ret;

		if (ret < 0)
			return cRetorno.MontaRetorno("203");
		else
			return cRetorno.MontaRetornoOK(ret);
    }

    /// <summary>
    /// After the send, the requested values are stored in tcfgposicao under the returned sequence
    /// id. The insert does not change the response string.
    /// </summary>
    [WebMethod(Description="AlterarIntervaloSateliteTemporario")]
    public string AlterarIntervaloSateliteTemporario(string Usuario, string Senha, string idVeiculo, int Intervalo, int Periodo)
    {
	    WSLog.saveLOG("AlterarIntervaloSateliteTemporario Inicio  idVeiculo=" + idVeiculo + " Intervalo=" + Intervalo.ToString() + " Periodo=" + Periodo.ToString());
        if (!VerificaTempoComando(Usuario, 62))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

    	WSLog.GravaLog(2, "Inicio");
    	int idUsuarioMR = VerificaUsuario(Usuario, Senha);
    	if (idUsuarioMR == -1) {
    		return cRetorno.MontaRetorno("-200");
    	}

        // Inclusive range 0 to 9. A value outside it gets -204 together with a message.
        if (Intervalo < 0 || Intervalo > 9)
		{
			WSLog.GravaLog(1, "ERRO - Parametro Intervalo deve estar entre 0 e 9");
    		return cRetorno.MontaRetorno("-204", "Intervalo deve estar entre 0 e 9");
		}

        // Surrounding each value with commas forces a whole-value match. Periodo=60 searches for
        // ",60," and is found. Periodo=6 searches for ",6," and is rejected even though "60"
        // contains a 6. -30 is also rejected.
        string str_Periodo = ",0,30,60,90,120,150,180,210,240,";
        if (str_Periodo.IndexOf("," + Periodo + ",") < 0)                
		{
			WSLog.GravaLog(1, "ERRO - Parametro Periodo deve pertencer ao valores 0,30,60,90,120,150,180,210,240");
    		return cRetorno.MontaRetorno("-204", "Periodo deve pertencer ao valores 0,30,60,90,120,150,180,210,240");
		}


    	string error = DBGen.VerficaVeiculo(idVeiculo);
    	if (error != "") {
    			return error;
    	}
    	

    	// Starts at -1, so the tcfgposicao insert is skipped unless the helper reports a valid
    	// sequence.
    	long idSequencia = -1;
    	string ret = EnviaComandoAlterarIntervaloSateliteTemporario(idVeiculo, idUsuarioMR, Intervalo, Periodo, ref idSequencia);

		// This row fills only Intervalo_Dif_DPlus with Intervalo and Periodo_Dif with Periodo. The
		// CSD, SMS, IP and DPlus columns are written as 0.
		if (idSequencia >= 0)
		{	
			string sql = "insert into  tcfgposicao (IdSequencia, IdTerminal,  Intervalo_CSD, Intervalo_SMS,   Intervalo_IP, Intervalo_DPlus, Intervalo_Dif_DPlus, Periodo_Dif) values (" + idSequencia.ToString() + "," + idVeiculo + 
				",0,0,0,0," + Intervalo.ToString() + "," + Periodo.ToString() + ")";

			OSS.ExecClose(sql, "dbZalnono");
		}


    	WSLog.GravaLog(2, "Fim");
    	return ret;
    }  
           

    /// <summary>
    /// Same flow as the satellite-temporary helper, but with command '12' and a five-field payload.
    /// Intervalo_DPLUS is sent under both 23 and D3, and Intervalo_IP under both A3 and D4. For
    /// example, DPLUS=5, SMS=0 and IP=120 give '23,1,5#A2,1,0#A3,3,120#D3,1,5#D4,3,120'.
    /// </summary>
    public string EnviaComandoAlterarIntervaloPosicao(string idVeiculo, int idUsuarioMR, int Intervalo_DPLUS, int Intervalo_SMS, int Intervalo_IP, ref long idSequencia) {

		string OriCom = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
		long idTerminal;
		if (!long.TryParse(idVeiculo, out idTerminal))
		{
			idSequencia = -1;
			return cRetorno.MontaRetorno("203");
		}
		string ComandoTxt  = 
			"execute spCmdAvulso '12', " + idVeiculo + ", '" + OriCom + "',  0,  " + idUsuarioMR.ToString() + ", 'E4,1,0', '23," 
			+ Intervalo_DPLUS.ToString().Length.ToString() + "," + Intervalo_DPLUS.ToString() + "#A2," 
			+ Intervalo_SMS.ToString().Length.ToString() + "," + Intervalo_SMS.ToString() + "#A3," 
			+ Intervalo_IP.ToString().Length.ToString() + "," + Intervalo_IP.ToString() + "#D3," 
			+ Intervalo_DPLUS.ToString().Length.ToString() + "," + Intervalo_DPLUS.ToString() + "#D4," 
			+ Intervalo_IP.ToString().Length.ToString() + "," + Intervalo_IP.ToString() + "' ";

		WSLog.saveLOG("EnviaComandoAlterarIntervaloSateliteTemporario comando=" + ComandoTxt);

		int ret = -1;

		// The query read, the -1 default and the error handling here work exactly as in the
		// satellite-temporary helper.
		OSS oss = new OSS(ComandoTxt, "dbZalnoNo");
		try 
		{
			if (oss.dr.Read())
			{
				ret = Int32.Parse(oss.dr[0].ToString());
			}
		}
		catch(Exception e)
		{
			WSLog.saveLOG("EnviaComandoAlterarIntervaloSateliteTemporario Erro = " + e.Message); 
		}
		finally 
		{
			oss.Dispose();
		}

		WSLog.saveLOG("EnviaComandoAlterarIntervaloSateliteTemporario fim  retorno=" + ret);	
		idSequencia = ret;

		if (ret < 0)
			return cRetorno.MontaRetorno("203");
		else
			return cRetorno.MontaRetornoOK(ret);
    }
    
    /// <summary>
    /// The SMS interval is not a parameter; it is fixed at 0 and goes into both the payload and the
    /// stored row.
    /// </summary>
    [WebMethod(Description="AlterarIntervaloPosicao")]
	public string AlterarIntervaloPosicao(string Usuario, string Senha, string idVeiculo, int Intervalo_DPLUS, int Intervalo_IP)
	{
	    int Intervalo_SMS = 0;
	    WSLog.saveLOG("AlterarIntervaloPosicao Inicio  idVeiculo=" + idVeiculo + " Intervalo_DPLUS=" + Intervalo_DPLUS.ToString() + " Intervalo_SMS=" + Intervalo_SMS.ToString() 
	    	+ " Intervalo_IP=" + Intervalo_IP.ToString());

        if (!VerificaTempoComando(Usuario, 63))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

    	WSLog.GravaLog(2, "Inicio");
    	int idUsuarioMR = VerificaUsuario(Usuario, Senha);
    	if (idUsuarioMR == -1) {
    		return cRetorno.MontaRetorno("-200");
    	}

    	// Uses the same whole-value comma matching as Periodo. 120 passes, while 12 or 1201 are
    	// rejected.
    	string str_IP = ",0,120,240,360,480,600,960,1200,1800,3600,7200,10800,18000,21600,43200,86400,";
		if(str_IP.IndexOf("," + Intervalo_IP + ",") < 0)
		{
			WSLog.GravaLog(1, "ERRO - Parametro Intervalo GPRS deve pertencer ao valores 0,120,240,360,480,600,960,1200,1800,3600,7200,10800,18000,21600,43200,86400");
    		return cRetorno.MontaRetorno("-204", 
    			"Intervalo_IP deve pertencer ao valores 0,120,240,360,480,600,960,1200,1800,3600,7200,10800,18000,21600,43200,86400");
		}

		// Inclusive range 0 to 14, checked after the IP list and before the vehicle check.
		if (Intervalo_DPLUS < 0 || Intervalo_DPLUS > 14)
		{
			WSLog.GravaLog(1, "ERRO - Parametro Intervalo satelite deve estar entre 0 e 14");
    		return cRetorno.MontaRetorno("-204", "Intervalo_DPLUS deve estar entre 0 e 14");
		}
    	string error = DBGen.VerficaVeiculo(idVeiculo);
    	if (error != "") 
    	{
    		return error;
    	}
    	
    	long idSequencia = -1;
    	string ret = EnviaComandoAlterarIntervaloPosicao(idVeiculo, idUsuarioMR, Intervalo_DPLUS, Intervalo_SMS, Intervalo_IP, ref idSequencia);

		// This row stores the SMS, IP and DPlus intervals and leaves both Dif columns at 0. That
		// is the reverse of the satellite-temporary method, which fills only the Dif columns.
		if (idSequencia >= 0)
		{	
			string sql = 
				"insert into  tcfgposicao (IdSequencia, IdTerminal,  Intervalo_CSD, Intervalo_SMS,   Intervalo_IP, Intervalo_DPlus, Intervalo_Dif_DPlus, Periodo_Dif) values (" 
			  + idSequencia.ToString() + "," + idVeiculo + 
			  ",0," + Intervalo_SMS.ToString() + "," + Intervalo_IP.ToString() + "," + Intervalo_DPLUS.ToString() + ",0,0)";

			OSS.ExecClose(sql, "dbZalnono");
		}

    	WSLog.GravaLog(2, "AlterarIntervaloPosicao Fim");
    	return ret;
	}

    /// <summary>
    /// Checks no vehicle. It returns a tag-formatted string that starts with the server's current
    /// time, followed by one PerfilDefinicao block per row. Item is 0 for rows from TPerfilAlvo and
    /// 1 for rows from TPerfilCerca.
    /// </summary>
    [WebMethod(Description="ObtemListaPerfilCercaAlvo")]
    public string ObtemListaPerfilCercaAlvo(string Usuario, string Senha)
    {
        if (!VerificaTempoComando(Usuario, 27))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }
        WSLog.GravaLog(2, "Inicio");
        string ret = "";
        WSLog.saveLOG("ObtemListaPerfilCercaAlvo Inicio");

        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }
        // DateTime.Now.ToString() formats the time with the server's current culture settings.
        ret = " <DataHoraEm> " + DateTime.Now.ToString() + " </DataHoraEm> ";
        // UNION also removes duplicate rows. The Item column keeps a profile with the same id and
        // name in both tables as two separate entries.
        string sql = "SELECT IdPerfil, Nome, Item=0 FROM dbModRas..TPerfilAlvo UNION SELECT IdPerfil, Nome, Item = 1 FROM dbModRas..TPerfilCerca";
        WSLog.saveLOG(sql);
        OSS oss = new OSS(sql, "dbZalnono");
        int cnt = 0;
        try
        {
            while (oss.dr.Read() &&
                cnt <= 16)
            {
                // Only the name is passed through NormatizaTag before it is embedded. The id and
                // Item values are inserted as raw text.
                ret = ret +
                    " <PerfilDefinicao> <IdPerfilDefinicao> " + oss.dr["IdPerfil"].ToString() + " </IdPerfilDefinicao><NomePerfilDefinicao> "
                + NormatizaTag(oss.dr["Nome"].ToString())
                    + " </NomePerfilDefinicao><Item> " + oss.dr["Item"].ToString() + " </Item> </PerfilDefinicao> ";
            }
            oss.Dispose();
        }
        catch (Exception e)
        {
            WSLog.saveLOG("ObtemListaPerfilCercaAlvo Erro = " + e.Message);
            // On an exception the whole response is replaced by the ERR_ code, dropping the
            // timestamp and any rows already appended.
            ret = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
        }
        finally
        {
            oss.Dispose();
        }
        WSLog.saveLOG("ObtemListaPerfilCercaAlvo Fim  retorno=" + ret);

        WSLog.GravaLog(2, "Fim");
        return ret;

    }

    /// <summary>
    /// TipoAutorizacao is checked before authentication and before the start is logged. Only the
    /// eight listed codes pass, by exact case-sensitive comparison, so "1b" is rejected. The
    /// rejection is plain text, not a cRetorno envelope.
    /// </summary>
    [WebMethod(Description="Autorizar")]
	public string Autorizar(string Usuario, string Senha, string idVeiculo, string TipoAutorizacao)
	{
		if (!VerificaTempoComando(Usuario, 28))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }    	
    	
		WSLog.GravaLog(2, "Inicio");   
		
		if (TipoAutorizacao != "17" && TipoAutorizacao != "18" && TipoAutorizacao != "1B" && 
			TipoAutorizacao != "1C" && TipoAutorizacao != "1D" && TipoAutorizacao != "50" && 
			TipoAutorizacao != "1E" && TipoAutorizacao != "E9" )
		{
			return "Tipo Autorizacao Invalida";
		} 
		
		WSLog.saveLOG("Autorizar Inicio  idVeiculo=" + idVeiculo);
    	
    	int idUsuarioMR = VerificaUsuario(Usuario, Senha);
    	if (idUsuarioMR == -1) {
    		return cRetorno.MontaRetorno("-200");
    	}
    	
    	string error = DBGen.VerficaVeiculo(idVeiculo);
    	if (error != "") {
    			return error;
    	}
    	
    	// The validated authorization code is forwarded unchanged as the command to send.
    	string ret = EnviaComandoAutorizar(idVeiculo, idUsuarioMR, TipoAutorizacao);
    	WSLog.GravaLog(2, "Fim");
    	return ret;
	}


    /// <summary>
    /// Throttle key 29, command code "59".
    /// </summary>
    [WebMethod(Description="TemperaturaAvulsa")]
	public string TemperaturaAvulsa(string Usuario, string Senha, string idVeiculo)
	{
        if (!VerificaTempoComando(Usuario, 29))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("TemperaturaAvulsa Inicio  idVeiculo=" + idVeiculo);

        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        string error = DBGen.VerficaVeiculo(idVeiculo);
        if (error != "")
        {
            return error;
        }

        string ret = EnviaComandoSimples(idVeiculo, idUsuarioMR, "59");
        WSLog.GravaLog(2, "Fim");
        return ret;
	}
	
	/// <summary>
	/// Throttle key 60, command code "7B".
	/// </summary>
	[WebMethod(Description="UmidadeAvulsa")]
	public string UmidadeAvulsa(string Usuario, string Senha, string idVeiculo)
	{
        if (!VerificaTempoComando(Usuario, 60))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        WSLog.saveLOG("UmidadeAvulsa Inicio  idVeiculo=" + idVeiculo);

        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        string error = DBGen.VerficaVeiculo(idVeiculo);
        if (error != "")
        {
            return error;
        }

        string ret = EnviaComandoSimples(idVeiculo, idUsuarioMR, "7B");
        WSLog.GravaLog(2, "Fim");
        return ret;
	}
	
    /// <summary>
    /// After authentication and the vehicle check, the steps run in sequence and each runs only
    /// while ret is still empty. The first failure sets the ERR_ response and skips everything
    /// after it. On success ret takes whatever DBGen.INSERE_MF_Conteudo_Cmd returns.
    /// </summary>
    [WebMethod(Description = "enviaMensagemFormatada")]
    public string enviaMensagemFormatada(string Usuario, string Senha, string idVeiculo, string sIDMacro, string sTexto,
        string sConfRec, string sIDMsg)
    {
        if (!VerificaTempoComando(Usuario, 30))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");
        // IDUSUARIO is read with Int32.Parse. If the key is missing or not numeric, this throws
        // before any credential check.
        int idUsuario = Int32.Parse(System.Web.Configuration.WebConfigurationManager.AppSettings["IDUSUARIO"].ToString());
        string OriCom = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();

        int idUsuarioMR = VerificaUsuario(Usuario, Senha);
        if (idUsuarioMR == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }

        string error = DBGen.VerficaVeiculo(idVeiculo);
        if (error != "")
        {
            return error;
        }

        int IdTerminal = 0;

        int TamMF = 0;
        int IdTerminalInformacao = 0;
        bool LegacySuportado = false;
        string ret = "";

        WSLog.saveLOG("enviaMensagemFormatada Inicio NS=" + idVeiculo);

        // Besides confirming the vehicle exists, this call resolves idVeiculo to the IdTerminal
        // that every later step uses.
        if (!DBGen.ExisteVeiculo(idVeiculo, ref IdTerminal))
            ret = "ERR_" + XMLGen.ERROR_INVALIDSN;

        // sIDMacro goes through Int32.Parse, so non-numeric text throws FormatException instead of
        // producing an ERR_ response. A successful lookup also sets TamMF, the length the text
        // must fit.
        if (ret.Length == 0 &&
            !DBGen.ExisteMacroVeiculo(IdTerminal, Int32.Parse(sIDMacro), ref TamMF))
            ret = "ERR_" + XMLGen.ERROR_INVALIDMF;

        // Supplies IdTerminalInformacao for the insert. If the call fails, LegacySuportado decides
        // which of the two error constants is returned.
        if (ret.Length == 0 &&
            !ObtemDadosEnvioTeleComando(Constantes.MSG_ConfMacros, IdTerminal, ref IdTerminalInformacao, ref LegacySuportado))
            ret = "ERR_" + (LegacySuportado ? Constantes.Erro_XML_Sleep : Constantes.Erro_XML_TGPRS);

        // A text longer than the macro's fixed length can't be sent.
        if (ret.Length == 0 && sTexto.Length > TamMF)
            ret = "ERR_" + XMLGen.ERROR_MAXSIZEEXCEED;

        if (ret.Length == 0)
        {
            // Pads the text with spaces to exactly TamMF characters. For example, "OK" with
            // TamMF=5 becomes "OK   ".
            sTexto = sTexto + new String(' ', TamMF - sTexto.Length);
            // sConfRec and sIDMsg are parsed here, so non-numeric values throw at this point. By
            // now sTexto is exactly TamMF characters long.
            ret = DBGen.INSERE_MF_Conteudo_Cmd(IdTerminal, sTexto, Int32.Parse(sConfRec), Int32.Parse(sIDMacro), OriCom, IdTerminalInformacao, idUsuarioMR, 0, Int32.Parse(sIDMsg));
        }

        WSLog.saveLOG("enviaMensagemFormatada fim  retorno=" + ret);
        WSLog.GravaLog(2, "Fim");
        return ret;
    }
    #endregion
}
