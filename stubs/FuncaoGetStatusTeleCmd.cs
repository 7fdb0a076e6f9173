// Stand-in for SQL Server: dbo.GetStatusTeleCmd(StatusEnvio, DiagnosticoOpRemota), the text of a
// telecommand's state, in the words that Operacao_Solicitar_Status uses for its items.
using System;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    [SqliteFunction(Name = "GetStatusTeleCmd", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class FuncaoGetStatusTeleCmd : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            long status = args[0] == null || args[0] is DBNull ? -1 : Convert.ToInt64(args[0]);
            long diagnostico = args[1] == null || args[1] is DBNull ? 100 : Convert.ToInt64(args[1]);
            switch (status)
            {
                case -1: return "Falha no Telecomando";
                case 0:
                    if (diagnostico == 100) return "Enviado";
                    if (diagnostico == 0) return "Enviado e processado com sucesso pelo veículo";
                    if (diagnostico == 255) return "Enviado e aguardando processamento do veículo";
                    return "Enviado e processado com erros pelo veículo";
                case 1: return "Tentativas de envio esgotadas";
                case 16: return "Aguardando conexão com veículo...";
                case 132: return "Telecomando descartado";
                case 200: return "Aguardando um teleevento...";
                case 254: return "Cancelado pelo operador";
                default: return "Erro desconhecido: " + status;
            }
        }
    }
}
