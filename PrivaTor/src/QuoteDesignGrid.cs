/*
 * Shows the design records that belong to one quote. The Master quote supplies a filter that every
 * reload adds to the caller's criteria, so only designs whose Quote.ID matches are fetched. New
 * designs are stamped with that quote's ID. With no master, or a master whose ID is empty, the
 * filter matches nothing and creation is refused.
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
    public class QuoteDesignGrid : DynamicDataGrid<QuoteDesign>, IMasterDetailControl<Quote, QuoteDesign>
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        public Quote? Master { get; set; }

        public Filter<QuoteDesign> MasterDetailFilter
        {
            get
            {
                // A match-nothing filter, rather than no filter at all, stops a missing or unsaved
                // quote from listing the designs of every quote.
                if (Master == null || Master.ID == Guid.Empty)
                    return new Filter<QuoteDesign>().None();
                else
                    return Filter<QuoteDesign>.Where(x => x.Quote.ID).IsEqualTo(Master.ID);
            }
        }

        protected override void Reload(Filters<QuoteDesign> criteria, Columns<QuoteDesign> columns, ref SortOrder<QuoteDesign> sort, CancellationToken token, Action<CoreTable, Exception?> action)
        {
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && Master != null;
        }

        public override QuoteDesign CreateItem()
        {
            var design = base.CreateItem();
            // Falls back to an empty ID and a blank quote, so this does not throw when Master is
            // null.
            design.Quote.ID = Master?.ID ?? Guid.Empty;
            var dst = Master ?? new Quote();
            design.Quote.Synchronise(dst);
            return design;
        }
    }
}
