/*
 * Exercises the message web service against rows written straight into the test database.
 * Predefined messages are seeded, listed, sent and checked in the stored command rows. Formatted
 * messages are configured for one vehicle, listed by group, associated with a second vehicle and
 * sent. Command ids come back inside CMD_n statuses and are passed to Tokens or to direct queries
 * to check what was stored.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Pre-defined and formatted messages.
/// </summary>
public class MensagensTests
{
    /// <summary>
    /// Reads one column of the tTelecomando row for a command id. The id is concatenated into the
    /// SQL, so callers pass only the digits captured from a CMD_n status.
    /// </summary>
    private static string Tokens(string idSequencia, string coluna)
    {
        return Banco.Linha("select CodMsg, Tokens1, Tokens2 from tTelecomando where IdSequencia = " + idSequencia)[coluna].ToString();
    }

    [Fact]
    public void MensagemPreDefinidaListadaEEnviada()
    {
        // Message 40 has no answers, while 41 has answer rows under IdMsgSub 1 and 2. The listing
        // shows 40 as 320 and each answer of 41 as its own entry, 328 and 329, with the question
        // text in front. The bare question gets no entry of its own.
        Banco.Executa("INSERT INTO tMensagemPre_DPlus (IdMsg, IdMsgSub, Mensagem) VALUES (40, 0, 'LIGUE PARA A CENTRAL')");
        Banco.Executa("INSERT INTO tMensagemPre_DPlus (IdMsg, IdMsgSub, Mensagem) VALUES (41, 0, 'CARGA OK?')");
        Banco.Executa("INSERT INTO tMensagemPre_DPlus (IdMsg, IdMsgSub, Mensagem) VALUES (41, 1, 'SIM')");
        Banco.Executa("INSERT INTO tMensagemPre_DPlus (IdMsg, IdMsgSub, Mensagem) VALUES (41, 2, 'NAO')");
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (8001, 5300)");
        IASWS ws = Banco.Servico("mpd");

        Assert.Equal("<MensagensPreDefinidas><MensagemPre><IdMensagemPre> 320 </IdMensagemPre><Mensagem> LIGUE PARA A CENTRAL </Mensagem></MensagemPre>"
            + "<MensagemPre><IdMensagemPre> 328 </IdMensagemPre><Mensagem> CARGA OK? SIM </Mensagem></MensagemPre>"
            + "<MensagemPre><IdMensagemPre> 329 </IdMensagemPre><Mensagem> CARGA OK? NAO </Mensagem></MensagemPre></MensagensPreDefinidas>",
            ws.ObtemMensagensPreDefinidas("mpd", "s"));

        string r = ws.enviaMensagemPreDefinida("mpd", "s", "320", "7", "1", "0", "<Veiculo><IdTerminal>8001</IdTerminal><IdTerminal>8999</IdTerminal></Veiculo>");
        // The whole reply is anchored. Both statuses are 0, registered 8001 gets a CMD_ id, and
        // 8999, which has no vehicle row, gets ERR_-4 without failing the rest of the send.
        Match m = Regex.Match(r, "^<MsgPreDef><StatusXMLVeic>0</StatusXMLVeic><StatusCmd>0</StatusCmd><Veiculo><idTerminal>8001</idTerminal><Status>CMD_(\\d+)</Status></Veiculo><Veiculo><idTerminal>8999</idTerminal><Status>ERR_-4</Status></Veiculo></MsgPreDef>$");
        Assert.True(m.Success, r);
        string id = m.Groups[1].Value;
        // The code and token strings are pinned exactly as the service produces them; the test
        // does not build them.
        Assert.Equal("96", Tokens(id, "CodMsg"));
        Assert.Equal("E4,1,0#D5,3,320", Tokens(id, "Tokens1"));
        Assert.Equal("29,1,1#24,1,0#25,1,7", Tokens(id, "Tokens2"));
        // A tMensagemEnv row under the same IdSequencia holds the plain text of message 320.
        System.Data.DataRow mensagem = Banco.Linha("select Texto from tMensagemEnv where IdSequencia = " + id);
        Assert.NotNull(mensagem);
        Assert.Equal("LIGUE PARA A CENTRAL", mensagem[0].ToString());

        // The text recorded for an answer is the one listed for its id.
        string r2 = Banco.Servico("mpd2").enviaMensagemPreDefinida("mpd2", "s", "329", "8", "1", "0", "<Veiculo><IdTerminal>8001</IdTerminal></Veiculo>");
        Assert.Equal("CARGA OK? NAO", Banco.Linha("select Texto from tMensagemEnv where IdSequencia = " + Regex.Match(r2, "CMD_(\\d+)").Groups[1].Value)[0].ToString());

        // A read-confirmation flag other than 1 or 0 is refused before anything is queued.
        Assert.Equal("<MsgPreDef><StatusXMLVeic>0</StatusXMLVeic><StatusCmd>ERR_-9</StatusCmd></MsgPreDef>",
            Banco.Servico("mpd3").enviaMensagemPreDefinida("mpd3", "s", "320", "9", "1", "", "<Veiculo><IdTerminal>8001</IdTerminal></Veiculo>"));
        // Two rows for 8001, from the first send and the 329 send; the refused ERR_-9 call added
        // none.
        Assert.Equal("2", Banco.Linha("select count(*) from tTelecomando where IdTerminal = 8001")[0].ToString());

        // A satellite tracker (communication type 6) whose GPRS connection is 10 minutes old,
        // under the 30-minute TIMEOUT_DESABILITAR_GPRS_TELECMD, still takes the message.
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador, TipoComunicacao) VALUES (8004, 5300, 6)");
        // The event time is local time ten minutes back, via SQLite's strftime. idseq_lastcnx
        // points the vehicle's last connection at that event.
        Banco.Executa("INSERT INTO tTeleEvento (IdSequencia, IdTerminal, CodMsg, Evento, TecnologiaEvento, DataHoraRec) VALUES (98004, 8004, 1, 1, 2, strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime', '-10 minutes'))");
        Banco.Executa("INSERT INTO tGridVeiculos (IdTerminal, idseq_lastcnx) VALUES (8004, 98004)");
        Assert.Matches("<idTerminal>8004</idTerminal><Status>CMD_\\d+</Status>",
            Banco.Servico("mpd4").enviaMensagemPreDefinida("mpd4", "s", "320", "10", "1", "0", "<Veiculo><IdTerminal>8004</IdTerminal></Veiculo>"));
    }

    /// <summary>
    /// Macro 501 has three fields. Only Cliente has TipoCampo 2, and only NF has TamCampo 10, so a
    /// plain Replace breaks exactly one field.
    /// </summary>
    private const string Campos = "<MsgFmt><Macro><NroSeqMacro>501</NroSeqMacro><NomeMacro>Entrega</NomeMacro>"
        + "<Campo><NomeCampo>NF</NomeCampo><TamCampo>10</TamCampo><LinCampo>1</LinCampo><ColCampo>1</ColCampo><PosEdCampo>0</PosEdCampo><ObrigCampo>1</ObrigCampo><TipoCampo>1</TipoCampo></Campo>"
        + "<Campo><NomeCampo>Cliente</NomeCampo><TamCampo>20</TamCampo><LinCampo>2</LinCampo><ColCampo>1</ColCampo><PosEdCampo>0</PosEdCampo><ObrigCampo>0</ObrigCampo><TipoCampo>2</TipoCampo></Campo>"
        + "<Campo><NomeCampo>Volumes</NomeCampo><TamCampo>5</TamCampo><LinCampo>3</LinCampo><ColCampo>1</ColCampo><PosEdCampo>0</PosEdCampo><ObrigCampo>1</ObrigCampo><TipoCampo>1</TipoCampo></Campo>"
        + "</Macro></MsgFmt>";

    [Fact]
    public void MensagemFormatadaConfiguradaListadaAssociadaEEnviada()
    {
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (8002, 5300)");
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (8003, 5300)");
        IASWS ws = Banco.Servico("mf");

        // Configuring for 8002 stores the macro in group Entregas and leaves one tMacroVeic link
        // between 501 and 8002.
        string r = ws.configuraMensagemFormatada("mf", "s", "<Veiculo><IdTerminal>8002</IdTerminal></Veiculo>", "", "Entregas", "1", "2", "0", Campos);
        Assert.Matches("^<MsgFmt><StatusXMLVeic>0</StatusXMLVeic><StatusXMLMsg>0</StatusXMLMsg><Veiculo><idTerminal>8002</idTerminal><Status>CMD_\\d+</Status></Veiculo></MsgFmt>$", r);
        Assert.Equal("1", Banco.Linha("select count(*) from tMacroVeic where idMacro = 501 and idTerminal = 8002")[0].ToString());

        string grupos = ws.ObtemGruposMensagensFormatadas("mf", "s");
        // The service assigns the group id, so it is read back and reused in the expected XML and
        // in AssociaMensagemFormatada.
        string idGrupo = Regex.Match(grupos, "<IdGrupo>(\\d+)</IdGrupo><NomeGrupo>Entregas</NomeGrupo>").Groups[1].Value;
        Assert.NotEqual("", idGrupo);

        // The listing gives NroSeqMacro as 1f5, which is 501 in hexadecimal. It uppercases field
        // names, numbers the fields 1 to 3, names the message ENTREGA- plus the group id, and
        // drops line, column and edit position.
        string macro = "<MensagemFormatada><IdMensagemFormatada>501</IdMensagemFormatada><NroSeqMacro>1f5</NroSeqMacro><TE>1</TE><TC>2</TC><NomeMensagemFormatada>ENTREGA-" + idGrupo + "</NomeMensagemFormatada><idGrupo>" + idGrupo + "</idGrupo>"
            + "<Campo><IdCampo>1</IdCampo><NomeCampo>NF</NomeCampo><TamCampo>10</TamCampo><ObrigCampo>1</ObrigCampo><TipoCampo>1</TipoCampo></Campo>"
            + "<Campo><IdCampo>2</IdCampo><NomeCampo>CLIENTE</NomeCampo><TamCampo>20</TamCampo><ObrigCampo>0</ObrigCampo><TipoCampo>2</TipoCampo></Campo>"
            + "<Campo><IdCampo>3</IdCampo><NomeCampo>VOLUMES</NomeCampo><TamCampo>5</TamCampo><ObrigCampo>1</ObrigCampo><TipoCampo>1</TipoCampo></Campo></MensagemFormatada>";
        Assert.Contains(macro, ws.ObtemMensagensFormatadas("mf", "s"));
        Assert.Equal("<MensagensFormatadas>" + macro + "</MensagensFormatadas>", ws.ObtemMensagensFormatadasPorGrupo("mf", "s", idGrupo));

        Assert.Matches("<Veiculo><idTerminal>8003</idTerminal><Status>CMD_\\d+</Status></Veiculo>", ws.AssociaMensagemFormatada("mf", "s", "<Veiculo><IdTerminal>8003</IdTerminal></Veiculo>", int.Parse(idGrupo)));

        // The reply is a bare CMD_n. The stored text is right-padded to 35 characters, so NF123
        // gets 30 trailing spaces.
        string envio = ws.enviaMensagemFormatada("mf", "s", "8003", "501", "NF123", "1", "9");
        string id = Regex.Match(envio, "^CMD_(\\d+)$").Groups[1].Value;
        Assert.Equal("106", Tokens(id, "CodMsg"));
        Assert.Equal("NF123".PadRight(35), Tokens(id, "Tokens2"));
        // A text longer than the macro's 35 characters is refused.
        Assert.Equal("ERR_-3", Banco.Servico("mf2").enviaMensagemFormatada("mf2", "s", "8003", "501", new string('X', 36), "1", "10"));
    }

    [Fact]
    public void ErrosDoXmlDosCampos()
    {
        // Each case starts from an empty array, which the parser fills by ref as it reads fields.
        MsgFmtCampos[] campos = new MsgFmtCampos[0];
        Assert.Equal("-1", XMLGen.getMF_Campos("<MSGFMT><MACRO>", ref campos));

        campos = new MsgFmtCampos[0];
        string semTipo = XMLGen.clearXMLFull(Campos.Replace("<TipoCampo>2</TipoCampo>", ""));
        // Without TipoCampo on the second field the result is -2, and only the first field is in
        // the array.
        Assert.Equal("-2", XMLGen.getMF_Campos(semTipo, ref campos));
        Assert.Single(campos);

        campos = new MsgFmtCampos[0];
        // With the NF size raised to 510 the result is -3, and the array already holds two
        // entries.
        Assert.Equal("-3", XMLGen.getMF_Campos(XMLGen.clearXMLFull(Campos.Replace("<TamCampo>10</TamCampo>", "<TamCampo>510</TamCampo>")), ref campos));
        Assert.Equal(2, campos.Length);
    }
}
