/*
 * Default proposal lookup: ID plus visible columns, a null filter (the ! silences the nullable
 * warning), ordered by Sequence.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QuoteProposalLookups: EntityLookup<QuoteProposal>
    {
        public override Columns<QuoteProposal> DefineColumns() => new Columns<QuoteProposal>(ColumnTypeFlags.IncludeID | ColumnTypeFlags.IncludeVisible);
        public override Filter<QuoteProposal> DefineFilter() => null!;
        public override SortOrder<QuoteProposal> DefineSortOrder() => new SortOrder<QuoteProposal>(x => x.Sequence);

    }
}
