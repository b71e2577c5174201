/*
 * Builds the quote proposal data model under a filter, with two child tables that both hang
 * directly off the QuoteProposal alias. Proposal cost sheets are keyed by Proposal.ID, and cost
 * sheet items are keyed by CostSheet.ID against the proposal's ID. The model is named Quote
 * Proposals.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QuoteProposalDataModel : BaseDataModel<QuoteProposal>
    {
        public QuoteProposalDataModel(Filter<QuoteProposal> filter) : base(filter)
        {
            AddChildTable<QuoteProposal, QuoteProposalCostSheet>(
                x => x.ID,
                x => x.Proposal.ID,
                parentalias: "QuoteProposal",
                childalias: "QuoteProposal_QuoteProposalCostSheet"
            );

            AddChildTable<QuoteProposal, QuoteCostSheetItem>(
                x => x.ID,
                x => x.CostSheet.ID,
                parentalias: "QuoteProposal",
                childalias: "QuoteProposal_QuoteCostSheetItem"
            );
        }

        public override string Name => "Quote Proposals";
    }
}
