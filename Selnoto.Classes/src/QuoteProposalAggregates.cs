/*
 * Defines three aggregates that roll QuoteProposalCostSheet rows up into totals on their
 * QuoteProposal. Each aggregate sums one cost-sheet field (ExTax, Tax or IncTax), matching sheets
 * to the proposal whose ID equals the sheet's Proposal.ID. For example, two sheets with ExTax 100
 * and 50 on the same proposal give that proposal's QuoteProposalExTax a total of 150.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QuoteProposalExTax : CoreAggregate<QuoteProposal, QuoteProposalCostSheet, double>
    {
        /// <summary>
        /// Selects the cost sheet's ExTax value as the field to be summed.
        /// </summary>
        public override Expression<Func<QuoteProposalCostSheet, double>> Aggregate => x => x.ExTax;

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<QuoteProposalCostSheet, object>>, Expression<Func<QuoteProposal, object>>> Links
        {
            get
            {
                // The single link pairs the sheet's Proposal.ID with the proposal's ID. The lambda
                // parameters are named after their types. A new dictionary is built on every read
                // of Links.
                var result = new Dictionary<Expression<Func<QuoteProposalCostSheet, object>>, Expression<Func<QuoteProposal, object>>>
                {
                    { QuoteProposalCostSheet => QuoteProposalCostSheet.Proposal.ID, QuoteProposal => QuoteProposal.ID }
                };
                return result;
            }
        }
    }

    public class QuoteProposalTax : CoreAggregate<QuoteProposal, QuoteProposalCostSheet, double>
    {
        /// <summary>
        /// Tax is summed on its own, not worked out as IncTax minus ExTax.
        /// </summary>
        public override Expression<Func<QuoteProposalCostSheet, double>> Aggregate => x => x.Tax;

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<QuoteProposalCostSheet, object>>, Expression<Func<QuoteProposal, object>>> Links
        {
            get
            {
                // Uses the same Proposal.ID to ID match as QuoteProposalExTax, so all three totals
                // group cost sheets identically.
                var result = new Dictionary<Expression<Func<QuoteProposalCostSheet, object>>, Expression<Func<QuoteProposal, object>>>
                {
                    { QuoteProposalCostSheet => QuoteProposalCostSheet.Proposal.ID, QuoteProposal => QuoteProposal.ID }
                };
                return result;
            }
        }
    }

    public class QuoteProposalIncTax : CoreAggregate<QuoteProposal, QuoteProposalCostSheet, double>
    {
        /// <summary>
        /// IncTax is a separate sum of each sheet's IncTax. It equals the ExTax and Tax totals
        /// added together only if every sheet's own values agree.
        /// </summary>
        public override Expression<Func<QuoteProposalCostSheet, double>> Aggregate => x => x.IncTax;

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<QuoteProposalCostSheet, object>>, Expression<Func<QuoteProposal, object>>> Links
        {
            get
            {
                // The key selects the child cost sheet's field and the value selects the parent
                // proposal's matching field.
                var result = new Dictionary<Expression<Func<QuoteProposalCostSheet, object>>, Expression<Func<QuoteProposal, object>>>
                {
                    { QuoteProposalCostSheet => QuoteProposalCostSheet.Proposal.ID, QuoteProposal => QuoteProposal.ID }
                };
                return result;
            }
        }
    }
}
