/*
 * Shows a job's bill of materials for one picking list item as a grid, with one row for each
 * product, style and dimensions combination. Each row shows the quantity on the bill of materials
 * and the quantity already issued to the job. Reload runs one multi-query for the job's bill of
 * materials lines and its stock issues, then groups and sums them into Items. It copies the item's
 * quantity only into the row that matches the item. After the first refresh, the matching row is
 * selected and scrolled into view. Later edits clear the quantity on the other rows, and rows with
 * a non-zero quantity are shaded.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrivaTor.Panels.PickingLists;


public class PickingListItemBillOfMaterialsPage : DynamicItemsListGrid<JobBOMSummary>, ISpecificGrid
{
    public PickingListItem Item { get; set; }

    protected override IDynamicGridUIComponent<JobBOMSummary> CreateUIComponent()
    {
        return new PickingListItemBillOfMaterialsPageUI { Parent = this };
    }

    protected override void Init()
    {
        base.Init();
        // OnAfterRefresh reads Product.ID and Style.ID from each row, so these keys are kept as
        // hidden columns rather than dropped.
        HiddenColumns.Add(x => x.Product.ID);
        HiddenColumns.Add(x => x.Product.Group.ID);
        HiddenColumns.Add(x => x.Style.ID);
        HiddenColumns.Add(x => x.Quantity);
        HiddenColumns.Add(x => x.Cost);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // The inherited options are cleared, so the grid offers only filter rows and in-place
        // editing, with no edit button.
        options.Clear();
        options.FilterRows = true;
        options.DirectEdit = true;
        options.HideDirectEditButton = true;
    }

    protected override void Reload(Filters<JobBOMSummary> criteria, Columns<JobBOMSummary> columns, ref SortOrder<JobBOMSummary> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        // Items is cleared first so a reload replaces the rows instead of appending to them.
        // Changed indexes Items by grid row index, so Items must follow the row order.
        Items.Clear();
        CoreTable table = new CoreTable();
        table.LoadColumns(columns);
        // Query the bill of materials
        Filters<JobBillOfMaterialsItem> filters = new Filters<JobBillOfMaterialsItem>();
        filters.Add(Filter<JobBillOfMaterialsItem>.Where(x => x.Job.ID).IsEqualTo(Item.PickingList.Job.ID));

        foreach (var p in criteria.Items)
        {
            // Each grid filter on JobBOMSummary is turned into a bill of materials filter by
            // serialising and deserialising it. Any filter that does not deserialise is dropped,
            // and the job filter still applies.
            var f = Serialization.Deserialize<Filter<JobBillOfMaterialsItem>>(Serialization.Serialize(p));
            if (f is not null)
                filters.Add(f);
        }

        Columns<JobBillOfMaterialsItem> bomColumns = Columns.None<JobBillOfMaterialsItem>();

        foreach (var column in columns)
        {
            bomColumns.Add(column.Property);
        }

        // The grid's sort order is carried over to the bill of materials query in the same
        // serialise and deserialise way.
        SortOrder<JobBillOfMaterialsItem> bomSort = Serialization.Deserialize<SortOrder<JobBillOfMaterialsItem>>(Serialization.Serialize(sort));
        // Query stock movements
        // Only show issues from the same job, of type "Issue"
        Filter<StockMovement> movementFilter = Filter<StockMovement>.Where(x => x.Job.ID).IsEqualTo(Item.PickingList.Job.ID).And(x => x.Type).IsEqualTo(StockMovementType.Issue);

        // Product, style and dimensions are loaded so that each issue can be matched to a bill of
        // materials group. Issued supplies the amount to total.
        Columns<StockMovement> movementColumns = Dimensions.AddDimensionsColumns(Columns.None<StockMovement>()
            .Add(x => x.Product.ID)
            .Add(x => x.Style.ID),
            x => x.Dimensions)
            .Add(x => x.Issued);

        // Query the bill of materials and stock movements
        MultiQuery mq = new MultiQuery();
        mq.Add(filters.Combine(), bomColumns, bomSort);
        mq.Add(movementFilter, movementColumns, null);
        mq.Query(q =>
        {
            try
            {
                // If either result is missing, no rows are loaded, but action is still called with
                // the empty table.
                var movements = q.Get<StockMovement>()?.Rows.Select(r => r.ToObject<StockMovement>()).ToArray();
                var boms = q.Get<JobBillOfMaterialsItem>()?.Rows.Select(r => r.ToObject<JobBillOfMaterialsItem>()).ToArray();

                // Populate the data
                if (movements is not null && boms is not null)
                {
                    // For example, two lines for the same product, style and dimensions with
                    // quantities 2 and 3.5 become one row with BOM 5.5. Issues of 1 and 2 for that
                    // combination give it Issued 3.
                    foreach (var group in boms.GroupBy(x => new { Product = x.Product.ID, Style = x.Style.ID, x.Dimensions }))
                    {
                        var item = new JobBOMSummary
                        {
                            Product =
                            {
                                ID = group.Key.Product
                            },
                            Style =
                            {
                                ID = group.Key.Style
                            }
                        };
                        // Descriptive product, style and dimension values are taken from the first
                        // line in the group.
                        item.Product.Synchronise(group.First().Product);
                        item.Style.Synchronise(group.First().Style);
                        item.Dimensions.CopyFrom(group.First().Dimensions);

                        var issues = movements.Where(x =>
                            x.Product.ID == group.Key.Product &&
                            x.Style.ID == group.Key.Style &&
                            x.Dimensions.Equals(group.Key.Dimensions)
                        );
                        item.BOM = group.Sum(x => x.Quantity);
                        item.Issued = issues.Sum(x => x.Issued);

                        // Only the row matching the picking list item's product, style and
                        // dimensions gets the item's quantity.
                        if (item.Product.ID == Item.Product.ID && item.Style.ID == Item.Style.ID && item.Dimensions.Equals(Item.Dimensions))
                        {
                            item.Quantity = Item.Quantity;
                        }

                        // Every row gets the picking list item's cost, not a cost from its own
                        // lines.
                        item.Cost = Item.Cost;

                        Items.Add(item);
                    }
                    // Rows are loaded from Items in order, so a row's index is also its position
                    // in Items.
                    table.LoadRows((IEnumerable<object>)Items);
                }
                action(table, null);
            }
            catch (Exception e)
            {
                // An exception here is written to the console, and action is not called for this
                // reload.
                Console.WriteLine(e);
            }
        });
    }

    /// <summary>
    /// Lets the initial selection happen once, so later refreshes leave the user's selection alone.
    /// </summary>
    private bool bFirst = true;

    protected override void OnAfterRefresh()
    {
        base.OnAfterRefresh();
        if (!bFirst)
            return;
        bFirst = false;
        SelectedRows = Data.Rows.Where(r =>
        {
            if (r.Get<JobBOMSummary, Guid>(c => c.Product.ID) == Item.Product.ID)
            {
                if (r.Get<JobBOMSummary, Guid>(c => c.Style.ID) == Item.Style.ID)
                {
                    var dimensions = r.ToDimensions<JobBOMSummary, StockDimensions>(x => x.Dimensions);
                    return dimensions.Equals(Item.Dimensions);
                }
            }
            return false;
        }).ToArray();
        if (SelectedRows.Any())
        {
            ScrollIntoView(SelectedRows.First());
        }
    }

    protected override DynamicGridColumns LoadColumns()
    {
        var result = new DynamicGridColumns<JobBOMSummary>();
        result.Add(x => x.Product.Group.Code, 120, "Group", "", Alignment.MiddleCenter);
        result.Add(x => x.Product.Code, 120, "Code", "", Alignment.MiddleCenter);
        result.Add(x => x.Product.Name, 0, "Name", "", Alignment.MiddleLeft);
        result.Add(x => x.Dimensions.UnitSize, 120, "Size", "", Alignment.MiddleCenter);
        result.Add(x => x.Style.Description, 150, "Style", "", Alignment.MiddleCenter);
        result.Add(x => x.BOM, 100, "BOM", "F2", Alignment.MiddleCenter);
        result.Add(x => x.Issued, 100, "Issued", "F2", Alignment.MiddleCenter);
        result.Add(x => x.Quantity, 100, "Quantity", "F2", Alignment.MiddleCenter);
        return result;
    }

    protected override void Changed()
    {
        base.Changed();
        if (Item.ID != Guid.Empty)
        {
            if (SelectedRows.Any())
            {
                // Only the first selected row keeps a quantity; each other non-zero row is zeroed
                // in both the grid row and Items. For example, if row 2 is selected and row 0 held
                // 4, row 0 becomes 0.
                foreach (var row in Data.Rows.Where(x => x.Index != SelectedRows[0].Index))
                {
                    // Reset all quantities
                    if (!CoreUtils.IsEffectivelyEqual(Items[row.Index].Quantity, 0))
                    {
                        row.Set<JobBOMSummary, double>(x => x.Quantity, 0.0D);
                        Items[row.Index].Quantity = 0;
                    }
                }
                // The grid is redrawn so that the cell shading follows the reset quantities.
                InvalidateGrid();
            }
        }
    }

    private class PickingListItemBillOfMaterialsPageUI : DynamicGridGridUIComponent<JobBOMSummary>
    {
        protected override Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
        {
            // A row is shaded light green once its quantity is effectively non-zero, which marks
            // the row that carries the picking quantity.
            if (!CoreUtils.IsEffectivelyEqual(row.Get<JobBOMSummary, double>(c => c.Quantity), 0))
            {
                return new SolidColorBrush(Colors.LightGreen);
            }
            return base.GetCellBackground(row, column);
        }
    }
}
