/*
 * Holds a cost sheet attached to a quote, with a number built from the "QC" prefix and a six-digit
 * format, a form limited to that quote's forms, a price, a tax code and three calculated amounts.
 * Every setter follows the same steps: it returns early when the value is unchanged, stores the
 * value through SetValue, then raises OnPropertyChanged with the old and new values read back
 * through the getter. ExTax, Tax and IncTax come from nested formula classes. When Price is zero
 * they sum the linked QuoteCostSheetItem rows; otherwise they are worked out from Price and the
 * tax code.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

[UserTracking(typeof(Quote))]
[EntitySecurity(CanView = typeof(CanView<Quote>), CanEdit = typeof(CanEdit<Quote>), CanDelete = typeof(CanEdit<Quote>))]
public class QuoteCostSheet : Entity, IRemotable, IPersistent, IQuoteCostSheet, ISequenceable, ILicense<QuotesManagementLicense>, IStringAutoIncrement<QuoteCostSheet>
{
    private long m_Sequence;
    [NullEditor]
    public long Sequence
    {
        get => GetValue(ref m_Sequence);
        set
        {
            // The early return means no change notification is raised when the same sequence is
            // assigned again.
            if(m_Sequence == value) return;
            var old = Sequence;
            SetValue(ref m_Sequence, value);
            var @new = Sequence;
            OnPropertyChanged(nameof(Sequence), old, @new);
        }
    }
    /// <summary>
    /// Tells the auto-increment mechanism to write generated values into Number.
    /// </summary>
    public Expression<Func<QuoteCostSheet, string>> AutoIncrementField()
        => x => x.Number;

    public string AutoIncrementPrefix()
        => "QC";

    /// <summary>
    /// The D6 specifier pads the counter to six digits, so 42 becomes "000042". The method is
    /// virtual, so a subclass can use a different width.
    /// </summary>
    public virtual string AutoIncrementFormat()
        => "{0:D6}";

    public Filter<QuoteCostSheet>? AutoIncrementFilter()
        => null;

    /// <summary>
    /// The counter starts at 1 when there is no earlier value to continue from.
    /// </summary>
    public int AutoIncrementDefault() => 1;

    private QuoteLink m_Quote;

    [NullEditor]
    [EntityRelationship(DeleteAction.Cascade)]
    public QuoteLink Quote
    {
        get => GetValue(ref m_Quote);
        set
        {
            if(Equals(m_Quote, value)) return;
            var old = Quote;
            SetValue(ref m_Quote, value);
            var @new = Quote;
            OnPropertyChanged(nameof(Quote), old, @new);
        }
    }

    private string m_Number;

    [EditorSequence(1)]
    [CodeEditor]
    public string Number
    {
        get => GetValue(ref m_Number);
        set
        {
            // The comparison is ordinal, so a change in letter case alone still counts as a change
            // and raises a notification.
            if(string.Equals(m_Number, value, StringComparison.Ordinal))
                return;
            var old = Number;
            SetValue(ref m_Number, value);
            var @new = Number;
            OnPropertyChanged(nameof(Number), old, @new);
        }
    }

    private string m_Description;

    [EditorSequence(2)]
    [TextBoxEditor(Visible = Visible.Hidden)]
    public string Description
    {
        get => GetValue(ref m_Description);
        set    
        {
            if(string.Equals(m_Description, value, StringComparison.Ordinal))
                return;
            var old = Description;
            SetValue(ref m_Description, value);
            var @new = Description;
            OnPropertyChanged(nameof(Description), old, @new);
        }
    }

    private QuoteFormLink m_Form;
    [EditorSequence(3)]
    [LookupDefinition(typeof(QuoteCostSheetFormLookup))]
    public QuoteFormLink Form
    {
        get => GetValue(ref m_Form);
        set
        {
            if(Equals(m_Form, value))
                return;
            var old = Form;
            SetValue(ref m_Form, value);
            var @new = Form;
            OnPropertyChanged(nameof(Form), old, @new);
        }
    }

    private CostSheetLink m_CostSheet;

    [EntityRelationship(DeleteAction.SetNull)]
    [EditorSequence(4)]
    public CostSheetLink CostSheet
    {
        get => GetValue(ref m_CostSheet);
        set
        {
            if(Equals(m_CostSheet, value))
                return;
            var old = CostSheet;
            SetValue(ref m_CostSheet, value);
            var @new = CostSheet;
            OnPropertyChanged(nameof(CostSheet), old, @new);
        }
    }

    private class QuoteCostSheetFormLookup : LookupDefinitionGenerator<QuoteForm, QuoteCostSheet>
    {
        /// <summary>
        /// Builds the filter for the Form lookup from the cost sheets being edited.
        /// </summary>
        public override Filter<QuoteForm> DefineFilter(QuoteCostSheet[]? items)
        {
            // With a null or empty selection there is no quote to match on, so the default filter
            // from LookupFactory is returned.
            if (items is null || !items.Any())
                return LookupFactory.DefineFilter<QuoteForm>();
            // Only the first item's Quote.ID is used. If several sheets from different quotes are
            // selected, the list shows the forms whose Parent is the first sheet's quote.
            return Filter<QuoteForm>.Where(x => x.Parent.ID).IsEqualTo(items.First().Quote.ID);
        }

        /// <summary>
        /// The ID and Quote.ID columns are requested for the records passed to DefineFilter.
        /// </summary>
        public override Columns<QuoteCostSheet> DefineFilterColumns()
        {
            return new Columns<QuoteCostSheet>(ColumnTypeFlags.IncludeID).Add(x => x.Quote.ID);
        }
    }
    
    private double m_Price;
    [EditorSequence(5)]
    [CurrencyEditor]
    public double Price
    {
        get => GetValue(ref m_Price);
        set
        {
            // Exact double comparison, so any difference at all in the value is treated as a
            // change.
            if(m_Price == value) return;
            var old = Price;
            SetValue(ref m_Price, value);
            var @new = Price;
            OnPropertyChanged(nameof(Price), old, @new);
        }
    }

    private TaxCodeLink m_TaxCode;
    [EditorSequence(6)]
    public TaxCodeLink TaxCode
    {
        get => GetValue(ref m_TaxCode);
        set
        {
            if(Equals(m_TaxCode, value )) return;
            var old = TaxCode;
            SetValue(ref m_TaxCode, value);
            var @new = TaxCode;
            OnPropertyChanged(nameof(TaxCode), old, @new);
        }
    }

    private double m_ExTax;
    /// <summary>
    /// The value comes from ExTaxFormula and is shown hidden and disabled, so users do not type it
    /// in.
    /// </summary>
    [ComplexFormula(typeof(ExTaxFormula))]
    [CurrencyEditor(Visible = Visible.Hidden, Editable = Editable.Disabled)]
    public double ExTax
    {
        get => GetValue(ref m_ExTax);
        set
        {
            if (m_ExTax == value) return;
            var old = ExTax;
            SetValue(ref m_ExTax, value);
            var @new = ExTax;
            OnPropertyChanged(nameof(ExTax), old, @new);
        }
    }

    private double m_Tax;
    [ComplexFormula(typeof(TaxFormula))]
    [CurrencyEditor(Visible = Visible.Optional, Editable = Editable.Disabled)]
    public double Tax
    {
        get => GetValue(ref m_Tax);
        set
        {
            if(m_Tax == value) return;
            var old = Tax;
            SetValue(ref m_Tax, value);
            var @new = Tax;
            OnPropertyChanged(nameof(Tax), old, @new);
        }  
    }
    
    private double m_IncTax;
    [ComplexFormula(typeof(IncTaxFormula))]
    [CurrencyEditor(Visible = Visible.Optional, Editable = Editable.Disabled)]
    public double IncTax
    {
        get => GetValue(ref m_IncTax);
        set
        {
            if(m_IncTax == value) return;
            var old = IncTax;
            SetValue(ref m_IncTax, value);
            var @new = IncTax;
            OnPropertyChanged(nameof(IncTax), old, @new);
        }
    }

    private class ExTaxFormula : ComplexFormulaGenerator<QuoteCostSheet, double>
    {
        public override IComplexFormulaNode<QuoteCostSheet, double> GetFormula()
        {
            // A Price of 0.0 means the total comes from the items. The Then branch sums ExTax over
            // QuoteCostSheetItem rows whose CostSheet.ID equals this sheet's ID. For example,
            // items of 50 and 30 give 80. Any other Price is used as the ex-tax amount unchanged.
            return If<double>(x => x.Property(y => y.Price), Condition.Equals, _ => Constant(0.0))
                .Then(Aggregate<QuoteCostSheetItem>(AggregateCalculation.Sum,
                        x => x.Property(y => y.ExTax))
                    .WithLink(x => x.CostSheet.ID, x => x.ID))
                .Else(Property(x => x.Price));
        }
    }
    private class TaxFormula : ComplexFormulaGenerator<QuoteCostSheet, double>
    {
        public override IComplexFormulaNode<QuoteCostSheet, double> GetFormula()
        {
            // Without a price, Tax is the sum of the items' Tax. With a price, it is Price ×
            // TaxCode.Rate × 0.01, so the rate is read as a percentage: 200 at rate 10 gives 20.
            return If<double>(x => x.Property(y => y.Price), Condition.Equals, x => x.Constant(0.0))
                .Then(Aggregate<QuoteCostSheetItem>(AggregateCalculation.Sum,
                        x => x.Property(y => y.Tax))
                    .WithLink(x => x.CostSheet.ID, x => x.ID))
                .Else(Formula(FormulaOperator.Multiply, Property(x => x.Price),
                    Property(x => x.TaxCode.Rate), Constant(0.01)));
        }
    }
    private class IncTaxFormula : ComplexFormulaGenerator<QuoteCostSheet, double>
    {
        public override IComplexFormulaNode<QuoteCostSheet, double> GetFormula()
        {
            // Adds Price to the formula-derived Tax, so 200 with a Tax of 20 gives 220. With a
            // zero Price, it sums the items' IncTax instead.
            return If<double>(x => x.Property(y => y.Price), Condition.Equals, x => x.Constant(0.0))
                .Then(Aggregate<QuoteCostSheetItem>(AggregateCalculation.Sum,
                        x => x.Property(y => y.IncTax))
                    .WithLink(x => x.CostSheet.ID, x => x.ID))
                .Else(Formula(FormulaOperator.Add, Property(x => x.Price), Property(x => x.Tax)));
        }
    }
}
