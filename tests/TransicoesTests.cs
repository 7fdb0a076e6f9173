/*
 * Seeds three transition tables and two vehicles, then sends a table and a custom command to 8201.
 * It reads back the lists and the send status. A second test checks the refusals for a table
 * without functions, a vehicle with CentralPrincipal 0, and a table not yet homologated.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Transition tables sent to a vehicle, and custom commands.
/// </summary>
public class TransicoesTests
{
    /// <summary>
    /// Only 301 and 302 have StatusHomologacao 1; 8201 has CentralPrincipal 1 and 8202 has 0.
    /// INSERT OR IGNORE lets both tests call this.
    /// </summary>
    private static void Cadastro()
    {
        Banco.Executa("INSERT OR IGNORE INTO tModTransicao (idModTransicao, Descricao, Sistema, StatusHomologacao) VALUES (301, 'TABELA PORTAS', 0, 1)");
        Banco.Executa("INSERT OR IGNORE INTO tModTransicao (idModTransicao, Descricao, Sistema, StatusHomologacao) VALUES (302, 'SEM FUNCOES', 0, 1)");
        Banco.Executa("INSERT OR IGNORE INTO tModTransicao (idModTransicao, Descricao, Sistema, StatusHomologacao) VALUES (303, 'EM TESTE', 0, 0)");
        Banco.Executa("INSERT OR IGNORE INTO tVeiculo (IdTerminal, Rastreador, CentralPrincipal, UsaFuncaoProgramavel) VALUES (8201, 5300, 1, 1)");
        Banco.Executa("INSERT OR IGNORE INTO tVeiculo (IdTerminal, Rastreador, CentralPrincipal, UsaFuncaoProgramavel) VALUES (8202, 5300, 0, 1)");
    }

    [Fact]
    public void TabelaEnviadaListadaEComandoPersonalizado()
    {
        Cadastro();
        // This item row gives table 301 function 55, and its & must come back escaped.
        Banco.Executa("INSERT INTO tCfgItemTransicao (IdSequencia, IdModTransicao, Classe, IdFuncProg, DescricaoFuncProg) VALUES (0, 301, 10, 55, 'ABRE PORTA & BAU')");
        IASWS ws = Banco.Servico("trans");

        string tabelas = ws.Transicoes_SolicitaListaTabelas("trans", "s");
        Assert.Contains(" <Item><idModTransicao>301</idModTransicao><Descricao>TABELA PORTAS</Descricao></Item>", tabelas);
        // 303 is left out because it is not homologated.
        Assert.DoesNotContain("EM TESTE", tabelas);

        Assert.Equal(" <IdTerminal> 8201 </IdTerminal> <TipoConfiguracao>301</TipoConfiguracao> <StsTransmissao>0</StsTransmissao>", ws.Transicoes_EnviaConfiguracao("trans", "s", "8201", 301));
        // The id of the queued send is taken from the list and used to find its status entry.
        string id = Regex.Match(ws.Transicoes_SolicitaLista("trans", "s"), "<Item><IDSequencia>(\\d+)</IDSequencia><IdModTransicao>301</IdModTransicao><Descricao>TABELA PORTAS</Descricao></Item>").Groups[1].Value;
        Assert.NotEqual("", id);
        Assert.Matches("<Item><IDSequencia>" + id + "</IDSequencia><DataHoraEm>[^<]+</DataHoraEm><IdModTransicao>301</IdModTransicao><Status>Aguardando conexão com veículo...</Status></Item>", ws.Transicoes_SolicitaStatusEnvio("trans", "s", "8201"));

        Assert.Contains("<codmsg>0</codmsg>", ws.EnviaComandoPersonalizado("trans", "s", "8201", 77, "TRAVA BAU"));
        // Right after sending, the per-vehicle list is still empty.
        Assert.Equal(" <Transicoes> </Transicoes> ", ws.ComandoPersonalizado_ListaPorVeiculo("trans", "s", "8201"));

        // The center marks the commands sent and the vehicle reports them processed.
        Banco.Executa("UPDATE tTelecomando SET StatusEnvio = 0 WHERE IdTerminal = 8201");
        // With StatusEnvio and DiagnosticoOpRemota at 0, both function 55 from the table and
        // custom command 77 are listed, and & is written as &amp;.
        Banco.Executa("UPDATE tOpRemota SET DiagnosticoOpRemota = 0 WHERE IdSequencia IN (SELECT IdSequencia FROM tTelecomando WHERE IdTerminal = 8201)");
        Assert.Equal(" <Transicoes>  <Item><IdFuncProg>55</IdFuncProg><DescricaoFuncProg>ABRE PORTA &amp; BAU</DescricaoFuncProg></Item> <Item><IdFuncProg>77</IdFuncProg><DescricaoFuncProg>TRAVA BAU</DescricaoFuncProg></Item></Transicoes> ",
            Banco.Servico("trans2").ComandoPersonalizado_ListaPorVeiculo("trans2", "s", "8201"));
    }

    [Fact]
    public void RecusasDoEnvio()
    {
        Cadastro();
        Banco.Executa("INSERT INTO tCfgItemTransicao (IdSequencia, IdModTransicao, Classe, IdFuncProg, DescricaoFuncProg) VALUES (0, 303, 10, 56, 'FECHA PORTA')");
        // 302 has no function rows, 8202 has CentralPrincipal 0 and 303 is not homologated; each
        // gets its own message.
        Assert.Contains("FP não existe.", Banco.Servico("trans3").Transicoes_EnviaConfiguracao("trans3", "s", "8201", 302));
        Assert.Contains("Você não tem permissão para envio", Banco.Servico("trans4").Transicoes_EnviaConfiguracao("trans4", "s", "8202", 303));
        Assert.Contains("<codmsg> -40</codmsg> <msgerro> FP em homologação. </msgerro>", Banco.Servico("trans5").Transicoes_EnviaConfiguracao("trans5", "s", "8201", 303));
    }
}
