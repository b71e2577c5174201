/*
 * Defines a persisted line that ties a quote cost sheet to a quote proposal, with a quantity and
 * three currency totals. The nested lookup narrows which cost sheets the CostSheet field offers
 * when exactly one line is being edited. Every setter works the same way. It returns early when
 * the value equals the backing field. Otherwise it reads the old value through the getter, stores
 * the new one, and raises a change with the old and new values, both read through the getter.
 */
using ObmeLor.Core;
using System.ComponentModel;
using System.Linq;
using System.Security.Policy;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing needs the proposal's view right, while editing and deleting a line both reuse the
    /// proposal's edit right.
    /// </summary>
    [UserTracking(typeof(Quote))]
    [EntitySecurity(
         CanView = typeof(CanView<QuoteProposal>),
         CanEdit = typeof(CanEdit<QuoteProposal>),
         CanDelete = typeof(CanEdit<QuoteProposal>)
    )]
    public class QuoteProposalCostSheet : Entity, IRemotable, IPersistent, IQuoteProposalCostSheet, ISequenceable, ILicense<QuotesManagementLicense>
    {

        /// <summary>
        /// Default grid columns, in this order: cost sheet description, then quantity, then ex-tax
        /// total.
        /// </summary>
        static QuoteProposalCostSheet()
        {
            DefaultColumns.Add<QuoteProposalCostSheet>(x => x.CostSheet.Description);
            DefaultColumns.Add<QuoteProposalCostSheet>(x => x.Qty);
            DefaultColumns.Add<QuoteProposalCostSheet>(x => x.ExTax);

        }

        private class QuoteCostSheetLookup : LookupDefinitionGenerator<QuoteCostSheet, QuoteProposalCostSheet>
        {
            public override Filter<QuoteCostSheet> DefineFilter(params QuoteProposalCostSheet[] items)
            {
                // With no items, or several at once, there is no single quote to match, so the
                // factory's default filter applies. With exactly one item, say a line whose
                // proposal belongs to quote Q, only cost sheets whose Quote.ID equals Q's ID are
                // offered.
                return items == null || items.Length != 1
                    ? LookupFactory.DefineFilter<QuoteCostSheet>()
                    : Filter<QuoteCostSheet>.Where(x => x.Quote.ID).IsEqualTo(items.First().Proposal.Quote.ID);
            }
            /// <summary>
            /// Starts from an empty column set and adds only Proposal.Quote.ID, the one value
            /// DefineFilter reads from each item.
            /// </summary>
            public override Columns<QuoteProposalCostSheet> DefineFilterColumns()
            {
                return Columns.None<QuoteProposalCostSheet>()
                    .Add(x => x.Proposal.Quote.ID);
            }
        }

        private QuoteProposalLink ? _proposal; //nullable because Entity Equals checks equality to NULL
        [NullEditor]
        [EntityRelationship(DeleteAction.Cascade)]
        public QuoteProposalLink? Proposal{
            get { return GetValue(ref _proposal); }
            set
            {
                // Static Equals treats two nulls as equal and otherwise defers to the link's own
                // Equals, so assigning an equal link raises no change.
                if (Equals(_proposal, value)) return;
                var old = Proposal;
                SetValue(ref _proposal, value);
                var val = Proposal;
                OnPropertyChanged(nameof(Proposal), old, val);
            }
        }

        private QuoteCostSheetLink? _costSheet; //nullable because Entity Equals checks equality to NULL
        [LookupDefinition(typeof(QuoteCostSheetLookup))]
        [EntityRelationship(DeleteAction.Cascade)]
        public QuoteCostSheetLink? CostSheet{
            get { return GetValue(ref _costSheet); }
            set
            {
                if (Equals(_costSheet, value)) return;
                var old = CostSheet;
                SetValue(ref _costSheet, value);
                OnPropertyChanged(nameof(CostSheet), old, CostSheet);
            }
        }

        private int _qty;
        [IntegerEditor]
        public int Qty{
            get { return GetValue(ref _qty); }
            set
            {
                if (_qty == value) return;
                var old = Qty;
                SetValue(ref _qty, value);
                OnPropertyChanged(nameof(Qty), old, Qty);
            }
        }

        private double _exTax;
        /// <summary>
        /// Disabled in the editor and summed in totals; the value is meant to come from the
        /// QuoteProposalCostSheetExTax formula, though the setter accepts any value.
        /// </summary>
        [CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        [Formula(typeof(QuoteProposalCostSheetExTax))]
        public double ExTax{
            get { return GetValue(ref _exTax); }
            set
            {
                // Exact double comparison: 10.0 and 10.000000001 differ, so a recalculated total
                // that moves in its last bits still raises a change.
                if (_exTax == value) return;
                var old = ExTax;
                SetValue(ref _exTax, value);
                OnPropertyChanged(nameof(ExTax), old, ExTax);
            }
        }

        private double _tax;
        [CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        [Formula(typeof(QuoteProposalCostSheetTax))]
        public double Tax{
            get { return GetValue(ref _tax); }
            set
            {
                if (_tax == value) return;
                var old = Tax;
                SetValue(ref _tax, value);
                OnPropertyChanged(nameof(Tax), old, Tax);
            }
        }

        private double _incTax;
        [CurrencyEditor(Visible = Visible.Hidden, Editable = Editable.Disabled, Summary = Summary.Sum)]
        [Formula(typeof(QuoteProposalCostSheetIncTax))]
        public double IncTax{
            get { return GetValue(ref _incTax); }
            set
            {
                if (_incTax == value) return;
                var old = IncTax;
                SetValue(ref _incTax, value);
                OnPropertyChanged(nameof(IncTax), old, IncTax);
            }
        }

        private long _sequence;
        /// <summary>
        /// Order value for ISequenceable; NullEditor keeps it out of the editor.
        /// </summary>
        [NullEditor]
        public long Sequence
        {
            get { return GetValue(ref _sequence); }
            set
            {
                if (_sequence == value) return;
                var old = Sequence;
                SetValue(ref _sequence, value);
                OnPropertyChanged(nameof(Sequence), old, Sequence);
            }
        }

    }

}
