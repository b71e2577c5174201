/*
 * Formats values as SQL Server literals for the statements that Proxy builds. Only double and int
 * are left unquoted; other types not handled below, such as long, become quoted text.
 */
using System;

namespace ObmeLor.DatabaseProxy
{
    public class SQLServerProxy : Proxy
    {
        protected override string SQLFormat(object value)
        {
            if (value == null)
                return "''";
            if (value is double)
                return ((double)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (value is int)
                return value.ToString();
            // Booleans are written as the bit values 1 and 0.
            if (value is bool)
                return (bool)value ? "1" : "0";
            if (value is DateTime)
            {
                DateTime v = (DateTime)value;
                return string.Format("CAST('{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}.{6:D3}' as DATETIME)", v.Year,
                    v.Month, v.Day, v.Hour, v.Minute, v.Second, v.Millisecond);
            }
            // Quotes are doubled, so a'b becomes 'a''b'.
            return string.Format("'{0}'", value.ToString()?.Replace("'", "''"));
        }
    }
}
