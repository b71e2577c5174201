/*
 * Editable list of the takeoffs for one quote. Master supplies the quote ID that filters every
 * reload and is written into each new takeoff. Creation is allowed only once the master has a
 * non-empty ID. DragSource lets takeoffs be dragged out, for instance onto QuoteDesignItemGrid,
 * which turns them into design items.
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
    public class QuoteTakeoffGrid : DynamicDataGrid<QuoteTakeoff>, IMasterDetailControl<Quote, QuoteTakeoff>
    {
        public Quote? Master { get; set; }

        public Filter<QuoteTakeoff> MasterDetailFilter
        {
            get
            {
                // A missing or unsaved quote yields a match-nothing filter, so the grid stays
                // empty rather than listing every takeoff.
                if (Master == null || Master.ID == Guid.Empty)
                    return new Filter<QuoteTakeoff>().None();
                else
                    return Filter<QuoteTakeoff>.Where(x => x.Quote.ID).IsEqualTo(Master.ID);
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
            options.DragSource = true;
        }

        protected override void Reload(Filters<QuoteTakeoff> criteria, Columns<QuoteTakeoff> columns, ref SortOrder<QuoteTakeoff> sort, CancellationToken token, Action<CoreTable, Exception?> action)
        {
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems()
        {
            // Stricter than a null check: a quote that exists but has an empty ID also blocks
            // creation.
            return base.CanCreateItems() && (Master?.ID ?? Guid.Empty) != Guid.Empty;
        }

        public override QuoteTakeoff CreateItem()
        {
            var takeoff = base.CreateItem();
            // Falls back to an empty ID and a blank quote so this does not throw when Master is
            // null.
            takeoff.Quote.ID = Master?.ID ?? Guid.Empty;
            var dst = Master ?? new Quote();
            takeoff.Quote.Synchronise(dst);
            return takeoff;
        }
    }
}
