/*
 * Selection grid for purchase order items that adds purchase order number and style columns and
 * resets every item before each reload.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System.Threading;
using Selnoto.Classes;

namespace PrivaTor
{
    public class PurchaseOrderItemSelectionGrid : JobRequisitionItemSelectionGrid<PurchaseOrderItemSelectionItem>
    {
		public override DynamicGridColumns GenerateColumns()
		{
			var cols = new DynamicGridColumns();
			cols.Add<PurchaseOrderItemSelectionItem>(x => x.PONumber, 0, "Purchase Order", "", Alignment.MiddleRight);
			cols.Add<PurchaseOrderItemSelectionItem>(x => x.Style, 0, "Style", "", Alignment.MiddleRight);
			return cols;
		}

		protected override void Reload(Filters<PurchaseOrderItemSelectionItem> criteria,
			Columns<PurchaseOrderItemSelectionItem> columns, ref SortOrder<PurchaseOrderItemSelectionItem> sort,
			CancellationToken token,
			Action<CoreTable?, Exception?> action)
		{
			// Items already hold their rows, so they are reset before base.Reload runs: issued
			// goes back to zero, and quantity and maximum take the unallocated amount, e.g. 5
			// unallocated gives quantity 5 and max 5.
			foreach (PurchaseOrderItemSelectionItem item in Items)
			{
				item.Issued = 0;
				item.Quantity = item.OrderItem.Unallocated;
				item.MaxValue = item.Quantity;
			}
			base.Reload(criteria, columns, ref sort, token, action);
		}
	}
}
