/*
 * Builds the PaymentTerms lookups used from other entities. A shared base fixes the columns and
 * the display text, and two subclasses pick the active terms for receivables or for payables.
 */
using ObmeLor.Core;

using System.ComponentModel;
using System.Linq;

namespace Selnoto.Classes
{
    public abstract class AbstractPaymentTermsLookup<T> : LookupDefinitionGenerator<PaymentTerms, T>
        where T : Entity
    {
        public override Columns<PaymentTerms> DefineColumns()
        {
            // Code and Description are added after whatever columns the base generator defines, so
            // FormatDisplay can read both.
            return base.DefineColumns()
                   .Add(PaymentTermsFilter => PaymentTermsFilter.Code)
                   .Add(PaymentTermsFilter => PaymentTermsFilter.Description);
        }

        public override string FormatDisplay(CoreRow row)
        {
            // Joins the code and description with a colon, e.g. code N30 and description Net 30
            // days give N30: Net 30 days.
            return $"{row.Get<PaymentTerms, string>(PaymentTermsFilter => PaymentTermsFilter.Code)}: {row.Get<PaymentTerms, string>(PaymentTermsFilter => PaymentTermsFilter.Description)}";
        }
    }

    public class AccountsReceivablePaymentTermsLookup<T> : AbstractPaymentTermsLookup<T>
        where T : Entity
    {
        public override Filter<PaymentTerms> DefineFilter(T[] items)
        {
            // Both conditions must hold, so an active term with AccountsReceivable false is left
            // out.
            return Filter<PaymentTerms>.Where(PaymentTermsFilter => PaymentTermsFilter.Active).IsEqualTo(true)
                                       .And(PaymentTermsFilter => PaymentTermsFilter.AccountsReceivable).IsEqualTo(true);
        }
    }

    public class AccountsPayablePaymentTermsLookup<T> : AbstractPaymentTermsLookup<T>
        where T : Entity
    {
        public override Filter<PaymentTerms> DefineFilter(T[] items)
        {
            return Filter<PaymentTerms>.Where(PaymentTermsFilter => PaymentTermsFilter.Active).IsEqualTo(true)
                                       .And(PaymentTermsFilter => PaymentTermsFilter.AccountsPayable).IsEqualTo(true);
        }
    }
}
