/*
 * Saves and deletes invoice receipts through the base store behaviour, with no extra steps of its
 * own.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace Selnoto.Stores
{
    internal class InvoiceReceiptStore : BaseStore<InvoiceReceipt>
    {
        protected override void BeforeSave(InvoiceReceipt entity)
        {
            base.BeforeSave(entity);
        }

        protected override void BeforeDelete(InvoiceReceipt entity)
        {
            base.BeforeDelete(entity);
        }
    }
}
