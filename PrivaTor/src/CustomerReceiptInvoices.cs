/*
 * Narrows any base invoice filter to the receipt's customer and to balances of 0.01 or more either
 * way; a balance such as 0.005 or -0.005 is left out.
 */
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;


namespace PrivaTor
{
    class CustomerReceiptInvoices : DynamicManyToManyGrid<InvoiceReceipt, Receipt>
    {
        protected override IFilter GetFilter()
        {
            var parentRow = Item;
            var filter = base.GetFilter() as Filter<Invoice>;
            var balance = new Filter<Invoice>(i => i.Balance).IsGreaterThanOrEqualTo(0.01F).Or(i => i.Balance).IsLessThanOrEqualTo(-0.01F);
            if (filter == null)
                filter = balance;
            else
                filter.Ands.Add(balance);
            return filter.And(i => i.Customer.ID).IsEqualTo(parentRow.Customer.ID);
        }
    }
}
