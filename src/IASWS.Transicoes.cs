/*
 * Exposes web methods that queue remote commands to vehicle terminals and return reply strings,
 * mostly XML fragments. Each public web method starts with a rate check through
 * VerificaTempoComando, passing its own number, and then checks credentials through
 * VerificaUsuario. Methods that take a vehicle or terminal also pass it to DBGen.VerficaVeiculo
 * before doing any work. Simple commands go to EnviaComandoSimples. The history request and the
 * custom command use private builders, which run a stored procedure and turn the first returned
 * integer into either an OK reply or "203". The two message-group lists come from DBGen, and the
 * custom-command list is read from its own SQL query.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Data.SqlClient;
using System.Net.Mail;
using UtilsRoot;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Security.Policy;

    public partial class IASWS : System.Web.Services.WebService {

        /// <summary>
        /// Several gates must all pass before spCfgTransicao runs. The FP table must exist,
        /// VerificaCentralPrincipal must return "1", and the transition must not be in
        /// homologation. The consistency check runs only when ObtemDadosEnvioTeleComando returns
        /// true. If it returns false, that step is skipped and the send goes ahead.
        /// </summary>
        [WebMethod(Description = "Transicoes_EnviaConfiguracao")]
        public string Transicoes_EnviaConfiguracao(string Usuario, string Senha, string IdTerminal, int IdModTransicao)
        {
            // The number identifies this method to VerificaTempoComando, and each web method here
            // passes a different one. A false result returns "-202" before the password is
            // checked.
            if (!VerificaTempoComando(Usuario, 55))
            {
                WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
                return cRetorno.MontaRetorno("-202");
            }
            WSLog.GravaLog(2, "Inicio");
            Int32 DesabilitaGPRS = 0;
            bool bModoSleepOn = false;
            // A result of -1 means the login failed. Any other value is the user id written into
            // the stored procedure call.
            Int32 idAutenticado = VerificaUsuario(Usuario, Senha);
            if (idAutenticado == -1)
                return cRetorno.MontaRetorno("-200");
            
            // A non-empty string is an already-formed error reply and is returned to the caller
            // unchanged. An empty string means the vehicle passed.
            string returnTeleco = DBGen.VerficaVeiculo(IdTerminal.ToString());

            if (returnTeleco != "")
                return returnTeleco;

            // With no table the reply is "FP não existe". With a table but a central check other
            // than "1", the reply is the permission error. Both replies use code -40.
            if (tem_FP_CfgTabela(IdModTransicao))
            {
                if (VerificaCentralPrincipal(IdTerminal) != "1")
                {
                    return "<teleevento><codmsg> -40</codmsg> <msgerro> Você não tem permissão para envio: " +
                      "Existe uma ou mais Funções Programáveis associadas a este telecomando. </msgerro> </teleevento>";
                }

            }
            else
                return "<teleevento><codmsg> -40</codmsg> <msgerro> FP não existe. </msgerro> </teleevento>";

            if (Transicoes_VerificaHomologacao(IdModTransicao.ToString()))
            {
                return "<teleevento><codmsg> -40</codmsg> <msgerro> FP em homologação. </msgerro> </teleevento>";
            }



            // int.Parse throws if IdTerminal is not an integer, and this method does not catch
            // that.
            if (ObtemDadosEnvioTeleComando(Constantes.MSG_ConfMacros, int.Parse(IdTerminal), ref DesabilitaGPRS, ref bModoSleepOn))
            {
                // A result of "0" means the transition table is inconsistent, and the send is
                // refused.
                if (verificar_consistencias(IdTerminal, IdModTransicao) == "0")
                {
                    return "<teleevento><codmsg> -40</codmsg> <msgerro>Existem algumas inconsistências " +
                        "na transmissão da Tabela de Transições. </msgerro> </teleevento>";
                
                }
            }
            string comando;

            try
            {
                // Any exception here is logged with the full command text, and a fixed -40 reply
                // is returned. In that case Status_EnviaConfiguracao is not reached.
                UtilsRoot.OSS.ExecClose("EXEC spCfgTransicao 0 , " + IdTerminal + ", " + IdModTransicao + ", 'ModCom01', 0, " + idAutenticado + ", '66'", "dbZalnono");
            }
            catch (Exception ex)
            {
                WSLog.saveLOG("EXEC spCfgTransicao 0 , " + IdTerminal + ", " + IdModTransicao + ", 'ModCom01', 0, " + idAutenticado + ", '66' Erro = " + ex.Message);
                return "<teleevento><codmsg> -40</codmsg> <msgerro>Erro Enviando Transicao</msgerro> </teleevento>";
            }
            // The status reply, built with a third argument of 0, is the whole result of the
            // method.
            comando = Status_EnviaConfiguracao(IdTerminal, IdModTransicao, 0);
           
            WSLog.GravaLog(2, "Fim");
            return (comando);
            
        }

        /// <summary>
        /// This method and the next two share the same gates. They differ only in the rate number
        /// and in the operation code handed to EnviaComandoSimples ("71", "72" or "73").
        /// </summary>
        [WebMethod(Description = "Transicoes_InibirFPs")]
        public string Transicoes_InibirFPs(string Usuario,string Senha, string idVeiculo)
        {
            if (!VerificaTempoComando(Usuario, 56))
            {
                WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
                return cRetorno.MontaRetorno("-202");
            }
            WSLog.GravaLog(2, "Inicio");
            WSLog.saveLOG("Transicoes_InibirFPs Inicio  idVeiculo=" + idVeiculo);
            Int32 idAutenticado = VerificaUsuario(Usuario, Senha);

            if (idAutenticado == -1)
                return cRetorno.MontaRetorno("-200");
            string returnTeleco = DBGen.VerficaVeiculo(idVeiculo);

            if (returnTeleco != "")
                return returnTeleco;

            // Whatever EnviaComandoSimples returns is passed through unchanged.
            string ret = EnviaComandoSimples(idVeiculo, idAutenticado, "71");
            WSLog.GravaLog(2, "Fim");
            return ret;
        }

        /// <summary>
        /// Same flow as Transicoes_InibirFPs, with rate number 57 and operation "72".
        /// </summary>
        [WebMethod(Description = "Transicoes_InibirApagarFPs")]
        public string Transicoes_InibirApagarFPs(string Usuario, string Senha, string idVeiculo)
        {
            if (!VerificaTempoComando(Usuario, 57))
            {
                WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
                return cRetorno.MontaRetorno("-202");
            }
            WSLog.GravaLog(2, "Inicio");
            WSLog.saveLOG("Transicoes_InibirApagarFPs Inicio  idVeiculo=" + idVeiculo);
            Int32 idAutenticado = VerificaUsuario(Usuario, Senha);
            if (idAutenticado == -1)
                return cRetorno.MontaRetorno("-200");

            string returnTeleco = DBGen.VerficaVeiculo(idVeiculo);

            if (returnTeleco != "")
                return returnTeleco;
            string ret = EnviaComandoSimples(idVeiculo, idAutenticado, "72");
            WSLog.GravaLog(2, "Fim");
            return ret;

        }

        /// <summary>
        /// Same flow as Transicoes_InibirFPs, with rate number 58 and operation "73".
        /// </summary>
        [WebMethod(Description = "Transicoes_LiberarFPs")]
        public string Transicoes_LiberarFPs(string Usuario, string Senha, string idVeiculo)
        {
            if (!VerificaTempoComando(Usuario, 58))
            {
                WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
                return cRetorno.MontaRetorno("-202");
            }
            WSLog.GravaLog(2, "Inicio");
            WSLog.saveLOG("Transicoes_LiberarFPs Inicio  idVeiculo=" + idVeiculo);
            Int32 idAutenticado = VerificaUsuario(Usuario, Senha);
            if (idAutenticado == -1)
                return cRetorno.MontaRetorno("-200");
            string returnTeleco = DBGen.VerficaVeiculo(idVeiculo);

            if (returnTeleco != "")
                return returnTeleco;

            string ret = EnviaComandoSimples(idVeiculo, idAutenticado, "73");
            WSLog.GravaLog(2, "Fim");
            return ret;
        }

        /// <summary>
        /// Takes no vehicle, so there is no VerficaVeiculo step. The DBGen XML is returned as is
        /// and also written in full to the log.
        /// </summary>
        [WebMethod(Description = "ObtemGruposMensagensFormatadas")]
        public string ObtemGruposMensagensFormatadas(string Usuario, string Senha)
        {

            if (!VerificaTempoComando(Usuario, 64))
            {
                WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
                return cRetorno.MontaRetorno("-202");
            }
            WSLog.GravaLog(2, "Inicio");
            WSLog.saveLOG(string.Format("ObtemGruposMensagensFormatadas Inicio DH={0}", DateTime.Now));
            String xmlRetorno="";
            Int32 idAutenticado = VerificaUsuario(Usuario, Senha);
            if (idAutenticado == -1)
                return cRetorno.MontaRetorno("-200");

            xmlRetorno = DBGen.getMF_Grupos();
            WSLog.saveLOG(string.Format("ObtemGruposMensagensFormatadas Fim DH={0} XML={1}", DateTime.Now, xmlRetorno));
            WSLog.GravaLog(2, "Fim");
            return xmlRetorno;
        }

        /// <summary>
        /// IdGrupo goes to DBGen unchecked, and the resulting XML is returned and logged whole.
        /// </summary>
        [WebMethod(Description = "ObtemMensagensFormatadasPorGrupo")]
        public string ObtemMensagensFormatadasPorGrupo(string Usuario, string Senha, string IdGrupo)
        {
            if (!VerificaTempoComando(Usuario, 65))
            {
                WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
                return cRetorno.MontaRetorno("-202");
            }
            WSLog.GravaLog(2, "Inicio");

            WSLog.saveLOG(string.Format("ObtemMensagensFormatadasPorGrupo Inicio DH={0}", DateTime.Now));
            String xmlRetorno = "";
            Int32 idAutenticado = VerificaUsuario(Usuario, Senha);
            if (idAutenticado == -1)
                return cRetorno.MontaRetorno("-200");

            xmlRetorno = DBGen.getMF_ListaPorGrupo(IdGrupo);
            WSLog.saveLOG(string.Format("ObtemMensagensFormatadasPorGrupo Fim DH={0} XML={1}", DateTime.Now, xmlRetorno));
            WSLog.GravaLog(2, "Fim");
            return xmlRetorno;
        }
     
        
        /// <summary>
        /// Called by PedeHistorico once its gates pass. It runs spCmdAvulso with operation "36",
        /// the MR_ORIGEM setting, 0, the user id, the fixed 'E4,1,0', and a '65,length,value'
        /// field.
        /// </summary>
        public string EnviaComandoPedidoHistorico(string idVeiculo, int idUsuarioMR, string idOperacaoRemota)
        {
            // ToString on a missing MR_ORIGEM key throws NullReferenceException before any work is
            // done.
            string MR_Origem = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
            long idVeiculoNum;
            // A non-numeric idVeiculo returns "203" before any SQL is built. Only the parsed
            // number is placed in the command.
            if (!long.TryParse(idVeiculo, out idVeiculoNum))
                return cRetorno.MontaRetorno("203");
            string IdOperacao = "36";
            // The length is the character count of idOperacaoRemota. For example, "1234" gives
            // '65,4,1234'.
            String comando = ("execute spCmdAvulso '" + IdOperacao + "', " + idVeiculoNum + ", '" + MR_Origem + "',  0,  " + idUsuarioMR.ToString()+", 'E4,1,0', '65,"+idOperacaoRemota.Length.ToString()+","+idOperacaoRemota+"' ");
            WSLog.saveLOG("EnviaComandoAutorizar comando=" + comando);
            // xRet stays -1 when there is no row, or when Read or int.Parse throws. Both cases
            // therefore end as "203".
            int xRet = -1;
            UtilsRoot.OSS oss = new UtilsRoot.OSS(comando, "dbZalnoNo");
            try
            {
                if (oss.dr.Read())
                    xRet = int.Parse(oss.dr[0].ToString());
            }
            catch (Exception ex)
            {
                WSLog.saveLOG("EnviaComandoAutorizar Erro = " + ex.Message);
            }
            finally
            {
                // Dispose runs in finally, so the reader is released even when reading or parsing
                // fails.
                oss.Dispose();
            }
            WSLog.saveLOG("EnviaComandoAutorizar fim  retorno=" + xRet);
            // Any negative value returns "203". A value of zero or more goes to MontaRetornoOK.
            if (xRet < 0)
                return cRetorno.MontaRetorno("203");

            return cRetorno.MontaRetornoOK(xRet);
                        
        }
        
        /// <summary>
        /// idOperacaoRemota arrives as an int, so the length sent counts its digits, including a
        /// minus sign. For example, -5 becomes '65,2,-5'.
        /// </summary>
        [WebMethod(Description="PedeHistorico")]
        public string PedeHistorico(string Usuario,string Senha, string idVeiculo, int idOperacaoRemota)
        {
            if (!VerificaTempoComando(Usuario, 66))
            {
                WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
                return cRetorno.MontaRetorno("-202");
            }
            WSLog.GravaLog(2, "Inicio");
            WSLog.saveLOG("PedeHistorico Inicio idVeiculo=" + idVeiculo + " idOperacaoRemota=" + idOperacaoRemota.ToString());
            Int32 idAutenticado = VerificaUsuario(Usuario, Senha);
            if (idAutenticado == -1)
                return cRetorno.MontaRetorno("-200");

            String returnTeleco = DBGen.VerficaVeiculo(idVeiculo);

            if (returnTeleco != "")
                return returnTeleco;

            string ret = EnviaComandoPedidoHistorico(idVeiculo, idAutenticado, idOperacaoRemota.ToString());
                WSLog.GravaLog(2, "PedeHistorico Fim");
            return ret;
        }

        /// <summary>
        /// Uses the same flow as the FP commands, with rate number 67 and operation "64" sent
        /// through EnviaComandoSimples.
        /// </summary>
        [WebMethod(Description = "LiberarQuintaRoda")]
        public string LiberarQuintaRoda(string Usuario, string Senha, string idVeiculo)
        {
            if (!VerificaTempoComando(Usuario, 67))
            {
                WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
                return cRetorno.MontaRetorno("-202");
            }
            WSLog.GravaLog(2, "Inicio");
            WSLog.saveLOG("LiberarQuintaRoda Inicio  idVeiculo=" + idVeiculo);
            Int32 idAutenticado = VerificaUsuario(Usuario, Senha);
            if (idAutenticado == -1)
                return cRetorno.MontaRetorno("-200");

            String returnTeleco = DBGen.VerficaVeiculo(idVeiculo);

            if (returnTeleco != "")
                return returnTeleco;

            string ret = EnviaComandoSimples(idVeiculo, idAutenticado, "64");
            WSLog.GravaLog(2, "Fim");
            return ret;
        }


        /// <summary>
        /// Follows the same read, dispose and -1 default pattern as EnviaComandoPedidoHistorico,
        /// but calls spCmdPersonalizados. The parameters are vehicle, origin, 0, function id,
        /// description and user id.
        /// </summary>
        public string ComandoPersonalizado(string idVeiculo, int idUsuarioMR, string IdFuncProg, string DescricaoFuncProg)
        {
            string MR_Origem = System.Web.Configuration.WebConfigurationManager.AppSettings["MR_ORIGEM"].ToString();
            long idVeiculoNum;
            if (!long.TryParse(idVeiculo, out idVeiculoNum))
                return cRetorno.MontaRetorno("203");
            // A null description becomes empty, and each single quote is doubled so that the text
            // stays inside its SQL literal. For example, O'Neil is sent as 'O''Neil'. IdFuncProg
            // is inserted without quotes.
            String comando = ("execute spCmdPersonalizados " + idVeiculoNum + ", '" + MR_Origem + "',  0, " +IdFuncProg+ ", '"+(DescricaoFuncProg ?? "").Replace("'", "''") +"',  "+idUsuarioMR);
            WSLog.saveLOG("ComandoPersonalizado comando=" + comando);
            int xRet = -1;
            UtilsRoot.OSS oss = new UtilsRoot.OSS(comando, "dbZalnoNo");
            try
            {
                if (oss.dr.Read())
                    xRet = int.Parse(oss.dr[0].ToString());
            }
            catch (Exception ex)
            {
                WSLog.saveLOG("ComandoPersonalizado Erro = " + ex.Message);
            }
            finally
            {
                oss.Dispose();
            }
            WSLog.saveLOG("ComandoPersonalizado fim  retorno=" + xRet);
            if (xRet < 0)
                return cRetorno.MontaRetorno("203");

            return cRetorno.MontaRetornoOK(xRet);
                        
        }

        /// <summary>
        /// idFuncaoProgramavel is an int, so the function id reaches the SQL as plain digits.
        /// </summary>
        [WebMethod(Description = "EnviaComandoPersonalizado")]
        public string EnviaComandoPersonalizado(string Usuario, string Senha,string idVeiculo, int idFuncaoProgramavel, string DescricaoFuncProg)
        {
            if (!VerificaTempoComando(Usuario, 68))
            {
                WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
                return cRetorno.MontaRetorno("-202");
            }
            WSLog.GravaLog(2, "Inicio");
            WSLog.saveLOG("ComandoPersonalizado Inicio  idVeiculo=" + idVeiculo + " idFuncaoProgramavel="+idFuncaoProgramavel.ToString());
            Int32 idAutenticado = VerificaUsuario(Usuario, Senha);
            if (idAutenticado == -1)
                return cRetorno.MontaRetorno("-200");

            String returnTeleco = DBGen.VerficaVeiculo(idVeiculo);

            if (returnTeleco != "")
                return returnTeleco;

            // The description is passed as given, and ComandoPersonalizado handles null and
            // quotes.
            string ret = ComandoPersonalizado(idVeiculo, idAutenticado, idFuncaoProgramavel.ToString(),DescricaoFuncProg);
            WSLog.GravaLog(2, "Fim");
            return ret;
        }

        [WebMethod(Description = "ComandoPersonalizado_ListaPorVeiculo")]
        public string ComandoPersonalizado_ListaPorVeiculo(string Usuario, string Senha, string IdTerminal)
        {
            if (!VerificaTempoComando(Usuario, 69))
            {
                WSLog.GravaLog(1, "ERRO - Intervalo entre chamadas muito pequeno");
                return cRetorno.MontaRetorno("-202");
            }
            WSLog.GravaLog(2, "Inicio");
            string xmlRet = "";
            WSLog.saveLOG("ComandoPersonalizado_ListaPorVeiculo Inicio");
            Int32 idAutenticado = VerificaUsuario(Usuario, Senha);
            if (idAutenticado == -1)
                return cRetorno.MontaRetorno("-200");
            
            String returnTeleco = DBGen.VerficaVeiculo(IdTerminal);

            if (returnTeleco != "")
                return returnTeleco;
            // This check runs after VerficaVeiculo. A non-numeric id returns "203", and only the
            // long value is put into the query.
            long idTerminalNum;
            if (!long.TryParse(IdTerminal, out idTerminalNum))
                return cRetorno.MontaRetorno("203");
            string comando;
            // Each half takes the newest IdSequencia for this terminal with the given CodMsg (102
            // or 122), StatusEnvio 0 and DiagnosticoOpRemota 0. It then lists the distinct
            // class-10 items of that sequence. A half with no matching sequence compares against
            // NULL and adds no rows. UNION ALL keeps a function found in both halves twice. The
            // final ORDER BY sorts all rows by description.
            comando = " SELECT DISTINCT IdFuncProg, DescricaoFuncProg FROM tCfgItemTransicao WHERE Classe = 10 AND" +
                      "       IdSequencia = (SELECT TOP 1 TC.IdSequencia" +
                      "                      FROM tTelecomando as TC" +
                      "                    INNER JOIN tOpRemota as OPR ON TC.IdSequencia = OPR.IdSequencia" +
                      "                    WHERE IdTerminal = " + idTerminalNum + " AND CodMsg = 102 AND TC.StatusEnvio = 0 AND OPR.DiagnosticoOpRemota = 0" +
                      "                    ORDER BY TC.IdSequencia DESC) UNION ALL SELECT DISTINCT IdFuncProg, DescricaoFuncProg FROM tCfgItemTransicao WHERE Classe = 10 AND" +
                      "       IdSequencia = (SELECT TOP 1 TC.IdSequencia" +
                      "                      FROM tTelecomando as TC" +
                      "                    INNER JOIN tOpRemota as OPR ON TC.IdSequencia = OPR.IdSequencia" +
                      "                    WHERE IdTerminal = " + idTerminalNum + " AND CodMsg = 122 AND TC.StatusEnvio = 0 AND OPR.DiagnosticoOpRemota = 0" +
                      "                    ORDER BY TC.IdSequencia DESC) ORDER BY DescricaoFuncProg";
            WSLog.saveLOG(comando);
            UtilsRoot.OSS oss = new UtilsRoot.OSS(comando, "dbZalnono");
            try
            {
                // With no rows the reply is just the empty Transicoes wrapper.
                xmlRet = xmlRet + " <Transicoes> ";
                while (oss.dr.Read())
                {
                    xmlRet = xmlRet + " <Item>"
                      + "<IdFuncProg>" + oss.dr["IdFuncProg"].ToString() + "</IdFuncProg>"
                      + "<DescricaoFuncProg>" + System.Security.SecurityElement.Escape(oss.dr["DescricaoFuncProg"].ToString()) + "</DescricaoFuncProg>" +
                    "</Item>";
                }
                xmlRet = xmlRet + "</Transicoes> ";
            }
            catch (Exception ex)
            {
                WSLog.saveLOG("ComandoPersonalizado_ListaPorVeiculo Erro = " + ex.Message);
                // Any exception discards the partial XML and returns "ERR_" plus
                // XMLGen.ERROR_INVALIDIDBEXEC. This error format differs from the cRetorno replies
                // used elsewhere.
                xmlRet = "ERR_" + XMLGen.ERROR_INVALIDIDBEXEC;
            }
            finally
            {
                oss.Dispose();
            }
            WSLog.saveLOG("ComandoPersonalizado_ListaPorVeiculo Fim  retorno=" + xmlRet);
            WSLog.GravaLog(2, "Fim");
            
            return xmlRet;
        }
}
