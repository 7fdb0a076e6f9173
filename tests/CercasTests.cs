/*
 * Drives the geofence, target and route methods against the shared test database and checks their
 * XML replies. One test seeds groups, items and profiles and reads them through the list methods.
 * One imports groups from XML, lists them back and transmits them to a terminal. One checks the
 * replies to unreadable XML and to a wrong password. Calls are spread over several logins because
 * the call-rate check counts per user and method.
 */
using Xunit;

/// <summary>
/// Geofences, targets and routes: lists, imports and transmissions.
/// </summary>
public class CercasTests
{
    [Fact]
    public void ListasComGrupoESemGrupo()
    {
        // Other tests' groups can sit in the same tables, so most checks below look for one block
        // with Contains instead of comparing the whole reply.
        Banco.Executa("INSERT INTO tGrupoCerca (IdGrupoCerca, Nome) VALUES (11, 'PATIOS NORTE')");
        Banco.Executa("INSERT INTO tCerca (IdCerca, IdGrupoCerca, Nome, Latitude, Longitude, Formato, Tipo, Lado_A, Lado_B) VALUES (1101, 11, 'PATIO 1', -23.5, -46.6, 1, 2, 100, 200)");
        Banco.Executa("INSERT INTO tGrupo (IdGrupo, Nome_Grupo) VALUES (12, 'CLIENTES NORTE')");
        Banco.Executa("INSERT INTO tAlvo (IdAlvo, IdGrupo, Nome_Alvo, Lat_Alvo, Lon_Alvo, cid_alvo, Tolerancia_Alvo) VALUES (1201, 12, 'LOJA 1', -22.9, -43.2, 'RIO', 300)");
        Banco.Executa("INSERT INTO tGrupoRota (IdGrupoRota, Nome) VALUES (13, 'ROTAS NORTE')");
        Banco.Executa("INSERT INTO tRota (IdRota, IdGrupoRota, Nome, Tolerancia) VALUES (1301, 13, 'SP-RJ', 500)");
        Banco.Executa("INSERT INTO tPontoRota (IDRota, Latitude, Longitude) VALUES (1301, -23.5, -46.6)");
        Banco.Executa("INSERT INTO TPerfilAlvo (IdPerfil, Nome) VALUES (1, 'Perfil Alvo')");
        Banco.Executa("INSERT INTO TPerfilCerca (IdPerfil, Nome) VALUES (1, 'Perfil Cerca')");
        IASWS ws = Banco.Servico("listas");

        Assert.Contains("<NomeGrupo>PATIOS NORTE</NomeGrupo>", ws.listarGrupoCercas("listas", "s"));
        // No city is inserted for the geofence, so Cidade comes out empty; the target below gets
        // RIO from cid_alvo.
        string cercas = "<NomeGrupo>PATIOS NORTE</NomeGrupo><Cerca><IdCerca>1101</IdCerca><NomeCerca>PATIO 1</NomeCerca><Latitude>-23.5</Latitude><Longitude>-46.6</Longitude><Cidade></Cidade>";
        Assert.StartsWith("<GrupoCerca>" + cercas, ws.listarCercas("listas", "s", "PATIOS NORTE"));
        // A blank group name still yields this block. A second login is used because listas has
        // already called listarCercas, and a repeat of the same method within the interval would
        // be refused.
        Assert.Contains(cercas, Banco.Servico("listas2").listarCercas("listas2", "s", " "));

        Assert.Contains("<NomeGrupo>CLIENTES NORTE</NomeGrupo>", ws.listarGrupoAlvos("listas", "s"));
        Assert.Contains("<NomeGrupo>CLIENTES NORTE</NomeGrupo><Alvo><IdAlvo>1201</IdAlvo><NomeAlvo>LOJA 1</NomeAlvo><Latitude>-22.9</Latitude><Longitude>-43.2</Longitude><Cidade>RIO</Cidade>", ws.listarAlvos("listas", "s", "CLIENTES NORTE"));

        Assert.Contains("<NomeGrupo>ROTAS NORTE</NomeGrupo>", ws.listarGrupoRotas("listas", "s"));
        // Equal pins the whole reply: one group, one route with the tolerance from tRota, and its
        // one point from tPontoRota.
        Assert.Equal("<GrupoRota><NomeGrupo>ROTAS NORTE</NomeGrupo><Rota><IdRota>1301</IdRota><NomeRota>SP-RJ</NomeRota><Tolerancia>500</Tolerancia><PontoRota><Latitude>-23.5</Latitude><Longitude>-46.6</Longitude></PontoRota></Rota></GrupoRota>",
            ws.listarRotas("listas", "s", "ROTAS NORTE"));

        string perfis = ws.ObtemListaPerfilCercaAlvo("listas", "s");
        // Both profile tables hold IdPerfil 1, and Item tells them apart: 0 for the target profile
        // and 1 for the geofence profile.
        Assert.Contains(" <PerfilDefinicao> <IdPerfilDefinicao> 1 </IdPerfilDefinicao><NomePerfilDefinicao> Perfil Alvo </NomePerfilDefinicao><Item> 0 </Item> </PerfilDefinicao> ", perfis);
        Assert.Contains("<NomePerfilDefinicao> Perfil Cerca </NomePerfilDefinicao><Item> 1 </Item>", perfis);
    }

    [Fact]
    public void ImportadosSaoListadosETransmitidos()
    {
        // The transmissions at the end need terminal 8301 in tVeiculo.
        Banco.Executa("INSERT INTO tVeiculo (IdTerminal, Rastreador) VALUES (8301, 5300)");
        IASWS ws = Banco.Servico("importa");

        // The first geofence gives IdCerca 0 and the optional TipoCerca and LadoA, while the
        // second gives only its name and coordinates.
        string cerca = "<GrupoCerca><NomeGrupo>IMPORTADAS</NomeGrupo><Cerca><IdCerca>0</IdCerca><NomeCerca>DOCA</NomeCerca><Latitude>-20.1</Latitude><Longitude>-44.2</Longitude><TipoCerca>3</TipoCerca><LadoA>50</LadoA></Cerca>"
            + "<Cerca><NomeCerca>PORTARIA</NomeCerca><Latitude>-20.2</Latitude><Longitude>-44.3</Longitude></Cerca></GrupoCerca>";
        // The expected idSequencia is 2 here, with two geofences, and 1 for the single target and
        // the single route below.
        Assert.Contains("<codmsg>0</codmsg> <msgerro>Comando enviado com sucesso</msgerro> <idSequencia>2</idSequencia>", ws.ImportarCerca("importa", "s", cerca));
        string lista = ws.listarCercas("importa", "s", "IMPORTADAS");
        Assert.Contains("<NomeCerca>DOCA</NomeCerca><Latitude>-20.1</Latitude><Longitude>-44.2</Longitude>", lista);
        Assert.Contains("<TipoCerca>3</TipoCerca><LadoA>50</LadoA>", lista);
        Assert.Contains("<NomeCerca>PORTARIA</NomeCerca>", lista);

        Assert.Contains("<idSequencia>1</idSequencia>", ws.ImportarAlvo("importa", "s", "<GrupoAlvo><NomeGrupo>IMPORTADOS</NomeGrupo><Alvo><NomeAlvo>CD</NomeAlvo><Latitude>-21</Latitude><Longitude>-45</Longitude><Tolerancia_Alvo>80</Tolerancia_Alvo></Alvo></GrupoAlvo>"));
        Assert.Contains("<NomeAlvo>CD</NomeAlvo><Latitude>-21</Latitude>", ws.listarAlvos("importa", "s", "IMPORTADOS"));

        Assert.Contains("<idSequencia>1</idSequencia>", ws.ImportarRota("importa", "s", "<GrupoRota><NomeGrupo>IMPORTADAS</NomeGrupo><Rota><NomeRota>BH-SP</NomeRota><Tolerancia>90</Tolerancia><PontoRota><Latitude>-19.9</Latitude><Longitude>-43.9</Longitude></PontoRota></Rota></GrupoRota>"));
        Assert.Contains("<NomeRota>BH-SP</NomeRota><Tolerancia>90</Tolerancia><PontoRota><Latitude>-19.9</Latitude><Longitude>-43.9</Longitude></PontoRota>", ws.listarRotas("importa", "s", "IMPORTADAS"));

        // Transmissions answer with CMD_ and digits, not with the codmsg XML of the imports.
        Assert.Matches("^CMD_\\d+$", ws.transmitirCerca("importa", "s", "8301"));
        Assert.Matches("^CMD_\\d+$", ws.transmitirAlvo("importa", "s", "8301", 1, 0, 0));
        Assert.Matches("^CMD_\\d+$", ws.transmitirRota("importa", "s", "8301"));
    }

    [Fact]
    public void ImportacaoIlegivelResponde203()
    {
        // Unclosed XML gives the positive code 203. The route import below is well-formed but
        // fails the login with -200.
        Assert.Contains("<codmsg>203</codmsg>", Banco.Servico("importa2").ImportarCerca("importa2", "s", "<GrupoCerca><Cerca>"));
        Assert.Contains("<codmsg>-200</codmsg>", Banco.Servico("importa3").ImportarRota("importa3", "errada", "<GrupoRota><NomeGrupo>RECUSADAS</NomeGrupo></GrupoRota>"));
    }
}
