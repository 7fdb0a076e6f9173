/*
 * Checks that command methods queue a row in tTelecomando, answer with its idSequencia and report
 * its status. The two helpers pull the id out of a reply and read the queued row back.
 */
using System.Data;
using Xunit;

/// <summary>
/// Telecommands queued in tTelecomando, and their status.
/// </summary>
public class ComandosTests
{
    /// <summary>
    /// Banco.Linha gives null when no row matches, so a wrong id fails at the first column read.
    /// </summary>
    private static DataRow Comando(string idSequencia)
    {
        return Banco.Linha("select * from tTelecomando where IdSequencia = " + idSequencia);
    }

    /// <summary>
    /// The codmsg check comes first, so a refused command fails here with its reply shown rather
    /// than as an empty id.
    /// </summary>
    private static string IdSequencia(string resposta)
    {
        Assert.Contains("<codmsg>0</codmsg>", resposta);
        return System.Text.RegularExpressions.Regex.Match(resposta, "<idSequencia>(\\d+)</idSequencia>").Groups[1].Value;
    }

    [Fact]
    public void ComandoSimplesEnfileiradoESeuStatus()
    {
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (6001, 5300)");
        IASWS ws = Banco.Servico("cmd1");

        string id = IdSequencia(ws.BloquearRastreador("cmd1", "s", "6001"));
        DataRow linha = Comando(id);
        Assert.Equal("21", linha["CodMsg"].ToString());
        Assert.Equal("6001", linha["IdTerminal"].ToString());
        // IdUsuario 7 is the idUsuarioMR that Banco.Servico gives every test login.
        Assert.Equal("7", linha["IdUsuario"].ToString());
        Assert.Equal("E4,1,0", linha["Tokens1"].ToString());

        // A freshly queued command has status 16 and empty tentativas; EventosTests checks the
        // same call after an acknowledgement.
        Assert.Equal("<teleevento><codmsg>0</codmsg><msgerro></msgerro><status>16</status><tentativas></tentativas></teleevento>", ws.ObtemStatusComando("cmd1", "s", long.Parse(id)));
        Assert.Contains("<codmsg>-100</codmsg>", Banco.Servico("cmd1b").ObtemStatusComando("cmd1b", "s", 987654));
        Assert.Contains("<codmsg> -40</codmsg>", ws.DesbloquearRastreador("cmd1", "s", "6999"));
    }

    [Fact]
    public void ComandoComParametrosEFaixas()
    {
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (6002, 5300)");
        IASWS ws = Banco.Servico("cmd2");

        string id = IdSequencia(ws.AlterarIntervaloPosicao("cmd2", "s", "6002", 3, 600));
        // Both arguments reappear in Tokens2, and tcfgposicao stores 600 as Intervalo_IP and 3 as
        // Intervalo_DPlus.
        Assert.Equal("23,1,3#A2,1,0#A3,3,600#D3,1,3#D4,3,600", Comando(id)["Tokens2"].ToString());
        DataRow posicao = Banco.Linha("select Intervalo_IP, Intervalo_DPlus from tcfgposicao where IdSequencia = " + id);
        Assert.NotNull(posicao);
        Assert.Equal("600", posicao[0].ToString());
        Assert.Equal("3", posicao[1].ToString());

        string fora = ws.AlterarIntervaloSateliteTemporario("cmd2", "s", "6002", 5, 45);
        Assert.Contains("<codmsg>-204</codmsg>", fora);
        Assert.Contains("Periodo deve pertencer", fora);
        // 1801 is one past the bound named in the message, and that message comes as plain text,
        // not XML.
        Assert.Equal("Tempo invalido. Deve ser entre 0 e 1800!!!", ws.LacrarMotor("cmd2", "s", "6002", 1801));
    }

    [Fact]
    public void MensagemLivreFiltradaERegistrada()
    {
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (6003, 5300)");
        string id = IdSequencia(Banco.Servico("cmd3").MensagemLivre("cmd3", "s", "6003", "Olá, pátio 1º", 42, true));

        DataRow linha = Comando(id);
        Assert.Equal("19", linha["CodMsg"].ToString());
        // Tokens1 holds the text in upper case with the non-ASCII letters dropped: Olá, pátio 1º
        // becomes OL, PTIO 1, which is ten characters and matches the 10 of token 26.
        Assert.Equal("E4,1,0#26,10,OL, PTIO 1", linha["Tokens1"].ToString());
        Assert.Equal("24,1,1#25,2,42#29,1,0", linha["Tokens2"].ToString());
        DataRow mensagem = Banco.Linha("select Texto, ConfLeitura from tMensagemEnv where IdSequencia = " + id);
        Assert.NotNull(mensagem);
        Assert.Equal("Olá, pátio 1º", mensagem[0].ToString());
        // tMensagemEnv keeps the original text, and the argument true is stored as P.
        Assert.Equal("P", mensagem[1].ToString());
    }

    [Fact]
    public void ComandoRecusadoResponde203()
    {
        IASWS ws = new IASWS();
        // EnviaComandoSimples takes the terminal, the user id and the code with no login, and a
        // terminal that isn't a number gives 203.
        Assert.Contains("<codmsg>203</codmsg> <msgerro>Erro enviando comando!!!</msgerro>", ws.EnviaComandoSimples("12a", 7, "11"));
        // The queue refuses a terminal that tVeiculo doesn't hold.
        Assert.Contains("<codmsg>203</codmsg>", ws.EnviaComandoSimples("424242", 7, "11"));
    }
}
