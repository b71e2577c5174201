/*
 * Defines how Payment rows are listed for lookup: ID, date, payment type code and total. The list
 * has no filter and is sorted by date, then by payment type code within the same date.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class PaymentLookups : EntityLookup<Payment>
    {
        public override Columns<Payment> DefineColumns()
        {
            return Columns.None<Payment>().Add(
                p => p.ID,
                p => p.Date,
                p => p.PaymentType.Code,
                p => p.Total
            );
        }

        public override Filter<Payment> DefineFilter()
        {
            return null;
        }

        public override SortOrder<Payment> DefineSortOrder()
        {
            return new SortOrder<Payment>(p => p.Date, SortDirection.Ascending).ThenBy(p => p.PaymentType.Code);
        }
    }
}
