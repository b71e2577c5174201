/*
 * Repository and shell for the cost-sheet lines of a quote proposal, exposing quantity, ex-tax
 * amount and description as read-only columns.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class QuoteProposalCostSheetModel : CoreRepository<QuoteProposalCostSheetModel, QuoteProposalCostSheetShell, QuoteProposalCostSheet>
    {
        public QuoteProposalCostSheetModel(IModelHost host, Func<Filter<QuoteProposalCostSheet>> filter) : base(host, filter)
        {
        }
    }

    public class QuoteProposalCostSheetShell : ObmeLor.Avalonia.Shell<QuoteProposalCostSheetModel, QuoteProposalCostSheet>
    {
        public Double Qty => Get<Double>("Qty");
        public Double ExTax => Get<Double>("ExTax");
        public String Description => Get<String>("Description");

        protected override void ConfigureColumns(ShellColumns<QuoteProposalCostSheetModel, QuoteProposalCostSheet> columns)
        {
            // Description is taken from the linked CostSheet rather than from the line itself,
            // while Qty and ExTax come from the line's own fields.
            columns.
                Map("Description", x => x.CostSheet.Description).
                Map("Qty", x => x.Qty).
                Map("ExTax", x => x.ExTax);
        }
    }
}
