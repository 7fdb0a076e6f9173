// Stand-in for SQL Server: GETDATE(), the local date and time as the stand-in stores dates.
using System;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
    public class FuncaoGetDate : SqliteFunction
    {
        public const string Formato = "yyyy-MM-dd HH:mm:ss.fff";

        public override object Invoke(object[] args)
        {
            return DateTime.Now.ToString(Formato);
        }
    }
}
