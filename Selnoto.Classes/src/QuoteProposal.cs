/*
 * Models one priced option of a quote, stored through the base Entity's GetValue and SetValue.
 * Every setter returns early when the value is unchanged. Otherwise it reads the old value, stores
 * the new one and raises OnPropertyChanged with both. ExTax, Tax and IncTax are produced by nested
 * formula generators. When Price is zero, they sum matching QuoteProposalCostSheet rows linked by
 * proposal ID; otherwise they are built from Price and the tax code's rate. The three IFormula
 * classes at the end each multiply one amount of a row's CostSheet by that row's Qty.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Access follows the Quote type's permissions, and deleting uses the same CanEdit check as
    /// editing.
    /// </summary>
    [UserTracking( typeof( Quote ) )]
    [EntitySecurity( CanView = typeof( CanView<Quote> ), CanEdit = typeof( CanEdit<Quote> ), CanDelete = typeof( CanEdit<Quote> ) )]
    public class QuoteProposal : Entity, IRemotable, IPersistent, IQuoteProposal, IEntity, ISequenceable, IOneToMany<Quote>, ILicense<QuotesManagementLicense>
    {
        /// <summary>
        /// The backing fields are passed by ref into GetValue and SetValue and are not read
        /// directly except in the setters' equality guards.
        /// </summary>
        private QuoteLink _quote;
        private DateTime _date;
        private String _description;
        private Double _price;
        private TaxCodeLink _taxCode;
        private Boolean _default;
        private Double _exTax;
        private Double _tax;
        private Double _incTax;
        private String _preamble;
        private String _summary;
        private Int64 _sequence;

        /// <summary>
        /// Marked for cascading delete through the Quote relationship and given no editor, so it is
        /// set in code rather than by the user.
        /// </summary>
        [NullEditor]
        [EntityRelationship( DeleteAction.Cascade )]
        public QuoteLink Quote
        {
            get => GetValue<QuoteLink>( typeof( QuoteLink ), ref _quote, nameof( Quote ) );
            set
            {
                // Compares the raw field, not the getter, so the guard uses the stored value
                // before anything GetValue might resolve.
                if( Object.Equals( _quote, value ) )
                    return;
                // The old value is captured before SetValue overwrites the field; reading it
                // afterwards would pass the new value as both old and new to OnPropertyChanged.
                Object e = this.Quote;
                SetValue<QuoteLink>( typeof( QuoteLink ), ref _quote, nameof( Quote ), value );
                OnPropertyChanged( nameof( Quote ), e, this.Quote );
            }
        }

        [DateEditor(Visible = Visible.Hidden)]
        [EditorSequence(1)]
        public DateTime Date
        {
            get => GetValue<DateTime>( typeof( DateTime ), ref _date, nameof( Date ) );
            set
            {
                // DateTime.Equals compares ticks only, so a value that differs just in
                // DateTimeKind is treated as unchanged and raises no event.
                if( DateTime.Equals( _date, value ) )
                    return;
                Object e = this.Date;
                SetValue<DateTime>( typeof( DateTime ), ref _date, nameof( Date ), value );
                OnPropertyChanged( nameof( Date ), e, this.Date );
            }
        }

        [TextBoxEditor( Visible = Visible.Hidden )]
        [EditorSequence( 2 )]
        public String Description
        {
            get => GetValue<String>( typeof( String ), ref _description, nameof( Description ) );
            set
            {
                // Ordinal comparison makes a case-only edit count as a change, and two nulls
                // compare equal, so clearing an already null description is skipped.
                if( String.Equals( _description, value, StringComparison.Ordinal ) )
                    return;
                Object e = this.Description;
                SetValue<String>( typeof( String ), ref _description, nameof( Description ), value );
                OnPropertyChanged( nameof( Description ), e, this.Description );
            }
        }

        [EditorSequence(3)]
        public Double Price
        {
            get => GetValue<Double>( typeof( Double ), ref _price, nameof( Price ) );
            set
            {
                // Exact floating-point comparison; because NaN never equals itself, assigning NaN
                // is never filtered by this guard.
                if( _price == value )
                    return;
                Object e = this.Price;
                SetValue<Double>( typeof( Double ), ref _price, nameof( Price ), value );
                OnPropertyChanged( nameof( Price ), e, this.Price );
            }
        }

        [EditorSequence( 4 )]
        public TaxCodeLink TaxCode
        {
            get => GetValue<TaxCodeLink>( typeof( TaxCodeLink ), ref _taxCode, nameof( TaxCode ) );
            set
            {
                if( Object.Equals( _taxCode, value ) )
                    return;
                Object e = this.TaxCode;
                SetValue<TaxCodeLink>( typeof( TaxCodeLink ), ref _taxCode, nameof( TaxCode ), value );
                OnPropertyChanged( nameof( TaxCode ), e, this.TaxCode );
            }
        }

        [CheckBoxEditor]
        [EditorSequence( 5 )]
        public Boolean Default
        {
            get => GetValue<Boolean>( typeof( Boolean ), ref _default, nameof( Default ) );
            set
            {
                if( _default == value )
                    return;
                Object e = this.Default;
                SetValue<Boolean>( typeof( Boolean ), ref _default, nameof( Default ), value );
                OnPropertyChanged( nameof( Default ), e, this.Default );
            }
        }

        /// <summary>
        /// A Price of exactly 0.0 selects the cost sheet branch, which sums ExTax over
        /// QuoteProposalCostSheet rows whose Proposal.ID matches this proposal's ID; any other
        /// Price is used as is. Example: Price 0 with rows at 40 and 60 gives 100, while Price 250
        /// gives 250 whatever the rows hold.
        /// </summary>
        class ExTaxFormula : ComplexFormulaGenerator<QuoteProposal, Double>
        {

            public override IComplexFormulaNode<QuoteProposal, double> GetFormula()
            {
                return
                    If<double>(
                            x => x.Property( y => y.Price ),
                            Condition.Equals,
                            x => x.Constant(0.0),
                            null )
                        .Then(
                            Aggregate<QuoteProposalCostSheet>( AggregateCalculation.Sum, x => x.Property( y => y.ExTax ) )
                                .WithLink( x => x.Proposal.ID, x=> x.ID ) )
                        .Else(
                            Property( x => x.Price ) );
            }
        }

        /// <summary>
        /// Hidden and not editable in the UI; its value comes from ExTaxFormula rather than user
        /// input.
        /// </summary>
        [CurrencyEditor( Visible = Visible.Hidden, Editable = Editable.Hidden)]
        [ComplexFormula(typeof(ExTaxFormula))]
        public Double ExTax
        {
            get => GetValue<Double>( typeof( Double ), ref _exTax, nameof( ExTax ) );
            set
            {
                if( _exTax == value )
                    return;
                Object e = this.ExTax;
                SetValue<Double>( typeof( Double ), ref _exTax, nameof( ExTax ), value );
                OnPropertyChanged( nameof( ExTax ), e, this.ExTax );
            }
        }

        /// <summary>
        /// Same zero-Price switch as ExTaxFormula, summing row Tax. Otherwise it multiplies Price
        /// by TaxCode.Rate and 0.01, treating Rate as a percentage. Example: Price 200 and Rate 15
        /// give 200 × 15 × 0.01 = 30.
        /// </summary>
        class TaxFormula : ComplexFormulaGenerator<QuoteProposal, Double>
        {
            public override IComplexFormulaNode<QuoteProposal, double> GetFormula()
            {
                return
                    If<double>( x => x.Property( y => y.Price ),
                            Condition.Equals,
                            x => x.Constant( 0.0 ),
                            null )
                        .Then(
                            Aggregate<QuoteProposalCostSheet>( AggregateCalculation.Sum, x => x.Property( y => y.Tax ) )
                                .WithLink( x => x.Proposal.ID, x => x.ID ) )
                        .Else(
                            Formula( FormulaOperator.Multiply,
                                Property( x => x.Price ),
                                Property( x => x.TaxCode.Rate ),
                                Constant( 0.01 ) ) );
            }
        }

        /// <summary>
        /// Optionally visible but never editable; the stored value is whatever TaxFormula yields.
        /// </summary>
        [CurrencyEditor( Visible = Visible.Optional, Editable = Editable.Hidden)]
        [ComplexFormula(typeof(TaxFormula))]
        public Double Tax
        {
            get => GetValue<Double>( typeof( Double ), ref _tax, nameof( Tax ) );
            set
            {
                if( _tax == value )
                    return;
                Object e = this.Tax;
                SetValue<Double>( typeof( Double ), ref _tax, nameof( Tax ), value );
                OnPropertyChanged( nameof( Tax ), e, this.Tax );
            }
        }

        /// <summary>
        /// With a non-zero Price, the result is Price plus this entity's Tax property, which
        /// TaxFormula defines. Example: Price 200 with Tax 30 gives 230. With Price 0, it sums the
        /// rows' IncTax instead of adding anything to Price.
        /// </summary>
        class IncTaxFormula : ComplexFormulaGenerator<QuoteProposal, Double>
        {
            public override IComplexFormulaNode<QuoteProposal, double> GetFormula()
            {
                return
                    If<double>( x => x.Property( y => y.Price ),
                            Condition.Equals,
                            x => x.Constant( 0.0 ),
                            null )
                        .Then(
                            Aggregate<QuoteProposalCostSheet>( AggregateCalculation.Sum, x => x.Property( y => y.IncTax ) )
                                .WithLink( x => x.Proposal.ID, x => x.ID ) )
                        .Else(
                            Formula( FormulaOperator.Add,
                                Property( x => x.Price ),
                                Property( x => x.Tax ) ) );
            }
        }

        /// <summary>
        /// Read-only total including tax; it depends on Tax, so a change to TaxCode.Rate alters
        /// both values.
        /// </summary>
        [CurrencyEditor( Visible = Visible.Optional, Editable = Editable.Hidden)]
        [ComplexFormula(typeof(IncTaxFormula))]
        public Double IncTax
        {
            get => GetValue<Double>( typeof( Double ), ref _incTax, nameof( IncTax ) );
            set
            {
                if( _incTax == value )
                    return;
                Object e = this.IncTax;
                SetValue<Double>( typeof( Double ), ref _incTax, nameof( IncTax ), value );
                OnPropertyChanged( nameof( IncTax ), e, this.IncTax );
            }
        }

        /// <summary>
        /// Placed first in its own "Preamble" editor group instead of the numbered main sequence
        /// used by the fields above.
        /// </summary>
        [EditorSequence("Preamble", 1)]
        [RichTextEditor(Visible = Visible.Default)]
        public String Preamble
        {
            get => GetValue<String>( typeof( String ), ref _preamble, nameof( Preamble ) );
            set
            {
                if( String.Equals( _preamble, value, StringComparison.Ordinal ) )
                    return;
                Object e = this.Preamble;
                SetValue<String>( typeof( String ), ref _preamble, nameof( Preamble ), value );
                OnPropertyChanged( nameof( Preamble ), e, this.Preamble );
            }
        }

        /// <summary>
        /// Like Preamble, it is the sole first entry of a separate "Summary" editor group.
        /// </summary>
        [RichTextEditor(Visible = Visible.Default)]
        [EditorSequence("Summary", 1)]
        public String Summary
        {
            get => GetValue<String>( typeof( String ), ref _summary, nameof( Summary ) );
            set
            {
                if( String.Equals( _summary, value, StringComparison.Ordinal ) )
                    return;
                Object e = this.Summary;
                SetValue<String>( typeof( String ), ref _summary, nameof( Summary ), value );
                OnPropertyChanged( nameof( Summary ), e, this.Summary );
            }
        }

        /// <summary>
        /// Has no editor, so ordering among proposals is only changed by code assigning this value.
        /// </summary>
        [NullEditor]
        public Int64 Sequence
        {
            get => GetValue<Int64>( typeof( Int64 ), ref _sequence, nameof( Sequence ) );
            set
            {
                if( _sequence == value )
                    return;
                Object e = this.Sequence;
                SetValue<Int64>( typeof( Int64 ), ref _sequence, nameof( Sequence ), value );
                OnPropertyChanged( nameof( Sequence ), e, this.Sequence );
            }
        }
    }

    /// <summary>
    /// Defines a row's ex-tax amount as its CostSheet's ExTax multiplied by the Qty modifier.
    /// Example: cost sheet ExTax 12.5 and Qty 4 give 50.
    /// </summary>
    public class QuoteProposalCostSheetExTax : IFormula<QuoteProposalCostSheet, double>
    {
        public Expression<Func<QuoteProposalCostSheet, double>> Value => x => x.CostSheet.ExTax;
        public Expression<Func<QuoteProposalCostSheet, double>>[] Modifiers => new Expression<Func<QuoteProposalCostSheet, double>>[] { x => x.Qty };
        public FormulaOperator Operator => FormulaOperator.Multiply;
        public FormulaType Type => FormulaType.Virtual;
    }

    /// <summary>
    /// Same shape as the ex-tax formula but over CostSheet.Tax. Example: Tax 2.5 and Qty 4 give 10.
    /// </summary>
    public class QuoteProposalCostSheetTax : IFormula<QuoteProposalCostSheet, double>
    {
        public Expression<Func<QuoteProposalCostSheet, double>> Value => x => x.CostSheet.Tax;
        public Expression<Func<QuoteProposalCostSheet, double>>[] Modifiers => new Expression<Func<QuoteProposalCostSheet, double>>[] { x => x.Qty };
        public FormulaOperator Operator => FormulaOperator.Multiply;
        public FormulaType Type => FormulaType.Virtual;
    }

    /// <summary>
    /// Multiplies CostSheet.IncTax by Qty. Example: 15 and Qty 4 give 60, matching the ex-tax and
    /// tax examples added together.
    /// </summary>
    public class QuoteProposalCostSheetIncTax : IFormula<QuoteProposalCostSheet, double>
    {
        public Expression<Func<QuoteProposalCostSheet, double>> Value => x => x.CostSheet.IncTax;
        public Expression<Func<QuoteProposalCostSheet, double>>[] Modifiers => new Expression<Func<QuoteProposalCostSheet, double>>[] { x => x.Qty };
        public FormulaOperator Operator => FormulaOperator.Multiply;
        public FormulaType Type => FormulaType.Virtual;
    }

}
