/*
 * Stores raw posts in the post tables and reads them back through the event methods, checking the
 * TeleEvento XML that the service decodes from them. The cases are a position with city and
 * reference, a control post that updates a queued command, a page of undecodable posts, custom and
 * logistic complements, temperature and area, target names, solar status, imported posts, and a
 * request past the last NumSeq. Most tests go through Decodifica, which gives each post its own
 * NumSeq and login. Tests that check cities reset the PointCalculations statics, since the service
 * keeps them in memory between calls.
 */
using System.Text.RegularExpressions;
using System.Xml;
using UtilsRoot;
using Xunit;

/// <summary>
/// The posts that the center stored, paged and decoded into TeleEvento XML.
/// </summary>
public class EventosTests
{
    /// <summary>
    /// This counter is shared by every call of Decodifica in this class. Tests run one at a time
    /// under the assembly attribute in Banco, so the increments don't race.
    /// </summary>
    private static int seq = 0;

    /// <summary>
    /// A normal post of the terminal, stored under a NumSeq of its own: the decoded reply of
    /// ObtemEventosNormais from the NumSeq before it (one event a page, QtdEventos is 3).
    /// </summary>
    private static string Decodifica(string post)
    {
        // The first call stores at 20010 and the second at 20020, away from the fixed NumSeq
        // values that the other tests use.
        int numSeq = 20000 + ++seq * 10;
        Banco.Executa("INSERT INTO tEvtPostPartition (NumSeq, CodMsg, Post) VALUES (" + numSeq + ", 9, '" + post + "')");
        // Each call logs in as a new user (evt1, evt2 and so on), so repeated ObtemEventosNormais
        // calls aren't refused by the call-rate check.
        string r = Banco.Servico("evt" + seq).ObtemEventosNormais("evt" + seq, "s", numSeq - 1);
        // The page can also hold later posts, so the event is cut out by its NumSeq; the lazy
        // match stops at the first closing tag.
        string evento = Regex.Match(r, "<TeleEvento> <NumeroSequencia>" + numSeq + "</NumeroSequencia>.*? </TeleEvento>").Value;
        // LoadXml throws when the cut-out event isn't well-formed or the match found nothing, so a
        // bad decode fails the test here.
        new XmlDocument().LoadXml(evento);
        return evento;
    }

    [Fact]
    public void EventoNormalComPosicaoCidadeEToken()
    {
        // With TipoToken 1, token 7 shows under its name, so #7,3,080 comes out as Velocidade.
        Banco.Executa("INSERT INTO tToken (idToken, NomeToken, TipoToken) VALUES (7, 'Velocidade', 1)");
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (7001, 5300)");
        Banco.Executa("INSERT INTO tcidades (latitude, longitude, cidade, regiao) VALUES (-23.55, -46.63, 'Sao Paulo', 'SP')");
        Banco.Executa("INSERT INTO tcidades (latitude, longitude, cidade, regiao) VALUES (-22.90, -43.20, 'Rio de Janeiro', 'RJ')");
        // Latitude2 and Longitude2 below equal this row's position, and Localizacao names this
        // reference.
        Banco.Executa("INSERT INTO trefer (latitude, longitude, nome, UF) VALUES (-23.5, -46.63, 'Posto km 10', 'SP')");
        Banco.Executa("INSERT OR REPLACE INTO tRefresh (tabela, contador) VALUES ('trefer', 71)");
        // The service loads cities once and references when tRefresh moves: start from scratch.
        PointCalculations.Carregado = 0;
        PointCalculations.pTreeCidades = new KDTree.KDTree<PointF>(2);
        PointCalculations.TempoVerificaReferencia = 0;

        // Read from NumSeq 10000, this post is the first of the page.
        Banco.Executa("INSERT INTO tEvtPostPartition (NumSeq, CodMsg, Post) VALUES (10001, 1, '#5,1,1#21,4,1B59#4,1,1#2E,13,023 30 00 0 S#2F,13,046 37 48 0 O#30,1,0#7,3,080')");
        string r = Banco.Servico("normal").ObtemEventosNormais("normal", "s", 10000);

        Assert.Contains("<TeleEvento> <NumeroSequencia>10001</NumeroSequencia>", r);
        Assert.Contains(" <Velocidade> 080 </Velocidade> ", r);
        // Names come out in upper case: Posto km 10 becomes POSTO KM 10 and Sao Paulo becomes SAO
        // PAULO.
        Assert.Contains(" <Localizacao> Em POSTO KM 10 - SP </Localizacao> ", r);
        Assert.Contains(" <Latitude2> -23.5 </Latitude2 > ", r);
        Assert.Contains(" <Longitude2> -46.63 </Longitude2 > ", r);
        Assert.Contains(" <Cidade> SAO PAULO </Cidade>  <UF> SP </UF> ", r);
    }

    [Fact]
    public void StatusDeEnvioAtualizaOComando()
    {
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (7002, 5300)");
        IASWS ws = Banco.Servico("ctrl");
        // The queued command's IdSeqMsg goes into token 27 of the control post, with its length as
        // the size, which ties the post to this command.
        string id = Regex.Match(ws.PedePosicaoAvulsa("ctrl", "s", "7002"), "<idSequencia>(\\d+)</idSequencia>").Groups[1].Value;
        string idSeqMsg = Banco.Linha("select IdSeqMsg from tTelecomando where IdSequencia = " + id)[0].ToString();

        Banco.Executa("INSERT INTO tEvtPostPartitionCtrl (NumSeq, CodMsg, Post) VALUES (30001, 129, '#05,2,81#21,4,1B5A#27," + idSeqMsg.Length + "," + idSeqMsg + "#28,1,0#A4,2,12')");
        string r = ws.ObtemEventosCtrl("ctrl", "s", 30000);

        Assert.Contains("<TeleEvento> <NumeroSequenciaCtrl>30001</NumeroSequenciaCtrl>", r);
        // The status goes from the 16 of a queued command to 0, and tentativas takes the 12 of
        // token A4.
        Assert.Equal("<teleevento><codmsg>0</codmsg><msgerro></msgerro><status>0</status><tentativas>12</tentativas></teleevento>", ws.ObtemStatusComando("ctrl", "s", long.Parse(id)));
    }

    [Fact]
    public void PaginaDeErrosComLacunasNaoRelida()
    {
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (7004, 5300)");
        string id = Regex.Match(Banco.Servico("pagina").PedePosicaoAvulsa("pagina", "s", "7004"), "<idSequencia>(\\d+)</idSequencia>").Groups[1].Value;
        string idSeqMsg = Banco.Linha("select IdSeqMsg from tTelecomando where IdSequencia = " + id)[0].ToString();

        // A full page (QtdEventosCtrl is 3) of posts that can't be decoded, with gaps in NumSeq:
        // a call progress whose last token is unreadable, then two binary posts.
        Banco.Executa("INSERT INTO tEvtPostPartitionCtrl (NumSeq, CodMsg, Post) VALUES (31010, 140, '#05,2,8C#27," + idSeqMsg.Length + "," + idSeqMsg + "#A4,1,3#ZZ,1,1')");
        Banco.Executa("INSERT INTO tEvtPostPartitionCtrl (NumSeq, CodMsg, Post) VALUES (31020, 1, '02AB')");
        Banco.Executa("INSERT INTO tEvtPostPartitionCtrl (NumSeq, CodMsg, Post) VALUES (31030, 1, '02CD')");
        // The reply is empty even though the page held three posts. The pagina2 login keeps this
        // read apart from the call-rate count of the first login.
        Assert.Equal("", Banco.Servico("pagina2").ObtemEventosCtrl("pagina2", "s", 31000));
        // The next page starts after 31030: the call progress was counted once.
        Assert.Equal("1", Banco.Linha("select Tentativas from tTelecomando where IdSequencia = " + id)[0].ToString());
    }

    [Fact]
    public void CidadesRecarregadasAposFalha()
    {
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (7008, 5300)");
        Banco.Executa("INSERT INTO tcidades (latitude, longitude, cidade, regiao) VALUES (-10.1, -48.3, 'Palmas', 'TO')");
        Banco.Executa("INSERT INTO tcidades (latitude, longitude, cidade, regiao) VALUES (NULL, -48.0, 'Sem posicao', 'TO')");
        PointCalculations.Carregado = 0;
        PointCalculations.pTreeCidades = new KDTree.KDTree<PointF>(2);
        // The same post is decoded twice, so only the city load differs between the two replies.
        const string posicao = "#5,1,1#21,4,1B60#4,1,1#2E,13,010 06 00 0 S#2F,13,048 18 00 0 O#30,1,0";

        // The row without latitude fails the load: no city then, but the load is tried again.
        Assert.Contains(" <Cidade>  </Cidade>  <UF>  </UF> ", Decodifica(posicao));
        // Removing the NULL row lets the next load succeed. Carregado isn't reset again, so the
        // second reply depends on the service's own retry.
        Banco.Executa("DELETE FROM tcidades WHERE latitude IS NULL");
        Assert.Contains(" <Cidade> PALMAS </Cidade>  <UF> TO </UF> ", Decodifica(posicao));
    }

    [Fact]
    public void ComplementosPersonalizadoELogistico()
    {
        Banco.Executa("INSERT INTO tDef_Modulo_Porta (Modulo, Porta, Descricao, TipoCompilador) VALUES (9, 1, 'real64', 9)");
        Banco.Executa("INSERT INTO tDef_Modulo_Porta (Modulo, Porta, Descricao, TipoCompilador) VALUES (9, 2, 'hora', 12)");
        Banco.Executa("INSERT INTO tDef_Modulo_Porta (Modulo, Porta, Descricao, TipoCompilador) VALUES (9, 3, 'byte', 1)");
        Banco.Executa("INSERT INTO tDef_Variavel (Modulo, Porta, TipoLogico, Identificador) VALUES (9, 1, 0, 'PESO')");
        Banco.Executa("INSERT INTO tDef_Variavel (Modulo, Porta, TipoLogico, Identificador) VALUES (9, 2, 0, 'HORA')");
        Banco.Executa("INSERT INTO tDef_Variavel (Modulo, Porta, TipoLogico, Identificador) VALUES (9, 3, 0, 'NIVEL')");
        // Event 7, PESAGEM, refers to the three ports defined above, and the tDef_Variavel
        // identifiers become the element names in the reply.
        Banco.Executa("INSERT INTO tEventoPersonalizado (IdEvento, Sistema, Descricao, Tipo, Modulo1_Porta1, Modulo2_Porta2, Modulo3_Porta3) VALUES (7, 1, 'PESAGEM', 2, 589825, 589826, 589827)");

        // 1.5 as a 64-bit real, 50400 s (14 h), then one byte, 42.
        Assert.Contains("<PESO> 1.5 </PESO><HORA> 14 </HORA><NIVEL> 42 </NIVEL>", Decodifica("#05,2,68#EB,1,7#F0,1,1#3A,26,3FF80000000000000000C4E02A"));
        // Code 149: the exit sequence is the byte before the arrival one.
        Assert.Contains("<SequenciaChegada> 5 </SequenciaChegada> <SequenciaSaida> 10 </SequenciaSaida>", Decodifica("#05,2,95#3A,8,00000A85"));
    }

    [Fact]
    public void EventoImportado()
    {
        Banco.Executa("INSERT INTO tEvtPostCtrlIASWS01 (NumSeq, CodMsg, Post) VALUES (40001, 1, '<Importado>A1</Importado>')");
        // An imported post is passed on as stored, wrapped in TeleEvento with
        // NumeroSequenciaCtrlImport. Equal works because no other test writes this table.
        Assert.Equal(" <TeleEvento> <NumeroSequenciaCtrlImport>40001</NumeroSequenciaCtrlImport><Importado>A1</Importado> </TeleEvento>",
            Banco.Servico("import").ObtemEventosImportacao("import", "s", 40000));
    }

    [Fact]
    public void TemperaturaEArea()
    {
        string t = Decodifica("#5,2,35#3A,16,0000003C00FB0B21");
        Assert.Contains("<Temperatura_Validade> 1 </Temperatura_Validade>  <Temperatura_Controle> 1 </Temperatura_Controle>  <Temperatura_Tecnologia> 2 </Temperatura_Tecnologia>  <Temperatura_Valor> 25.1 </Temperatura_Valor>  <Temperatura_Intervalo> 60 </Temperatura_Intervalo>  <Temperatura_AcaoAlarme> 2 </Temperatura_AcaoAlarme>  <Temperatura_Codigo> 1 </Temperatura_Codigo>", t);
        // This post differs from the first only in two bytes, and the value goes from 25.1 to -10;
        // the post that follows differs from the first in one byte.
        Assert.Contains("<Temperatura_Valor> -10 </Temperatura_Valor>", Decodifica("#5,2,35#3A,16,0000003CFF9C0B21"));
        // Without the valid bit the value is -1000.
        Assert.Contains("<Temperatura_Valor> -1000 </Temperatura_Valor>", Decodifica("#5,2,35#3A,16,0000003C00FB0A21"));

        Assert.Contains("<Tipo_Tratamento>Alarme</Tipo_Tratamento><Tipo_Area>Cerca de entrada restrita</Tipo_Area>", Decodifica("#5,2,16#3A,2,21"));
        // An unreadable X value gives the failure text in both fields.
        Assert.Contains("<Tipo_Tratamento>Falha no tratamento</Tipo_Tratamento><Tipo_Area>Falha no Tipo Area</Tipo_Area>", Decodifica("#5,2,16#3A,1,X"));
    }

    [Fact]
    public void NomeDoAlvo()
    {
        // Three configurations share terminal 7003 and order 3. The test expects CD SUL: neither
        // 901's older name nor 903, whose tOpRemota diagnostic is 255.
        Banco.Executa("INSERT INTO tCfgAlvoVeic (IdSequencia, IdTerminal, NumOrdemRef, Nome_Alvo) VALUES (901, 7003, 3, 'CD ANTIGO')");
        Banco.Executa("INSERT INTO tCfgAlvoVeic (IdSequencia, IdTerminal, NumOrdemRef, Nome_Alvo) VALUES (902, 7003, 3, 'CD SUL')");
        Banco.Executa("INSERT INTO tCfgAlvoVeic (IdSequencia, IdTerminal, NumOrdemRef, Nome_Alvo) VALUES (903, 7003, 3, 'CD NAO PROCESSADO')");
        Banco.Executa("INSERT INTO tOpRemota (IdSequencia, DiagnosticoOpRemota) VALUES (901, 0)");
        Banco.Executa("INSERT INTO tOpRemota (IdSequencia, DiagnosticoOpRemota) VALUES (902, 0)");
        Banco.Executa("INSERT INTO tOpRemota (IdSequencia, DiagnosticoOpRemota) VALUES (903, 255)");
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (7003, 5300)");

        Assert.Contains("<OrdemEnvioAlvo> 3 </OrdemEnvioAlvo> <Nome_Alvo> CD SUL </Nome_Alvo>", Decodifica("#5,2,78#21,4,1B5B#3A,8,00000003"));
        Assert.Contains("<Nome_Alvo> CD SUL </Nome_Alvo> <Resultado_Operacao> 1 </Resultado_Operacao>", Decodifica("#5,2,7C#21,4,1B5B#3A,8,01000003"));
        // No configuration has order 4, so the reply reports that order as not identified.
        Assert.Contains("ALVO NR. 4 NAO IDENTIFICADO", Decodifica("#5,2,78#21,4,1B5B#3A,8,00000004"));
    }

    [Fact]
    public void StatusSolar()
    {
        // Both voltages come with extra leading spaces, which are part of the expected text.
        string s = Decodifica("#5,2,71#39,1,5#3A,16,3E1A0500008C007B");
        Assert.Contains(" <RISOLAR_Tensao_Bat>    12.3 </RISOLAR_Tensao_Bat>  <RISOLAR_Tensao_Painel>    14.0 </RISOLAR_Tensao_Painel>  <RISOLAR_Corrente_Bat> 5 </RISOLAR_Corrente_Bat>  <RISOLAR_Temperatura> 26 </RISOLAR_Temperatura>  <RISOLAR_Alimentacao> 2 </RISOLAR_Alimentacao>  <RISOLAR_Carregador> 3 </RISOLAR_Carregador>  <RISOLAR_Nivel_Bateria> 3 </RISOLAR_Nivel_Bateria> ", s);
        // Only after token 0x39 with a value above zero.
        Assert.DoesNotContain("RISOLAR", Decodifica("#5,2,71#3A,16,3E1A0500008C007B"));
    }

    [Fact]
    public void PedidoAlemDoUltimoVoltaAoUltimo()
    {
        Banco.Executa("INSERT INTO tEvtPostPartition (NumSeq, CodMsg, Post) VALUES (90001, 2, '#5,1,2')");
        Banco.Executa("INSERT INTO tEvtPostPartition (NumSeq, CodMsg, Post) VALUES (90002, 3, '#5,1,3')");
        // 999999 lies past every stored NumSeq, yet the reply starts at 90002, the last post, and
        // leaves out 90001.
        string r = Banco.Servico("clamp").ObtemEventos("clamp", "s", 999999, -1, -1);
        Assert.StartsWith(" <TeleEvento> <NumeroSequencia>90002</NumeroSequencia>", r);
        Assert.DoesNotContain("90001", r);
    }
}
