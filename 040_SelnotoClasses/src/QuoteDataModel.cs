using ObmeLor.Core;
using ObmeLor.Integration;
using ObmeLor.Logging.Shared;

namespace Selnoto.Classes
{
    /// <summary>
    /// Data model rooted at Quote that registers each child and grandchild table together with the
    /// names its tables are exposed under.
    /// </summary>
    public class QuoteDataModel : BaseDataModel<Quote>
    {
        public QuoteDataModel(Filter<Quote> filter) : base(filter)
        {

            AddChildTable<QuoteDesign, QuoteDesignItem>(
                x => x.ID,
                x => x.Design.ID,
                child: "Quote_QuoteDesign",
                item: "Quote_QuoteDesign_QuoteDesignItem"
            );


            // Cost sheets hang straight off the quote, and their items are then keyed by the
            // sheet's ID under the matching nested name.
            AddChildTable<Quote, QuoteCostSheet>(
                x => x.ID,
                x => x.Quote.ID,
                child: "Quote",
                item: "Quote_QuoteCostSheet"
            );
            AddChildTable<QuoteCostSheet, QuoteCostSheetItem>(
                x => x.ID,
                x => x.CostSheet.ID,
                child: "Quote_QuoteCostSheet",
                item: "Quote_QuoteCostSheet_QuoteCostSheetItem"
            );

            AddChildTable<QuoteProposal, QuoteProposalCostSheet>(
                x => x.ID,
                x => x.Proposal.ID,
                child: "Quote_QuoteProposal",
                item: "Quote_QuoteProposal_QuoteProposalCostSheet"
            );
            // Both keys read CostSheet.ID, so items are matched through the shared cost sheet
            // rather than by the proposal cost sheet's own ID.
            AddChildTable<QuoteProposalCostSheet, QuoteCostSheetItem>(
                x => x.CostSheet.ID,
                x => x.CostSheet.ID,
                child: "Quote_QuoteProposal_QuoteProposalCostSheet",
                item: "Quote_QuoteProposal_QuoteProposalCostSheet_QuoteCostSheetItem"
            );


            AddChildTable<QuoteContract, QuoteContractProposal>(
                x => x.ID,
                x => x.Contract.ID,
                child: "Quote_QuoteContract",
                item: "Quote_QuoteContract_QuoteContractProposal"
            );
        }

        public override string Name => "Quotes";
    }
}
