/*
 * Grid of the cost sheets under one quote proposal, which is given through Proposal. Reloads are
 * restricted to that proposal's sheets, and new sheets are linked to it and synchronised with it.
 * Without a proposal, nothing is loaded and no items can be created.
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
    public class QuoteProposalCostSheetGrid : DynamicDataGrid<QuoteProposalCostSheet>
    {
        public QuoteProposal Proposal { get; set; }

        public QuoteProposalCostSheetGrid() : base()
        {
            HiddenColumns.Add(x => x.Proposal.ID);
            HiddenColumns.Add(x => x.Proposal.Quote.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        protected override void Reload(Filters<QuoteProposalCostSheet> criteria, Columns<QuoteProposalCostSheet> columns, ref SortOrder<QuoteProposalCostSheet> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // A null proposal, or one whose ID is Guid.Empty, yields a None filter, so the grid
            // loads no rows.
            criteria.Add((Proposal?.ID ?? Guid.Empty) == Guid.Empty
                ? new Filter<QuoteProposalCostSheet>().None()
                : FilterBuilder.IsEqualTo(Filter<QuoteProposalCostSheet>.Where(x => x.Proposal.ID), Proposal.ID));
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems() => Proposal != null;

        public override QuoteProposalCostSheet CreateItem()
        {
            var item = base.CreateItem();
            // Relies on CanCreateItems having confirmed that Proposal is set.
            item.Proposal.ID = Proposal.ID;
            item.Proposal.Synchronise(Proposal);
            return item;
        }
    }
}
