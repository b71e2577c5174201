/*
 * Defines a job scope record that belongs to a job, can nest under a parent scope of the same job,
 * and holds quantity, rate, retention, tax and status values. Stored properties share one setter
 * pattern that skips unchanged values and reports old and new values to OnPropertyChanged. Cost,
 * sell, margin, markup, invoice and material totals are not stored by setters but declared as
 * formulas and aggregates over cost centres, activities, invoice lines and stock movements, each
 * joined back through a scope ID. The parent lookup filters candidates through a tree of the job's
 * scopes, and the auto-increment members number scopes within each job.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing needs view rights on Job, while editing and deleting both need edit rights on Job,
    /// so a scope's permissions follow its job rather than a right of its own.
    /// </summary>
    [UserTracking(typeof(Job))]
    [EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
    public class JobScope : Entity, IRemotable, IPersistent, ITaxable, IStringAutoIncrement<JobScope>, ILicense<ProjectManagementLicense>
    {
        /// <summary>
        /// Backing field for Job; unlike most scalar fields here it is read through GetValue rather
        /// than returned directly.
        /// </summary>
        private InternalJobLink _Job;
        
        [NullEditor()]
        public InternalJobLink Job
        {
            get { return GetValue(ref _Job, nameof(Job)); }
            // Setters in this class share this sequence: return early when unchanged so no event
            // fires, capture the old value through the getter, store with SetValue, then read the
            // new value back through the getter and pass both to OnPropertyChanged.
            set { if (Equals(_Job, value)) return; var oldValue = Job; SetValue(ref _Job, nameof(Job), value); var newValue = Job; OnPropertyChanged(nameof(Job), oldValue, newValue); }    
        }
        
        private JobScopeType _Type;
        
        [EnumLookupEditor(typeof(JobScopeType), Visible=Visible.Default)]
        [EditorSequence(1)]        
        public JobScopeType Type
        {
            get {  return (_Type); }
            set { if (_Type == value) return; var oldValue = Type; SetValue(ref _Type, nameof(Type), value); var newValue = Type; OnPropertyChanged(nameof(Type), oldValue, newValue); }
        }
        
        private string _Number;
        
        [CodeEditor(Editable=Editable.Enabled, Visible=Visible.Default)]
        [EditorSequence(2)]
        public string Number
        {
            get {  return (_Number); }
            // string.Equals here is ordinal and case-sensitive, so changing only letter case
            // counts as a change and raises the event, while assigning null over null returns
            // early.
            set { if (string.Equals(_Number, value)) return; var oldValue = Number; SetValue(ref _Number, nameof(Number), value); var newValue = Number; OnPropertyChanged(nameof(Number), oldValue, newValue); }
        }

        private string _Description;
        
        [MemoEditor(Visible = Visible.Default)]
        [EditorSequence(3)]
        public string Description
        {
            get {  return (_Description); }
            set { if (string.Equals(_Description, value)) return; var oldValue = Description; SetValue(ref _Description, nameof(Description), value); var newValue = Description; OnPropertyChanged(nameof(Description), oldValue, newValue); }
        }

        private string _SourceRef;
        
        [EditorSequence(4)]
        [TextBoxEditor]
        public string SourceRef
        {
            get {  return (_SourceRef); }
            set { if (string.Equals(_SourceRef, value)) return; var oldValue = SourceRef; SetValue(ref _SourceRef, nameof(SourceRef), value); var newValue = SourceRef; OnPropertyChanged(nameof(SourceRef), oldValue, newValue); }
        }

        /// <summary>
        /// Starts at 1 rather than 0; the constructor sets the same value again.
        /// </summary>
        private double _Qty = 1d;
        
        [EditorSequence(21)]
        [DoubleEditor(Visible = Visible.Optional)]
        public double Qty
        {
            get {  return (_Qty); }
            // The check uses exact double equality, so a value that differs only by rounding still
            // counts as a change, and assigning NaN always passes the check because NaN never
            // equals itself.
            set { if (_Qty == value) return; var oldValue = Qty; SetValue(ref _Qty, nameof(Qty), value); var newValue = Qty; OnPropertyChanged(nameof(Qty), oldValue, newValue); }
        }
        
        private double _Rate;
       
        [EditorSequence(22)]
        [CurrencyEditor(Visible = Visible.Optional)]
        public double Rate
        {
            get {  return (_Rate); }
            set { if (_Rate == value) {return;} var oldValue = Rate; SetValue(ref _Rate, nameof(Rate), value); var newValue = Rate; OnPropertyChanged(nameof(Rate), oldValue, newValue); }
        }

        private string _UnitType;
        
        [EditorSequence(23)]
        [TextBoxEditor(Visible = Visible.Optional)]
        public string UnitType
        {
            get { return (_UnitType); }
            set { if (string.Equals(_UnitType, value)) return; var oldValue = UnitType; SetValue(ref _UnitType, nameof(UnitType), value); var newValue = UnitType; OnPropertyChanged(nameof(UnitType), oldValue, newValue); }
        }
        
        private double _RetentionRate;        
       
        [EditorSequence(24)]
        [DoubleEditor(Visible=Visible.Optional)]
        public double RetentionRate
        {
            get {  return (_RetentionRate); }
            set { if (_RetentionRate == value) return; var oldValue = RetentionRate; SetValue(ref _RetentionRate, nameof(RetentionRate), value); var newValue = RetentionRate; OnPropertyChanged(nameof(RetentionRate), oldValue, newValue); }
        }

        private bool _ExcludeRetention;        
       
        [EditorSequence(25)]
        [CheckBoxEditor(Visible=Visible.Optional)]
        public bool ExcludeRetention
        {
            get {  return (_ExcludeRetention); }
            set { if (_ExcludeRetention == value) return; var oldValue = ExcludeRetention; SetValue(ref _ExcludeRetention, nameof(ExcludeRetention), value); var newValue = ExcludeRetention; OnPropertyChanged(nameof(ExcludeRetention), oldValue, newValue); }
        }

        /// <summary>
        /// Supplies the candidate list for Parent, keeping the chosen parent inside the edited
        /// scopes' job and outside their own subtrees.
        /// </summary>
        private class JobScopeLookup : LookupDefinitionGenerator<JobScope, JobScope>
        {
            public override Filter<JobScope> DefineFilter(JobScope[] items)
            {
                //Resolve the sub-tree for item T

                if (items == null || items.Any() == false) 
                    return Filter.None<JobScope>();

                // Only the first item's job is used, so every edited item is treated as belonging
                // to that job; only ID and Parent.ID are fetched, which are the two values the
                // tree load reads.
                var scopes = Client.Query<JobScope>(Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(items.First().Job.ID), 
                        Columns.None<JobScope>().Add(x => x.ID).Add(x => x.Parent.ID)
                    );
                
                // The tree is rooted at Guid.Empty; Load keys each scope by its ID and hangs it
                // under the node matching its Parent.ID.
                var tree = new CoreTreeNodes<Guid>(Guid.Empty);
                tree.Load<JobScope>(scopes, x => x.ID, x => x.Parent.ID);
                
                // Example: with scopes A, B under A, and C under B, editing A collects A, B and C,
                // so the filter below leaves only the job's other scopes as parent candidates.
                var children = items.SelectMany(x => tree.GetChildren(x.ID)).ToArray();
                
                // Excludes every descendant of the edited scopes, so a scope can never be
                // re-parented under one of its own children and form a cycle. GetChildren yields
                // each scope itself first, so none can become its own parent either.
                return Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(items.First().Job.ID).And(x => x.ID).NotInList(children.Select(x => x.ID).ToArray());
            }

            /// <summary>
            /// Columns for the lookup rows: the same ID and Parent.ID the tree is built from, plus
            /// Number.
            /// </summary>
            public override Columns<JobScope> DefineFilterColumns()
            {
                return Columns.None<JobScope>().Add(x => x.ID).Add(x => x.Parent.ID).Add(x => x.Number);
            }
        }

        /// <summary>
        /// Parent is a plain auto-property, so unlike the backing-field properties above its setter
        /// raises no change event; its choices come from JobScopeLookup.
        /// </summary>
        [LookupDefinition(typeof(JobScopeLookup))]
        [EditorSequence(4)]
        public JobScopeLink Parent { get; set; }

        private class MaterialsCostAggregate : ComplexFormulaGenerator<JobScope, Double>
        {
            public override IComplexFormulaNode<JobScope, Double> GetFormula()
            {
                // Sums Cost over every JobScopeCostCentre whose Scope.ID equals this scope's ID;
                // MaterialsSell below uses the same link over Sell.
                return Aggregate<JobScopeCostCentre>(AggregateCalculation.Sum, x => x.Property(p => p.Cost))
                    .WithLink(_ => _.Scope.ID, _ => _.ID);
            }
        }

        [ComplexFormula(typeof(MaterialsCostAggregate))]
        [EditorSequence(5)]
        [CurrencyEditor(Summary = Summary.Sum, Visible = Visible.Optional, Editable = Editable.Hidden)]
        public double MaterialsCost { get; set; }

        private class MaterialsSellAggregate : ComplexFormulaGenerator<JobScope, Double>
        {
            public override IComplexFormulaNode<JobScope, Double> GetFormula()
            {
                return Aggregate<JobScopeCostCentre>(AggregateCalculation.Sum, x => x.Property(p => p.Sell))
                    .WithLink(_ => _.Scope.ID, _ => _.ID);
            }
        }

        [ComplexFormula(typeof(MaterialsSellAggregate))]
        [EditorSequence(6)]
        [CurrencyEditor(Summary = Summary.Sum, Visible = Visible.Optional, Editable = Editable.Hidden)]
        public double MaterialsSell { get; set; }

        private class MaterialsMarginFormula : ComplexFormulaGenerator<JobScope, double>
        {
            public override IComplexFormulaNode<JobScope, double> GetFormula()
            {
                // Computes (MaterialsSell minus MaterialsCost) times 100, divided by
                // MaterialsSell. Example: sell 200 and cost 150 give 50 times 100 over 200, a
                // margin of 25.
                return Formula(
                    FormulaOperator.Divide,
                    Formula(FormulaOperator.Multiply,
                        Formula(FormulaOperator.Subtract,
                            Property(x => x.MaterialsSell),
                            Property(c => c.MaterialsCost)),
                        Constant(100.0)),
                    Property(c => c.MaterialsSell));
            }
        }

        [ComplexFormula(typeof(MaterialsMarginFormula))]
        [EditorSequence(7)]
        [DoubleEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public double MaterialMargin { get; set; }

        private class MaterialsMarkupFormula : ComplexFormulaGenerator<JobScope, double>
        {
            public override IComplexFormulaNode<JobScope, double> GetFormula()
            {
                // Same numerator as the margin but divided by MaterialsCost. Example: sell 200 and
                // cost 150 give 5000 over 150, a markup of about 33.33.
                return Formula(
                    FormulaOperator.Divide,
                    Formula(FormulaOperator.Multiply,
                        Formula(FormulaOperator.Subtract,
                            Property(x => x.MaterialsSell),
                            Property(c => c.MaterialsCost)),
                        Constant(100.0)),
                    Property(c => c.MaterialsCost));
            }
        }

        [ComplexFormula(typeof(MaterialsMarkupFormula))]
        [EditorSequence(8)]
        [DoubleEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public double MaterialMarkup { get; set; }

        private class LabourCostAggregate : ComplexFormulaGenerator<JobScope, Double>
        {
            public override IComplexFormulaNode<JobScope, Double> GetFormula()
            {
                // Labour totals sum Cost, and below Sell, over JobScopeActivity rows whose
                // Scope.ID matches this scope, mirroring the cost-centre aggregates used for
                // materials.
                return Aggregate<JobScopeActivity>(AggregateCalculation.Sum, x => x.Property(p => p.Cost))
                    .WithLink(_ => _.Scope.ID, _ => _.ID);
            }
        }

        [ComplexFormula(typeof(LabourCostAggregate))]
        [EditorSequence(9)]
        [CurrencyEditor(Summary = Summary.Sum, Visible = Visible.Optional, Editable = Editable.Hidden)]
        public double LabourCost { get; set; }

        private class LabourSellAggregate : ComplexFormulaGenerator<JobScope, double>
        {
            public override IComplexFormulaNode<JobScope, double> GetFormula()
            {
                return Aggregate<JobScopeActivity>(AggregateCalculation.Sum, x => x.Property(p => p.Sell))
                    .WithLink(_ => _.Scope.ID, _ => _.ID);
            }
        }

        [ComplexFormula(typeof(LabourSellAggregate))]
        [EditorSequence(10)]
        [CurrencyEditor(Summary = Summary.Sum, Visible = Visible.Optional, Editable = Editable.Hidden)]
        public double LabourSell { get; set; }

        private class LabourMarginFormula : ComplexFormulaGenerator<JobScope, double>
        {
            public override IComplexFormulaNode<JobScope, double> GetFormula()
            {
                // Same shape as the materials margin over LabourSell and LabourCost. Example: sell
                // 100 and cost 80 give 20 times 100 over 100, a margin of 20.
                return Formula(
                    FormulaOperator.Divide,
                    Formula(FormulaOperator.Multiply,
                        Formula(FormulaOperator.Subtract,
                            Property(x => x.LabourSell),
                            Property(c => c.LabourCost)),
                        Constant(100.0)),
                    Property(c => c.LabourSell));
            }
        }

        [ComplexFormula(typeof(LabourMarginFormula))]
        [EditorSequence(11)]
        [DoubleEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public double LabourMargin { get; set; }

        private class LabourMarkupFormula : ComplexFormulaGenerator<JobScope, double>
        {
            public override IComplexFormulaNode<JobScope, double> GetFormula()
            {
                // Divides by LabourCost instead. Example: sell 100 and cost 80 give 2000 over 80,
                // a markup of 25, higher than the margin of 20 for the same figures.
                return Formula(
                    FormulaOperator.Divide,
                    Formula(FormulaOperator.Multiply,
                        Formula(FormulaOperator.Subtract,
                            Property(x => x.LabourSell),
                            Property(c => c.LabourCost)),
                        Constant(100.0)),
                    Property(c => c.LabourCost));
            }
        }

        [ComplexFormula(typeof(LabourMarkupFormula))]
        [EditorSequence(12)]
        [DoubleEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public double LabourMarkup { get; set; }

        /// <summary>
        /// ExTax is a stored, editable amount with a sum summary, unlike the hidden computed totals
        /// around it.
        /// </summary>
        private double _ExTax;
        
        [EditorSequence(13)]
        [CurrencyEditor(Summary = Summary.Sum, Visible = Visible.Default)]
        public double ExTax
        {
            get { return _ExTax; }
            set { if (_ExTax == value) return; var oldValue = ExTax; SetValue(ref _ExTax, nameof(ExTax), value); var newValue = ExTax; OnPropertyChanged(nameof(ExTax), oldValue, newValue); }
        }

        private TaxCodeLink _TaxCode;
        
        [EditorSequence(14)]
        public TaxCodeLink TaxCode
        {
            get { return GetValue(ref _TaxCode, nameof(TaxCode)); }
            set { if (Equals(_TaxCode, value)) return; var oldValue = TaxCode; SetValue(ref _TaxCode, nameof(TaxCode), value); var newValue = TaxCode; OnPropertyChanged(nameof(TaxCode), oldValue, newValue); }
        }
        
        /// <summary>
        /// Runs once before the type is first used, registering TaxRate as linked to the Rate of
        /// the selected TaxCode.
        /// </summary>
        static JobScope()
        {
            LinkedProperties.Register<JobScope, TaxCodeLink, double>(x => x.TaxCode, x => x.Rate, x => x.TaxRate);
        }

        public static void LinkScopeProperties<TScoped>() where TScoped : class, IJobScopedItem
        {
            // For a job-scoped item type, registers its JobScope ID, Number and Description as
            // linked to the matching fields of its job's DefaultScope; being generic and static,
            // it registers only the TScoped it is called with, so each such type needs its own
            // call.
            LinkedProperties.Register<TScoped, JobScopeLink, Guid>(ass => ass.Job.DefaultScope, scope => scope.ID,
                ass => ass.JobScope.ID);
            LinkedProperties.Register<TScoped, JobScopeLink, string>(ass => ass.Job.DefaultScope, scope => scope.Number,
                ass => ass.JobScope.Number);
            LinkedProperties.Register<TScoped, JobScopeLink, string>(ass => ass.Job.DefaultScope,
                scope => scope.Description, ass => ass.JobScope.Description);
        }

        /// <summary>
        /// IncTax is a plain auto-property carrying no formula or aggregate attribute.
        /// </summary>
        [CurrencyEditor(Visible = Visible.Optional, Summary = Summary.Sum)]
        [EditorSequence(15)]
        public double IncTax { get; set; }

        private JobScopeStatusLink _Status;
        
        [EditorSequence(16)]
        public JobScopeStatusLink Status
        {
            get { return GetValue(ref _Status, nameof(Status)); }
            set { if (Equals(_Status, value)) return; var oldValue = Status; SetValue(ref _Status, nameof(Status), value); var newValue = Status; OnPropertyChanged(nameof(Status), oldValue, newValue); }
        }               

        private class InvoiceExTaxAggregate : ComplexFormulaGenerator<JobScope, double>
        {
            public override IComplexFormulaNode<JobScope, double> GetFormula()
            {
                // Sums ExTax over InvoiceLine rows whose Scope.ID equals this scope's ID.
                return Aggregate<InvoiceLine>(AggregateCalculation.Sum, x => x.Property(p => p.ExTax))
                    .WithLink(_ => _.Scope.ID, _ => _.ID);
            }
        }

        [ComplexFormula(typeof(InvoiceExTaxAggregate))]
        [EditorSequence(17)]
        [CurrencyEditor(Visible = Visible.Default, Editable = Editable.Hidden, Summary = Summary.Sum)]
        public double InvoiceExTax { get; set; }

        [Aggregate(typeof(JobScopeInvoiceTax))]
        [EditorSequence(18)]
        [CurrencyEditor(Visible = Visible.Optional, Editable = Editable.Hidden, Summary = Summary.Sum)]
        public double InvoiceTax { get; set; }

        [Aggregate(typeof(JobScopeInvoiceIncTax))]
        [EditorSequence(19)]
        [CurrencyEditor(Visible = Visible.Optional, Editable = Editable.Hidden, Summary = Summary.Sum)]
        public double InvoiceIncTax { get; set; }

        [Formula(typeof(JobScopeUninvoicedExTax))]
        [EditorSequence(20)]
        [CurrencyEditor(Visible = Visible.Optional, Editable = Editable.Hidden, Summary = Summary.Sum)]
        public double UninvoiceIncTax { get; set; }

        //Materials
        private class MaterialsExTaxFormula : ComplexFormulaGenerator<JobScope, double>
        {
            public override IComplexFormulaNode<JobScope, double> GetFormula()
            {
                // Sums Value over StockMovement rows of type Issue whose JobScope.ID matches this
                // scope; movements of other types are left out.
                return Formula(FormulaOperator.Subtract,
                    Aggregate<StockMovement>(AggregateCalculation.Sum, x => x.Property(x => x.Value))
                        .WithFilter(Filter<StockMovement>.Where(x => x.Type).IsEqualTo(StockMovementType.Issue))
                        .WithLink(_ => _.JobScope.ID, _ => _.ID)
                );
            }
        }

        [CurrencyEditor(Visible = Visible.Optional, Editable = Editable.Hidden, Summary = Summary.Sum)]
        [ComplexFormula(typeof(MaterialsExTaxFormula))]
        public double MaterialsExTax { get; set; }

        private class UninvoicedMaterial : ComplexFormulaGenerator<JobScope, double>
        {
            public override IComplexFormulaNode<JobScope, double> GetFormula()
            {
                // Adds the condition that Invoice.ID equals Guid.Empty to the aggregate used for
                // MaterialsExTax, so it covers a subset of the movements that one sums.
                return Formula(FormulaOperator.Subtract,
                    Aggregate<StockMovement>(AggregateCalculation.Sum, x => x.Property(x => x.Value))
                        .WithFilter(Filter<StockMovement>.Where(x => x.Invoice.ID).IsEqualTo(Guid.Empty).And(x => x.Type).IsEqualTo(StockMovementType.Issue))
                        .WithLink(_ => _.JobScope.ID, _ => _.ID)
                );
            }
        }

        [CurrencyEditor(Visible = Visible.Optional, Editable = Editable.Hidden, Summary = Summary.Sum)]
        [ComplexFormula(typeof(UninvoicedMaterial))]
        public double UninvoicedMaterialsExTax { get; set; }
        
        //Auto Incrementing Number.
        public Expression<Func<JobScope, string>> AutoIncrementField()
        {
            // Number is the field the auto-increment fills.
            return x => x.Number;
        }

        public Filter<JobScope> AutoIncrementFilter()
        {
            // Numbering is counted within one job: the filter matches scopes sharing this scope's
            // Job.ID, so the sequence is drawn only from that job's scopes, and Job must be set
            // before a number is assigned.
            return Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(Job.ID);
        }

        public string AutoIncrementPrefix()
        {
            return "";
        }

        public string AutoIncrementFormat()
        {
            // Example: a next value of 7 formats as 007 and 42 as 042; D3 only pads to three
            // digits, so 1234 stays 1234.
            return "{0:D3}";
        }

        public int AutoIncrementDefault()
        {
            return 0;
        }

        /// <summary>
        /// Backing field for TaxRate, the target of the link registered in the static constructor
        /// against the tax code's Rate.
        /// </summary>
        private double _TaxRate;

        [NullEditor]
        public double TaxRate
        {
            // Read through GetValue like the link properties, and hidden by NullEditor rather than
            // edited directly.
            get { return GetValue(ref _TaxRate, nameof(TaxRate)); }
            set { if (_TaxRate == value) return; var oldValue = TaxRate; SetValue(ref _TaxRate, nameof(TaxRate), value); var newValue = TaxRate; OnPropertyChanged(nameof(TaxRate), oldValue, newValue); }
        }

        private double _Tax;

        [NullEditor(Visible = Visible.Optional, Summary = Summary.Sum)]
        public double Tax
        {
            // Tax is likewise read through GetValue and hidden from editing, yet carries a sum
            // summary.
            get { return GetValue(ref _Tax, nameof(Tax)); }
            set { if (_Tax == value) return; var oldValue = Tax; SetValue(ref _Tax, nameof(Tax), value); var newValue = Tax; OnPropertyChanged(nameof(Tax), oldValue, newValue); }
        }

        /// <summary>
        /// Assigns fields directly instead of through the setters, so building a scope raises no
        /// change events; Type starts as Variation and Qty as 1, the same as its field initializer.
        /// </summary>
        public JobScope()
        {
            _Qty = 1d;
            _Type = JobScopeType.Variation;
        }
    }
}
