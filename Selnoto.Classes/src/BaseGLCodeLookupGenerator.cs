/*
 * Builds a Code and Description lookup of GL codes for combo editors, and a subclass decides which
 * codes qualify. DoGenerateLookups queries the GLCode records that pass CreateFilter and are not
 * hidden, sorts them by code, and adds one entry per record.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public abstract class BaseGLCodeLookupGenerator : LookupGenerator<Object>
    {
        /// <summary>
        /// Subclass hook that narrows the codes offered; the purchase and sales generators filter
        /// on Expense and Income.
        /// </summary>
        protected abstract Filter<GLCode> CreateFilter();

        protected BaseGLCodeLookupGenerator(Object[] items) : base(items)
        {
            // This column order must match the order of the trailing values passed to AddValue.
            AddColumn("Code", typeof(string));
            AddColumn("Description", typeof(string));
        }

        protected override void DoGenerateLookups()
        {
            // Clear runs before the query, so each generation starts from an empty list.
            Clear();
            var codes = new Client<GLCode>();
            // Only ID, Code and Description are fetched, and the subclass filter is combined with
            // Hidden equal to false.
            foreach(var row in codes.Query(Filters<GLCode>.Combine(CreateFilter(), FilterBuilder.IsEqualTo(Filter<GLCode>.Where(x => x.Hidden), false)),
                        Columns.None<GLCode>().Add(x => x.ID, x => x.Code, x => x.Description), new SortOrder<GLCode>(x => x.Code)).Rows)
            {
                // The key is the GLCode ID and the display text is Code: Description, so code 4000
                // with description Sales shows as 4000: Sales.
                AddValue(row.Get<GLCode, Guid>(x => x.ID), $"{row.Get<GLCode, string>(x => x.Code)}: {row.Get<GLCode, string>(x => x.Description)}", 
                    row.Get<GLCode, string>(x => x.Code), row.Get<GLCode, string>(x => x.Description));
            }
        }

    }
}
