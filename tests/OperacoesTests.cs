/*
 * Seeds operations, configuration profiles and vehicle 8101 by direct inserts, then drives the
 * operation service. It lists operations and profiles, associates an operation and a profile with
 * 8101, transmits both and reads the status back. RecusasDeAssociacao checks the status codes
 * returned for an unknown operation, an unknown profile and an unsupported configuration type.
 */
using Xunit;

/// <summary>
/// Operations and configuration profiles, associated with a vehicle and transmitted.
/// </summary>
public class OperacoesTests
{
    /// <summary>
    /// INSERT OR IGNORE skips rows whose key already exists, so both tests can call this without
    /// duplicate-key failures.
    /// </summary>
    private static void Cadastro()
    {
        Banco.Executa("INSERT OR IGNORE INTO tOpcoesOperacao (IdOpcao, NomeOpcao, CodMsgHex, TabelaConf, FlagCentralRastSeg) VALUES (1, 'ENTRADA', '1A', 'tCfgPerfil', 'S')");
        Banco.Executa("INSERT OR IGNORE INTO tOperacao (IdOperacao, Nome) VALUES (60, 'COLETA')");
        Banco.Executa("INSERT OR IGNORE INTO tVeiculo (IdTerminal, Rastreador) VALUES (8101, 5300)");
    }

    [Fact]
    public void AssociaTransmiteEConsultaOperacaoEPerfil()
    {
        Cadastro();
        // Profile 100 is reached from operation 60 through option 1, whose TabelaConf names
        // tCfgPerfil.
        Banco.Executa("INSERT INTO tCfgPerfil (IdConfig, IdTerminal, IdSequencia, NomeConfig, FlagCentralRastSeg) VALUES (100, 0, 0, 'PERFIL PORTAS', 'S')");
        Banco.Executa("INSERT INTO tItensOperacao (IdOperacao, IdConfiguracao, NomeConfiguracao, IdOpcao, NomeOpcaoConf) VALUES (60, 100, 'PERFIL PORTAS', 1, 'ENTRADA')");
        Banco.Executa("INSERT INTO tOperacao (IdOperacao, Nome) VALUES (61, 'DESCARGA'), (62, 'VISTORIA')");
        // Item 302 belongs to both 61 and 62, and the rows are interleaved, so the listing must
        // gather the items of each operation.
        Banco.Executa("INSERT INTO tItensOperacao (IdOperacao, IdConfiguracao, NomeConfiguracao, IdOpcao, NomeOpcaoConf) VALUES (61, 301, 'A', 1, 'ENTRADA'), (62, 302, 'B', 1, 'ENTRADA'), (61, 302, 'B', 1, 'ENTRADA'), (62, 305, 'C', 1, 'ENTRADA')");
        IASWS ws = Banco.Servico("op");

        Assert.Contains(" <PerfilConfiguracao> <IdPerfilConfiguracao> 100 </IdPerfilConfiguracao><NomePerfilConfiguracao> PERFIL PORTAS </NomePerfilConfiguracao><TipoConfiguracao> 1 </TipoConfiguracao> </PerfilConfiguracao> ",
            ws.Operacao_SolicitaListaPerfilConfiguracao("op", "s"));
        string operacoes = ws.Operacao_SolicitaListaOperacoes("op", "s");
        Assert.Contains("COLETA", operacoes);
        Assert.Contains("PERFIL PORTAS", operacoes);
        // Each operation once with all its items, in whatever order the items were stored.
        Assert.Matches("<IdOperacao> 61 </IdOperacao><NomeOperacao> DESCARGA </NomeOperacao> <Item><IdItem> 301 </IdItem>[^O]*<Item><IdItem> 302 </IdItem>[^O]*</Operacao>", operacoes);
        Assert.Matches("<IdOperacao> 62 </IdOperacao><NomeOperacao> VISTORIA </NomeOperacao> <Item><IdItem> 302 </IdItem>[^O]*<Item><IdItem> 305 </IdItem>[^O]*</Operacao>", operacoes);

        Assert.Equal(" <IdOperacao> 60 </IdOperacao> <IdTerminal> 8101 </IdTerminal> <StsAssociacao> 0 </StsAssociacao>", ws.Operacao_Associar("op", "s", 8101, 60));
        Assert.Equal("Operação concluida.", ws.Operacao_Transmitir("op", "s", "8101"));
        // Until the vehicle connects, each item of the operation is reported as waiting.
        string status = ws.Operacao_Solicitar_Status("op", "s", "8101");
        Assert.Contains(" <StsOperacao> 0 </StsOperacao> <IdOperacao> 60 </IdOperacao>  <NomeOperacao> COLETA </NomeOperacao> ", status);
        Assert.Contains("<IdItem> 100 </IdItem>  <NomeItem> PERFIL PORTAS  </NomeItem>  <TipoItem> 1</TipoItem>", status);
        Assert.Contains("<StatusItem> Aguardando conexão com veículo...</StatusItem>", status);

        Assert.Equal(" <IdTerminal> 8101 </IdTerminal> <IdPerfilConfiguracao>100</IdPerfilConfiguracao> <TipoConfiguracao>1</TipoConfiguracao> <StsAssociacao>0</StsAssociacao>", ws.Operacao_Associar_Perfil("op", "s", 8101, 100, 1));
        Assert.Equal(" <IdTerminal> 8101 </IdTerminal> <TipoConfiguracao>1</TipoConfiguracao> <StsTransmissao>0</StsTransmissao>", ws.Operacao_Transmitir_Perfil("op", "s", "8101", 1, 0));
        // The two transmit calls leave two commands with CodMsg 26 for 8101.
        Assert.Equal("2", Banco.Linha("select count(*) from tTelecomando where IdTerminal = 8101 and CodMsg = 26")[0].ToString());
    }

    [Fact]
    public void RecusasDeAssociacao()
    {
        Cadastro();
        // Operation 99 does not exist, so the status is 1, in the space-padded form of
        // Operacao_Associar.
        Assert.Contains("<StsAssociacao> 1 </StsAssociacao>", Banco.Servico("op2").Operacao_Associar("op2", "s", 8101, 99));
        IASWS ws = Banco.Servico("op3");
        // Type 7 gives 3 and unknown profile 999 gives 2. Profile replies carry no spaces around
        // the status.
        Assert.EndsWith("<StsAssociacao>3</StsAssociacao>", ws.Operacao_Associar_Perfil("op3", "s", 8101, 100, 7));
        Assert.EndsWith("<StsAssociacao>2</StsAssociacao>", Banco.Servico("op4").Operacao_Associar_Perfil("op4", "s", 8101, 999, 1));
    }
}
