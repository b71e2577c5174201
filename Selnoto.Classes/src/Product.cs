/*
 * Defines the product record: primary details, pricing and ledger links, warehousing settings, and
 * a set of stock and date figures that are calculated rather than typed in. Every property uses
 * the same setter sequence. It compares the incoming value with the backing field, returns early
 * when nothing changed, reads the current value as "original", stores the new value through
 * SetValue, then reports the name, old value and new value through OnPropertyChanged. Private
 * nested lookup generators limit the choices for DefaultInstance, Supplier, DefaultLocation,
 * DigitalForm and TreatmentType, in most cases based on the products being edited. A static helper
 * derives a nett cost from a pricing strategy and two cost figures.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Product extends Entity and declares its capabilities through the listed interfaces,
    /// including licensing through ProductManagementLicense and problem tracking through
    /// ManagedProblem. UserTracking files activity on it under the "Product Management" label.
    /// </summary>
    [UserTracking( "Product Management" )]
    public class Product : Entity, IPersistent, IRemotable, IIssues, ILicense<ProductManagementLicense>, IExportable, IImportable, IMergeable, IProblems<ManagedProblem>
    {
        #region Primary Properties
        /// <summary>
        /// The attributes make Code a required column with a unique-code editor that is visible and
        /// editable by default, shown first in the editor order.
        /// </summary>
        [UniqueCodeEditor( Visible = Visible.Default, Editable = Editable.Enabled )]
        [RequiredColumn]
        [EditorSequence( 1 )]
        public string Code
        {
            get => GetValue( ref _Code );
            set
            {
                // The comparison is ordinal, so "abc" to "ABC" counts as a change and is reported.
                // Setting null when the field is already null returns here without any
                // notification.
                if( string.Equals( _Code, value, StringComparison.Ordinal ) ) return;
                // The old value is read through the getter before SetValue runs, so
                // OnPropertyChanged receives the before and after values in that order.
                var original = Code;
                SetValue( ref _Code, value );
                // The property name is a literal string, not nameof, so renaming the property will
                // not update it. The same applies to every property below.
                OnPropertyChanged( "Code", original, Code );
            }
        }
        private string _Code;

        [TextBoxEditor]
        [EditorSequence( 2 )]
        public string Name
        {
            get => GetValue( ref _Name );
            set
            {
                if( string.Equals( _Name, value, StringComparison.Ordinal ) ) return;
                var original = Name;
                SetValue( ref _Name, value );
                OnPropertyChanged( "Name", original, Name );
            }
        }
        private string _Name;

        [MemoEditor]
        [EditorSequence( 3 )]
        public string Notes
        {
            get => GetValue( ref _Notes );
            set
            {
                if( string.Equals( _Notes, value, StringComparison.Ordinal ) ) return;
                var original = Notes;
                SetValue( ref _Notes, value );
                OnPropertyChanged( "Notes", original, Notes );
            }
        }
        private string _Notes;

        /// <summary>
        /// UnitOfMeasure is a required link and fourth in the editor order, after the three text
        /// fields.
        /// </summary>
        [EditorSequence( 4 )]
        [RequiredColumn]
        public ProductDimensionUnitLink UnitOfMeasure
        {
            get => GetValue( ref _UnitOfMeasure );
            set
            {
                // Link-typed properties use the static object.Equals. Two nulls count as equal,
                // one null counts as different, and otherwise the link type's own Equals decides
                // whether the setter stops here.
                if( Equals( _UnitOfMeasure, value ) ) return;
                var original = UnitOfMeasure;
                SetValue( ref _UnitOfMeasure, value );
                OnPropertyChanged( "UnitOfMeasure", original, UnitOfMeasure );
            }
        }
        private ProductDimensionUnitLink _UnitOfMeasure;

        /// <summary>
        /// Builds the pick-list filter for DefaultInstance, so that only instances belonging to the
        /// products being edited are offered.
        /// </summary>
        private class ProductInstanceLookup : LookupDefinitionGenerator<ProductInstance, Product>
        {
            public override Filter<ProductInstance> DefineFilter(Product[] items)
            {
                // With no products selected, this returns an explicit None filter instead of
                // combining an empty set.
                if (items.Length == 0)
                    return new Filter<ProductInstance>().None();
                // Adds one equality condition on Product.ID per selected product; Combine then
                // joins them into a single filter. For example, two products produce two
                // conditions. This method reads items.Length without a null check, so it expects a
                // non-null array.
                var filters = new Filters<ProductInstance>();
                foreach (var item in items)
                    filters.Add(Filter<ProductInstance>.Where(x => x.Product.ID).IsEqualTo(item.ID));
                return filters.Combine();
            }
          
            /// <summary>
            /// Only the product ID is requested as a filter column, which is the only product field
            /// DefineFilter reads.
            /// </summary>
            public override Columns<Product> DefineFilterColumns()
            {
                return Columns.None<Product>().Add( x => x.ID );
            }
        }
        /// <summary>
        /// Names ProductInstanceLookup as the lookup for this required link, which is fifth in the
        /// editor order.
        /// </summary>
        [LookupDefinition( typeof( ProductInstanceLookup ) )]
        [EditorSequence( 5 )]
        [RequiredColumn]
        public ProductInstanceLink DefaultInstance
        {
            get => GetValue( ref _DefaultInstance );
            set
            {
                if (Equals(_DefaultInstance, value)) return;
                var original = DefaultInstance;
                SetValue( ref _DefaultInstance, value );
                OnPropertyChanged( "DefaultInstance", original, DefaultInstance );
            }
        }
        private ProductInstanceLink _DefaultInstance;

        [EditorSequence( 6 )]
        public ProductGroupLink Group
        {
            get => GetValue( ref _Group );
            set
            {
                if( Equals( _Group, value ) ) return;
                var original = Group;
                SetValue( ref _Group, value );
                OnPropertyChanged( "Group", original, Group );
            }
        }
        private ProductGroupLink _Group;

        [DataModelTableName( "Image" )]
        [EditorSequence( 7 )]
        public ImageDocumentLink Image
        {
            get => GetValue( ref _Image );
            set
            {
                if( Equals( _Image, value ) ) return;
                var original = Image;
                SetValue( ref _Image, value );
                OnPropertyChanged( "Image", original, Image );
            }
        }
        private ImageDocumentLink _Image;

        [URLEditor]
        [EditorSequence( 8 )]
        public string URL
        {
            get => GetValue( ref _URL );
            set
            {
                if( string.Equals( _URL, value, StringComparison.Ordinal ) ) return;
                var original = URL;
                SetValue( ref _URL, value );
                OnPropertyChanged( "URL", original, URL );
            }
        }
        private string _URL;

        /// <summary>
        /// A timestamp field. Until it is set, the backing field holds default(DateTime), which is
        /// DateTime.MinValue.
        /// </summary>
        [TimestampEditor]
        [EditorSequence( 9 )]
        public DateTime Expired
        {
            get => GetValue( ref _Expired );
            set
            {
                // The static Equals boxes both DateTime values and compares them by ticks, so two
                // values with the same ticks but different Kind count as unchanged.
                if( Equals( _Expired, value ) ) return;
                var original = Expired;
                SetValue( ref _Expired, value );
                OnPropertyChanged( "Expired", original, Expired );
            }
        }
        private DateTime _Expired;
        #endregion

        #region Pricing Properties

        /// <summary>
        /// Starts the "Pricing" page. The enum lookup editor offers the ProductPricingStrategy
        /// values, and this choice is what CalculateNettCost switches on.
        /// </summary>
        [EnumLookupEditor( typeof( ProductPricingStrategy ) )]
        [EditorSequence( page: "Pricing", sequence: 1 )]
        public ProductPricingStrategy PricingStrategy
        {
            get => GetValue( ref _PricingStrategy );
            set
            {
                // Enum and value-type properties compare with == directly instead of calling
                // Equals.
                if( _PricingStrategy == value ) return;
                var original = PricingStrategy;
                SetValue( ref _PricingStrategy, value );
                OnPropertyChanged( "PricingStrategy", original, PricingStrategy );
            }
        }
        private ProductPricingStrategy _PricingStrategy;

        [EnumLookupEditor( typeof( SupplierProductOrderStrategy ) )]
        [EditorSequence( page: "Pricing", sequence: 2 )]
        public SupplierProductOrderStrategy OrderStrategy
        {
            get => GetValue( ref _OrderStrategy );
            set
            {
                if( _OrderStrategy == value ) return;
                var original = OrderStrategy;
                SetValue( ref _OrderStrategy, value );
                OnPropertyChanged( "OrderStrategy", original, OrderStrategy );
            }
        }
        private SupplierProductOrderStrategy _OrderStrategy;

        /// <summary>
        /// Builds the pick-list filter for Supplier, limited to supplier products of a single
        /// product.
        /// </summary>
        private class SupplierProductLookup : LookupDefinitionGenerator<SupplierProduct, Product>
        {
            public override Filter<SupplierProduct> DefineFilter(Product[] items)
            {
                // Filters by a real product ID only when exactly one product is passed. A null
                // array, an empty array or several products all fall back to CoreUtils.FullGuid,
                // the same value StockLocationLookup uses for its "No Locations" case. For
                // example, editing three products at once gives the FullGuid filter.
                var productID = items != null && items.Length == 1 ? items[0].ID : CoreUtils.FullGuid;
                return Filter<SupplierProduct>.Where(x => x.Product.ID).IsEqualTo(productID);
            }
          
            public override Columns<Product> DefineFilterColumns()
            {
                return Columns.None<Product>().Add( x => x.ID );
            }
        }
        /// <summary>
        /// Names SupplierProductLookup as the lookup for this required supplier link, third on the
        /// Pricing page.
        /// </summary>
        [LookupDefinition( typeof( SupplierProductLookup ))]
        [EditorSequence( page: "Pricing", sequence: 3 )]
        [RequiredColumn]
        public ProductSupplierLink Supplier
        {
            get => GetValue( ref _Supplier );
            set
            {
                if( Equals( _Supplier, value ) ) return;
                var original = Supplier;
                SetValue( ref _Supplier, value );
                OnPropertyChanged( "Supplier", original, Supplier );
            }
        }
        private ProductSupplierLink _Supplier;

        [CheckBoxEditor]
        [EditorSequence( page: "Pricing", sequence: 4 )]
        public bool UseDefaultSupplierPricing
        {
            get => GetValue( ref _UseDefaultSupplierPricing );
            set
            {
                if( _UseDefaultSupplierPricing == value ) return;
                var original = UseDefaultSupplierPricing;
                SetValue( ref _UseDefaultSupplierPricing, value );
                OnPropertyChanged( "UseDefaultSupplierPricing", original, UseDefaultSupplierPricing );
            }
        }
        /// <summary>
        /// The initializer makes default supplier pricing on for every new instance; the
        /// constructor sets the same value again.
        /// </summary>
        private bool _UseDefaultSupplierPricing = true;

        [CurrencyEditor( Visible = Visible.Optional )]
        [EditorSequence( page: "Pricing", sequence: 5 )]
        public double BaseCost
        {
            get => GetValue( ref _BaseCost );
            set
            {
                // Cost fields compare doubles with exact ==, so any difference in the value,
                // however small, counts as a change and is reported.
                if( _BaseCost == value ) return;
                var original = BaseCost;
                SetValue( ref _BaseCost, value );
                OnPropertyChanged( "BaseCost", original, BaseCost );
            }
        }
        private double _BaseCost;

        /// <summary>
        /// ComponentCost is filled by the ProductComponentCost aggregate but stays editable. It is
        /// the second cost input to CalculateNettCost.
        /// </summary>
        [CurrencyEditor( Visible = Visible.Optional )]
        [EditorSequence( page: "Pricing", sequence: 6 )]
        [Aggregate( typeof( ProductComponentCost ) )]
        public double ComponentCost
        {
            get => GetValue( ref _ComponentCost );
            set
            {
                if( _ComponentCost == value ) return;
                var original = ComponentCost;
                SetValue( ref _ComponentCost, value );
                OnPropertyChanged( "ComponentCost", original, ComponentCost );
            }
        }
        private double _ComponentCost;

        /// <summary>
        /// NettCost's editor is disabled, so users cannot type it. CalculateNettCost produces this
        /// figure from the strategy and the two costs.
        /// </summary>
        [CurrencyEditor( Visible = Visible.Optional, Editable = Editable.Disabled )]
        [EditorSequence( page: "Pricing", sequence: 7 )]
        public double NettCost
        {
            get => GetValue( ref _NettCost );
            set
            {
                if( _NettCost == value ) return;
                var original = NettCost;
                SetValue( ref _NettCost, value );
                OnPropertyChanged( "NettCost", original, NettCost );
            }
        }
        private double _NettCost;

        /// <summary>
        /// Replaced with ProductInstance.AverageCost
        /// </summary>
        [CurrencyEditor( Visible = Visible.Optional )]
        [EditorSequence( page: "Pricing", sequence: 8 )]
        [Obsolete( "Replaced with ProductInstance.AverageCost", true )]
        [LoggableProperty]
        public double AverageCost
        {
            // The Obsolete attribute passes true, so any code outside this property that reads or
            // writes AverageCost fails to compile. The field and its editor settings still exist
            // on the class.
            get => GetValue( ref _AverageCost );
            set
            {
                if( _AverageCost == value ) return;
                var original = AverageCost;
                SetValue( ref _AverageCost, value );
                OnPropertyChanged( "AverageCost", original, AverageCost );
            }
        }
        private double _AverageCost;

        [EditorSequence( page: "Pricing", sequence: 9 )]
        [RequiredColumn]
        public TaxCodeLink TaxCode
        {
            get => GetValue( ref _TaxCode );
            set
            {
                if( Equals( _TaxCode, value ) ) return;
                var original = TaxCode;
                SetValue( ref _TaxCode, value );
                OnPropertyChanged( "TaxCode", original, TaxCode );
            }
        }
        private TaxCodeLink _TaxCode;

        [EditorSequence( page: "Pricing", sequence: 10 )]
        [RequiredColumn]
        public PurchaseGLCodeLink PurchaseGL
        {
            get => GetValue( ref _PurchaseGL );
            set
            {
                if( Equals( _PurchaseGL, value ) ) return;
                var original = PurchaseGL;
                SetValue( ref _PurchaseGL, value );
                OnPropertyChanged( "PurchaseGL", original, PurchaseGL );
            }
        }
        private PurchaseGLCodeLink _PurchaseGL;

        [EditorSequence( page: "Pricing", sequence: 11 )]
        [RequiredColumn]
        public SalesGLCodeLink SellGL
        {
            get => GetValue( ref _SellGL );
            set
            {
                if( Equals( _SellGL, value ) ) return;
                var original = SellGL;
                SetValue( ref _SellGL, value );
                OnPropertyChanged( "SellGL", original, SellGL );
            }
        }
        private SalesGLCodeLink _SellGL;

        [EditorSequence( page: "Pricing", sequence: 12 )]
        [RequiredColumn]
        public CostCentreLink CostCentre
        {
            get => GetValue( ref _CostCentre );
            set
            {
                if( Equals( _CostCentre, value ) ) return;
                var original = CostCentre;
                SetValue( ref _CostCentre, value );
                OnPropertyChanged( "CostCentre", original, CostCentre );
            }
        }
        private CostCentreLink _CostCentre;

        [EditorSequence( page: "Pricing", sequence: 13 )]
        public CostSheetSectionLink CostSheetSection
        {
            get => GetValue( ref _CostSheetSection );
            set
            {
                if( Equals( _CostSheetSection, value ) ) return;
                var original = CostSheetSection;
                SetValue( ref _CostSheetSection, value );
                OnPropertyChanged( "CostSheetSection", original, CostSheetSection );
            }
        }
        private CostSheetSectionLink _CostSheetSection;

        /// <summary>
        /// Replaced with ProductInstance.Charge
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with ProductInstance.Charge")]
        public ProductCharge Charge
        {
            // Charge is marked Obsolete without the error flag, so uses only produce compiler
            // warnings. The NullEditor attribute is applied in place of a normal editor.
            get => GetValue( ref _Charge );
            set
            {
                if( Equals( _Charge, value ) ) return;
                var original = Charge;
                SetValue( ref _Charge, value );
                OnPropertyChanged( "Charge", original, Charge );
            }
        }
        private ProductCharge _Charge;

        /// <summary>
        /// Chargeable has no explicit editor attribute, so it relies on whatever editor the
        /// framework picks for a bool, fourteenth on the Pricing page.
        /// </summary>
        [EditorSequence( page: "Pricing", sequence: 14 )]
        public bool Chargeable
        {
            get => GetValue( ref _Chargeable );
            set
            {
                if( _Chargeable == value ) return;
                var original = Chargeable;
                SetValue( ref _Chargeable, value );
                OnPropertyChanged( "Chargeable", original, Chargeable );
            }
        }
        private bool _Chargeable;

        /// <summary>
        /// This value is a percentage, for example 25 for a 25% markup. The tooltip says product
        /// instances can override it.
        /// </summary>
        [EditorSequence( page: "Pricing", sequence: 15 )]
        [Comment("Default markup (%) when invoicing stock movements.")]
        [DoubleEditor(
            ToolTip = "Default markup (%) when invoicing stock movements. Can be overriden by product instances.")]
        public double DefaultMarkUp
        {
            get => GetValue( ref _DefaultMarkUp );
            set
            {
                if( _DefaultMarkUp == value ) return;
                var original = DefaultMarkUp;
                SetValue( ref _DefaultMarkUp, value );
                OnPropertyChanged( "DefaultMarkUp", original, DefaultMarkUp );
            }
        }
        private double _DefaultMarkUp;


        #endregion
        #region Ware Housing
        /// <summary>
        /// Starts the "Warehousing" page with a checkbox that flags the product as non-stock.
        /// </summary>
        [CheckBoxEditor]
        [EditorSequence( page: "Warehousing", sequence: 1 )]
        public bool NonStock
        {
            get => GetValue( ref _NonStock );
            set
            {
                if( _NonStock == value ) return;
                var original = NonStock;
                SetValue( ref _NonStock, value );
                OnPropertyChanged( "NonStock", original, NonStock );
            }
        }
        private bool _NonStock;

        [EditorSequence( page: "Warehousing", sequence: 2 )]
        public StockWarehouseLink Warehouse
        {
            get => GetValue( ref _Warehouse );
            set
            {
                if( Equals( _Warehouse, value ) ) return;
                var original = Warehouse;
                SetValue( ref _Warehouse, value );
                OnPropertyChanged( "Warehouse", original, Warehouse );
            }
        }
        private StockWarehouseLink _Warehouse;

        /// <summary>
        /// Builds the pick-list filter for DefaultLocation from the warehouses of the products
        /// being edited.
        /// </summary>
        private class StockLocationLookup : LookupDefinitionGenerator<StockLocation, Product>
        {
            public override Filter<StockLocation> DefineFilter( Product[] items )
            {
                // Collapses the selected products to their distinct warehouse IDs, so several
                // products in the same warehouse count once.
                var warehouses = items.Select( x => x.Warehouse.ID )
                                      .Distinct()
                                      .ToArray();
                // For example, three products all in warehouse A give one ID, and the lookup
                // offers A's active locations. Two products in A and one in B give two IDs, and an
                // empty selection gives none; both fall to the no-locations filter.
                if( warehouses.Length == 1 )
                    return Filter<StockLocation>.Where(x => x.Active).IsEqualTo(true).And(x => x.Warehouse.ID).IsEqualTo(warehouses.First()); // The Active Warehouse Locations
                else
                    return Filter<StockLocation>.Where(x => x.ID).IsEqualTo(CoreUtils.FullGuid); // No Locations
            }
          
            /// <summary>
            /// Warehouse.ID is requested because DefineFilter reads it from each product. Without
            /// it in the columns, DefineFilter would have no warehouse value to read.
            /// </summary>
            public override Columns<Product> DefineFilterColumns()
            {
                return Columns.None<Product>().Add( x => x.Warehouse.ID );
            }
        }
        [LookupDefinition( typeof( StockLocationLookup ) )]
        [EditorSequence( page: "Warehousing", sequence: 4 )]
        public StockLocationLink DefaultLocation
        {
            get => GetValue( ref _DefaultLocation );
            set
            {
                if( Equals( _DefaultLocation, value ) ) return;
                var original = DefaultLocation;
                SetValue( ref _DefaultLocation, value );
                OnPropertyChanged( "DefaultLocation", original, DefaultLocation );
            }
        }
        private StockLocationLink _DefaultLocation;

        /// <summary>
        /// Offers digital forms independently of the products being edited.
        /// </summary>
        private class ProductFormLookups : LookupDefinitionGenerator<DigitalForm, Product>
        {
            public override Filter<DigitalForm> DefineFilter( Product[] items )
            {
                // Keeps only active forms whose AppliesTo is exactly "PurchaseOrderItem"; the
                // items argument is not consulted.
                return Filter<DigitalForm>.Where( x => x.Active ).IsEqualTo(true).And(x => x.AppliesTo).IsEqualTo("PurchaseOrderItem");
            }

            /// <summary>
            /// Returns an empty column set because the filter reads no product field.
            /// </summary>
            public override Columns<Product> DefineFilterColumns()
            {
                return Columns.None<Product>();
            }
        }

        /// <summary>
        /// The property is captioned "Incoming QA" in the editor and uses ProductFormLookups, so
        /// only the forms that filter keeps can be chosen.
        /// </summary>
        [Caption("Incoming QA")]
        [EditorSequence( page: "Warehousing", sequence: 5 )]
        [LookupDefinition( typeof( ProductFormLookups ) )]
        public DigitalFormLink DigitalForm
        {
            get => GetValue( ref _DigitalForm );
            set
            {
                if( Equals( _DigitalForm, value ) ) return;
                var original = DigitalForm;
                SetValue( ref _DigitalForm, value );
                OnPropertyChanged( "DigitalForm", original, DigitalForm );
            }
        }
        private DigitalFormLink _DigitalForm;

        /// <summary>
        /// Chooses the purchasing-form strategy from the ProductPurchasingFormStrategy enum. The
        /// integer PurchasingFormValue that follows sits next to it in the editor order.
        /// </summary>
        [EnumLookupEditor( typeof( ProductPurchasingFormStrategy ) )]
        [EditorSequence( page: "Warehousing", sequence: 6 )]
        public ProductPurchasingFormStrategy PurchasingFormStrategy
        {
            get => GetValue( ref _PurchasingFormStrategy );
            set
            {
                if( _PurchasingFormStrategy == value ) return;
                var original = PurchasingFormStrategy;
                SetValue( ref _PurchasingFormStrategy, value );
                OnPropertyChanged( "PurchasingFormStrategy", original, PurchasingFormStrategy );
            }
        }
        private ProductPurchasingFormStrategy _PurchasingFormStrategy;

        [IntegerEditor]
        [EditorSequence( page: "Warehousing", sequence: 7 )]
        public int PurchasingFormValue
        {
            get => GetValue( ref _PurchasingFormValue );
            set
            {
                if( _PurchasingFormValue == value ) return;
                var original = PurchasingFormValue;
                SetValue( ref _PurchasingFormValue, value );
                OnPropertyChanged( "PurchasingFormValue", original, PurchasingFormValue );
            }
        }
        private int _PurchasingFormValue;

        /// <summary>
        /// Replaced with TreatmentType
        /// </summary>
        [Caption( "Mfg Treatment?" )]
        [NullEditor]
        [Obsolete("Replaced with TreatmentType",true)]
        public bool IsManufacturingTreatment
        {
            // Compilation fails for any outside use because the Obsolete error flag is true. The
            // message points to TreatmentType as the replacement, and NullEditor is applied to it.
            get => GetValue( ref _IsManufacturingTreatment );
            set
            {
                if( _IsManufacturingTreatment == value ) return;
                var original = IsManufacturingTreatment;
                SetValue( ref _IsManufacturingTreatment, value );
                OnPropertyChanged( "IsManufacturingTreatment", original, IsManufacturingTreatment );
            }
        }
        private bool _IsManufacturingTreatment;

        /// <summary>
        /// Offers only active treatment types and shows each one by its description.
        /// </summary>
        private class TreatmentTypeLookup : LookupDefinitionGenerator<TreatmentType, Product>
        {
            public override Filter<TreatmentType> DefineFilter( Product[] items )
            {
                return Filter<TreatmentType>.Where(x => x.Active).IsEqualTo(true);
            }

            /// <summary>
            /// Keeps the base lookup columns and adds Description, which FormatDisplay needs to
            /// read from each row.
            /// </summary>
            public override Columns<TreatmentType> DefineColumns()
            {
                return base.DefineColumns()
                           .Add( x => x.Description );
            }
            
            /// <summary>
            /// Returns the row's Description as the display text for the chosen treatment type.
            /// </summary>
            public override string FormatDisplay(CoreRow row)
            {
                return row.Get<TreatmentType, string>(x => x.Description, true);
            }
        }
        [LookupDefinition( typeof( TreatmentTypeLookup ) )]
        [EditorSequence( page: "Warehousing", sequence: 8 )]
        public TreatmentTypeLink TreatmentType
        {
            get => GetValue( ref _TreatmentType );
            set
            {
                if( Equals( _TreatmentType, value ) ) return;
                var original = TreatmentType;
                SetValue( ref _TreatmentType, value );
                OnPropertyChanged( "TreatmentType", original, TreatmentType );
            }
        }
        private TreatmentTypeLink _TreatmentType;

        /// <summary>
        /// Barcodes is held as a single string with NullEditor applied. How entries are separated
        /// inside it is not set here.
        /// </summary>
        [NullEditor]
        public string Barcodes
        {
            get => GetValue( ref _Barcodes );
            set
            {
                if( string.Equals( _Barcodes, value, StringComparison.Ordinal ) ) return;
                var original = Barcodes;
                SetValue( ref _Barcodes, value );
                OnPropertyChanged( "Barcodes", original, Barcodes );
            }
        }
        private string _Barcodes;

        /// <summary>
        /// UnitQty and the read-only stock figures after it are each filled by the aggregate type
        /// named in their attribute, and their DoubleEditor is set to Editable.Hidden.
        /// </summary>
        [Aggregate( typeof( ProductUnitAggregate ) )]
        [DoubleEditor( Editable = Editable.Hidden )]
        public double UnitQty
        {
            get => GetValue( ref _UnitQty );
            set
            {
                if( _UnitQty == value ) return;
                var original = UnitQty;
                SetValue( ref _UnitQty, value );
                OnPropertyChanged( "UnitQty", original, UnitQty );
            }
        }
        private double _UnitQty;

        [Aggregate( typeof( ProductRemnantAggregate ) )]
        [DoubleEditor( Editable = Editable.Hidden )]
        public double RemnantQty
        {
            get => GetValue( ref _RemnantQty );
            set
            {
                if( _RemnantQty == value ) return;
                var original = RemnantQty;
                SetValue( ref _RemnantQty, value );
                OnPropertyChanged( "RemnantQty", original, RemnantQty );
            }
        }
        private double _RemnantQty;

        [Aggregate( typeof( OnOrderAggregate ) )]
        [DoubleEditor( Editable = Editable.Hidden )]
        public double OnOrder
        {
            get => GetValue( ref _OnOrder );
            set
            {
                if( _OnOrder == value ) return;
                var original = OnOrder;
                SetValue( ref _OnOrder, value );
                OnPropertyChanged( "OnOrder", original, OnOrder );
            }
        }
        private double _OnOrder;

        [Aggregate( typeof( TotalStockAggregate ) )]
        [DoubleEditor( Editable = Editable.Hidden )]
        public double TotalStock
        {
            get => GetValue( ref _TotalStock );
            set
            {
                if( _TotalStock == value ) return;
                var original = TotalStock;
                SetValue( ref _TotalStock, value );
                OnPropertyChanged( "TotalStock", original, TotalStock );
            }
        }
        private double _TotalStock;

        /// <summary>
        /// Unlike its neighbours, ReservedStock is filled by a Formula attribute
        /// (ReservedStockFormula) rather than an Aggregate.
        /// </summary>
        [Formula( typeof( ReservedStockFormula ) )]
        [DoubleEditor( Editable = Editable.Hidden )]
        public double ReservedStock
        {
            get => GetValue( ref _ReservedStock );
            set
            {
                if( _ReservedStock == value ) return;
                var original = ReservedStock;
                SetValue( ref _ReservedStock, value );
                OnPropertyChanged( "ReservedStock", original, ReservedStock );
            }
        }
        private double _ReservedStock;

        [Aggregate( typeof( FreeStockAggregate ) )]
        [DoubleEditor( Editable = Editable.Hidden )]
        public double FreeStock
        {
            get => GetValue( ref _FreeStock );
            set
            {
                if( _FreeStock == value ) return;
                var original = FreeStock;
                SetValue( ref _FreeStock, value );
                OnPropertyChanged( "FreeStock", original, FreeStock );
            }
        }
        private double _FreeStock;

        [Aggregate( typeof( TotalRequiredAggregate ) )]
        [DoubleEditor( Editable = Editable.Hidden )]
        public double Required
        {
            get => GetValue( ref _Required );
            set
            {
                if( _Required == value ) return;
                var original = Required;
                SetValue( ref _Required, value );
                OnPropertyChanged( "Required", original, Required );
            }
        }
        private double _Required;

        /// <summary>
        /// LastReceived and LastIssued are dates taken from receipt and issue aggregates, hidden
        /// from editing like the stock quantities.
        /// </summary>
        [Aggregate( typeof( ProductReceivedAggregate ) )]
        [DateTimeEditor( Editable = Editable.Hidden )]
        public DateTime LastReceived
        {
            get => GetValue( ref _LastReceived );
            set
            {
                if( Equals( _LastReceived, value ) ) return;
                var original = LastReceived;
                SetValue( ref _LastReceived, value );
                OnPropertyChanged( "LastReceived", original, LastReceived );
            }
        }
        private DateTime _LastReceived;

        [Aggregate( typeof( ProductIssuedAggregate ) )]
        [DateTimeEditor( Editable = Editable.Hidden )]
        public DateTime LastIssued
        {
            get => GetValue( ref _LastIssued );
            set
            {
                if( Equals( _LastIssued, value ) ) return;
                var original = LastIssued;
                SetValue( ref _LastIssued, value );
                OnPropertyChanged( "LastIssued", original, LastIssued );
            }
        }
        private DateTime _LastIssued;
        #endregion

        #region Obsolete
        /// <summary>
        /// Replaced with DefaultInstance.Style
        /// </summary>
        [NullEditor]
        [Obsolete( "Replaced with DefaultInstance.Style" )]
        public ProductStyleLink DefaultStyle
        {
            // DefaultStyle is obsolete without the error flag, so existing callers compile with a
            // warning. The message points to DefaultInstance.Style.
            get => GetValue( ref _DefaultStyle );
            set
            {
                if( Equals( _DefaultStyle, value ) ) return;
                var original = DefaultStyle;
                SetValue( ref _DefaultStyle, value );
                OnPropertyChanged( "DefaultStyle", original, DefaultStyle );
            }
        }
        private ProductStyleLink _DefaultStyle;

        /// <summary>
        /// Replaced with DefaultInstance.MinimumStockLevel
        /// </summary>
        [NullEditor]
        [Obsolete( "Replaced with DefaultInstance.MinimumStockLevel" )]
        public int MinimumStockLevel
        {
            get => GetValue( ref _MinimumStockLevel );
            set
            {
                if( _MinimumStockLevel == value ) return;
                var original = MinimumStockLevel;
                SetValue( ref _MinimumStockLevel, value );
                OnPropertyChanged( "MinimumStockLevel", original, MinimumStockLevel );
            }
        }
        private int _MinimumStockLevel;

        /// <summary>
        /// Replaced with DefaultInstance.Dimensions
        /// </summary>
        [NullEditor]
        [Obsolete( "Replaced with DefaultInstance.Dimensions" )]
        public ProductDimensions Dimensions
        {
            get => GetValue( ref _Dimensions );
            set
            {
                if( Equals( _Dimensions, value ) ) return;
                var original = Dimensions;
                SetValue( ref _Dimensions, value );
                OnPropertyChanged( "Dimensions", original, Dimensions );
            }
        }
        private ProductDimensions _Dimensions;

        /// <summary>
        /// Replaced with Dimensions
        /// </summary>
        [NullEditor]
        [Obsolete( "Replaced with Dimensions", error: true )]
        public double UnitSize
        {
            // UnitSize and Weight are obsolete with error: true, so any outside reference is a
            // compile error, while Units below uses error: false and only warns.
            get => GetValue( ref _UnitSize );
            set
            {
                if( _UnitSize == value ) return;
                var original = UnitSize;
                SetValue( ref _UnitSize, value );
                OnPropertyChanged( "UnitSize", original, UnitSize );
            }
        }
        private double _UnitSize;

        [NullEditor]
        [Obsolete("Replaced with Dimensions", error: false)]
        public ProductUOMLink Units
        {
            // Units is obsolete with error: false, so it still compiles with a warning and keeps
            // its link value; the message points to Dimensions.
            get => GetValue( ref _Units );
            set
            {
                if( Equals( _Units, value ) ) return;
                var original = Units;
                SetValue( ref _Units, value );
                OnPropertyChanged( "Units", original, Units );
            }
        }
        private ProductUOMLink _Units;

        /// <summary>
        /// Replaced with Dimensions
        /// </summary>
        [NullEditor]
        [Obsolete( "Replaced with Dimensions", error: true )]
        public double Weight
        {
            get => GetValue( ref _Weight );
            set
            {
                if( _Weight == value ) return;
                var original = Weight;
                SetValue( ref _Weight, value );
                OnPropertyChanged( "Weight", original, Weight );
            }
        }
        private double _Weight;

        /// <summary>
        /// Replaced with Problem
        /// </summary>
        [NullEditor]
        [Obsolete( "Replaced with Problem", error: true )]
        public string Issues
        {
            get => GetValue( ref _Issues );
            set
            {
                if( string.Equals( _Issues, value, StringComparison.Ordinal ) ) return;
                var original = Issues;
                SetValue( ref _Issues, value );
                OnPropertyChanged( "Issues", original, Issues );
            }
        }
        private string _Issues;

        /// <summary>
        /// Problem is the live replacement that Issues' obsolete message names, even though it sits
        /// in this region. It starts the "Issues" page and backs the
        /// IProblems&lt;ManagedProblem&gt; contract.
        /// </summary>
        [EditorSequence( page: "Issues", sequence: 1 )]
        public ManagedProblem Problem
        {
            get => GetValue( ref _Problem );
            set
            {
                if( Equals( _Problem, value ) ) return;
                var original = Problem;
                SetValue( ref _Problem, value );
                OnPropertyChanged( "Problem", original, Problem );
            }
        }
        private ManagedProblem _Problem;
        #endregion
        #region Constructor
        /// <summary>
        /// The constructor writes the backing field directly instead of going through the setter. A
        /// new product therefore starts with UseDefaultSupplierPricing true without raising a
        /// property change.
        /// </summary>
        public Product()
        {
            _UseDefaultSupplierPricing = true;
        }
        #endregion
        #region ToString
        /// <summary>
        /// Renders the product as code, name and the default instance's unit size. It reads through
        /// DefaultInstance.Dimensions, so both must be non-null when this is called.
        /// </summary>
        public override string ToString()
        {
            // For example, Code "P100", Name "Bolt" and a unit size of 25 give "P100: Bolt (25)".
            return string.Format( "{0}: {1} ({2})", Code, Name, DefaultInstance.Dimensions.UnitSize );
        }
        #endregion

        #region Pricing Calculations

        /// <summary>
        /// A pure static calculation that touches no instance state, so callers pass in
        /// PricingStrategy, BaseCost and ComponentCost themselves.
        /// </summary>
        public static double CalculateNettCost( ProductPricingStrategy strategy, double basecost, double componentcost )
        {
            // With basecost 10 and componentcost 4, Kit adds them to give 14 and Subcontractor
            // subtracts them to give 6. Any other strategy returns basecost alone, 10, ignoring
            // componentcost.
            return strategy switch
            {
                ProductPricingStrategy.Kit => basecost + componentcost,
                ProductPricingStrategy.Subcontractor => basecost - componentcost,
                _ => basecost
            };
        }
        #endregion
    }
}
