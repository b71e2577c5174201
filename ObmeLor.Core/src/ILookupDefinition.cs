/*
 * Defines a lookup's filter, columns, required columns and sort, and formats a dictionary of
 * values given an exclude list.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface ILookupDefinition
{
    IFilter DefineFilter();

    IColumns DefineColumns();
    IColumns RequiredColumns();
    
    ISortOrder DefineSortOrder();

    string FormatLookup(Dictionary<string, object> values, IEnumerable<string> exclude);
}
