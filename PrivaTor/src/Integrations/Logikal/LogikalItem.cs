/*
 * Base for Logikal rows that can check a query string against the column aliases their properties
 * need.
 */
namespace PrivaTor.Integrations.Logikal
{
    using ObmeLor.Core;
    using ObmeLor.Integration.Logikal;
    using System;
    using System.Collections.Generic;

    public abstract class LogikalItem : BaseObject
    {
        public abstract void ValidateQuery(string sql, List<string> errors);

        /// <summary>
        /// A field counts as present when the SQL contains ' as Field,', ' as Field ' or ' as
        /// [Field]', ignoring case; for example ' AS [code]' satisfies Code. Otherwise one error
        /// naming the field is added.
        /// </summary>
        protected virtual void ValidateField(string sql, string field, List<string> errors)
        {
            if (!sql.Contains($" as {field},", StringComparison.CurrentCultureIgnoreCase) &&
                !sql.Contains($" as {field} ", StringComparison.CurrentCultureIgnoreCase) &&
                !sql.Contains($" as [{field}]", StringComparison.CurrentCultureIgnoreCase)
            )
            {
                errors.Add($"Field [{field}] does not exist!");
            }
        }
    }
}
