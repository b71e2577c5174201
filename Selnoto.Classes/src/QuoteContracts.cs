/*
 * Defines a contract attached to a quote, with a description, price, tax code, confirmation date
 * and job scope, plus three computed totals: ExTax, Tax and IncTax. Each total comes from a
 * formula generator. When Price is exactly zero, the total is the sum of the matching field over
 * QuoteContractProposal rows whose Contract.ID equals this contract's ID. Otherwise it is derived
 * from Price and the tax code rate. Every property setter follows the same sequence: return early
 * if the value is unchanged, read the old value through the getter, store the new one with
 * SetValue, then raise OnPropertyChanged with the old and new values. QuoteContractLink is a
 * reference to a contract that carries its ID along with the quote, description and totals as
 * plain stored values.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing requires CanView&lt;Quote&gt;, while both editing and deleting require
    /// CanEdit&lt;Quote&gt;, so contract permissions follow the quote's permissions.
    /// </summary>
    [UserTracking(typeof(Quote))]
    [EntitySecurity(CanView = typeof(CanView<Quote>), CanEdit = typeof(CanEdit<Quote>), CanDelete = typeof(CanEdit<Quote>))]
    public class QuoteContract : Entity, IRemotable, IPersistent,IQuoteContract,ILicense<QuotesManagementLicense>,IOneToMany<Quote>
    {
        private QuoteLink fQuote;
        /// <summary>
        /// The SetNull delete action means that deleting the referenced quote clears this link
        /// rather than removing the contract.
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.SetNull)]
        public QuoteLink Quote
        {
            get{return GetValue<QuoteLink>("Quote", ref fQuote); }
            set
            {
                // The early return stops unchanged assignments from calling SetValue or raising a
                // change notification.
                if (Equals(fQuote, value))
                    return;

                // The old value is read through the getter rather than the field, so the
                // notification reports what GetValue returned before the change.
                var oldValue = Quote;
                SetValue<QuoteLink>("Quote", ref fQuote, value);
                OnPropertyChanged("Quote", oldValue, Quote);
            }
        }

        /// <summary>
        /// Restricts the JobScope lookup to scopes belonging to the same job as the contract's
        /// quote.
        /// </summary>
        private class QuoteContractJobScopeLookup : LookupDefinitionGenerator<JobScope, QuoteContract>
        {
            public override Filter<JobScope> DefineFilter(QuoteContract[]? items)
            {
                // With a null or empty selection there is no job to filter on, so the factory's
                // default JobScope filter is returned.
                if (items is null || !items.Any())
                    return LookupFactory.DefineFilter<JobScope>();
                
                // Only the first item's job is used. For example, if two contracts from different
                // jobs are selected, the lookup offers only scopes of the first contract's job.
                return FilterBuilder.IsEqualTo(Filter<JobScope>.Where(x => x.Job.ID), items.First().Quote.Job.ID);
            }

            public override Columns<QuoteContract> DefineFilterColumns()
            {
                // The filter is built from items[0].Quote.Job.ID, so it is loaded with the primary key.
                return new Columns<QuoteContract>(ColumnTypeFlags.IncludeID).Add(x => x.Quote.Job.ID);
            }
        }
        
        private string fDescription;
        [TextBoxEditor]
        [EditorSequence(1)]
        public string Description
        {
            get { return GetValue<string>("Description", ref fDescription); }
            set
            {
                // Ordinal comparison is case-sensitive, so changing "abc" to "ABC" counts as a
                // change and raises a notification.
                if (String.Equals(fDescription, value, StringComparison.Ordinal))
                    return;

                var oldValue = Description;
                SetValue<string>("Description", ref fDescription, value);
                OnPropertyChanged("Description", oldValue, Description);
            }
        }

        private double fPrice;
        [CurrencyEditor]
        [EditorSequence(2)]
        public double Price
        {
            get { return GetValue<double>("Price", ref fPrice); }
            set
            {
                // Exact double equality is used, so any difference at all, however tiny, is
                // treated as a change.
                if (fPrice == value)
                    return;

                var oldValue = Price;
                SetValue<double>("Price", ref fPrice, value);
                OnPropertyChanged("Price", oldValue, Price);
            }
        }
        
        private TaxCodeLink fTaxCode;
        [EditorSequence(3)]
        public  TaxCodeLink TaxCode
        {
            get { return GetValue<TaxCodeLink>("TaxCode", ref fTaxCode); }
            set
            {
                if (Equals(fTaxCode, value))
                    return;

                var oldValue = TaxCode;
                SetValue<TaxCodeLink>("TaxCode", ref fTaxCode, value);
                OnPropertyChanged("TaxCode", oldValue, TaxCode);
            }
        }


        /// <summary>
        /// When Price is 0, ExTax is the sum of the linked proposals' ExTax. For example, proposals
        /// of 100 and 250 give 350. For any other price, ExTax is simply Price, so a Price of 500
        /// gives 500.
        /// </summary>
        private class ExTaxFormula: ComplexFormulaGenerator<QuoteContract,double>
        {
            public override IComplexFormulaNode<QuoteContract, double> GetFormula()
            {
                return
                    If<double>(x => x.Property(x => x.Price), condition:Condition.Equal,
                        x => x.Constant(0.00))
                        .Then(
                            Aggregate<QuoteContractProposal>(AggregateCalculation.Sum,
                                x => x.Property(x => x.ExTax))
                            .WithLink(x => x.Contract.ID,x => x.ID)
                        )
                        .Else(Property(x => x.Price));
            }
        }

        /// <summary>
        /// Read-only in the editor and excluded from summaries, because its value comes from
        /// ExTaxFormula.
        /// </summary>
        private double fExTax;
        [CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Disabled)]
        [ComplexFormula(typeof(ExTaxFormula))]
        public double ExTax
        {
            get { return GetValue<double>("ExTax", ref fExTax); }
            set
            {
                if (fExTax == value) 
                    return;
                
                var oldValue = ExTax;
                SetValue<double>("ExTax", ref fExTax, value);
                OnPropertyChanged("ExTax", oldValue, ExTax);
            }
        }

        
        private class TaxFormula: ComplexFormulaGenerator<QuoteContract,double>
        {
            public override IComplexFormulaNode<QuoteContract, double> GetFormula()
            {
                // When Price is 0, Tax is the sum of the proposals' Tax. Otherwise it is Price ×
                // TaxCode.Rate × 0.01, which treats the rate as a percentage. For example, Price
                // 200 at rate 10 gives 200 × 10 × 0.01 = 20.
                return 
                    If<double>(x => x.Property(x => x.Price), condition:Condition.Equal,
                            x => x.Constant(0.00))
                       .Then(
                           Aggregate<QuoteContractProposal>(AggregateCalculation.Sum,
                                    x => x.Property(x => x.Tax))
                               .WithLink(x => x.Contract.ID,x => x.ID)
                       )
                        .Else(Formula(FormulaOperator.Multiply,
                            Property(x => x.Price), 
                            Property(x => x.TaxCode.Rate),
                            Constant(0.01)
                            ));
            }

        }

        private double fTax;
        [CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Disabled)]
        [ComplexFormula(typeof(TaxFormula))]
        public double Tax
        {
            get { return GetValue<double>("Tax", ref fTax); }
            set
            {
                if (fTax == value)
                    return;

                var oldValue = Tax;
                SetValue<double>("Tax", ref fTax, value);
                OnPropertyChanged("Tax", oldValue, Tax);
            }
        }

        private class IncTaxFormula : ComplexFormulaGenerator<QuoteContract, double>
        {
            public override IComplexFormulaNode<QuoteContract, double> GetFormula()
            {
                // When Price is 0, IncTax sums the proposals' IncTax. Otherwise it adds Price to
                // the computed Tax property, so Price 200 with Tax 20 gives 220.
                return
                    If<double>(x => x.Property(x => x.Price), condition:Condition.Equal,
                            x => x.Constant(0.00))
                        .Then(
                            Aggregate<QuoteContractProposal>(AggregateCalculation.Sum,
                                x => x.Property(x => x.IncTax))
                            .WithLink(x => x.Contract.ID,x => x.ID)
                        )
                        .Else(Formula(FormulaOperator.Add,
                            Property(x => x.Price),
                            Property(x => x.Tax)));
            }
        }
        private double fIncTax;
        /// <summary>
        /// Hidden and read-only in the editor, because its value comes from IncTaxFormula.
        /// </summary>
        [CurrencyEditor(Visible = Visible.Hidden,Editable =Editable.Disabled,Summary = Summary.Disabled)]
        [ComplexFormula(typeof(IncTaxFormula))]
        public double IncTax
        {
            get { return GetValue<double>("IncTax", ref fIncTax); }
            set
            {
                if (fIncTax == value)
                    return;

                var oldValue = IncTax;
                SetValue<double>("IncTax", ref fIncTax, value);
                OnPropertyChanged("IncTax", oldValue, IncTax);
            }
        }

        /// <summary>
        /// Shares editor sequence 2 with Price, just as JobScope below shares sequence 3 with
        /// TaxCode.
        /// </summary>
        private DateTime fConfirmed;
        [DateTimeEditor]
        [EditorSequence(2)]
        public DateTime Confirmed
        {
            get { return GetValue<DateTime>("Confirmed", ref fConfirmed); }
            set
            {
                // DateTime.Equals compares ticks only, so two values that differ only in Kind are
                // treated as unchanged.
                if (DateTime.Equals(fConfirmed, value))
                    return;

                var oldValue = Confirmed;
                SetValue<DateTime>("Confirmed", ref fConfirmed, value);
                OnPropertyChanged("Confirmed", oldValue, Confirmed);
            }
        }
        private JobScopeLink fJobScope;
        /// <summary>
        /// Choices are limited by QuoteContractJobScopeLookup, which filters on the job of the
        /// contract's quote.
        /// </summary>
        [LookupDefinition(typeof(QuoteContractJobScopeLookup))]
        [EditorSequence(3)]
        public  JobScopeLink JobScope
        {
            get { return GetValue<JobScopeLink>("JobScope", ref fJobScope); }
            set
            {
                if (Equals(fJobScope, value))
                    return;

                var oldValue = JobScope;
                SetValue<JobScopeLink>("JobScope", ref fJobScope, value);
                OnPropertyChanged("JobScope", oldValue, JobScope);
            }
        }
}

    /// <summary>
    /// A reference to a QuoteContract. The ID selects the contract, and the other properties hold
    /// copies of its fields for display.
    /// </summary>
    public class QuoteContractLink : EntityLink<QuoteContract>,IQuoteContract
    {
        private Guid fID;
        /// <summary>
        /// The lookup editor chooses among QuoteContract records, and the chosen record's ID is
        /// stored here.
        /// </summary>
        [LookupEditor(typeof(QuoteContract))]
        public override Guid ID
        {
            get{ return GetValue<Guid>("ID", ref fID); }
            set
            {
                if (fID == value)
                    return;

                var oldValue = ID;
                SetValue<Guid>("ID", ref fID, value);
                OnPropertyChanged("ID", oldValue, ID);
            }
        }
        private QuoteLink fQuote;
        /// <summary>
        /// Unlike the entity's Quote property, this one carries no relationship attribute, so no
        /// delete action is declared for it.
        /// </summary>
        [NullEditor]
        public QuoteLink Quote
        {
            get{return GetValue<QuoteLink>("Quote", ref fQuote); }
            set
            {
                if (Equals(fQuote, value))
                    return;

                var oldValue = Quote;
                SetValue<QuoteLink>("Quote", ref fQuote, value);
                OnPropertyChanged("Quote", oldValue, Quote);
            }
        }
        private string fDescription;
        /// <summary>
        /// Hidden and read-only, so the description travels with the link without being editable
        /// through it.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Hidden,Editable = Editable.Disabled)]
        public string Description
        {
            get { return GetValue<string>("Description", ref fDescription); }
            set
            {
                if (String.Equals(fDescription, value, StringComparison.Ordinal))
                    return;

                var oldValue = Description;
                SetValue<string>("Description", ref fDescription, value);
                OnPropertyChanged("Description", oldValue, Description);
            }
        }

        private double fExTax;
        /// <summary>
        /// These totals have no formula attribute on the link. They are stored values, not
        /// recalculated from proposals here.
        /// </summary>
        [CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Disabled)]
        public double ExTax
        {
            get { return GetValue<double>("ExTax", ref fExTax); }
            set
            {
                if (fExTax == value) 
                    return;
                
                var oldValue = ExTax;
                SetValue<double>("ExTax", ref fExTax, value);
                OnPropertyChanged("ExTax", oldValue, ExTax);
            }
        }
        
        private double fTax;
        [CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Disabled)]
        public double Tax
        {
            get { return GetValue<double>("Tax", ref fTax); }
            set
            {
                if (fTax == value)
                    return;

                var oldValue = Tax;
                SetValue<double>("Tax", ref fTax, value);
                OnPropertyChanged("Tax", oldValue, Tax);
            }
        }

        private double fIncTax;
        [CurrencyEditor(Visible = Visible.Hidden,Editable =Editable.Disabled,Summary = Summary.Disabled)]
        public double IncTax
        {
            get { return GetValue<double>("IncTax", ref fIncTax); }
            set
            {
                if (fIncTax == value)
                    return;

                var oldValue = IncTax;
                SetValue<double>("IncTax", ref fIncTax, value);
                OnPropertyChanged("IncTax", oldValue, IncTax);
            }
        }

    }
}
