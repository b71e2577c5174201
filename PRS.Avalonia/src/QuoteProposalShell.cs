/*
 * Repository and shell for quote proposals. The shell maps six read-only fields of QuoteProposal
 * straight across, with no linked-entity paths, and supplies the description as its text search
 * value.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class QuoteProposalModel : CoreRepository<QuoteProposalModel, QuoteProposalShell, QuoteProposal>
    {
        public QuoteProposalModel(IModelHost host, Func<Filter<QuoteProposal>> filter) : base(host, filter)
        {
        }
    }

    public class QuoteProposalShell : ObmeLor.Avalonia.Shell<QuoteProposalModel, QuoteProposal>
    {
        public String Description => Get<String>("Description");
        public DateTime Date => Get<DateTime>("Date");
        public Double ExTax => Get<Double>("ExTax");
        /// <summary>
        /// ExTax and IncTax are each read as stored; the shell does not derive one from the other.
        /// </summary>
        public Double IncTax => Get<Double>("IncTax");        
        public String Preamble => Get<String>("Preamble");
        public String Summary => Get<String>("Summary");

        protected override void ConfigureColumns(ShellColumns<QuoteProposalModel, QuoteProposal> columns)
        {
            columns.
                Map("Description", x => x.Description).
                Map("Date", x => x.Date).
                Map("ExTax", x => x.ExTax).
                Map("IncTax", x => x.IncTax).
                Map("Preamble", x => x.Preamble).
                Map("Summary", x => x.Summary);


        }

        public override string[] TextSearchValues()
        {
            // Only the description is searchable; preamble, summary, date and amounts are mapped
            // for display but not matched by text search.
            return [Description];
        }
    }
}
