// Stand-in for SQL Server: plain versions of the center's stored procedures that the project
// calls, written from their callers and computed from the tables. An unknown procedure fails, as
// on SQL Server.
using System;
using System.Data;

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
    }
}
