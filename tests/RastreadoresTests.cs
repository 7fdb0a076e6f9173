/*
 * Seeds one carrier, one fleet and three vehicles. It then checks the full tracker listing and the
 * listing filtered by change date.
 */
using Xunit;

/// <summary>
/// The trackers' list, all of them or those changed within a period.
/// </summary>
public class RastreadoresTests
{
    [Fact]
    public void ListaTodosEPorPeriodo()
    {
        Banco.Executa("INSERT INTO tTransp (IdTransp, Transportadora) VALUES (51, 'TRANSP A')");
        Banco.Executa("INSERT INTO tFrota (IdFrota, Nome_Frota) VALUES (52, 'FROTA B')");
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, IDTransp, IdFrota, Veiculo, Placas, Rastreador, CentralPrincipal, DataAlteracao) VALUES (5001, 51, 52, 'CAMINHAO 1', 'ABC1234', 5300, 1, '2026-03-10 08:00:00')");
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, IDTransp, IdFrota, Veiculo, Placas, Rastreador, DataAlteracao) VALUES (5002, 51, 52, 'CAMINHAO 2', 'DEF5678', 5300, '2026-05-20 08:00:00')");
        // 5003 differs from the others in Rastreador 5400 and having no plate, and the full
        // listing leaves it out.
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, IDTransp, IdFrota, Veiculo, Rastreador, DataAlteracao) VALUES (5003, 51, 52, 'CAMINHAO 3', 5400, '2026-03-10 08:00:00')");
        Banco.Executa("INSERT INTO tVeicDPLUS (IdTerminal, TerminalID) VALUES (5001, 'DP77')");
        // Sensor 2 has UsoSensor2 0, and its name comes back empty.
        Banco.Executa("INSERT INTO tVeicSensor (idTerminal, StrSensor1, UsoSensor1, StrSensor2, UsoSensor2) VALUES (5001, 'PORTA', 1, 'TEMP', 0)");

        string todos = Banco.Servico("rastreadores").ObtemRastreadores_Todos("rastreadores", "s");
        Assert.Contains("<Rastreador><Transportadora>TRANSP A</Transportadora><Frota>FROTA B</Frota>", todos);
        Assert.Contains("<IdTerminal>5001</IdTerminal><Veiculo>CAMINHAO 1</Veiculo>", todos);
        Assert.Contains("<Placa>ABC1234</Placa>", todos);
        // The satellite id comes from tVeicDPLUS and the central flag from CentralPrincipal.
        Assert.Contains("<Identificacao_Terminal_Sat>DP77</Identificacao_Terminal_Sat><Central_Principal_Auxiliar_Sat>1</Central_Principal_Auxiliar_Sat><sensor1>PORTA</sensor1><sensor2></sensor2>", todos);
        Assert.Contains("<IdTerminal>5002</IdTerminal>", todos);
        Assert.DoesNotContain("<IdTerminal>5003</IdTerminal>", todos);

        // Dates go as dd/MM/yyyy. 5001, changed at 08:00 on the end day, is included, while 5002,
        // changed after the period, is not.
        string periodo = new IASWS().ObtemRastreadores_Periodo("rastreadores", "s", "01/03/2026", "10/03/2026");
        Assert.Contains("<IdTerminal>5001</IdTerminal>", periodo);
        Assert.DoesNotContain("<IdTerminal>5002</IdTerminal>", periodo);

        // A start date in another format is refused with ERR_-6, not an empty list.
        Assert.Equal("ERR_-6", Banco.Servico("rastreadores2").ObtemRastreadores_Periodo("rastreadores2", "s", "2026-03-01", "10/03/2026"));
    }
}
