// Stand-in for SQL Server: plain versions of the center's stored procedures that the project
// calls, written from their callers and computed from the tables. An unknown procedure fails, as
// on SQL Server.
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;

namespace SqlServerStandIn
{
    internal static class Procedimentos
    {
        internal static DataTable Executa(ComandoSqlServer c, string nome, object[] a)
        {
            switch (nome.ToLowerInvariant())
            {
                case "spverificatempocomando2": return spVerificaTempoComando2(c, Texto(a[0]), Inteiro(a[1]), Inteiro(a[2]));
                case "spcmdavulso": return Valor(Enfileira(c, Inteiro(a[1]), Hexa(a[0]), Texto(a[2]), Inteiro(a[3]), Inteiro(a[4]), Texto(a[5]), Texto(a[6])));
                case "sprecmensagemenv":
                    c.Executa("INSERT OR REPLACE INTO tMensagemEnv (IdSequencia, Texto, ConfLeitura, StatusRec, IdMensagem) VALUES (@p0, @p1, @p2, @p3, @p4)", Inteiro(a[0]), Texto(a[1]), Texto(a[2]), Texto(a[3]), Inteiro(a[4]));
                    return null;
                case "spinsertgrupomacro":
                    c.Executa("INSERT INTO tGrupoMacro (Nome_Grupo) VALUES (@p0)", Texto(a[0]));
                    return null;
                case "spopengrupomacro": return c.Consulta("SELECT IdGrupo, Nome_Grupo FROM tGrupoMacro WHERE Nome_Grupo = @p0", Texto(a[1]));
                case "sprecmacro_v2": return Valor(Enfileira(c, Inteiro(a[1]), 0x5C, Texto(a[2]), Inteiro(a[3]), Inteiro(a[4]), "E4,1,0", ""));
                case "spmensagemformatada": return Valor(Enfileira(c, Inteiro(a[0]), 0x6A, Texto(a[4]), Inteiro(a[5]), Inteiro(a[6]), "E4,1,0", Texto(a[1])));
                case "spimportarcerca": return Valor(Importa(c, Texto(a[0]), "Cerca", "tCerca", "IdGrupoCerca", "tGrupoCerca", "Nome", MapaCerca));
                case "spimportaralvo": return Valor(Importa(c, Texto(a[0]), "Alvo", "tAlvo", "IdGrupo", "tGrupo", "Nome_Grupo", MapaAlvo));
                case "spimportarrota": return Valor(Importa(c, Texto(a[0]), "Rota", "tRota", "IdGrupoRota", "tGrupoRota", "Nome", MapaRota));
                case "sptransmitircerca": return Valor(Enfileira(c, Inteiro(a[0]), CodTransmitirCerca, Texto(a[1]), Inteiro(a[2]), Inteiro(a[3]), "E4,1,0", ""));
                case "sptransmitiralvo": return Valor(Enfileira(c, Inteiro(a[0]), CodTransmitirAlvo, Texto(a[4]), Inteiro(a[5]), Inteiro(a[6]), "E4,1,0", ""));
                case "sptransmitirrota": return Valor(Enfileira(c, Inteiro(a[0]), CodTransmitirRota, Texto(a[1]), Inteiro(a[2]), Inteiro(a[3]), "E4,1,0", ""));
                case "spopcoesoperacao": return spOpcoesOperacao(c, Inteiro(a[0]));
                case "spassociaoperacao":
                    c.Executa("DELETE FROM tTransOperacao WHERE IdTerminal = @p0 AND Status = 0", Inteiro(a[1]));
                    c.Executa("INSERT INTO tTransOperacao (IdTerminal, IdOperacao, NomeOperacao, IdUsuario, Status) VALUES (@p0, @p1, @p2, @p3, 0)", Inteiro(a[1]), Inteiro(a[0]), Texto(a[2]), Inteiro(a[3]));
                    return null;
                case "spassociaperfil": return spAssociaPerfil(c, Inteiro(a[0]), Inteiro(a[1]), Texto(a[2]));
                case "sptransitemoperacao": return spTransItemOperacao(c, Inteiro(a[0]), Inteiro(a[1]), Inteiro(a[3]), Inteiro(a[5]), Texto(a[6]), Inteiro(a[7]), Inteiro(a[8]));
                case "spcfgtransicao": return spCfgTransicao(c, Inteiro(a[1]), Inteiro(a[2]), Texto(a[3]), Inteiro(a[4]), Inteiro(a[5]), Hexa(a[6]));
                case "spcmdpersonalizados": return spCmdPersonalizados(c, Inteiro(a[0]), Texto(a[1]), Inteiro(a[2]), Inteiro(a[3]), Texto(a[4]), Inteiro(a[5]));
                default: throw new InvalidOperationException("Could not find stored procedure '" + nome + "'.");
            }
        }

        private static string Texto(object valor)
        {
            return valor == null ? null : valor.ToString();
        }

        private static long Inteiro(object valor)
        {
            return long.Parse(valor.ToString());
        }

        private static long Hexa(object valor)
        {
            return long.Parse(valor.ToString(), System.Globalization.NumberStyles.HexNumber);
        }

        private static DataTable Valor(object valor)
        {
            DataTable t = new DataTable();
            t.Columns.Add("", typeof(object));
            t.Rows.Add(valor);
            return t;
        }

        /// <summary>
        /// 1, and the call recorded, when the user's last call with that code is at least ms old
        /// or absent; else 0.
        /// </summary>
        private static DataTable spVerificaTempoComando2(ComandoSqlServer c, string usuario, long codigo, long ms)
        {
            c.Executa("CREATE TABLE IF NOT EXISTS tTempoComando (Usuario TEXT, CdComando INTEGER, Ticks INTEGER, PRIMARY KEY (Usuario, CdComando))");
            long agora = DateTime.Now.Ticks;
            DataTable t = c.Consulta("SELECT Ticks FROM tTempoComando WHERE Usuario = @p0 AND CdComando = @p1", usuario, codigo);
            if (t.Rows.Count > 0 && agora - Convert.ToInt64(t.Rows[0][0]) < ms * TimeSpan.TicksPerMillisecond) return Valor(0);
            c.Executa("INSERT OR REPLACE INTO tTempoComando (Usuario, CdComando, Ticks) VALUES (@p0, @p1, @p2)", usuario, codigo, agora);
            return Valor(1);
        }
    
        /// <summary>
        /// Queues one telecommand: a tTelecomando row waiting for connection (StatusEnvio 16) with
        /// a new IdSequencia and a new IdSeqMsg, the number that the tracker's status posts
        /// (token 27) refer to. -1 for a terminal not in tVeiculo.
        /// </summary>
        internal static long Enfileira(ComandoSqlServer c, long idTerminal, long codMsg, string origem, long desabilitaGPRS, long idUsuario, string tokens1, string tokens2)
        {
            if (c.Consulta("SELECT 1 FROM tVeiculo WHERE IdTerminal = @p0", idTerminal).Rows.Count == 0) return -1;
            c.Executa("INSERT INTO tTelecomando (IdSeqMsg, IdTerminal, CodMsg, Origem, DesabilitaGPRS, IdUsuario, Tokens1, Tokens2, StatusEnvio, DataHoraEm, Tentativas) "
                + "VALUES ((SELECT ifnull(max(IdSeqMsg), 0) + 1 FROM tTelecomando), @p0, @p1, @p2, @p3, @p4, @p5, @p6, 16, GETDATE(), 0)",
                idTerminal, codMsg, origem, desabilitaGPRS, idUsuario, tokens1, tokens2);
            return Convert.ToInt64(c.Consulta("SELECT last_insert_rowid()").Rows[0][0]);
        }
    
        /// <summary>
        /// Codes of the transmissions of geofences, targets and routes: the stand-in's own choice,
        /// since no caller names them.
        /// </summary>
        private const long CodTransmitirCerca = 0x40, CodTransmitirAlvo = 0x41, CodTransmitirRota = 0x42;
        private const long CodCmdPersonalizado = 0x7A;

        /// <summary>
        /// Tags of listarCercas, listarAlvos and listarRotas, and the columns they come from.
        /// </summary>
        private static readonly string[] MapaCerca = { "NomeCerca=Nome", "Latitude", "Longitude", "Cidade", "UF", "CEP", "Endereco", "Numero", "Bairro",
            "Fone1", "Fone2", "Fax", "Formato", "TipoCerca=Tipo", "LadoA=Lado_A", "LadoB=Lado_B", "EntradaDeslacreBau=EntDeslacreBau",
            "EntradaDeslacreCabine=EntDeslacreCabine", "EntradaDeslacreCarreta=EntDeslacreCarreta", "EntradaLiberacaoPortas=EntLibPortas",
            "EntradaDestrava=EntDestrava", "EntradaLiberacaoMovimento=EntLibMov", "EntradaLacreBau=EntLacreBau", "EntradaLacreCabine=EntLacreCabine",
            "EntradaLacreCarreta=EntLacreCarreta", "EntradaExcecao=EntAcao", "SaidaLacreBau=SaiLacreBau", "SaidaLacreCabine=SaiLacreCabine",
            "SaidaLacreCarreta=SaiLacreCarreta", "SaidaAtivarRastreador=SaiAtivaRastreador", "SaidaExcecao=SaiAcao" };
        private static readonly string[] MapaAlvo = { "NomeAlvo=Nome_Alvo", "Latitude=Lat_Alvo", "Longitude=Lon_Alvo", "Cidade=cid_alvo", "UF=UF_Alvo",
            "CEP=CEP_Alvo", "Endereco=End_Alvo", "Numero=Num_Alvo", "Bairro=Bairro_Alvo", "Fone1=Fone1_Alvo", "Fone2=Fone2_Alvo", "Fax=Fax_Alvo",
            "Email=Email_Alvo", "Nabert_Alvo", "Tabert_Alvo", "Deseng_Alvo", "Tmanobra_Alvo", "Dmanobra_Alvo", "Tolerancia_Alvo", "PAbertBau", "PManobra" };
        private static readonly string[] MapaRota = { "NomeRota=Nome", "Tolerancia" };

        /// <summary>
        /// Inserts each element of the XML (in the shape that the list methods return: a
        /// NomeGrupo before each element) in its group, created when new; a route's PontoRota
        /// children go to tPontoRota. The count inserted, -1 for XML it can't read.
        /// </summary>
        private static long Importa(ComandoSqlServer c, string xml, string elemento, string tabela, string idGrupo, string tabelaGrupo, string nomeGrupo, string[] mapa)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException)
            {
                return -1;
            }
            long n = 0;
            string grupo = "";
            foreach (XmlNode no in doc.DocumentElement.ChildNodes)
            {
                if (no.Name == "NomeGrupo") grupo = no.InnerText;
                if (no.Name != elemento) continue;

                DataTable g = c.Consulta("SELECT " + idGrupo + " FROM " + tabelaGrupo + " WHERE " + nomeGrupo + " = @p0", grupo);
                object id = g.Rows.Count > 0 ? g.Rows[0][0] : null;
                if (id == null)
                {
                    id = c.Consulta("SELECT ifnull(max(" + idGrupo + "), 0) + 1 FROM " + tabelaGrupo).Rows[0][0];
                    c.Executa("INSERT INTO " + tabelaGrupo + " (" + idGrupo + ", " + nomeGrupo + ") VALUES (@p0, @p1)", id, grupo);
                }

                List<object> valores = new List<object> { id };
                string colunas = idGrupo, parametros = "@p0";
                foreach (string m in mapa)
                {
                    string[] par = m.Split('=');
                    XmlNode campo = no[par[0]];
                    if (campo == null) continue;
                    colunas += ", " + par[par.Length - 1];
                    parametros += ", @p" + valores.Count;
                    valores.Add(campo.InnerText);
                }
                c.Executa("INSERT INTO " + tabela + " (" + colunas + ") VALUES (" + parametros + ")", valores.ToArray());
                object novo = c.Consulta("SELECT last_insert_rowid()").Rows[0][0];
                foreach (XmlNode ponto in no.SelectNodes("PontoRota"))
                {
                    c.Executa("INSERT INTO tPontoRota (IDRota, Latitude, Longitude) VALUES (@p0, @p1, @p2)", novo, ponto["Latitude"].InnerText, ponto["Longitude"].InnerText);
                }
                n++;
            }
            return n;
        }

        /// <summary>
        /// The configuration table that tOpcoesOperacao names for an option.
        /// </summary>
        private static string TabelaConf(ComandoSqlServer c, long opcao)
        {
            DataTable t = c.Consulta("SELECT TabelaConf FROM tOpcoesOperacao WHERE IdOpcao = @p0", opcao);
            return t.Rows.Count == 0 ? null : Identificador(t.Rows[0][0].ToString());
        }

        /// <summary>
        /// A table name read from the tables, quoted to go into SQL as a name.
        /// </summary>
        private static string Identificador(string nome)
        {
            return "\"" + nome.Replace("\"", "") + "\"";
        }

        /// <summary>
        /// The profiles of an option: the template rows (IdTerminal 0, IdSequencia 0) of its
        /// configuration table.
        /// </summary>
        private static DataTable spOpcoesOperacao(ComandoSqlServer c, long opcao)
        {
            string tabela = TabelaConf(c, opcao);
            if (tabela == null) return c.Consulta("SELECT NULL AS IdConfiguracao, NULL AS NomeConfiguracao WHERE 0");
            return c.Consulta("SELECT IdConfig AS IdConfiguracao, NomeConfig AS NomeConfiguracao FROM " + tabela + " WHERE IdTerminal = 0 AND IdSequencia = 0 ORDER BY IdConfig");
        }

        /// <summary>
        /// Associates a profile with a terminal: a copy of its template row for the terminal,
        /// under the next sequence of that table, which Operacao_Transmitir_Perfil then sends.
        /// </summary>
        private static DataTable spAssociaPerfil(ComandoSqlServer c, long idConfig, long idTerminal, string tabela)
        {
            tabela = Identificador(tabela);
            c.Executa("INSERT INTO " + tabela + " (IdConfig, IdTerminal, IdSequencia, NomeConfig, FlagCentralRastSeg, FlagCentralSegRast) "
                + "SELECT IdConfig, @p1, (SELECT max(IdSequencia) + 1 FROM " + tabela + "), NomeConfig, FlagCentralRastSeg, FlagCentralSegRast FROM " + tabela
                + " WHERE IdTerminal = 0 AND IdSequencia = 0 AND IdConfig = @p0 LIMIT 1", idConfig, idTerminal);
            return null;
        }

        /// <summary>
        /// Queues one item of an operation (or a profile, IdTransOperacao 0) with the code of its
        /// option, and records it in tTransItensOperacao.
        /// </summary>
        private static DataTable spTransItemOperacao(ComandoSqlServer c, long idTransOperacao, long idConfig, long opcao, long idTerminal, string origem, long desabilitaGPRS, long idUsuario)
        {
            DataTable t = c.Consulta("SELECT CodMsgHex FROM tOpcoesOperacao WHERE IdOpcao = @p0", opcao);
            if (t.Rows.Count == 0) return Valor(-1);
            long id = Enfileira(c, idTerminal, Hexa(t.Rows[0][0]), origem, desabilitaGPRS, idUsuario, "E4,1,0", "");
            if (id > 0)
                c.Executa("INSERT INTO tTransItensOperacao (IdTransOperacao, IdConfiguracao, IdOpcao, IdSequencia) VALUES (@p0, @p1, @p2, @p3)", idTransOperacao, idConfig, opcao, id);
            return Valor(id);
        }

        /// <summary>
        /// Sends a transition table to a terminal: the command (code 0x66), its remote operation
        /// awaiting the vehicle (diagnostic 255), the table and its programmable functions, and
        /// the terminal's last command of that code.
        /// </summary>
        private static DataTable spCfgTransicao(ComandoSqlServer c, long idTerminal, long idModTransicao, string origem, long desabilitaGPRS, long idUsuario, long codMsg)
        {
            long id = Enfileira(c, idTerminal, codMsg, origem, desabilitaGPRS, idUsuario, "E4,1,0", "");
            if (id < 0) return Valor(id);
            c.Executa("INSERT INTO tOpRemota (IdSequencia, DiagnosticoOpRemota) VALUES (@p0, 255)", id);
            c.Executa("INSERT INTO tCfgTransicao (IdSequencia, IdTerminal, IdModTransicao, Descricao, Origem, IdUsuario, DataHoraEm) "
                + "SELECT @p0, @p1, idModTransicao, Descricao, @p2, @p3, GETDATE() FROM tModTransicao WHERE idModTransicao = @p4", id, idTerminal, origem, idUsuario, idModTransicao);
            c.Executa("INSERT INTO tCfgItemTransicao (IdSequencia, IdModTransicao, Classe, IdFuncProg, DescricaoFuncProg) "
                + "SELECT @p0, IdModTransicao, Classe, IdFuncProg, DescricaoFuncProg FROM tCfgItemTransicao WHERE IdSequencia = 0 AND IdModTransicao = @p1", id, idModTransicao);
            c.Executa("INSERT OR REPLACE INTO tUltimoTelecomando (IdTerminal, CodMsg, IdSequencia, Status) VALUES (@p0, @p1, @p2, 1)", idTerminal, codMsg, id);
            return Valor(id);
        }

        /// <summary>
        /// A custom command (code 0x7A): the programmable function it runs is recorded as its
        /// item, which ComandoPersonalizado_ListaPorVeiculo lists once the vehicle processed it.
        /// </summary>
        private static DataTable spCmdPersonalizados(ComandoSqlServer c, long idTerminal, string origem, long desabilitaGPRS, long idFuncProg, string descricao, long idUsuario)
        {
            long id = Enfileira(c, idTerminal, CodCmdPersonalizado, origem, desabilitaGPRS, idUsuario, "E4,1,0", "");
            if (id < 0) return Valor(id);
            c.Executa("INSERT INTO tOpRemota (IdSequencia, DiagnosticoOpRemota) VALUES (@p0, 255)", id);
            c.Executa("INSERT INTO tCfgItemTransicao (IdSequencia, Classe, IdFuncProg, DescricaoFuncProg) VALUES (@p0, 10, @p1, @p2)", id, idFuncProg, descricao);
            return Valor(id);
        }
    }
}
