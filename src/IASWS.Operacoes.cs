/*
 * Implements web methods that report, associate and transmit configuration operations and
 * transition tables for a vehicle terminal. Every web method first calls VerificaTempoComando for
 * a per-user call-interval check and then VerificaUsuario for the credentials. Where a terminal is
 * given, DBGen.VerficaVeiculo runs next, and only then are SQL queries run against the "dbZalnono"
 * connection through OSS readers. Most failures come back as status codes inside the returned
 * text, which is a set of XML-like tags with no root element built by string concatenation.
 * NumeroSql turns string terminal ids into numeric SQL literals or NULL before they go into a
 * query.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Configuration;
using System.Runtime.InteropServices.Expando;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Xml.Schema;

using UtilsRoot;


public partial class IASWS : WebService
{

    /// <summary>
    /// Reports the terminal's most recently transmitted operation as StsOperacao, IdOperacao and
    /// NomeOperacao tags. These are followed by one Item tag for each configuration line of that
    /// transmission, each with its send status text.
    /// </summary>
    [WebMethod(Description = "Operacao_Solicitar_Status")]
    public string Operacao_Solicitar_Status(string Usuario, string Senha, string idVeiculo)
    {


        // The interval check runs before authentication, so a call that comes too soon is turned
        // away whatever its credentials are. Each web method here passes its own second argument.
        if (!VerificaTempoComando(Usuario, 49))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");

        string strRetorno;

        strRetorno = "";

        // AppSettings returns null for a missing key, so ToString throws here and the call ends
        // before authentication when MR_ORIGEM is not configured.
        string MR_ORIGEM = WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();

        WSLog.saveLOG("Operacao_Solicitar_Status Inicio");

        // VerificaUsuario signals failed credentials with -1; this method only tests the value,
        // while other methods pass it on to stored procedures.
        int SeqUsuario = VerificaUsuario(Usuario, Senha);

        if (SeqUsuario == -1)
        {
            strRetorno = cRetorno.MontaRetorno("-200");
            return strRetorno;
        }

        // A non-empty result from VerficaVeiculo is already a complete reply and goes back
        // unchanged; an empty string means the terminal passed.
        string Valida_Veiculo = DBGen.VerficaVeiculo(idVeiculo);

        if (Valida_Veiculo != "")
        {
            return Valida_Veiculo;
        }



        // When idVeiculo is not a number, NumeroSql yields NULL and "IdTerminal = NULL" matches no
        // row under the default null comparison, so the reply is the no-operation message.
        string sQry = "SELECT TOP 1 IdTransOperacao,  NomeOperacao, IdOperacao, DtTransmissao" +
                      " FROM   tTransOperacao" +
                      " WHERE  IdTerminal = " + NumeroSql(idVeiculo) +
                      " ORDER  BY DtTransmissao DESC";

        WSLog.saveLOG(sQry);
        string IdTransOperacao = "";
        string IdOperacao = "";

        using (OSS objOSS = new OSS(sQry,"dbZalnono"))
        {
            try
            {
                // Only the single newest transmission by DtTransmissao is considered, because of
                // TOP 1 with a descending order.
                if (objOSS.dr.Read())
                {
                    IdTransOperacao = objOSS.dr["IdTransOperacao"].ToString();
                    IdOperacao = objOSS.dr["IdOperacao"].ToString();

                    // Values sit between spaces inside the tags, e.g. " <IdOperacao> 7
                    // </IdOperacao>". StsOperacao is always 0 on this path; the error paths
                    // replace the whole text instead.
                    strRetorno = " <StsOperacao> 0 </StsOperacao> <IdOperacao> " + IdOperacao +
                                 " </IdOperacao>  <NomeOperacao> " + objOSS.dr["NomeOperacao"].ToString() +
                                 " </NomeOperacao> ";

                    // Status is worked out in SQL. A negative IdSequencia maps straight to a fixed
                    // text. Otherwise TC.StatusEnvio decides, with a missing telecommand read as
                    // -1, a failure. For status 0 the remote diagnostic adds text: StatusEnvio 0
                    // with DiagnosticoOpRemota 255 gives "Enviado e aguardando processamento do
                    // veículo", and a missing diagnostic (read as 100) leaves just "Enviado".
                    sQry = " SELECT T1.IdConfiguracao,T1.IdOpcao, T1.IdSequencia, T2.NomeOpcaoConf, " +
                          "      T2.NomeConfiguracao, TC.StatusEnvio,";
                          sQry += "      Status =   CASE T1.IdSequencia";
                          sQry += "        WHEN -1 THEN 'Rastreador incompatível.'";
                          sQry += "        WHEN -2 THEN 'Configuração sem permissão na Central Cliente'";

                          sQry += "      ELSE";

                          sQry += "        CASE isnull(TC.StatusEnvio,-1)";
                          sQry += "          when -1 then 'Falha no Telecomando'";
                          sQry += "          when -2 THEN 'Configuração sem permissão na Central Cliente'";
                          sQry += "          when 0  then 'Enviado' +";
                          sQry += "             case isnull(O.DiagnosticoOpRemota, 100)";
                          sQry += "\t\t\t    when 100  then ''";
                          sQry += "\t\t\t\twhen 0   then ' e processado com sucesso pelo veículo'";
                          sQry += "\t\t\t\twhen 255 then ' e aguardando processamento do veículo'";
                          sQry += "             else ' e processado com erros pelo veículo  '";
                          sQry += "\t\t\t end";

                          sQry += "          when 1   then 'Tentativas de envio esgotadas '";
                          sQry += "          when 16  then 'Aguardando conexão com veículo...'";
                          sQry += "          when 132 then 'Telecomando descartado'";
                          sQry += "          when 200 then 'Aguardando um teleevento... '";
                          sQry += "          when 254 then 'Cancelado pelo operador'";
                          sQry += "          when 255 then 'Impossível cancelar   '";
                          sQry += "          when 257 then 'Veículo desconhecido pela base   '";
                          sQry += "          when 258 then 'Uso não autorizado do veículo    '";
                          sQry += "          when 259 then 'Telecomando desconhecido'";
                          // Any StatusEnvio not listed above is reported as "Erro desconhecido: "
                          // followed by the code itself.
                          sQry += "        else 'Erro desconhecido: ' + cast(TC.StatusEnvio as varchar(3))";
                          sQry += "        End";
                          sQry += "      END,";
                          sQry += "      tm.Descricao ";
                          sQry += " FROM  tTransItensOperacao as T1 inner join";
                          sQry += "       tItensOperacao  as T2 on";
                          sQry += "           T1.IdConfiguracao = T2.IdConfiguracao and";
                          sQry += "           T1.IdOpcao = T2.IdOpcao and";
                          // IdTransOperacao and IdOperacao come straight from the previous row and
                          // are added unquoted. An empty value from a NULL column would make this
                          // query fail, and the reply is then the database error code.
                          sQry += "           T1.IdTransOperacao = " + IdTransOperacao;
                          // Left joins keep items that have no telecommand, remote operation or
                          // message row. A missing tm.Descricao then arrives as DBNull, whose
                          // ToString is empty, so DescItem is blank.
                          sQry += "       left join tTelecomando as TC on";
                          sQry += "           TC.IdSequencia = T1.IdSequencia";
                          sQry += "       left join tOpRemota as O on";
                          sQry += "           TC.IdSequencia = O.IdSequencia";
                          sQry += "       left join tMensagem as tm on";
                          sQry += "           tm.CodMsg = tc.CodMsg";
                          sQry += " WHERE IdOperacao = " + IdOperacao;


                    WSLog.saveLOG(sQry);

                    using (OSS objOSSItem = new OSS(sQry,"dbZalnono"))
                    {

                        try
                        {
                            // Each row appends one Item. With no rows the reply holds only the
                            // operation header.
                            while (objOSSItem.dr.Read())
                            {
                                strRetorno +=  " <Item>  <IdItem> " + objOSSItem.dr["IdConfiguracao"].ToString() +
                                              " </IdItem>  <NomeItem> " + objOSSItem.dr["NomeConfiguracao"].ToString() +
                                              "  </NomeItem>  <TipoItem> " + objOSSItem.dr["IdOpcao"].ToString() +
                                              "</TipoItem>  <DescItem> " + objOSSItem.dr["Descricao"].ToString() +
                                              "</DescItem>  <StatusItem> " + objOSSItem.dr["Status"].ToString() +
                                              "</StatusItem>  </Item> ";
                            }
                        }
                        catch (System.Exception e)
                        {
                            WSLog.saveLOG("Operacao_Solicitar_Status Erro 2 = " + e.Message);
                            // An item query failure throws away everything built so far, header
                            // included, so the caller gets only the error text and never a partial
                            // list.
                            strRetorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
                        }
                    }

                }
                else
                {
                    // This plain sentence is returned without any tags, unlike the other replies
                    // of this method.
                    strRetorno = "Não existe Operação transmitida para esse veículo";
                }
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("Operacao_Solicitar_Status Erro = " + e.Message);
                // This catch covers failures of the first query and of building the second one,
                // and it also replaces the whole reply with the error text.
                strRetorno = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
            }
        }

        WSLog.GravaLog(2, "Fim");

        return strRetorno;
    }


    /// <summary>
    /// Looks up the operation's name. When no name is found it replies StsAssociacao 1 without
    /// touching the database further. Otherwise it runs spAssociaOperacao and replies StsAssociacao
    /// 0.
    /// </summary>
    [WebMethod(Description = "Operacao_Associar")]
    public string Operacao_Associar(string Usuario, string Senha, int IdTerminal, int IdOperacao)
    {
        if (!VerificaTempoComando(Usuario, 50))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");

        WSLog.saveLOG("Operacao_Associar Inicio");

        int ContaUsuario = 0;
        string NomeOperacao = "";
        string strRetornoAssociar;


        // The value returned for valid credentials is later passed as the last argument of
        // spAssociaOperacao.
        ContaUsuario = VerificaUsuario(Usuario, Senha);



        if (ContaUsuario == -1)
        {
            strRetornoAssociar = cRetorno.MontaRetorno("-200");
            return strRetornoAssociar;
        }

        

        string Valida_Veiculo = DBGen.VerficaVeiculo(IdTerminal.ToString());

        if (Valida_Veiculo != "")
        {
            return Valida_Veiculo;
        }



       

        string sQry;



        // IdOperacao is an int, so it can only put a numeric literal into the query.
        sQry = "SELECT nome FROM  tOperacao  WHERE IdOperacao = " + IdOperacao;

        using (OSS objOSS = new OSS(sQry,"dbZalnono"))
        {
            WSLog.saveLOG("Operacao_Associar sQry = " + sQry);

            try
            {
                if (objOSS.dr.Read())
                {
                    NomeOperacao = objOSS.dr["Nome"].ToString();
                }

                WSLog.saveLOG("Operacao_Associar NomeOperacao = " + NomeOperacao);
                // The using block calls Dispose again on exit, so on this path OSS.Dispose runs
                // twice.
                objOSS.Dispose();
            }
            catch (System.Exception e)
            {
                // A failed lookup leaves NomeOperacao empty, so the caller gets the
                // unknown-operation reply (StsAssociacao 1) rather than an error.
                WSLog.saveLOG("Operacao_Associar Erro 2 = " + e.Message);
            }
        }

        WSLog.saveLOG("Operacao_Associar 2 NomeOperacao = " + NomeOperacao);

        // An empty name covers a missing tOperacao row, a failed query and a stored empty name
        // alike.
        if (NomeOperacao == "")
        {
            return Status_Associar_Operacao(IdTerminal.ToString(), IdOperacao.ToString(), 1);
        }

        WSLog.saveLOG("Operacao_Associar 3 NomeOperacao = " + NomeOperacao);

        // Single quotes in the name are doubled so that it stays one SQL string literal: a name
        // a'b is sent as 'a''b'.
        WSLog.saveLOG("exec spAssociaOperacao " + IdOperacao.ToString() + ", " + IdTerminal.ToString() + ", '" + NomeOperacao.Replace("'", "''") + "', " + ContaUsuario.ToString());


        // ExecClose returns nothing that is checked, so the reply below reports 0 whenever this
        // line completes. An exception thrown here is not caught in this method.
        OSS.ExecClose("exec spAssociaOperacao " + IdOperacao.ToString() + ", " + IdTerminal.ToString() + ", '" + NomeOperacao.Replace("'", "''") + "', " + ContaUsuario.ToString() ,"dbZalnono");




        // Example: terminal 12 and operation 5 give " <IdOperacao> 5 </IdOperacao> <IdTerminal> 12
        // </IdTerminal> <StsAssociacao> 0 </StsAssociacao>".
        strRetornoAssociar = Status_Associar_Operacao(IdTerminal.ToString(), IdOperacao.ToString(), 0);

        WSLog.GravaLog(2, "Fim");
        return strRetornoAssociar;

    }

    /// <summary>
    /// Builds the association reply from its three values, with spaces inside each tag.
    /// </summary>
    private string Status_Associar_Operacao(string IdTerminal, string IdOperacao, int StsAssociacao)
    {
        return " <IdOperacao> " + IdOperacao + " </IdOperacao> <IdTerminal> " + IdTerminal + " </IdTerminal> <StsAssociacao> " + StsAssociacao + " </StsAssociacao>";
    }

    /// <summary>
    /// Associates a configuration profile with a terminal. TipoConfiguracao picks a tOpcoesOPeracao
    /// row that gives the table holding the profiles, a flag and a hex message code. The profile
    /// must exist as a template row in that table before spAssociaPerfil is called. The reply
    /// status is 3 for an unknown type, 2 for an unknown profile and 0 after the procedures ran.
    /// </summary>
    [WebMethod(Description = "Operacao_Associar_Perfil")]
    public string Operacao_Associar_Perfil(string Usuario, string Senha, int IdTerminal, int idPerfilConfiguracao, int TipoConfiguracao)
    {
        if (!VerificaTempoComando(Usuario, 51))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }

        WSLog.GravaLog(2, "Inicio");

        WSLog.saveLOG("Operacao_Associar_Perfil Inicio");

        int ContaUsuario = 0;
        string TabelaConf = "";
        string FlagCentralRastSeg = "";
        int CodMsgHex = 0;


        ContaUsuario = VerificaUsuario(Usuario, Senha);



        if (ContaUsuario == -1)
        {
            return cRetorno.MontaRetorno("-200");
        }



        string Valida_Veiculo = DBGen.VerficaVeiculo(IdTerminal.ToString());

        if (Valida_Veiculo != "")
        {
            return Valida_Veiculo;
        }


        WSLog.saveLOG("Operacao_Associar_Perfil ponto 1");
        // TipoConfiguracao is an int, so the IdOpcao filter is always a numeric literal.
        string sQry = "SELECT TabelaConf, FlagCentralRastSeg, CodMsgHex" +
                               " FROM tOpcoesOPeracao " +
                               " WHERE IdOpcao = " + TipoConfiguracao;


        WSLog.saveLOG("Operacao_Associar_Perfil ponto 2 - sQry = " + sQry);
        using (OSS objOSS = new OSS(sQry,"dbZalnono"))
        {

            try
            {
                if (objOSS.dr.Read())
                {
                    TabelaConf = objOSS.dr["TabelaConf"].ToString();
                    FlagCentralRastSeg = objOSS.dr["FlagCentralRastSeg"].ToString();
                    // CodMsgHex is stored as hex text and parsed here, so "1A" becomes 26. An
                    // unparsable value throws into the catch below, which clears TabelaConf so
                    // that the type is reported as unknown.
                    CodMsgHex = Int32.Parse(objOSS.dr["CodMsgHex"].ToString(), System.Globalization.NumberStyles.HexNumber);
                }
                objOSS.Dispose();
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("Operacao_Associar_Perfil Erro 2 = " + e.Message);
                TabelaConf = "";
            }
        }


        WSLog.saveLOG("Operacao_Associar_Perfil ponto 3 - TabelaConf = "+TabelaConf );

        // An empty TabelaConf results from a missing option row, an empty column, or a read or
        // hex-parse failure, and all of them give status 3.
        if (TabelaConf == "")
        {
            return Status_Associar_Perfil(IdTerminal.ToString(), idPerfilConfiguracao.ToString(), TipoConfiguracao.ToString(), "3");
        }


        // The table name comes from the option row. Template profiles are the rows with IdTerminal
        // 0 and IdSequencia 0, and the one asked for must exist among them.
        sQry = "SELECT IdConfig " ;
        sQry += " FROM " + TabelaConf;
        sQry += " WHERE IdTerminal = 0 AND IdSequencia = 0 AND IdConfig = " + idPerfilConfiguracao;

        // Types 8, 9, 12 and 13 filter on FlagCentralRastSeg, and types 10 and 11 filter on
        // FlagCentralSegRast, both using the flag read from the option row. Example: type 10 with
        // flag 'S' adds " AND FlagCentralSegRast = 'S'". Other types get no flag filter.
        if ((TipoConfiguracao == 8) || (TipoConfiguracao == 9) || (TipoConfiguracao == 12) || (TipoConfiguracao == 13))
        {
            sQry += " AND FlagCentralRastSeg = '" + FlagCentralRastSeg + "'";
        }
        else if ((TipoConfiguracao == 10) || (TipoConfiguracao == 11))
        {
            sQry += " AND FlagCentralSegRast = '" + FlagCentralRastSeg + "'";
        }

       WSLog.saveLOG("Operacao_Associar_Perfil ponto 4 - sQry = " + sQry );
       string IdConfigAux = "";

       using (OSS objOSS = new OSS(sQry,"dbZalnono"))
       {
           try
           {
               // Only whether a row exists matters here; IdConfigAux is used solely for the
               // emptiness test below.
               if (objOSS.dr.Read())
               {
                   IdConfigAux = objOSS.dr["IdConfig"].ToString();
               }
               objOSS.Dispose();
           }
           catch (System.Exception e)
           {
               WSLog.saveLOG("Operacao_Associar_Perfil Erro 2 = " + e.Message);
           }
       }

       WSLog.saveLOG("Operacao_Associar_Perfil ponto 5 - IdConfigAux = "+IdConfigAux );


       // A failed profile query also leaves IdConfigAux empty and so also gives status 2.
       if (IdConfigAux == "")
       {
           return Status_Associar_Perfil(IdTerminal.ToString(), idPerfilConfiguracao.ToString(), TipoConfiguracao.ToString(), "2");
       }


       WSLog.saveLOG("Operacao_Associar_Perfil ponto 5 - exec spAssociaPerfil " +idPerfilConfiguracao.ToString () +", " +IdTerminal.ToString () +", '" +TabelaConf +"', " +CodMsgHex.ToString () +", '" +FlagCentralRastSeg +"', 0");
       

        // Every accepted type runs the procedure with a final argument of 0. The hex-parsed
        // CodMsgHex is passed as a decimal literal, e.g. 26 for a stored "1A".
        OSS.ExecClose("exec spAssociaPerfil " +idPerfilConfiguracao.ToString () +", " +IdTerminal.ToString () +", '" +TabelaConf +"', " +CodMsgHex.ToString () +", '" +FlagCentralRastSeg +"', 0" ,"dbZalnono" );

        // Types 8 and 9 also run the procedure with a final argument of 1 and then 2, so they make
        // three calls in the order 0, 1, 2.
        if ((TipoConfiguracao == 8) || (TipoConfiguracao == 9))
        {
            OSS.ExecClose("exec spAssociaPerfil " + idPerfilConfiguracao.ToString() + ", " + IdTerminal.ToString() + ", '" + TabelaConf + "', " + CodMsgHex.ToString() + ", '" + FlagCentralRastSeg + "', 1", "dbZalnono");
            OSS.ExecClose("exec spAssociaPerfil " + idPerfilConfiguracao.ToString() + ", " + IdTerminal.ToString() + ", '" + TabelaConf + "', " + CodMsgHex.ToString() + ", '" + FlagCentralRastSeg + "', 2", "dbZalnono");
        }

        WSLog.saveLOG("Operacao_Associar_Perfil ponto 6");
        // Status 0 is reported once ExecClose has returned, without inspecting what the procedures
        // did.
        string strRetorno = Status_Associar_Perfil(IdTerminal.ToString(), idPerfilConfiguracao.ToString(), TipoConfiguracao.ToString(), "0");

        WSLog.GravaLog(2, "Fim");
        return strRetorno;
    }

  

    /// <summary>
    /// Builds the profile reply. Example: ("12","3","8","0") gives " &lt;IdTerminal&gt; 12
    /// &lt;/IdTerminal&gt; &lt;IdPerfilConfiguracao&gt;3&lt;/IdPerfilConfiguracao&gt;
    /// &lt;TipoConfiguracao&gt;8&lt;/TipoConfiguracao&gt;
    /// &lt;StsAssociacao&gt;0&lt;/StsAssociacao&gt;".
    /// </summary>
    public string Status_Associar_Perfil(string IdTerminal, string IdConfig, string IdOpcao, string StsAssociacao)
    {
        return " <IdTerminal> " + IdTerminal +
               " </IdTerminal> <IdPerfilConfiguracao>" + IdConfig +
               "</IdPerfilConfiguracao> <TipoConfiguracao>" + IdOpcao +
               "</TipoConfiguracao> <StsAssociacao>" + StsAssociacao + "</StsAssociacao>";
    }

    /**************************************Operacao_Transmitir_Perfil*/


    [WebMethod(Description = "Operacao_Transmitir_Perfil")]
    public string Operacao_Transmitir_Perfil(string Usuario, string Senha, string idTerminal, int TipoConfiguracao, int IdSeqMsg)
    {


        // Transmits the terminal's profile of the given type through spTransItemOperacao.
        // StsTransmissao is 3 for an unknown type or no profile row, 4 or 0 from the procedure's
        // first column, 2 when the procedure returns no row and 6 when it throws.
        if (!VerificaTempoComando(Usuario, 52))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }


        WSLog.GravaLog(2, "Inicio");

        string strRetorno = "";

        string MR_ORIGEM = WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();

        WSLog.saveLOG("Operacao_Transmitir_Perfil Inicio - TipoConfiguracao = " + TipoConfiguracao.ToString());

        int ContaUsuario = VerificaUsuario(Usuario, Senha);

        if (ContaUsuario == -1)
        {
            strRetorno = cRetorno.MontaRetorno("-200");
            return strRetorno;
        }

        string Valida_Veiculo = DBGen.VerficaVeiculo(idTerminal);

        if (Valida_Veiculo != "")
        {
            return Valida_Veiculo;
        }

        string TabelaConf = "";
        string FlagCentralRastSeg = "";

        // This is the same option lookup as in Operacao_Associar_Perfil, so a type accepted there
        // resolves to the same table and flag here.
        string sQry = "SELECT TabelaConf, FlagCentralRastSeg, CodMsgHex FROM tOpcoesOPeracao  WHERE IdOpcao = " + TipoConfiguracao;

        WSLog.saveLOG("Operacao_Transmitir_Perfil sQry = " + sQry);

        using (OSS objOSS = new OSS(sQry,"dbZalnono"))
        {

            try
            {
                if (objOSS.dr.Read())
                {
                    TabelaConf = objOSS.dr["TabelaConf"].ToString();
                    FlagCentralRastSeg = objOSS.dr["FlagCentralRastSeg"].ToString();
                    // The parsed value is discarded; the call only makes a non-hex CodMsgHex throw
                    // into the catch, which clears TabelaConf so that nothing is transmitted.
                    Int32.Parse(objOSS.dr["CodMsgHex"].ToString(), System.Globalization.NumberStyles.HexNumber);
                }
                // The using block calls Dispose again on exit, so on this path OSS.Dispose runs
                // twice.
                objOSS.Dispose();
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("Operacao_Transmitir_Perfil Erro 2 = " + e.Message);
                TabelaConf = "";
            }
        }


        if (TabelaConf == "")
        {
            return Status_Transmitir_Perfil(idTerminal, TipoConfiguracao, 3);
        }


        // Only the terminal's own rows are searched, never the templates (IdSequencia <> 0), and
        // the flag filter follows the same type groups as in the association method.
        sQry = "SELECT IdSequencia, IdConfig " ;
        sQry += " FROM " + TabelaConf;
        sQry += " WHERE IdTerminal = " + NumeroSql(idTerminal) + " AND IdSequencia <> 0 ";

        if ((TipoConfiguracao == 8) || (TipoConfiguracao == 9) || (TipoConfiguracao == 12) || (TipoConfiguracao == 13))
        {
            sQry += " AND FlagCentralRastSeg = '" + FlagCentralRastSeg + "'";
        }
        else if ((TipoConfiguracao == 10) || (TipoConfiguracao == 11))
        {
            sQry += " AND FlagCentralSegRast = '" + FlagCentralRastSeg + "'";
        }

        // With the descending order, the single row read below is the one with the highest
        // IdSequencia.
        sQry+=" ORDER BY IdSequencia DESC";

        string IdConfig = "";
        string IdSequencia = "";

        WSLog.saveLOG("Operacao_Transmitir_Perfil sQry 3 = " + sQry);
        using (OSS objOSS = new OSS(sQry,"dbZalnono"))
        {
            try
            {
                // Only the first row is read; IdSequencia is fetched from it but does not go into
                // the procedure call below.
                if (objOSS.dr.Read())
                {
                    IdConfig = objOSS.dr["IdConfig"].ToString();
                    IdSequencia = objOSS.dr["IdSequencia"].ToString();
                }
                objOSS.Dispose();
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("Operacao_Transmitir_Perfil Erro 3 = " + e.Message);
            }
        }

        // No matching row and a failed query both give status 3, the same status as an unknown
        // type, so a caller cannot tell these cases apart.
        if (IdConfig == "")
        {
            return Status_Transmitir_Perfil(idTerminal, TipoConfiguracao, 3);
        }

        // IdConfig is pasted as read from the table, TipoConfiguracao as an int and the terminal
        // through NumeroSql. The authenticated user's value goes in as the second-to-last
        // argument.
        sQry = "exec spTransItemOperacao 0,  "
               + IdConfig + ", '', " + TipoConfiguracao + ", '',"
               + NumeroSql(idTerminal) + ", 'ModCom01', 0," + ContaUsuario.ToString() + ",0";

        WSLog.saveLOG("Operacao_Transmitir_Perfil sQry 4 = " + sQry);
        using (OSS objOSS = new OSS(sQry,"dbZalnono"))
        {
            try
            {
                // The first column of the first row decides the status: "0" maps to 4 and any
                // other value to 0. No row gives 2 and an exception gives 6.
                if (objOSS.dr.Read())
                {
                    if (objOSS.dr[0].ToString() == "0")
                    {
                        strRetorno = Status_Transmitir_Perfil(idTerminal, TipoConfiguracao, 4);
                    }
                    else
                    {
                        strRetorno = Status_Transmitir_Perfil(idTerminal, TipoConfiguracao, 0);
                    }
                }
                else
                {
                    strRetorno = Status_Transmitir_Perfil(idTerminal, TipoConfiguracao, 2);
                }
                objOSS.Dispose();
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("Operacao_Transmitir_Perfil Erro 4 = " + e.Message);
                strRetorno = Status_Transmitir_Perfil(idTerminal, TipoConfiguracao, 6);
            }
        }


        WSLog.GravaLog(2, "Fim");

        return strRetorno;
    }


    /// <summary>
    /// Builds the transmission reply. Example: ("12", 8, 4) gives " &lt;IdTerminal&gt; 12
    /// &lt;/IdTerminal&gt; &lt;TipoConfiguracao&gt;8&lt;/TipoConfiguracao&gt;
    /// &lt;StsTransmissao&gt;4&lt;/StsTransmissao&gt;".
    /// </summary>
    public string Status_Transmitir_Perfil(string IdTerminal, int IdOpcao, int StsTransmissao)
    {
        return " <IdTerminal> " + IdTerminal + " </IdTerminal> <TipoConfiguracao>" + IdOpcao + "</TipoConfiguracao> <StsTransmissao>" + StsTransmissao + "</StsTransmissao>";
    }

    /// <summary>
    /// Lists the transition models with Sistema = 0 and a StatusHomologacao other than 0, each as
    /// an Item inside a Transicoes tag, with Descricao passed through NormatizaTag.
    /// </summary>
    [WebMethod(Description = "Transicoes_SolicitaListaTabelas")]
    public string Transicoes_SolicitaListaTabelas(string Usuario, string Senha)
    {
        if (!VerificaTempoComando(Usuario, 53))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }


        WSLog.GravaLog(2, "Inicio");

        string strRetorno = "";

        WSLog.saveLOG("Transicoes_SolicitaListaTabelas Inicio");
        int ContaUsuario = VerificaUsuario(Usuario, Senha);

        if (ContaUsuario == -1)
        {
            strRetorno = cRetorno.MontaRetorno("-200");
            return strRetorno;
        }

        string sQry = " select idModTransicao, Descricao from tModTransicao where Sistema=0 and StatusHomologacao<>0";

        WSLog.saveLOG(sQry);

        using (OSS objOSS = new OSS(sQry,"dbZalnono"))
        {
            try
            {
                // An exception inside the loop skips the closing tag below, so the reply then ends
                // after the last Item appended. Nothing is logged as a reply error in that case.
                strRetorno += " <Transicoes> ";
                while (objOSS.dr.Read())
                {

                    strRetorno += " <Item><idModTransicao>" + objOSS.dr["idModTransicao"].ToString() + "</idModTransicao><Descricao>" +
                    NormatizaTag(objOSS.dr["Descricao"].ToString()) + "</Descricao></Item>";

                   }
                strRetorno += "</Transicoes> ";
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("Transicoes_SolicitaListaTabelas Erro = " + e.Message);
            }
        }
        WSLog.saveLOG("Transicoes_SolicitaListaTabelas Fim  retorno=" + strRetorno);

        WSLog.GravaLog(2, "Fim");

        return strRetorno;
    }

    /// <summary>
    /// Returns true only when the model's StatusHomologacao reads exactly "0". A missing row, any
    /// other value or a query error all give false.
    /// </summary>
    public bool Transicoes_VerificaHomologacao(string idModTransicao)
    {
        bool Retorno = false;

        string sQry = " select StatusHomologacao from tModTransicao where idModTransicao = " + NumeroSql(idModTransicao);

        WSLog.saveLOG(sQry);

        using (OSS objOSS = new OSS(sQry,"dbZalnono"))
        {
            try
            {
                if (objOSS.dr.Read())
                {
                    // A NULL StatusHomologacao reads as an empty string through DBNull, so it
                    // counts as false.
                    if (objOSS.dr["StatusHomologacao"].ToString() == "0")
                    {
                        Retorno = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("Transicoes_VerificaHomologacao Erro = " + e.Message);
            }
        }
        WSLog.saveLOG("Transicoes_VerificaHomologacao Fim  retorno=" + Retorno.ToString());

        return Retorno;
    }


    //Transicoes_SolicitaStatusEnvio
    [WebMethod(Description = "Transicoes_SolicitaStatusEnvio")]
    public string Transicoes_SolicitaStatusEnvio(string Usuario, string Senha, string IdTerminal)
    {
        // For a terminal, lists the telecommands that have CodMsg 102 and Status 1, with the
        // transition model each one carries, as Item tags inside Transicoes.
        if (!VerificaTempoComando(Usuario, 54))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }


        WSLog.GravaLog(2, "Inicio");

        string strRetorno = "";

        WSLog.saveLOG("Transicoes_SolicitaListaTabelas Inicio");
        int ContaUsuario = VerificaUsuario(Usuario, Senha);

        if (ContaUsuario == -1)
        {
            strRetorno = cRetorno.MontaRetorno("-200");
            return strRetorno;
        }



        string Valida_Veiculo = DBGen.VerficaVeiculo(IdTerminal.ToString());

        if (Valida_Veiculo != "")
        {
            return Valida_Veiculo;
        }

        // The inner joins drop any telecommand that lacks a tTelecomando, tOpRemota or
        // tCfgTransicao row. NOLOCK lets the read see rows from uncommitted transactions.
        string sQry = " select TU.IdTerminal, "+
        "TU.IDSequencia, TC.DataHoraEm, CT.IdModTransicao, Status = dbo.GetStatusTeleCmd(TC.StatusEnvio, OP.DiagnosticoOpRemota) "+
        "from tUltimoTelecomando TU with (NOLOCK) "+
        "inner join tTelecomando as TC with (NOLOCK) ON TC.IdSequencia = TU.IdSequencia "+
        "inner join tOpRemota as OP with (NOLOCK) ON OP.IdSequencia = TU.IdSequencia "+
        "inner join tCfgTransicao as CT with (NOLOCK) ON CT.IdSequencia = TU.IdSequencia "+
        "where TU.IdTerminal = " + NumeroSql(IdTerminal) +" AND TU.CodMsg = 102 and Status = 1";

        WSLog.saveLOG(sQry);

        using (OSS objOSS = new OSS(sQry,"dbZalnono"))
        {
            try
            {
                strRetorno += " <Transicoes> ";
                while (objOSS.dr.Read())
                {

                    strRetorno += " <Item><IDSequencia>" + objOSS.dr["IDSequencia"].ToString() + 
                        "</IDSequencia><DataHoraEm>" + NormatizaTag(objOSS.dr["DataHoraEm"].ToString()) + 
                        "</DataHoraEm><IdModTransicao>" + objOSS.dr["IdModTransicao"].ToString() +
                        "</IdModTransicao><Status>" + objOSS.dr["Status"].ToString() +
                        "</Status></Item>";

                }
                strRetorno += "</Transicoes> ";
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("Transicoes_SolicitaListaTabelas Erro = " + e.Message);
            }
        }
        WSLog.saveLOG("Transicoes_SolicitaListaTabelas Fim  retorno=" + strRetorno);

        WSLog.GravaLog(2, "Fim");

        return strRetorno;
    }



    //SolicitaLista

    [WebMethod(Description = "Transicoes_SolicitaLista")]
    public string Transicoes_SolicitaLista(string Usuario, string Senha)
    {
        // Returns every tCfgTransicao row ordered by IDSequencia, with no filter by user or
        // terminal. Unlike the model list, Descricao is not passed through NormatizaTag here.
        if (!VerificaTempoComando(Usuario, 59))
        {
            WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
            return cRetorno.MontaRetorno("-202");
        }


        WSLog.GravaLog(2, "Inicio");

        string strRetorno = "";

        WSLog.saveLOG("Transicoes_SolicitaLista Inicio");
        int ContaUsuario = VerificaUsuario(Usuario, Senha);

        if (ContaUsuario == -1)
        {
            strRetorno = cRetorno.MontaRetorno("-200");
            return strRetorno;
        }


           string sQry = " select * from tCfgTransicao (nolock) order by IDSequencia";


        WSLog.saveLOG(sQry);

        using (OSS objOSS = new OSS(sQry,"dbZalnono"))
        {
            try
            {
                strRetorno += " <Transicoes> ";
                while (objOSS.dr.Read())
                {

                    // A NULL column reads as an empty string through DBNull.ToString, so the tag
                    // is still emitted, just empty.
                    strRetorno += " <Item><IDSequencia>" + objOSS.dr["IDSequencia"].ToString() +
                        "</IDSequencia><IdModTransicao>" + objOSS.dr["IdModTransicao"].ToString() +
                        "</IdModTransicao><Descricao>" + objOSS.dr["Descricao"].ToString() +
                        "</Descricao></Item>";

                }
                strRetorno += "</Transicoes> ";
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("Transicoes_SolicitaLista Erro = " + e.Message);
            }
        }
        WSLog.saveLOG("Transicoes_SolicitaLista Fim  retorno=" + strRetorno);

        WSLog.GravaLog(2, "Fim");

        return strRetorno;
    }

    //tem_FP_CfgTabela
    public bool tem_FP_CfgTabela(int IdModTransicao)
    {
        // The result is true when ModeloDependencias returns at least one row for the model. An
        // empty result or a query error leaves it false.
        bool retorno = false;


        using (OSS objOSS = new OSS("select top 1 IdFuncProg from dbo.ModeloDependencias(" + IdModTransicao.ToString() + ")",
                                        "dbZalnono"))
        {
            try
            {
                if (objOSS.dr.Read())
                {
                    retorno = true;
                }
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("tem_FP_CfgTabela " + IdModTransicao.ToString() + " Erro = " + e.Message);
            }
        }

        return retorno;
    }


    /// <summary>
    /// Returns CentralPrincipal as text, or "0" when the terminal has no row, its id is not numeric
    /// (NumeroSql gives NULL) or the query fails.
    /// </summary>
    public string VerificaCentralPrincipal(string IdTerminal)
    {
        string retorno = "0";


        using (OSS objOSS = new OSS("select CentralPrincipal from tveiculo where idTerminal=" + NumeroSql(IdTerminal),"dbZalnono"))
        {
            try
            {
                if (objOSS.dr.Read())
                {
                    // A NULL CentralPrincipal becomes an empty string, not the "0" default.
                    retorno = objOSS.dr["CentralPrincipal"].ToString();
                }
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("VerificaCentralPrincipal " + IdTerminal + " Erro = " + e.Message);
            }
        }

        return retorno;
    }




    /// <summary>
    /// Returns the text of Consistencia_Tabela_Transicoes for the model and terminal, or "0" when
    /// no row comes back or the query fails. A non-numeric terminal id is passed to the function as
    /// NULL.
    /// </summary>
    public string verificar_consistencias(string IdTerminal, int IdModTransicao)
    {
        string retorno = "0";

        using (OSS objOSS = new OSS("SELECT valor = dbo.Consistencia_Tabela_Transicoes( " + IdModTransicao.ToString() + ", " + NumeroSql(IdTerminal) + " )"
                             , "dbZalnono"))
        {
            try
            {
                if (objOSS.dr.Read())
                {
                    retorno = objOSS.dr["valor"].ToString();
                }
            }
            catch (System.Exception e)
            {
                WSLog.saveLOG("verificar_consistencias " + IdTerminal + " Erro = " + e.Message);
            }
        }

        return retorno;
    }


    /// <summary>
    /// Uses the same tag layout as Status_Transmitir_Perfil, with the transition model id in the
    /// TipoConfiguracao tag.
    /// </summary>
    public string Status_EnviaConfiguracao(string IdTerminal, int IdModTransicao, int StsTransmissao)
    {
        return " <IdTerminal> " + IdTerminal + " </IdTerminal> <TipoConfiguracao>" + IdModTransicao + "</TipoConfiguracao> <StsTransmissao>" + StsTransmissao + "</StsTransmissao>";
    }

    /// <summary>
    /// Parses with the default integer style, so surrounding whitespace and a sign are accepted. "
    /// 42" becomes "42" and "-5" stays "-5", while "12a", an empty string, null and values beyond
    /// the long range all become "NULL".
    /// </summary>
    private static string NumeroSql(string valor)
    {
        long numero;
        return long.TryParse(valor, out numero) ? numero.ToString() : "NULL";
    }
}
