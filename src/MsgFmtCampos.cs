/*
 * Holds one field record belonging to a macro (sNomeMacro, idMacro): its sNome plus seven integer
 * settings. One constructor takes the integers directly, and the other parses six of them from
 * text.
 */
using System;

public class MsgFmtCampos
{
    public string sNomeMacro = "";
    public int idMacro = 0;
    public string sNome = "";
    public int iTam = 0;
    public int iLin = 0;
    public int iCol = 0;
    public int iPosEd = 0;
    public int iObrig = 0;
    public int iTipo = 0;
    public int iID = 0;
    
    public MsgFmtCampos(string NomeMacro, int idM, string sNomeCampo, int iTamCampo, int iLinCampo, int iColCampo, int iPosEdCampo, int iObrigCampo, int iTipoCampo, int iIDCampo)
    {
        this.sNomeMacro = NomeMacro;
        this.idMacro = idM;
        this.sNome = sNomeCampo;
	    this.iTam = iTamCampo;
	    this.iLin = iLinCampo;
	    this.iCol = iColCampo;
	    this.iPosEd = iPosEdCampo;
	    this.iObrig = iObrigCampo;
	    this.iTipo = iTipoCampo;
	    this.iID = iIDCampo;
    }

    /// <summary>
    /// Each string goes through Int32.Parse, so null, non-numeric or out-of-range text throws and
    /// no object is built; iID is not set here and keeps its initial value of 0.
    /// </summary>
    public MsgFmtCampos(string NomeMacro, int idM, string sNomeCampo, string sTamCampo, string sLinCampo, string sColCampo, string sPosEdCampo, string sObrigCampo, string sTipoCampo)
    {
        this.sNomeMacro = NomeMacro;
        this.idMacro = idM;
        this.sNome = sNomeCampo;
	    this.iTam = Int32.Parse(sTamCampo);
	    this.iLin = Int32.Parse(sLinCampo);
	    this.iCol = Int32.Parse(sColCampo);
	    this.iPosEd = Int32.Parse(sPosEdCampo);
	    this.iObrig = Int32.Parse(sObrigCampo);
	    this.iTipo = Int32.Parse(sTipoCampo);
    }
}
