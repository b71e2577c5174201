/*
 * Lists the items of one quote design, and turns takeoffs dropped onto it into new items. Master
 * is the selected design. Its ID filters every reload on Design.ID and is copied into each item
 * that CreateItem builds. A dropped table of QuoteTakeoff rows yields one item for each takeoff
 * not already in the grid. Each of those items is made through CreateItem, so it carries the
 * design link like a hand-made one.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading;
using System.Windows;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class QuoteDesignItemGrid : DynamicDataGrid<QuoteDesignItem>, IMasterDetailControl<QuoteDesign, QuoteDesignItem>
    {
        public QuoteDesign? Master { get; set; }

        public Filter<QuoteDesignItem> MasterDetailFilter
        {
            get
            {
                // An absent or unsaved design gives a filter that matches nothing, so the grid
                // stays empty instead of showing items from all designs.
                if (Master == null || Master.ID == Guid.Empty)
                    return new Filter<QuoteDesignItem>().None();
                else
                    return Filter<QuoteDesignItem>.Where(x => x.Design.ID).IsEqualTo(Master.ID);
            }
        }

        public QuoteDesignItemGrid()
        {
            // Takeoff.ID is read back from the loaded rows by OnDragEnd's duplicate check.
            HiddenColumns.Add(x => x.Design.ID);
            HiddenColumns.Add(x => x.Design.Quote.ID);
            HiddenColumns.Add(x => x.Takeoff.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            // Enables the drop handled in OnDragEnd.
            options.DragTarget = true;
        }

        protected override void Reload(Filters<QuoteDesignItem> criteria, Columns<QuoteDesignItem> columns, ref SortOrder<QuoteDesignItem> sort, CancellationToken token, Action<CoreTable, Exception?> action)
        {
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && Master != null;
        }

        public override QuoteDesignItem CreateItem()
        {
            var item = base.CreateItem();
            // Empty ID and a blank design are fallbacks so this does not throw when Master is
            // null.
            item.Design.ID = Master?.ID ?? Guid.Empty;
            var dst = Master ?? new QuoteDesign();
            item.Design.Synchronise(dst);
            return item;
        }

        protected override void OnDragEnd(Type entity, CoreTable table, DragEventArgs e)
        {
            // Drops are ignored while no design is selected or the base grid refuses creation.
            if(!CanCreateItems())
                return;
            if (entity == typeof(QuoteTakeoff))
            {
                // Example: if the grid already holds items for takeoffs A and B and the dropped
                // table has A, B and C, only one new item is made, for C.
                var currentTakeoffs = ExtractValues(x => x.Takeoff.ID).ToHashSet();
                CreateItems(() => table.ToObjects<QuoteTakeoff>().Where(x => !currentTakeoffs.Contains(x.ID)).Select(takeoff =>
                {
                    // CreateItem sets the design link first, then CopyFrom fills the item's
                    // takeoff link from the dropped row.
                    var design = CreateItem();
                    design.Takeoff.CopyFrom(takeoff);
                    return design;
                }));
            }
        }
    }
}
