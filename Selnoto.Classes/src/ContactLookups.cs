/*
 * Sets how contacts appear in a lookup: ID, Name and Email columns, sorted by Name in ascending
 * order.
 */
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ContactLookups : EntityLookup<Contact>
    {

        public override Columns<Contact> DefineColumns()
        {
            return Columns.None<Contact>()
                .Add(x => x.ID, x => x.Name, x => x.Email);
        }

        public override Filter<Contact> DefineFilter()
        {
            // No filter is defined here, unlike the consignment lookup's filter for unclosed
            // consignments.
            return null;
        }

        public override SortOrder<Contact> DefineSortOrder()
        {
            return new SortOrder<Contact>(x => x.Name, SortDirection.Ascending);
        }
    }
}
