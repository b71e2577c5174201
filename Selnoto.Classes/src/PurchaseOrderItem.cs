/*
 * Models one line of a purchase order as a persisted stock entity. It carries the product, style,
 * dimensions, quantity, costs, tax, GL and cost-centre codes, and receipt and consignment details.
 * Each stored property follows one pattern: a backing field read through GetValue, written through
 * SetValue, and a change event raised only when the new value differs. Allocations, Allocated,
 * Unallocated, FormCount and OpenForms are not entered by users but come from nested
 * ComplexFormulaGenerator classes, which aggregate PurchaseOrderItemAllocation and
 * PurchaseOrderItemForm rows whose link points at this item's ID. The static constructor runs once
 * for the type and registers linked properties, stock dimension links and default columns, while
 * the obsolete properties forward to their replacements.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing a line needs the parent purchase order's view right. Both editing and deleting a
    /// line need the purchase order's edit right, so items have no delete permission of their own.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<PurchaseOrder>), CanEdit = typeof(CanEdit<PurchaseOrder>), CanDelete = typeof(CanEdit<PurchaseOrder>))]
    [Caption("Purchase Order Items")]
    [UserTracking(typeof(Bill))]
    public class PurchaseOrderItem : StockEntity, IRemotable, IPersistent, ITaxable, IOneToMany<PurchaseOrder>, IOneToMany<Consignment>, IOneToMany<Job>, ILicense<AccountsPayableLicense>, IPostableFragment<PurchaseOrder>, IJobMaterial
    {
        private PurchaseOrderLink _purchaseOrder;
        /// <summary>
        /// Every line must have a purchase order, and the cascade relationship means deleting that
        /// purchase order deletes its items too.
        /// </summary>
        [RequiredColumn]
        [EntityRelationship(DeleteAction.Cascade)]
        public PurchaseOrderLink PurchaseOrder
        {
            get { return GetValue<PurchaseOrderLink>(nameof(PurchaseOrder), ref _purchaseOrder); }
            set
            {
                // Comparing the backing field first means assigning the same link again raises no
                // change events at all.
                if (Equals(_purchaseOrder, value))
                    return;

                // The obsolete alias just returns PurchaseOrder, so reading it here gives the link
                // as it was before SetValue replaces it.
                var oldLink = PurchaseOrderLink;

                SetValue(nameof(PurchaseOrder), ref _purchaseOrder, value);

                var newLink = PurchaseOrderLink;

                // Both names are raised with the same old and new links, so listeners still bound
                // to the obsolete PurchaseOrderLink name see the change as well as those bound to
                // PurchaseOrder.
                OnPropertyChanged(nameof(PurchaseOrderLink), oldLink, newLink);
                OnPropertyChanged(nameof(PurchaseOrder), oldLink, newLink);
            }
        }
        
        [Obsolete("Replaced by PurchaseOrder")]
        [ObsoleteProperty(nameof(PurchaseOrder))]
        public PurchaseOrderLink PurchaseOrderLink
        {
            // Reads go straight through to PurchaseOrder, so the old and new names always return
            // the same link.
            get => PurchaseOrder;
            set
            {
                if (Equals(PurchaseOrderLink, value))
                    return;
                
                var oldLink = PurchaseOrderLink;
                var newLink = PurchaseOrderLink;

                OnPropertyChanged(nameof(PurchaseOrderLink), oldLink, newLink);
            }
        }

        private ProductLink _product;
        /// <summary>
        /// Overrides the StockEntity product. It is required, and deleting the product clears this
        /// link rather than deleting the line.
        /// </summary>
        [EditorSequence(1)]
        [RequiredColumn]
        [EntityRelationship(DeleteAction.SetNull)]
        public override ProductLink Product
        {
            get { return GetValue<ProductLink>(nameof(Product), ref _product); }
            set
            {
                if (Equals(_product, value))
                    return;

                var oldLink = Product;

                SetValue(nameof(Product), ref _product, value);

                var newLink = Product;
                
                // The change is also raised under the obsolete ProductLink name, so listeners on
                // the old name hear about it too; the old value was read through the getter before
                // SetValue ran.
                OnPropertyChanged("ProductLink", oldLink, newLink);
                OnPropertyChanged(nameof(Product), oldLink, newLink);
            }
        }

        private ProductStyleLink _style;
        [EditorSequence(2)]
        [EntityRelationship(DeleteAction.SetNull)]
        public ProductStyleLink Style
        {
            get { return GetValue<ProductStyleLink>(nameof(Style), ref _style); }
            set
            {
                if (Equals(_style, value))
                    return;
                
                var oldLink = Style;

                SetValue(nameof(Style), ref _style, value);

                var newLink = Style;

                // As with Product, the obsolete StyleLink name is notified alongside Style, both
                // with the same old and new links.
                OnPropertyChanged("StyleLink", oldLink, newLink);
                OnPropertyChanged(nameof(Style), oldLink, newLink);
            }
        }
        
        private StockDimensions _dimensions;
        /// <summary>
        /// Overrides the StockEntity dimensions and is required. AllocatedFormula reads
        /// Dimensions.Unit.Conversion and Dimensions.Value, so changing either changes how
        /// allocations are totalled.
        /// </summary>
        [EditorSequence(3)]
        [RequiredColumn]
        [DimensionsEditor(typeof(StockDimensions))]
        public override StockDimensions Dimensions
        {
            get { return GetValue<StockDimensions>(nameof(Dimensions), ref _dimensions); }
            set
            {
                if (Equals(_dimensions, value))
                    return;

                var oldValue = Dimensions;
                
                SetValue(nameof(Dimensions), ref _dimensions, value);
                
                var newValue = Dimensions;
                
                OnPropertyChanged(nameof(Dimensions), oldValue, newValue);

            }
        }
        
        private string _allocations;
        
        /// <summary>
        /// Joins the job numbers of every PurchaseOrderItemAllocation whose Item.ID equals this
        /// item's ID into one string, giving a text list of the jobs this line is allocated to.
        /// </summary>
        private class AllocationsFormula : ComplexFormulaGenerator<PurchaseOrderItem, string>
        {
            public override IComplexFormulaNode<PurchaseOrderItem, string> GetFormula()
            {
                return Aggregate<PurchaseOrderItemAllocation>(AggregateCalculation.Concatenate, x => x
                        .Property(y => y.Job.JobNumber)
                )
                    .WithLink(x => x.Item.ID, x => x.ID);
            }
        }

        /// <summary>
        /// Always shown but never editable, because its value comes from AllocationsFormula rather
        /// than user input.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Always, Editable = Editable.Never)]
        [ComplexFormula(typeof(AllocationsFormula))]
        public string Allocations { get { return GetValue<string>(nameof(Allocations), ref _allocations); } set { if (string.Equals(_allocations, value)) return; var oldValue = Allocations; SetValue(nameof(Allocations), ref _allocations, value); var newValue = Allocations; OnPropertyChanged(nameof(Allocations), oldValue, newValue); } }

        private JobLink _job;
        [EntityRelationship(DeleteAction.SetNull)]
        [EditorSequence(4)]
        public JobLink Job { get { return GetValue<JobLink>(nameof(Job), ref _job); } set { if (Equals(_job, value)) return; var oldValue = Job; SetValue(nameof(Job), ref _job, value); var newValue = Job; OnPropertyChanged(nameof(Job), oldValue, newValue); } }
        private string _description;
        [MemoEditor(Visible = Visible.Hidden)]
        [EditorSequence(6)]
        public string Description { get { return GetValue<string>(nameof(Description), ref _description); } set { if (string.Equals(_description, value)) return; var oldValue = Description; SetValue(nameof(Description), ref _description, value); var newValue = Description; OnPropertyChanged(nameof(Description), oldValue, newValue); } }
        private double _qty;
        /// <summary>
        /// The setter compares doubles exactly, so any difference at all raises a change. A new
        /// item starts at 1 because the constructor seeds the backing field.
        /// </summary>
        [EditorSequence(7)]
        [DoubleEditor(Visible = Visible.Hidden)]
        public double Qty { get { return GetValue<double>(nameof(Qty), ref _qty); } set { if (_qty == value) return; var oldValue = Qty; SetValue(nameof(Qty), ref _qty, value); var newValue = Qty; OnPropertyChanged(nameof(Qty), oldValue, newValue); } }
        
        /// <summary>
        /// Totals the quantities allocated from this line, joining allocations to the item by
        /// Item.ID. Which total it uses depends on whether the item's unit has a conversion.
        /// </summary>
        private class AllocatedFormula : ComplexFormulaGenerator<PurchaseOrderItem, double>
        {
            public override IComplexFormulaNode<PurchaseOrderItem, double> GetFormula()
            {
                // The branch is chosen per item. A non-empty Dimensions.Unit.Conversion sums
                // allocation quantities as they are; an empty one sums each quantity multiplied by
                // the item's dimension value.
                return 
                    ComplexFormulaGenerator.If<PurchaseOrderItem, string, double>(
                        ComplexFormulaGenerator.Property<PurchaseOrderItem, string>(x => x.Dimensions.Unit.Conversion),
                        Condition.IsNotEqualTo,
                        ComplexFormulaGenerator.Constant<PurchaseOrderItem, string>(""),
                        "")
                    .Then(
                        ComplexFormulaGenerator.Aggregate<PurchaseOrderItem, PurchaseOrderItemAllocation, double>(
                            AggregateCalculation.Sum, 
                            ComplexFormulaGenerator.Property<PurchaseOrderItemAllocation, double>(a => a.Quantity)
                        )
                            .WithLink(x => x.Item.ID, x => x.ID)
                    ).Else(
                        ComplexFormulaGenerator.Aggregate<PurchaseOrderItem, PurchaseOrderItemAllocation, double>(
                            AggregateCalculation.Sum, 
                                ComplexFormulaGenerator.Formula<PurchaseOrderItemAllocation, double>(FormulaOperator.Multiply, 
                                    ComplexFormulaGenerator.Property<PurchaseOrderItemAllocation, double>(a => a.Quantity), 
                                    ComplexFormulaGenerator.Property<PurchaseOrderItemAllocation, double>(a => a.Item.Dimensions.Value)
                                )
                        )
                            .WithLink(x => x.Item.ID, x => x.ID)
                    );
            }
        }

        private double _allocated;
        /// <summary>
        /// Read-only because AllocatedFormula supplies it. Unallocated is built on it, so both move
        /// together.
        /// </summary>
        [DoubleEditor(Editable = Editable.Never)]
        [ComplexFormula(typeof(AllocatedFormula))]
        public double Allocated
        {
            get { return GetValue<double>(nameof(Allocated), ref _allocated); }
            set
            {
                if (_allocated == value)
                    return;

                var oldValue = Allocated;

                SetValue(nameof(Allocated), ref _allocated, value);

                var newValue = Allocated;

                OnPropertyChanged(nameof(Allocated), oldValue, newValue);
            }
        }

        /// <summary>
        /// Subtracts Allocated from Qty. For example, Qty 10 with 7.5 allocated leaves 2.5. Nothing
        /// clamps the result, so allocating more than Qty gives a negative figure.
        /// </summary>
        private class UnallocatedFormula : ComplexFormulaGenerator<PurchaseOrderItem, double>
        {
            public override IComplexFormulaNode<PurchaseOrderItem, double> GetFormula()
            {
                return Formula(
                    FormulaOperator.Subtract, 
                    Property(x => x.Qty),
                    Property(x => x.Allocated)
                );
            }
        }
        
        private double _unallocated;
        /// <summary>
        /// Never editable; UnallocatedFormula supplies it from Qty and Allocated, both read from
        /// this same item.
        /// </summary>
        [DoubleEditor(Editable = Editable.Never)]
        [ComplexFormula(typeof(UnallocatedFormula))]
        public double Unallocated
        {
            get { return GetValue<double>(nameof(Unallocated), ref _unallocated); }
            set
            {
                if (_unallocated == value)
                    return;

                var oldValue = Unallocated;

                SetValue(nameof(Unallocated), ref _unallocated, value);

                var newValue = Unallocated;

                OnPropertyChanged(nameof(Unallocated), oldValue, newValue);
            }
        }
        
        private double _foreigncurrencycost;
        /// <summary>
        /// Always shown in the editor, while the local Cost below is hidden by default.
        /// </summary>
        [CurrencyEditor(Visible = Visible.Always)]
        [EditorSequence(8)]
        public double ForeignCurrencyCost { get { return GetValue<double>(nameof(ForeignCurrencyCost), ref _foreigncurrencycost); } set { if (_foreigncurrencycost == value) return; var oldValue = ForeignCurrencyCost; SetValue(nameof(ForeignCurrencyCost), ref _foreigncurrencycost, value); var newValue = ForeignCurrencyCost; OnPropertyChanged(nameof(ForeignCurrencyCost), oldValue, newValue); } }
        private double _cost;
        /// <summary>
        /// Hidden by default. The static constructor links it to the NettCost of the product's
        /// default instance.
        /// </summary>
        [CurrencyEditor(Visible = Visible.Hidden)]
        [EditorSequence(9)]
        public double Cost { get { return GetValue<double>(nameof(Cost), ref _cost); } set { if (_cost == value) return; var oldValue = Cost; SetValue(nameof(Cost), ref _cost, value); var newValue = Cost; OnPropertyChanged(nameof(Cost), oldValue, newValue); } }
        private double _extax;
        
        /// <summary>
        /// Summary.Sum marks this column for totalling across lines, as with Tax, IncTax and
        /// Balance.
        /// </summary>
        [CurrencyEditor(Visible = Visible.Hidden, Summary = Summary.Sum)]
        [EditorSequence(10)]
        public double ExTax { get { return GetValue<double>(nameof(ExTax), ref _extax); } set { if (_extax == value) return; var oldValue = ExTax; SetValue(nameof(ExTax), ref _extax, value); var newValue = ExTax; OnPropertyChanged(nameof(ExTax), oldValue, newValue); } }
        
        private TaxCodeLink _taxcode;
        /// <summary>
        /// Can take its ID, code, description and rate from the product's tax code through the
        /// linked properties registered in the static constructor.
        /// </summary>
        [EditorSequence(11)]
        public TaxCodeLink TaxCode { get { return GetValue<TaxCodeLink>(nameof(TaxCode), ref _taxcode); } set { if (Equals(_taxcode, value)) return; var oldValue = TaxCode; SetValue(nameof(TaxCode), ref _taxcode, value); var newValue = TaxCode; OnPropertyChanged(nameof(TaxCode), oldValue, newValue); } }
        private double _taxrate;
        /// <summary>
        /// Has no editor. Its value is linked to the Rate of whichever TaxCode the line holds.
        /// </summary>
        [NullEditor]
        public double TaxRate { get { return GetValue<double>(nameof(TaxRate), ref _taxrate); } set { if (_taxrate == value) return; var oldValue = TaxRate; SetValue(nameof(TaxRate), ref _taxrate, value); var newValue = TaxRate; OnPropertyChanged(nameof(TaxRate), oldValue, newValue); } }
        private double _tax;
        [EditorSequence(12)]
        [CurrencyEditor(Visible = Visible.Hidden, Summary = Summary.Sum)]
        public double Tax { get { return GetValue<double>(nameof(Tax), ref _tax); } set { if (_tax == value) return; var oldValue = Tax; SetValue(nameof(Tax), ref _tax, value); var newValue = Tax; OnPropertyChanged(nameof(Tax), oldValue, newValue); } }
        private double _inctax;
        [EditorSequence(13)]
        [CurrencyEditor(Visible = Visible.Hidden, Summary = Summary.Sum)]
        public double IncTax { get { return GetValue<double>(nameof(IncTax), ref _inctax); } set { if (_inctax == value) return; var oldValue = IncTax; SetValue(nameof(IncTax), ref _inctax, value); var newValue = IncTax; OnPropertyChanged(nameof(IncTax), oldValue, newValue); } }
        private ImageDocumentLink _itemimage;
        [EditorSequence(14)]
        [DataModelTableName("Image")]
        public ImageDocumentLink ItemImage { get { return GetValue<ImageDocumentLink>(nameof(ItemImage), ref _itemimage); } set { if (Equals(_itemimage, value)) return; var oldValue = ItemImage; SetValue(nameof(ItemImage), ref _itemimage, value); var newValue = ItemImage; OnPropertyChanged(nameof(ItemImage), oldValue, newValue); } }
        private int _porevision;
        /// <summary>
        /// Shown on the Additional editor page together with the other fields sequenced under
        /// "Additional".
        /// </summary>
        [EditorSequence("Additional", 1)]
        [IntegerEditor(Visible = Visible.Always)]
        public int PORevision { get { return GetValue<int>(nameof(PORevision), ref _porevision); } set { if (_porevision == value) return; var oldValue = PORevision; SetValue(nameof(PORevision), ref _porevision, value); var newValue = PORevision; OnPropertyChanged(nameof(PORevision), oldValue, newValue); } }
        private string _suppliercode;
        [CodeEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        [EditorSequence("Additional", 2)]
        public string SupplierCode { get { return GetValue<string>(nameof(SupplierCode), ref _suppliercode); } set { if (string.Equals(_suppliercode, value)) return; var oldValue = SupplierCode; SetValue(nameof(SupplierCode), ref _suppliercode, value); var newValue = SupplierCode; OnPropertyChanged(nameof(SupplierCode), oldValue, newValue); } }
        private PurchaseGLCodeLink _purchasegl;
        [EditorSequence("Additional", 3)]
        public PurchaseGLCodeLink PurchaseGL { get { return GetValue<PurchaseGLCodeLink>(nameof(PurchaseGL), ref _purchasegl); } set { if (Equals(_purchasegl, value)) return; var oldValue = PurchaseGL; SetValue(nameof(PurchaseGL), ref _purchasegl, value); var newValue = PurchaseGL; OnPropertyChanged(nameof(PurchaseGL), oldValue, newValue); } }
        private CostCentreLink _costcentre;
        [EditorSequence("Additional", 4)]
        public CostCentreLink CostCentre { get { return GetValue<CostCentreLink>(nameof(CostCentre), ref _costcentre); } set { if (Equals(_costcentre, value)) return; var oldValue = CostCentre; SetValue(nameof(CostCentre), ref _costcentre, value); var newValue = CostCentre; OnPropertyChanged(nameof(CostCentre), oldValue, newValue); } }
        private DateTime _duedate;
        [EditorSequence("Additional", 5)]
        [DateTimeEditor(Visible = Visible.Hidden)]
        public DateTime DueDate { get { return GetValue<DateTime>(nameof(DueDate), ref _duedate); } set { if (Equals(_duedate, value)) return; var oldValue = DueDate; SetValue(nameof(DueDate), ref _duedate, value); var newValue = DueDate; OnPropertyChanged(nameof(DueDate), oldValue, newValue); } }
        /// <summary>
        /// Deleting the consignment clears this link. ConsignmentParcelLookup reads Consignment.ID
        /// from here to limit which parcels can be picked.
        /// </summary>
        private ConsignmentLink _consignment;
        [EditorSequence("Additional", 6)]
        [EntityRelationship(DeleteAction.SetNull)]
        public ConsignmentLink Consignment { get { return GetValue<ConsignmentLink>(nameof(Consignment), ref _consignment); } set { if (Equals(_consignment, value)) return; var oldValue = Consignment; SetValue(nameof(Consignment), ref _consignment, value); var newValue = Consignment; OnPropertyChanged(nameof(Consignment), oldValue, newValue); } }
        
        /// <summary>
        /// Limits the parcels offered for the selected items to those of one consignment. A parcel
        /// list is only offered when every selected item shares the same consignment.
        /// </summary>
        private class ConsignmentParcelLookup : LookupDefinitionGenerator<ConsignmentParcel, PurchaseOrderItem>
        {
            public override Filter<ConsignmentParcel> DefineFilter(PurchaseOrderItem[] items)
            {
                // An empty selection gives zero distinct IDs and a mixed one gives two or more, so
                // both get a filter that matches nothing. For example, items on consignments A, A
                // and B give 2 and no parcels are listed.
                if (items.Select(x => x.Consignment.ID).Distinct().Count() != 1)
                    return new Filter<ConsignmentParcel>().None();

                // Reaching this line means every item shares one consignment ID, so the first
                // item's ID stands for the whole selection.
                return Filter<ConsignmentParcel>.Where(x => x.Consignment.ID).IsEqualTo(items.FirstOrDefault()?.Consignment.ID ?? CoreUtils.FullGuid);
            }

            public override Columns<PurchaseOrderItem> DefineFilterColumns()
            {
                return Columns.None<PurchaseOrderItem>()
                    .Add(x => x.Consignment.ID);
            }
        }
        
        private ConsignmentParcelLink _consignmentparcel;
        /// <summary>
        /// Shown under the caption "Parcel", with its lookup narrowed by ConsignmentParcelLookup to
        /// the parcels of the line's consignment.
        /// </summary>
        [Caption("Parcel")]
        [LookupDefinition(typeof(ConsignmentParcelLookup))]
        [EditorSequence("Additional", 7)]
        [EntityRelationship(DeleteAction.SetNull)]
        public ConsignmentParcelLink ConsignmentParcel { get { return GetValue<ConsignmentParcelLink>(nameof(ConsignmentParcel), ref _consignmentparcel); } set { if (Equals(_consignmentparcel, value)) return; var oldValue = ConsignmentParcel; SetValue(nameof(ConsignmentParcel), ref _consignmentparcel, value); var newValue = ConsignmentParcel; OnPropertyChanged(nameof(ConsignmentParcel), oldValue, newValue); } }
        private StockLocationLink _stocklocation;
        [EditorSequence("Additional", 8)]
        public StockLocationLink StockLocation { get { return GetValue<StockLocationLink>(nameof(StockLocation), ref _stocklocation); } set { if (Equals(_stocklocation, value)) return; var oldValue = StockLocation; SetValue(nameof(StockLocation), ref _stocklocation, value); var newValue = StockLocation; OnPropertyChanged(nameof(StockLocation), oldValue, newValue); } }
        private DateTime _receiveddate;
        [DateTimeEditor(Visible = Visible.Hidden)]
        [EditorSequence("Additional", 9)]
        public DateTime ReceivedDate { get { return GetValue<DateTime>(nameof(ReceivedDate), ref _receiveddate); } set { if (Equals(_receiveddate, value)) return; var oldValue = ReceivedDate; SetValue(nameof(ReceivedDate), ref _receiveddate, value); var newValue = ReceivedDate; OnPropertyChanged(nameof(ReceivedDate), oldValue, newValue); } }
        private string _receivedreference;
        [TextBoxEditor(Visible = Visible.Always)]
        [EditorSequence("Additional", 10)]
        public string ReceivedReference { get { return GetValue<string>(nameof(ReceivedReference), ref _receivedreference); } set { if (string.Equals(_receivedreference, value)) return; var oldValue = ReceivedReference; SetValue(nameof(ReceivedReference), ref _receivedreference, value); var newValue = ReceivedReference; OnPropertyChanged(nameof(ReceivedReference), oldValue, newValue); } }
        private double _balance;
        /// <summary>
        /// Shown and summed but never editable, so it is only changed by code, not in the editor.
        /// </summary>
        [CurrencyEditor(Visible = Visible.Always, Editable = Editable.Never, Summary = Summary.Sum)]
        public double Balance { get { return GetValue<double>(nameof(Balance), ref _balance); } set { if (_balance == value) return; var oldValue = Balance; SetValue(nameof(Balance), ref _balance, value); var newValue = Balance; OnPropertyChanged(nameof(Balance), oldValue, newValue); } }
        private BillLineLink _billline;
        /// <summary>
        /// Stays editable even where other fields are locked; deleting the bill line clears this
        /// link rather than removing the item.
        /// </summary>
        [Editable(Editable.Always)]
        [EntityRelationship(DeleteAction.SetNull)]
        public BillLineLink BillLine { get { return GetValue<BillLineLink>(nameof(BillLine), ref _billline); } set { if (Equals(_billline, value)) return; var oldValue = BillLine; SetValue(nameof(BillLine), ref _billline, value); var newValue = BillLine; OnPropertyChanged(nameof(BillLine), oldValue, newValue); } }
        private string _postedreference;
        [NullEditor]
        public string PostedReference { get { return GetValue<string>(nameof(PostedReference), ref _postedreference); } set { if (string.Equals(_postedreference, value)) return; var oldValue = PostedReference; SetValue(nameof(PostedReference), ref _postedreference, value); var newValue = PostedReference; OnPropertyChanged(nameof(PostedReference), oldValue, newValue); } }

        /// <summary>
        /// Obsolete with the error flag, so any code that refers to it fails to compile. Reads
        /// return Product.
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull)]
        [NullEditor]
        [Obsolete("Replaced with Product", true)]
        [ObsoleteProperty(nameof(Product))]
        public ProductLink ProductLink
        {
            get => Product;
            set
            {
                if (Equals(ProductLink, value))
                    return;
                
                var oldLink = ProductLink;
                var newLink = ProductLink;

                OnPropertyChanged(nameof(ProductLink), oldLink, newLink);
            }
        }
        
        /// <summary>
        /// Obsolete with the error flag like ProductLink; reads return Style.
        /// </summary>
        [EntityRelationship((DeleteAction.SetNull))]
        [NullEditor]
        [Obsolete("Replaced with Style", true)]
        [ObsoleteProperty(nameof(Style))]
        public ProductStyleLink StyleLink
        {
            get => Style;
            set
            {
                if (Equals(StyleLink, value))
                    return;
                
                var oldLink = StyleLink;
                var newLink = StyleLink;

                OnPropertyChanged(nameof(StyleLink), oldLink, newLink);
            }
        }
        
        private double _unitsize;
        /// <summary>
        /// Keeps its own backing field apart from Dimensions, so values stored here are not read
        /// from or written to Dimensions. The error flag stops new code from using it.
        /// </summary>
        [Obsolete("Replaced with Dimensions", true)]
        [NullEditor]
        public double UnitSize
        {
            get => GetValue<double>(nameof(UnitSize), ref _unitsize);
            set
            {
                if (_unitsize == value)
                    return;
                
                var oldValue = UnitSize;

                SetValue(nameof(UnitSize), ref _unitsize, value);

                var newValue = UnitSize;

                OnPropertyChanged(nameof(UnitSize), oldValue, newValue);
            }
        }

        private StockMovementLink _stockmovement;
        /// <summary>
        /// Obsolete only as a warning, so existing references still compile. It has no editor but
        /// keeps its own stored value.
        /// </summary>
        [Obsolete]
        [NullEditor]
        public StockMovementLink StockMovement { get { return GetValue<StockMovementLink>(nameof(StockMovement), ref _stockmovement); } set { if (Equals(_stockmovement, value)) return; var oldValue = StockMovement; SetValue(nameof(StockMovement), ref _stockmovement, value); var newValue = StockMovement; OnPropertyChanged(nameof(StockMovement), oldValue, newValue); } }

                
        private ManufacturingPacketLink _manufacturingpacket;
        /// <summary>
        /// Hidden from editors. Deleting the manufacturing packet clears this link rather than the
        /// item.
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.SetNull)]
        public ManufacturingPacketLink Packet { get { return GetValue<ManufacturingPacketLink>(nameof(Packet), ref _manufacturingpacket); } set { if (Equals(_manufacturingpacket, value)) return; var oldValue = Packet; SetValue(nameof(Packet), ref _manufacturingpacket, value); var newValue = Packet; OnPropertyChanged(nameof(Packet), oldValue, newValue); } }

        /// <summary>
        /// Counts the PurchaseOrderItemForm rows whose Parent.ID equals this item's ID, giving the
        /// total number of forms attached to the line.
        /// </summary>
        private class FormCountAggregate : ComplexFormulaGenerator<PurchaseOrderItem, int>
        {
            public override IComplexFormulaNode<PurchaseOrderItem, int> GetFormula()
            {
                return Count<PurchaseOrderItemForm, Guid>(x => x
                        .Property(y => y.ID)
                    )
                    .WithLink(x => x.Parent.ID, x => x.ID);
            }
        }

        private int _formcount;
        [NullEditor]
        [ComplexFormula(typeof(FormCountAggregate))]
        public int FormCount { get { return GetValue<int>(nameof(FormCount), ref _formcount); } set { if (_formcount == value) return; var oldValue = FormCount; SetValue(nameof(FormCount), ref _formcount, value); var newValue = FormCount; OnPropertyChanged(nameof(FormCount), oldValue, newValue); } }

        /// <summary>
        /// Counts this item's forms that are still open. A form is open if FormCompleted is still
        /// DateTime.MinValue or FormData is empty. For example, one finished form with data, one
        /// unfinished form and one finished form without data give 2.
        /// </summary>
        private class OpenFormsAggregate : ComplexFormulaGenerator<PurchaseOrderItem, int>
        {
            public override IComplexFormulaNode<PurchaseOrderItem, int> GetFormula()
            {
                return Count<PurchaseOrderItemForm, Guid>(x => x
                    .Property(y => y.ID)
                )
                    .WithFilter(
                        Filter<PurchaseOrderItemForm>.Where(x => x.FormCompleted)
                            .IsEqualTo(DateTime.MinValue)
                            .Or(x => x.FormData)
                            .IsEqualTo("")
                    )
                    .WithLink(x => x.Parent.ID, x => x.ID);
            }
        }

        private int _openforms;
        [NullEditor]
        [ComplexFormula(typeof(OpenFormsAggregate))]
        public int OpenForms { get { return GetValue<int>(nameof(OpenForms), ref _openforms); } set { if (_openforms == value) return; var oldValue = OpenForms; SetValue(nameof(OpenForms), ref _openforms, value); var newValue = OpenForms; OnPropertyChanged(nameof(OpenForms), oldValue, newValue); } }

        /// <summary>
        /// Runs once for the type, before first use, so these registrations apply to every
        /// PurchaseOrderItem.
        /// </summary>
        static PurchaseOrderItem()
        {
            // Links the product's Name to this line's Description.
            LinkedProperties.Register<PurchaseOrderItem, ProductLink, string>(x => x.Product, x => x.Name, x => x.Description);
            // This and the next three lines link the ID, code, description and rate of the
            // product's tax code onto this line's TaxCode.
            LinkedProperties.Register<PurchaseOrderItem, TaxCodeLink, Guid>(x => x.Product.TaxCode, x => x.ID, x => x.TaxCode.ID);
            LinkedProperties.Register<PurchaseOrderItem, TaxCodeLink, string>(x => x.Product.TaxCode, x => x.Code, x => x.TaxCode.Code);
            LinkedProperties.Register<PurchaseOrderItem, TaxCodeLink, string>(x => x.Product.TaxCode, x => x.Description, x => x.TaxCode.Description);
            LinkedProperties.Register<PurchaseOrderItem, TaxCodeLink, double>(x => x.Product.TaxCode, x => x.Rate, x => x.TaxCode.Rate);
            // A second step after the product-to-TaxCode links: it ties the rate of whichever
            // TaxCode the line holds to TaxRate.
            LinkedProperties.Register<PurchaseOrderItem, TaxCodeLink, double>(x => x.TaxCode, x => x.Rate, x => x.TaxRate);
            // GL code and cost centre are linked by ID only, from the product's own PurchaseGL and
            // CostCentre.
            LinkedProperties.Register<PurchaseOrderItem, PurchaseGLCodeLink, Guid>(x => x.Product.PurchaseGL, x => x.ID, x => x.PurchaseGL.ID);
            LinkedProperties.Register<PurchaseOrderItem, CostCentreLink, Guid>(x => x.Product.CostCentre, x => x.ID, x => x.CostCentre.ID);
            // Style ID, code and description come from the product's default instance, not from
            // the product itself.
            LinkedProperties.Register<PurchaseOrderItem, ProductStyleLink, Guid>(x => x.Product.DefaultInstance.Style, x => x.ID, x => x.Style.ID);
            LinkedProperties.Register<PurchaseOrderItem, ProductStyleLink, string>(x => x.Product.DefaultInstance.Style, x => x.Code, x => x.Style.Code);
            LinkedProperties.Register<PurchaseOrderItem, ProductStyleLink, string>(x => x.Product.DefaultInstance.Style, x => x.Description, x => x.Style.Description);
            // Cost is linked to the default instance's NettCost.
            LinkedProperties.Register<PurchaseOrderItem, ProductInstanceLink, double>(x => x.Product.DefaultInstance, x => x.NettCost, x => x.Cost);

            // Lets StockEntity register its dimension links for this type alongside the product
            // links above.
            StockEntity.LinkStockDimensions<PurchaseOrderItem>();

            // Default columns, in order, for lists of items. Several read through links, such as
            // the PO number, product and style codes, unit size and job number.
            DefaultColumns.Add<PurchaseOrderItem>(x => x.PurchaseOrder.PONumber, null, "PONumber");
            DefaultColumns.Add<PurchaseOrderItem>(x => x.Description);
            DefaultColumns.Add<PurchaseOrderItem>(x => x.Product.Code, 100, "Product");
            DefaultColumns.Add<PurchaseOrderItem>(x => x.Style.Code, 100, "Style");
            DefaultColumns.Add<PurchaseOrderItem>(x => x.Dimensions.UnitSize, 70, "Size");
            DefaultColumns.Add<PurchaseOrderItem>(x => x.Job.JobNumber, 70, "Job");
            DefaultColumns.Add<PurchaseOrderItem>(x => x.Qty, 50);
            DefaultColumns.Add<PurchaseOrderItem>(x => x.Cost);
            DefaultColumns.Add<PurchaseOrderItem>(x => x.ExTax);
            DefaultColumns.Add<PurchaseOrderItem>(x => x.TaxCode.Code, 50, "Tax");
            DefaultColumns.Add<PurchaseOrderItem>(x => x.CostCentre.Code, 70);
            DefaultColumns.Add<PurchaseOrderItem>(x => x.PurchaseGL.Code, 70);
            DefaultColumns.Add<PurchaseOrderItem>(x => x.ReceivedDate, 100);
        }

        /// <summary>
        /// Sets the backing field directly rather than the Qty property, so a new item starts with
        /// a quantity of 1 without raising a change event.
        /// </summary>
        public PurchaseOrderItem() : base()
        {
            _qty = 1.0;
        }

    }
    
    
}
