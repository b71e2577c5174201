/*
 * Models one line of a supplier bill. It holds what was bought, the amounts in foreign and local
 * currency, the tax, the ledger coding, and links to an order item, consignment, invoice and
 * charge. Each property setter stores its value and raises a change event carrying the old and new
 * values. DoPropertyChanged reacts to those events to keep the line consistent: picking an order
 * item clears the product and job (and the reverse), and foreign and local amounts are converted
 * with the supplier's exchange rate. A static constructor links values from the chosen order item,
 * product and tax code into the line, and nested lookup generators limit which order items,
 * consignments and products can be picked.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Rights on a line follow the parent Bill: viewing needs view rights on the bill, while both
/// editing and deleting a line need edit rights on it.
/// </summary>
[UserTracking(typeof(Bill))]
[EntitySecurity(CanView = typeof(CanView<Bill>), CanEdit = typeof(CanEdit<Bill>), CanDelete = typeof(CanEdit<Bill>))]
public class BillLine : Entity, IRemotable, IPersistent, 
    IOneToMany<Bill>,
    ITaxable,
    ILicense<AccountsPayableLicense>,
    IPostableFragment<Bill>,
    IInvoiceable,
    IEntityLookup<BillLine, BillLineLookups>
{
    /// <summary>
    /// Backing fields for the properties below; they are always read and written through GetValue
    /// and SetValue rather than directly.
    /// </summary>
    private BillLink _billLink;
    private PurchaseOrderItemLink _pOItemLink;
    private ConsignmentLink _consignLink;
    private ProductLink _product;
    private JobLink _job;
    private string _description;
    private double _foreignCurrencyCost;
    private double _extax;
    private TaxCodeLink _taxCode;
    private double _tax;
    private double _incTax;
    private PurchaseGLCodeLink _purchaseGL;
    private CostCentreLink _costCentre;
    private InvoiceLink _invoice;
    private ActualCharge _charge;
    private double _taxrate;
    private string _postedReference;

    /// <summary>
    /// Cached column definitions, matched against the name passed to DoPropertyChanged to tell
    /// which property changed; the link columns point at the ID, so their change value is a Guid.
    /// </summary>
    private static readonly Column<BillLine> OrderItemColumn = new(x => x.OrderItem.ID);
    private static readonly Column<BillLine> ProductColumn = new(x => x.Product.ID);
    private static readonly Column<BillLine> JobColumn = new(x => x.Job.ID);
    private static readonly Column<BillLine> ForeignCurrencyColumn = new(x => x.ForeignCurrencyCost);
    private static readonly Column<BillLine> ExTaxColumn = new(x => x.ExTax);
    private static readonly Column<BillLine> IncTaxColumn = new(x => x.ExTax);

    /// <summary>
    /// The owning bill; its Supplier's currency supplies the exchange rate used in the amount
    /// conversions below, and its Supplier ID drives the order item and consignment lookups.
    /// </summary>
    [RequiredColumn]
    [EntityRelationship(DeleteAction.SetNull)]
    [NullEditor]
    public BillLink Bill
    {
        get { return GetValue<BillLink>(ref _billLink); }
        set
        {
            if (Equals(_billLink, value)) return;
            // Both old values are read before the store so each change event carries a true before
            // and after.
            var before = Bill;
            var beforeLink = BillLink;
            SetValue<BillLink>(ref _billLink, value);
            // Raises the event under the obsolete BillLink name as well, so code still listening
            // on that name sees the change.
            OnPropertyChanged(nameof(BillLink), beforeLink, BillLink);
            OnPropertyChanged(nameof(Bill), before, Bill);
        }
    }

    [Obsolete("Replaced by Bill")]
    [ObsoleteProperty(nameof(Bill))]
    public BillLink BillLink
    {
        // Reads through to Bill, so both names always return the same link.
        get => Bill;
        set
        {
            if (Equals(BillLink, value)) return;

            var before = BillLink;
            OnPropertyChanged(nameof(BillLink), before, BillLink);
        }
    }

    /// <summary>
    /// Choosing an order item clears Product and Job in DoPropertyChanged, and through the links
    /// registered in the static constructor it supplies ExTax, Tax, IncTax, tax code, GL code and
    /// cost centre.
    /// </summary>
    [LookupDefinition(typeof(PurchaseOrderItemLookup))]
    [EntityRelationship(DeleteAction.Cascade)]
    [EditorSequence(1)]
    public PurchaseOrderItemLink OrderItem
    {
        get => GetValue<PurchaseOrderItemLink>(ref _pOItemLink);
        set
        {
            // Unchanged values return early so no change event is raised; the same guard opens
            // every setter below.
            if (Equals(_pOItemLink, value)) return;

            var before = OrderItem;
            SetValue<PurchaseOrderItemLink>(ref _pOItemLink, value);
            OnPropertyChanged(nameof(OrderItem), before, OrderItem);
        }
    }

    [LookupDefinition(typeof(ConsignmentLookup))]
    [EntityRelationship(DeleteAction.Cascade)]
    [EditorSequence(2)]
    public ConsignmentLink Consignment
    {
        get => GetValue<ConsignmentLink>(ref _consignLink);
        set
        {
            if (Equals(_consignLink, value)) return;

            var before = Consignment;
            SetValue<ConsignmentLink>(ref _consignLink, value);
            OnPropertyChanged(nameof(Consignment), before, Consignment);
        }
    }

    /// <summary>
    /// Only non-stock products are offered; choosing one clears OrderItem and fills Description
    /// from the product name.
    /// </summary>
    [LookupDefinition(typeof(ProductLookupGenerator))]
    [EditorSequence(3)]
    public ProductLink Product
    {
        get => GetValue<ProductLink>(ref _product);
        set
        {
            if (Equals(_product, value)) return;

            var before = Product;
            SetValue<ProductLink>(ref _product, value);
            OnPropertyChanged(nameof(Product), before, Product);
        }
    }

    [EditorSequence(4)]
    public JobLink Job
    {
        get => GetValue<JobLink>(ref _job);
        set
        {
            if (Equals(_job, value)) return;

            var before = Job;
            SetValue<JobLink>(ref _job, value);
            OnPropertyChanged(nameof(Job), before, Job);
        }
    }

    [MemoEditor]
    [EditorSequence(5)]
    public string Description
    {
        get => GetValue<string>(ref _description);
        set
        {
            if (string.Equals(_description, value)) return;

            var before = Description;
            SetValue<string>(ref _description, value);
            OnPropertyChanged(nameof(Description), before, Description);
        }
    }

    [CurrencyEditor(Summary = Summary.Sum)]
    [EditorSequence(6)]
    public double ForeignCurrencyCost
    {
        get => GetValue<double>(ref _foreignCurrencyCost);
        set
        {
            // An exact double comparison: any differing value, however close, is stored and raises
            // an event, which DoPropertyChanged turns into ExTax, Tax and IncTax.
            if (_foreignCurrencyCost == value) return;
            
            var before = ForeignCurrencyCost;
            SetValue<double>(ref _foreignCurrencyCost, value);
            OnPropertyChanged(nameof(ForeignCurrencyCost), before, ForeignCurrencyCost);
        }
    }

    [CurrencyEditor(Summary = Summary.Sum)]
    [EditorSequence(7)]
    public double ExTax
    {
        get => GetValue<double>(ref _extax);
        set
        {
            if (_extax == value) return;

            var before = ExTax;
            SetValue<double>(ref _extax, value);
            OnPropertyChanged(nameof(ExTax), before, ExTax);
        }
    }

    [RequiredColumn]
    [EditorSequence(8)]
    public TaxCodeLink TaxCode
    {
        get => GetValue<TaxCodeLink>(ref _taxCode);
        set
        {
            if (Equals(_taxCode, value)) return;

            var before = TaxCode;
            SetValue<TaxCodeLink>(ref _taxCode, value);
            OnPropertyChanged(nameof(TaxCode), before, TaxCode);
        }
    }

    [CurrencyEditor(Summary = Summary.Sum)]
    [EditorSequence(9)]
    public double Tax
    {
        get => GetValue<double>(ref _tax);
        set
        {
            if (_tax == value) return;

            var before = Tax;
            SetValue<double>(ref _tax, value);
            OnPropertyChanged(nameof(Tax), before, Tax);
        }
    }

    [CurrencyEditor(Summary = Summary.Sum)]
    [EditorSequence(10)]
    public double IncTax
    {
        get => GetValue<double>(ref _incTax);
        set
        {
            if (_incTax == value) return;

            var before = IncTax;
            SetValue<double>(ref _incTax, value);
            OnPropertyChanged(nameof(IncTax), before, IncTax);
        }
    }

    [EditorSequence(11)]
    public PurchaseGLCodeLink PurchaseGL
    {
        get => GetValue<PurchaseGLCodeLink>(ref _purchaseGL);
        set
        {
            if (Equals(_purchaseGL, value)) return;

            var before = PurchaseGL;
            SetValue<PurchaseGLCodeLink>(ref _purchaseGL, value);
            OnPropertyChanged(nameof(PurchaseGL), before, PurchaseGL);
        }
    }

    [EditorSequence(12)]
    public CostCentreLink CostCentre
    {
        get => GetValue<CostCentreLink>(ref _costCentre);
        set
        {
            if (Equals(_costCentre, value)) return;

            var before = CostCentre;
            SetValue<CostCentreLink>(ref _costCentre, value);
            OnPropertyChanged(nameof(CostCentre), before, CostCentre);
        }
    }

    /// <summary>
    /// Shown in the editor but not editable there; it is set by code.
    /// </summary>
    [EditorSequence(13)]
    [Editable(Editable.Disabled)]
    public InvoiceLink Invoice
    {
        get => GetValue<InvoiceLink>(ref _invoice);
        set
        {
            if (Equals(_invoice, value)) return;

            var before = Invoice;
            SetValue<InvoiceLink>(ref _invoice, value);
            OnPropertyChanged(nameof(Invoice), before, Invoice);
        }
    }

    [EditorSequence(14)]
    public ActualCharge Charge
    {
        get => GetValue<ActualCharge>(ref _charge);
        set
        {
            if (Equals(_charge, value)) return;

            var before = Charge;
            SetValue<ActualCharge>(ref _charge, value);
            OnPropertyChanged(nameof(Charge), before, Charge);
        }
    }

    /// <summary>
    /// Hidden from the editor and filled from the tax code's Rate by the link registered below;
    /// DoPropertyChanged reads it as a percentage, so 10 means 10%.
    /// </summary>
    [NullEditor]
    public double TaxRate
    {
        get => GetValue<double>(ref _taxrate);
        set
        {
            if (_taxrate == value) return;

            var before = TaxRate;
            SetValue<double>(ref _taxrate, value);
            OnPropertyChanged(nameof(TaxRate), before, TaxRate);
        }
    }

    [NullEditor] public string PostedReference {
        get => GetValue<string>( ref _postedReference);
        set
        {
            if (String.Equals(_postedReference, value)) return;
            
            var before = PostedReference;
            SetValue(ref _postedReference, value);
            OnPropertyChanged(nameof(PostedReference), before, PostedReference);
        }
    }
    
    /// <summary>
    /// True while DoPropertyChanged is handling a change, so the property assignments it makes do
    /// not start a second round of handling.
    /// </summary>
    private bool bChanging;
    
    protected override void DoPropertyChanged(string name, object before, object after)
    {
        // Any call that re-enters this method while a change is being handled returns at once, so
        // for example setting ExTax from a new foreign cost does not go on to recompute the
        // foreign cost.
        if (bChanging)
            return;
        bChanging = true;
        try
        {
            // The base handling runs first, before any dependent property is adjusted.
            base.DoPropertyChanged(name, before, after);
            // A non-empty order item and a product or job are kept mutually exclusive; clearing to
            // Guid.Empty does not trigger the other side.
            if (OrderItemColumn.IsEqualTo(name) && after is Guid guid && guid != Guid.Empty)
            {
                Product.ID = Guid.Empty;
                Product.Clear();
                Job.ID = Guid.Empty;
                Job.Clear();
            }
            else if ((ProductColumn.IsEqualTo(name) && after is Guid productID && productID != Guid.Empty) || (JobColumn.IsEqualTo(name) && after is Guid jobID && jobID != Guid.Empty))
            {
                OrderItem.ID = Guid.Empty;
                OrderItem.Clear();
            }
            else if (ForeignCurrencyColumn.IsEqualTo(name) && after is double foreign)
            {
                // Converts the foreign amount to local by dividing by the exchange rate, with a
                // rate of effectively zero treated as 1. Example: foreign 150, rate 1.5, TaxRate
                // 10 gives ExTax 100, Tax 10 and IncTax 110; with rate 0, ExTax is 150.
                ExTax = foreign / (CoreUtils.IsEffectivelyEqual(Bill.Supplier.Currency.ExchangeRate, 0) ? 1 : Bill.Supplier.Currency.ExchangeRate);
                Tax = ExTax * TaxRate / 100.0;
                IncTax = ExTax + Tax;
            }
            else if (ExTaxColumn.IsEqualTo(name) && after is double extax)
            {
                // The reverse conversion multiplies by the rate: ExTax 100 at rate 1.5 sets
                // ForeignCurrencyCost to 150.
                ForeignCurrencyCost = extax * (CoreUtils.IsEffectivelyEqual(Bill.Supplier.Currency.ExchangeRate, 0) ? 1 : Bill.Supplier.Currency.ExchangeRate);
            }
            else if (IncTaxColumn.IsEqualTo(name) && after is double inctax)
            {
                // Recomputes the foreign cost from the current ExTax rather than from the new
                // value in this branch.
                ForeignCurrencyCost = ExTax * (CoreUtils.IsEffectivelyEqual(Bill.Supplier.Currency.ExchangeRate, 0) ? 1 : Bill.Supplier.Currency.ExchangeRate);
            }
        }
        finally
        {
            // Reset in finally so a failure during handling does not leave later changes ignored.
            bChanging = false;
        }
    }

    /// <summary>
    /// Each call pairs a link on the line, one of that link's values, and the line property it is
    /// linked to. The order item and the product both feed GL code, cost centre and tax code, so
    /// whichever was chosen last supplies them.
    /// </summary>
    static BillLine()
    {
        LinkedProperties.Register<BillLine, ProductLink, string>(x => x.Product, x => x.Name, x => x.Description);
        LinkedProperties.Register<BillLine, PurchaseOrderItemLink, double>(x => x.OrderItem, x => x.ExTax,
            x => x.ExTax);

        LinkedProperties.Register<BillLine, PurchaseGLCodeLink, Guid>(x => x.OrderItem.PurchaseGL, x => x.ID,
            x => x.PurchaseGL.ID);
        LinkedProperties.Register<BillLine, CostCentreLink, Guid>(x => x.OrderItem.CostCentre, x => x.ID,
            x => x.CostCentre.ID);
        LinkedProperties.Register<BillLine, TaxCodeLink, Guid>(x => x.OrderItem.TaxCode, x => x.ID,
            x => x.TaxCode.ID);
        LinkedProperties.Register<BillLine, TaxCodeLink, string>(x => x.OrderItem.TaxCode, x => x.Code,
            x => x.TaxCode.Code);
        LinkedProperties.Register<BillLine, TaxCodeLink, string>(x => x.OrderItem.TaxCode, x => x.Description,
            x => x.TaxCode.Description);
        LinkedProperties.Register<BillLine, TaxCodeLink, double>(x => x.OrderItem.TaxCode, x => x.Rate,
            x => x.TaxCode.Rate);
        LinkedProperties.Register<BillLine, PurchaseOrderItemLink, double>(x => x.OrderItem, x => x.Tax,
            x => x.Tax);
        LinkedProperties.Register<BillLine, PurchaseOrderItemLink, double>(x => x.OrderItem, x => x.IncTax,
            x => x.IncTax);
        // Copies the chosen tax code's rate into TaxRate, which the foreign cost conversion uses
        // for Tax.
        LinkedProperties.Register<BillLine, TaxCodeLink, double>(x => x.TaxCode, x => x.Rate, x => x.TaxRate);

        LinkedProperties.Register<BillLine, PurchaseGLCodeLink, Guid>(x => x.Product.PurchaseGL, x => x.ID,
            x => x.PurchaseGL.ID);
        LinkedProperties.Register<BillLine, CostCentreLink, Guid>(x => x.Product.CostCentre, x => x.ID,
            x => x.CostCentre.ID);
        LinkedProperties.Register<BillLine, TaxCodeLink, Guid>(x => x.Product.TaxCode, x => x.ID,
            x => x.TaxCode.ID);
        LinkedProperties.Register<BillLine, TaxCodeLink, string>(x => x.Product.TaxCode, x => x.Code,
            x => x.TaxCode.Code);
        LinkedProperties.Register<BillLine, TaxCodeLink, string>(x => x.Product.TaxCode, x => x.Description,
            x => x.TaxCode.Description);
        LinkedProperties.Register<BillLine, TaxCodeLink, double>(x => x.Product.TaxCode, x => x.Rate,
            x => x.TaxCode.Rate);
    }

    
    /// <summary>
    /// Offers only purchase order items from the bill's supplier that are not yet attached to any
    /// bill line.
    /// </summary>
    private class PurchaseOrderItemLookup : LookupDefinitionGenerator<PurchaseOrderItem, BillLine>
    {
        public override Filter<PurchaseOrderItem> DefineFilter(BillLine[] items)
        {
            // With no lines, or a supplier ID of Guid.Empty, the filter matches nothing.
            if (!items.Any())
                return new Filter<PurchaseOrderItem>().None();
            // Distinct collapses lines from the same supplier to one ID; if the lines span more
            // than one supplier, SingleOrDefault throws InvalidOperationException.
            var supplier = items.Select(x => x.Bill.Supplier.ID).Distinct().SingleOrDefault();
            if (supplier == Guid.Empty)
                return new Filter<PurchaseOrderItem>().None();

            return new Filter<PurchaseOrderItem>(x => x.PurchaseOrder.Supplier.ID).IsEqualTo(supplier)
                .And(x => x.BillLine.ID).IsEqualTo(Guid.Empty);
        }

        /// <summary>
        /// Declares that the filter reads Bill.Supplier.ID, so that column must be loaded on the
        /// lines passed to DefineFilter.
        /// </summary>
        public override Columns<BillLine> DefineFilterColumns()
        {
            return Columns.None<BillLine>().Add(x => x.Bill.Supplier.ID);
        }
    }

    /// <summary>
    /// Same rules as the order item lookup, applied to consignments, which carry the supplier
    /// directly.
    /// </summary>
    private class ConsignmentLookup : LookupDefinitionGenerator<Consignment, BillLine>
    {
        public override Filter<Consignment> DefineFilter(BillLine[] items)
        {
            if (!items.Any())
                return new Filter<Consignment>().None();
            var supplier = items.Select(x => x.Bill.Supplier.ID).Distinct().SingleOrDefault();
            if (supplier == Guid.Empty)
                return new Filter<Consignment>().None();

            return new Filter<Consignment>(x => x.Supplier.ID).IsEqualTo(supplier)
                .And(x => x.BillLine.ID).IsEqualTo(Guid.Empty);
        }

        public override Columns<BillLine> DefineFilterColumns()
        {
            return Columns.None<BillLine>().Add(x => x.Bill.Supplier.ID);
        }
    }

    /// <summary>
    /// Offers only products marked as non-stock, whatever lines are being edited.
    /// </summary>
    private class ProductLookupGenerator : LookupDefinitionGenerator<Product, BillLine>
    {
        public override Filter<Product> DefineFilter(BillLine[] items)
        {
            return new Filter<Product>(x => x.NonStock).IsEqualTo(true);
        }
    }
}
