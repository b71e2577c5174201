/*
 * Base for lookup definitions of BaseObject types: subclasses supply columns, required columns,
 * filter and sort order, and FormatLookup builds display text from the defined columns via
 * LookupFactory.DefaultFormatLookup.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Core
{
    public abstract class BaseObjectLookup<TLookup> : ILookupDefinition<TLookup>
        where TLookup : BaseObject, new()
    {
        public abstract Columns<TLookup> DefineColumns();

        public abstract Columns<TLookup> RequiredColumns();
        
        public abstract Filter<TLookup> DefineFilter();

        public abstract SortOrder<TLookup> DefineSortOrder();
        
        public virtual string FormatLookup(Dictionary<string, object> values, IEnumerable<string> exclude)
        {
            // Values for columns outside DefineColumns, null values and Guid values are dropped;
            // e.g. with columns Code and ID, only Code's value is kept.
            var formattableValues = new Dictionary<string, object>();
            foreach (var column in DefineColumns())
            {
                if (values.ContainsKey(column.Property) && values[column.Property] is not null)
                {
                    if (values[column.Property]?.GetType() != typeof(Guid))
                    {
                        formattableValues[column.Property] = values[column.Property];
                    }
                }
            }

            return LookupFactory.DefaultFormatLookup(formattableValues, exclude);
        }

    }

}
