/*
 * Base for V6 rows that are filled from SQL queries. Each subclass lists the column aliases its
 * query must provide.
 */
using ObmeLor.Core;
using System.Collections.Generic;
using System;

namespace PrivaTor.Integrations.V6;

public abstract class V6Object : BaseObject
{
    public abstract void ValidateQuery(string sql, List<string> errors);

    protected virtual void ValidateField(string sql, string field, List<string> errors)
    {
        // This is a case-insensitive substring test. "q.quote_id as ID, " passes for ID, but an
        // alias at the very end of the text with no trailing space or comma fails.
        if (!sql.Contains(" as " + field + ",", StringComparison.CurrentCultureIgnoreCase) &&
            !sql.Contains(" as " + field + " ", StringComparison.CurrentCultureIgnoreCase) &&
            !sql.Contains(" as [" + field + "]", StringComparison.CurrentCultureIgnoreCase))
        {
            errors.Add("Field [" + field + "] does not exist!");
        }
    }
}
