/*
 * Grid of proposals belonging to one quote contract, used as the detail of a contract master.
 * Reload always adds MasterDetailFilter, so an unset or unsaved contract shows no proposals, and
 * CreateItem links each new proposal to the current contract.
 */
using System;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.DynamicGrid;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class QuoteContractProposalGrid : DynamicDataGrid<QuoteContractProposal>, IMasterDetailControl<QuoteContract, QuoteContractProposal>
    {
        public QuoteContract Master { get; set; }

        public bool OverrideProposalValues { get; set; }

        public Filter<QuoteContractProposal> MasterDetailFilter
        {
            get
            {
                // A filter that matches nothing keeps the grid empty until a saved contract is set
                // as master.
                if (Master == null || Master.ID == Guid.Empty)
                    return new Filter<QuoteContractProposal>().None();
                return new Filter<QuoteContractProposal>(x => x.Contract.ID).IsEqualTo(Master.ID);
            }
        }

        public QuoteContractProposalGrid()
        {
            HiddenColumns.Add(x => x.Contract.ID);
            HiddenColumns.Add(x => x.Contract.Quote.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        protected override void Reload(Filters<QuoteContractProposal> criteria, Columns<QuoteContractProposal> columns, ref SortOrder<QuoteContractProposal> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override QuoteContractProposal CreateItem()
        {
            var result = base.CreateItem();
            // With no master, the new proposal gets an empty contract ID and fields from a blank
            // contract.
            result.Contract.ID = Master?.ID ?? Guid.Empty;
            result.Contract.Synchronise(Master ?? new QuoteContract());
            return result;
        }
    }
}
