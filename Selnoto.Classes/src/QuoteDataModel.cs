/*
 * Builds the data model for quotes under a filter and registers child tables linked by key
 * selectors, with the parent key on the left and the matching child reference key on the right.
 * Each child alias extends its parent's alias with an underscore and a type name, so the aliases
 * spell the path down from Quote. For example, Quote leads to Quote_QuoteCostSheet, which leads to
 * Quote_QuoteCostSheet_QuoteCostSheetItem. The model is exposed under the name Quotes.
 */
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    public class QuoteDataModel : BaseDataModel<Quote>
    {
        public QuoteDataModel(Filter<Quote> filter) : base(filter)
        {

            AddChildTable<QuoteDesign, QuoteDesignItem>(
                x => x.ID,
                x => x.Design.ID,
                parentalias: "Quote_QuoteDesign",
                childalias: "Quote_QuoteDesign_QuoteDesignItem"
            );


            AddChildTable<Quote, QuoteCostSheet>(
                x => x.ID,
                x => x.Quote.ID,
                parentalias: "Quote",
                childalias: "Quote_QuoteCostSheet"
            );
            AddChildTable<QuoteCostSheet, QuoteCostSheetItem>(
                x => x.ID,
                x => x.CostSheet.ID,
                parentalias: "Quote_QuoteCostSheet",
                childalias: "Quote_QuoteCostSheet_QuoteCostSheetItem"
            );

            AddChildTable<QuoteProposal, QuoteProposalCostSheet>(
                x => x.ID,
                x => x.Proposal.ID,
                parentalias: "Quote_QuoteProposal",
                childalias: "Quote_QuoteProposal_QuoteProposalCostSheet"
            );
            // Both selectors use CostSheet.ID, so proposal cost sheet rows are matched to items by
            // the cost sheet they point at rather than by their own ID.
            AddChildTable<QuoteProposalCostSheet, QuoteCostSheetItem>(
                x => x.CostSheet.ID,
                x => x.CostSheet.ID,
                parentalias: "Quote_QuoteProposal_QuoteProposalCostSheet",
                childalias: "Quote_QuoteProposal_QuoteProposalCostSheet_QuoteCostSheetItem"
            );


            AddChildTable<QuoteContract, QuoteContractProposal>(
                x => x.ID,
                x => x.Contract.ID,
                parentalias: "Quote_QuoteContract",
                childalias: "Quote_QuoteContract_QuoteContractProposal"
            );
        }

        public override string Name => "Quotes";
    }
}
