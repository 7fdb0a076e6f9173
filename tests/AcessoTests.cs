using UtilsRoot;
using Xunit;

/// <summary>
/// Every method checks the call rate (per user and method) and then the login.
/// </summary>
public class AcessoTests
{
    [Fact]
    public void SenhaErradaEChamadaRapidaDemais()
    {
        IASWS ws = Banco.Servico("acesso");
        Assert.Contains("<codmsg>-200</codmsg>", ws.listarGrupoCercas("acesso", "errada"));

        // A right password goes on to the method, after the interval of another method's call.
        Assert.Contains("<codmsg>-200</codmsg>", new IASWS().listarGrupoAlvos("acesso", "errada"));
        Assert.StartsWith("<GrupoRota>", new IASWS().listarGrupoRotas("acesso", "s"));

        // A second call of the same command method within TempoEntreComandos.
        Assert.Contains("<codmsg>-202</codmsg>", new IASWS().listarGrupoCercas("acesso", "s"));
        // A second call of the same event method within TempoEntreChamadas.
        Assert.Equal("", new IASWS().ObtemEventosNormais("acesso", "s", -1));
        Assert.Contains("<codmsg>-201</codmsg>", new IASWS().ObtemEventosNormais("acesso", "s", -1));
        // Another user is counted apart.
        Assert.DoesNotContain("-202", Banco.Servico("acesso2").listarGrupoCercas("acesso2", "s"));
    }

    [Fact]
    public void NomesDosTokensVemDeTToken()
    {
        Banco.Executa("INSERT INTO tToken (idToken, NomeToken, TipoToken) VALUES (901, 'Velocidade', 1)");
        Banco.Executa("INSERT INTO tToken (idToken, NomeToken, TipoToken) VALUES (902, 'Interno', 0)");
        new IASWS();
        Assert.Equal("Velocidade", cToken.GetToken2(901));
        Assert.Equal("", cToken.GetToken2(902));
        Assert.Equal("Token903", cToken.GetToken2(903));
        Assert.Equal(60000, cToken.TempoEntreComandos);
    }
}
