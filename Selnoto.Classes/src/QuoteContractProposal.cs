/*
 * Links a quote contract to one of the same quote's proposals, with a sort position and a price
 * override. ExTax, Tax and IncTax come from formula generators: a zero Price falls back to the
 * proposal's own amounts, and a non-zero Price is used with the proposal's tax code rate. The
 * proposal lookup offers only proposals from the quote of the first row's contract, so its filter
 * columns load Contract.Quote.ID. Every setter skips equal values, reads the old value through the
 * getter, stores the new one, then raises a change with both.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Deleting needs the same Quote edit permission as editing, and viewing follows Quote view
    /// permission; change tracking is also recorded against Quote.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Quote>), CanEdit = typeof(CanEdit<Quote>), CanDelete = typeof(CanEdit<Quote>))]
    [UserTracking(typeof(Quote))]
    public class QuoteContractProposal : Entity, IRemotable, IPersistent, IQuoteContractProposal, ISequenceable, IManyToMany<QuoteContract, QuoteProposal>, ILicense<QuotesManagementLicense>
    {
        [NullEditor]
        [EntityRelationship(DeleteAction.NoAction)]
        public QuoteContractLink Contract
        {
            get => GetValue<QuoteContractLink>(typeof(QuoteContractLink), ref _contract, nameof(Contract));
            set
            {
                // Returning early on an equal link avoids a change notification and a store when
                // nothing changed.
                if (Equals(_contract, value))
                    return;
                // The old value is read through the getter, so the change event reports what
                // GetValue returns rather than the raw field.
                var old = Contract;
                SetValue(typeof(QuoteContractLink), ref _contract, nameof(Contract), value);
                OnPropertyChanged(nameof(Contract), old, Contract);
            }
        }
        private QuoteContractLink _contract;

        private class QuoteContractProposalLookup : LookupDefinitionGenerator<QuoteProposal, QuoteContractProposal>
        {
            /// <summary>
            /// Only the first row's quote is used: for rows whose contract belongs to quote 7, only
            /// proposals with Quote.ID 7 are offered. A null or empty array falls back to the
            /// factory's default filter instead of reading from a missing row.
            /// </summary>
            public override Filter<QuoteProposal> DefineFilter(QuoteContractProposal[] items)
            {
                if (items == null || items.Any() == false)
                    return LookupFactory.DefineFilter<QuoteProposal>();
                else 
                    return Filter<QuoteProposal>.Where(x => x.Quote.ID).IsEqualTo(items.First().Contract.Quote.ID);
            }

            /// <summary>
            /// The proposal's ExTax, Tax and IncTax are added to the base lookup columns, so a
            /// proposal's amounts show while it is being picked.
            /// </summary>
            public override Columns<QuoteProposal> DefineColumns()
            {
                return base.DefineColumns()
                    .Add(x => x.ExTax)
                    .Add(x => x.Tax)
                    .Add(x => x.IncTax);
            }

            public override Columns<QuoteContractProposal> DefineFilterColumns()
            {
                // The filter reads Contract.Quote.ID from the rows passed in, so it must be loaded.
                return new Columns<QuoteContractProposal>(ColumnTypeFlags.None).Add(x => x.Contract.Quote.ID);
            }
        }


        /// <summary>
        /// Picks the proposal through the lookup above, so the choices are narrowed to the
        /// contract's quote.
        /// </summary>
        [LookupDefinition(typeof(QuoteContractProposalLookup))]
        [EntityRelationship(DeleteAction.NoAction)]
        [EditorSequence(1)]
        public QuoteProposalLink Proposal
        {
            get => GetValue<QuoteProposalLink>(typeof(QuoteProposalLink), ref _proposal, nameof(Proposal));
            set
            {
                if (Equals(_proposal, value))
                    return;
                var old = Proposal;
                SetValue(typeof(QuoteProposalLink), ref _proposal, nameof(Proposal), value);
                OnPropertyChanged(nameof(Proposal), old, Proposal);
            }
        }
        private QuoteProposalLink _proposal;

        /// <summary>
        /// Kept out of the editor; it holds the row's position in its sequence.
        /// </summary>
        [NullEditor]
        public long Sequence
        {
            get => GetValue<long>(typeof(long), ref _sequence, nameof(Sequence));
            set
            {
                if (_sequence == value)
                    return;
                var old = Sequence;
                SetValue(typeof(long), ref _sequence, nameof(Sequence), value);
                OnPropertyChanged(nameof(Sequence), old, Sequence);
            }
        }
        private long _sequence;


        [EditorSequence(2)]
        public double Price
        {
            get => GetValue<double>(typeof(double), ref _price, nameof(Price));
            set
            {
                // Comparison is exact, so any change to the double, however small, is stored and
                // raises a change.
                if (_price == value)
                    return;
                var old = Price;
                SetValue(typeof(double), ref _price, nameof(Price), value);
                OnPropertyChanged(nameof(Price), old, Price);
            }
        }
        private double _price;

        private class ExTaxFormula : ComplexFormulaGenerator<QuoteContractProposal, double>
        {
            public override IComplexFormulaNode<QuoteContractProposal, double> GetFormula()
            {
                // A zero Price means no override: with Price 0 and a proposal ExTax of 500, ExTax
                // is 500; with Price 450 it is 450.
                return If<double>(_ => Property(x => x.Price), Condition.Equals, _ => Constant(0.0), null)
                .Then(Property(x => x.Proposal.ExTax))
                .Else(Property(x => x.Price));
            }
        }

        /// <summary>
        /// Shown but not editable, because the formula supplies the value.
        /// </summary>
        [CurrencyEditor(Visible = Visible.On, Editable = Editable.Off, Summary = Summary.Off)]
        [ComplexFormula(typeof(ExTaxFormula))]
        [EditorSequence(3)]
        public double ExTax
        {
            get => GetValue<double>(typeof(double), ref _exTax, nameof(ExTax));
            set
            {
                if (_exTax == value)
                    return;
                var old = ExTax;
                SetValue(typeof(double), ref _exTax, nameof(ExTax), value);
                OnPropertyChanged(nameof(ExTax), old, ExTax);
            }
        }
        private double _exTax;

        private class TaxFormula : ComplexFormulaGenerator<QuoteContractProposal, double>
        {
            public override IComplexFormulaNode<QuoteContractProposal, double> GetFormula()
            {
                // Price is taken as an ex-tax amount and the rate as a percentage: Price 200 with
                // a rate of 10 gives 200 × 10 × 0.01 = 20. With Price 0 the proposal's own Tax is
                // copied.
                return If<double>(_ => Property(x => x.Price), Condition.Equals, _ => Constant(0.0), null)
                .Then(Property(x => x.Proposal.Tax))
                .Else(Formula(FormulaOperator.Multiply,
                    Property(x => x.Price),
                    Property(x => x.Proposal.TaxCode.Rate),
                    Constant(0.01)));
            }
        }

        [CurrencyEditor(Visible = Visible.On, Editable = Editable.Off, Summary = Summary.Off)]
        [ComplexFormula(typeof(TaxFormula))]
        [EditorSequence(5)]
        public double Tax
        {
            get => GetValue<double>(typeof(double), ref _tax, nameof(Tax));
            set
            {
                if (_tax == value)
                    return;
                var old = Tax;
                SetValue(typeof(double), ref _tax, nameof(Tax), value);
                OnPropertyChanged(nameof(Tax), old, Tax);
            }
        }
        private double _tax;

        private class IncTaxFormula : ComplexFormulaGenerator<QuoteContractProposal, double>
        {
            public override IComplexFormulaNode<QuoteContractProposal, double> GetFormula()
            {
                // Adds this row's computed Tax, not the proposal's: Price 200 plus Tax 20 gives
                // 220. With Price 0 the proposal's IncTax is used, so all three amounts then match
                // the proposal.
                return If<double>(_ => Property(x => x.Price), Condition.Equals, _ => Constant(0.0), null)
                .Then(Property(x => x.Proposal.IncTax))
                .Else(Formula(FormulaOperator.Add,
                    Property(x => x.Price),
                    Property(x => x.Tax)));
            }
        }

        /// <summary>
        /// Hidden in the editor and not editable; it is still computed by the formula.
        /// </summary>
        [CurrencyEditor(Visible = Visible.Off, Editable = Editable.Off, Summary = Summary.Off)]
        [ComplexFormula(typeof(IncTaxFormula))]
        [EditorSequence(6)]
        public double IncTax
        {
            get => GetValue<double>(typeof(double), ref _incTax, nameof(IncTax));
            set
            {
                if (_incTax == value)
                    return;
                var old = IncTax;
                SetValue(typeof(double), ref _incTax, nameof(IncTax), value);
                OnPropertyChanged(nameof(IncTax), old, IncTax);
            }
        }
        private double _incTax;
    }
}
