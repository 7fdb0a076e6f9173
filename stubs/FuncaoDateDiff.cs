// Stand-in for SQL Server: DATEDIFF(unit, start, end), the number of unit boundaries crossed from
// start to end, as SQL Server counts them. The translator quotes the unit.
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    [SqliteFunction(Name = "DATEDIFF", Arguments = 3, FuncType = FunctionType.Scalar)]
    public class FuncaoDateDiff : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[1] == null || args[1] is DBNull || args[2] == null || args[2] is DBNull) return null;
            DateTime a = Data(args[1]);
            DateTime b = Data(args[2]);
            switch (args[0].ToString().ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return (long)(b.Year - a.Year);
                case "month": case "mm": case "m": return (long)((b.Year - a.Year) * 12 + b.Month - a.Month);
                case "day": case "dd": case "d": return (long)(b.Date - a.Date).TotalDays;
                case "hour": case "hh": return Marcas(a, b, TimeSpan.TicksPerHour);
                case "minute": case "mi": case "n": return Marcas(a, b, TimeSpan.TicksPerMinute);
                case "second": case "ss": case "s": return Marcas(a, b, TimeSpan.TicksPerSecond);
                // Any other unit, week and quarter included, counts milliseconds here, whereas SQL
                // Server counts weeks and quarters and rejects unknown units.
                default: return Marcas(a, b, TimeSpan.TicksPerMillisecond);
            }
        }

        private static long Marcas(DateTime a, DateTime b, long unidade)
        {
            return b.Ticks / unidade - a.Ticks / unidade;
        }

        internal static DateTime Data(object valor)
        {
            if (valor is DateTime) return (DateTime)valor;
            return DateTime.Parse(valor.ToString(), CultureInfo.InvariantCulture);
        }
    }
}
