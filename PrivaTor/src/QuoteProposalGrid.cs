/*
 * Grid of the proposals for one quote, which is set through Master. MasterDetailFilter limits
 * loaded rows to that quote, and it loads nothing when there is no quote or the quote's ID is
 * Guid.Empty. The same condition blocks adding rows, and new rows are linked to the quote. The
 * tax, text and ID columns are hidden from the grid.
 */
using System;
using System.Linq;
using System.Linq.Expressions;


using Selnoto.Classes;

using ObmeLor.Wpf;

using ObmeLor.Core;

using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class QuoteProposalGrid : DynamicDataGrid<QuoteProposal>, IMasterDetailControl<Quote, QuoteProposal>
    {
        public Quote Master { get; set; }

        public Filter<QuoteProposal> MasterDetailFilter => (Master?.ID ?? Guid.Empty) == Guid.Empty 
            ? new Filter<QuoteProposal>().None()
            : FilterBuilder.IsEqualTo(Filter<QuoteProposal>.Where(x => x.Quote.ID), Master.ID);

        public QuoteProposalGrid() : base()
        {
            HiddenColumns.Add(x => x.Quote.ID);
            HiddenColumns.Add(x => x.ID);
            HiddenColumns.Add(x => x.Preamble);
            HiddenColumns.Add(x => x.Summary);
            HiddenColumns.Add(x => x.ExTax);
            HiddenColumns.Add(x => x.TaxCode.ID);
            HiddenColumns.Add(x => x.IncTax);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        protected override void Reload(Filters<QuoteProposal> criteria, Columns<QuoteProposal> columns, ref SortOrder<QuoteProposal> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }
        
        /// <summary>
        /// Requires a quote with a non-empty ID, so the Guid.Empty and new Quote fallbacks in
        /// CreateItem apply only when it is called without this check.
        /// </summary>
        protected override bool CanCreateItems() => base.CanCreateItems() && (Master?.ID ?? Guid.Empty) != Guid.Empty;
        
        public override QuoteProposal CreateItem()
        {
            var item = base.CreateItem();
            item.Quote.ID = Master?.ID ?? Guid.Empty;
            item.Quote.Synchronise(Master ?? new Quote());
            return item;
        }
    }
}
