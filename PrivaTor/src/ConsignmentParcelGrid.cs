/*
 * Lists the parcels of one consignment, chosen by ConsignmentID, and brackets them with two
 * synthetic rows that have no stored record behind them. Checks on creating and editing tie new
 * parcels to the current consignment, honour the Completed flag and keep the synthetic rows out of
 * the editor.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System;
using System.Linq;

namespace PrivaTor
{
    public class ConsignmentParcelGrid : DynamicDataGrid<ConsignmentParcel>
    {
        public Guid ConsignmentID { get; set; }

        public bool Completed { get; set; }

        protected override DynamicGridColumns LoadColumns()
        {
            DynamicGridColumns columns = new DynamicGridColumns();

            columns.Add<ConsignmentParcel>(x => x.Description, 0, "Parcels", "", Alignment.MiddleLeft);

            return columns;
        }


        protected override void Reload(Filters<ConsignmentParcel> criteria, Columns<ConsignmentParcel> columns, ref SortOrder<ConsignmentParcel> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            criteria.Add(Filter<ConsignmentParcel>.Where(x => x.Consignment.ID).IsEqualTo(ConsignmentID));
            // When ConsignmentID is not FullGuid and loading returned a table, an '(All Items)'
            // row with ID FullGuid goes first and an '(Unallocated Items)' row with ID Guid.Empty
            // goes last. The caller's callback runs either way, with the exception passed through.
            base.Reload(criteria, columns, ref sort, token, (table, exception) =>
            {
                if (ConsignmentID != CoreUtils.FullGuid && table != null)
                {
                    var row = table.NewRow();
                    row.Set<ConsignmentParcel, Guid>(x => x.ID, CoreUtils.FullGuid);
                    row.Set<ConsignmentParcel, string>(x => x.Description, "(All Items)");
                    table.Rows.Insert(0, row);

                    row = table.NewRow();
                    row.Set<ConsignmentParcel, Guid>(x => x.ID, Guid.Empty);
                    row.Set<ConsignmentParcel, string>(x => x.Description, "(Unallocated Items)");
                    table.Rows.Add(row);
                }
                action(table, exception);
            });
        }

        protected override bool CanCreateItems()
        {
            // Creation needs a consignment to attach to and is refused once Completed is set.
            if (ConsignmentID == Guid.Empty)
            {
                MessageWindow.ShowMessage("Please select a Consignment first!", "Error");
                return false;
            }
            if (Completed)
            {
                MessageWindow.ShowMessage("Cannot Modify a Completed Requisition!", "Error");
                return false;
            }
            return base.CanCreateItems();
        }

        public override ConsignmentParcel CreateItem()
        {
            var item = base.CreateItem();
            // Links the new parcel to the consignment whose parcels are shown.
            item.Consignment.ID = ConsignmentID;
            return item;
        }

        protected override void DoEdit()
        {
            var id = SelectedRows.FirstOrDefault()?.Get<ConsignmentParcel, Guid>(x => x.ID) ?? Guid.Empty;
            // FullGuid and Guid.Empty are the IDs of the two synthetic rows added in Reload, and
            // an empty selection also yields Guid.Empty, so none of these reach the editor.
            if (id == CoreUtils.FullGuid || id == Guid.Empty)
            {
                MessageWindow.ShowMessage("You cannot edit this item!", "Error");
                return;
            }
            else
            {
                base.DoEdit();
            }
        }
    }
}
