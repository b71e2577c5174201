/*
 * Two sums of PurchaseOrderItem.Qty per PurchaseOrder, joined on the item's PurchaseOrder.ID, that
 * split items by whether they have a ReceivedDate. An item whose ReceivedDate is DateTime.MinValue
 * counts as unreceived, and any other date counts as received. Every item therefore lands in
 * exactly one sum: items of 5 received and 3 unreceived give 5 and 3.
 */
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class PurchaseOrderUnreceivedQtyAggregate : CoreAggregate<PurchaseOrder, PurchaseOrderItem, double>
    {
        public override Expression<Func<PurchaseOrderItem, double>> Aggregate => x => x.Qty;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<PurchaseOrder, object>>> Links => new()
        {
            {PurchaseOrderItem => PurchaseOrderItem.PurchaseOrder.ID, PurchaseOrder => PurchaseOrder.ID }
        };

        public override Filter<PurchaseOrderItem> Filter
        {
            get
            {
                // DateTime.MinValue marks an item that has not been received.
                return Filter<PurchaseOrderItem>.Where(x => x.ReceivedDate).IsEqualTo(DateTime.MinValue);
            }
        }
    }

    public class PurchaseOrderReceivedQtyAggregate : CoreAggregate<PurchaseOrder, PurchaseOrderItem, double>
    {
        public override Expression<Func<PurchaseOrderItem, double>> Aggregate => x => x.Qty;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<PurchaseOrder, object>>> Links => new()
        {
            {PurchaseOrderItem => PurchaseOrderItem.PurchaseOrder.ID, PurchaseOrder => PurchaseOrder.ID }
        };

        public override Filter<PurchaseOrderItem> Filter
        {
            get
            {
                // Any set ReceivedDate counts the item as received.
                return Filter<PurchaseOrderItem>.Where(x => x.ReceivedDate).IsNotEqualTo(DateTime.MinValue);
            }
        }
    }
}
