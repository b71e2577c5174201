/*
 * Shows the requisition items on the picking list's job with required and issued totals, so the
 * picking-list item can be tied to one of them. Reload runs a MultiQuery for the job's requisition
 * items and its issue movements, then builds one JobJRISummary per item into Items and a table for
 * the grid. After the first refresh the row matching the item's current requisition is selected.
 * Changed keeps a quantity only on the selected row, and the UI component tints rows that have a
 * quantity green.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using System;
using System.Linq;
using System.Threading;
using System.Windows.Media;

namespace PrivaTor.Panels.PickingLists
{
    public class PickingListItemJobRequisitionPage : DynamicItemsListGrid<JobJRISummary>, ISpecificGrid
    {
        private bool bFirst = true;
        public PickingListItem Item { get; set; }

        protected override IDynamicGridUIComponent<JobJRISummary> CreateUIComponent()
        {
            return new PickingListItemJobRequisitionPageUI
            {
                Parent = this,
            };
        }

        protected override void Init()
        {
            base.Init();

            // OnAfterRefresh reads JRI.ID from the data rows, so that column is needed even though
            // it is hidden.
            HiddenColumns.Add(x => x.JRI.ID);
            HiddenColumns.Add(x => x.JRI.Product.ID);
            HiddenColumns.Add(x => x.JRI.Product.Group.ID);
            HiddenColumns.Add(x => x.JRI.Style.ID);
            HiddenColumns.Add(x => x.JRI.Dimensions.Unit.ID);
            HiddenColumns.Add(x => x.JRI.Dimensions.UnitSize);

            HiddenColumns.Add(x => x.JRI.Qty);
            HiddenColumns.Add(x => x.Quantity);
            HiddenColumns.Add(x => x.Cost);
        }


        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing first drops whatever the base enabled, so filtering and in-grid editing
            // without its toggle button are the only options left.
            options.Clear();
            options.FilterRows = true;
            options.DirectEdit = true;
            options.HideDirectEditButton = true;
        }

        protected override void Reload(Filters<JobJRISummary> criteria, Columns<JobJRISummary> columns, ref SortOrder<JobJRISummary> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Items is rebuilt on each reload and filled inside the query callback; its indexes
            // must line up with Data.Rows for Changed to work.
            Items.Clear();
            var table = new CoreTable();
            table.LoadColumns(columns);

            var jriFilters = new Filters<JobRequisitionItem>();
            // Requisition items are always limited to the picking list's job, and grid filters are
            // added on top of that.
            jriFilters.Add(Filter<JobRequisitionItem>.Where(x => x.Job.ID).IsEqualTo(Item.PickingList.Job.ID));

            foreach(var filter in criteria.Items)
            {
                // Each grid filter is re-typed for JobRequisitionItem by a serialize and
                // deserialize round trip; filters that come back null are dropped.
                var jriFilter = Serialization.Deserialize<Filter<JobRequisitionItem>>(Serialization.Serialize(filter, false), false);
                if (jriFilter != null)
                {
                    jriFilters.Add(jriFilter);
                }
            }

            var jriColumns = Columns<JobRequisitionItem>.None();
            foreach (var column in columns)
            {
                // Grid columns are addressed through JRI, so stripping the prefix maps
                // JRI.Product.Code to Product.Code on JobRequisitionItem.
                jriColumns.Add(column.Property.Replace("JRI.", ""));
            }
            var jriSortOrder = Serialization.Deserialize<SortOrder<JobRequisitionItem>>(Serialization.Serialize(sort, false), false);

            var q = new MultiQuery();

            q.Add(jriFilters.Combine(), jriColumns, jriSortOrder);
            // The second query fetches only the requisition link and issued amount of each Issue
            // movement on the job, for the per-item sums below.
            q.Add(
                Filter<StockMovement>.Where(x => x.Job.ID).IsEqualTo(Item.PickingList.Job.ID)
                .And(x => x.Type).IsEqualTo(StockMovementType.Issue),
                Columns<StockMovement>.None().Add(x => x.JobRequisitionItem.ID).Add(x => x.Issued)
            );

            

            q.Query((q) =>
            {
                try
                {
                    var issues = q.Get<StockMovement>()?.Rows.Select(r => r.ToObject<StockMovement>()).ToArray();
                    var jris = q.Get<JobRequisitionItem>()?.Rows.Select(r => r.ToObject<JobRequisitionItem>()).ToArray();

                    // If either result is missing, the table keeps only its columns and the grid
                    // receives an empty table.
                    if (issues != null && jris != null)
                    {
                        foreach (var item in jris)
                        {
                            var summary = new JobJRISummary();
                            summary.JRI.ID = item.ID;
                            summary.JRI.Synchronise(item);
                            summary.Required = item.Qty;
                            // Issued is the total over the job's issue movements for this item:
                            // movements of 3 and 2 give 5, and none gives 0.
                            var qtys = issues.Where(x => x.JobRequisitionItem.ID == item.ID);
                            summary.Issued = qtys.Sum(x => x.Issued);
                            // Only the row already linked to the picking-list item starts with its
                            // quantity; all others start at 0.
                            if (summary.JRI.ID == Item.JobRequisitionItem.ID)
                            {
                                summary.Quantity = Item.Quantity;
                            }
                            summary.Cost = Item.Cost;

                            Items.Add(summary);
                        }
                        // Rows go into the table in the same order as Items, which keeps row index
                        // and Items index aligned.
                        table.LoadRows(Items);
                        
                    }
                    action.Invoke(table, null);
                }
                catch(Exception e)
                {
                    Console.WriteLine(e);
                }
            });

        }

        protected override void OnAfterRefresh()
        {
            base.OnAfterRefresh();
            // Only the first refresh chooses the selection, so later reloads leave the user's
            // choice alone.
            if (!bFirst) return;

            bFirst = false;
            this.SelectedRows = this.Data.Rows.Where(r => r.Get<JobJRISummary, Guid>(c => c.JRI.ID, true) == Item.JobRequisitionItem.ID).ToArray();
            if (SelectedRows.Any())
            {
                ScrollIntoView(SelectedRows.First());
            }
        }


        protected override DynamicGridColumns LoadColumns()
        {
            var result = new DynamicGridColumns<JobJRISummary>();

            result.Add(x => x.JRI.Requisition.Number, 50, "#", "", Alignment.MiddleCenter);
            result.Add(x => x.JRI.Requisition.Description, 200, "Requisition", "", Alignment.MiddleLeft);
            result.Add(x => x.JRI.Product.Code, 120, "Code", "", Alignment.MiddleCenter);
            result.Add(x => x.JRI.Product.Name, 0, "Name", "", Alignment.MiddleLeft);

            result.Add(x => x.JRI.Dimensions.UnitSize, 120, "Size", "", Alignment.MiddleCenter);
            result.Add(x => x.JRI.Style.Description, 150, "Style", "", Alignment.MiddleCenter);

            result.Add(x => x.Required, 100, "Required", "F2", Alignment.MiddleCenter);
            result.Add(x => x.Issued, 100, "Issued", "F2", Alignment.MiddleCenter);
            result.Add(x => x.Quantity, 100, "Quantity", "F2", Alignment.MiddleCenter);

            return result;
        }


        protected override void Changed()
        {
            base.Changed();
            // Once the item has an ID and a row is selected, every other row's quantity is reset
            // to 0 in both the grid row and Items. For example, with rows at 4, 0 and 2 and the
            // first row selected, the third row is set to 0.
            if (Item.ID != Guid.Empty && SelectedRows.Any())
            {
                foreach (var row in Data.Rows.Where(x => x.Index != SelectedRows[0].Index))
                {
                    if (!Items[row.Index].Quantity.IsEffectivelyEqual(0))
                    {
                        row.Set<JobJRISummary, double>(x => x.Quantity, 0);
                        Items[row.Index].Quantity = 0;
                    }
                }
                InvalidateGrid();
            }
        }



        private class PickingListItemJobRequisitionPageUI : DynamicGridGridUIComponent<JobJRISummary>
        {
            protected override System.Windows.Media.Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                // Any row whose quantity is not effectively zero gets a light green background on
                // all its cells; other cells keep the default.
                if (!row.Get<JobJRISummary, double>(c => c.Quantity, true).IsEffectivelyEqual(0))
                {
                    return new SolidColorBrush(Colors.LightGreen);
                }
                return base.GetCellBackground(row, column);
            }
        }
    }
}
