/*
 * Stores one supplier's record for a product (codes, description, category, discount group, job,
 * tax code, URL, expiry and three related prices) as an entity whose properties each compare the
 * new value, capture the old one, store it and announce the change. DoPropertyChanged links the
 * prices: a change to the foreign-currency price, trade price or discount recalculates the others
 * from the supplier currency's exchange rate, and setting a style group or style ID blanks the
 * other. A flag keeps those derived assignments from recalculating in turn. A nested lookup
 * narrows discount groups to the supplier of the rows being edited, and the static constructor
 * caches the dotted names DoPropertyChanged matches.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing follows the supplier view permission, while both editing and deleting require the
    /// supplier edit permission.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Supplier>), CanEdit = typeof(CanEdit<Supplier>), CanDelete = typeof(CanEdit<Supplier>))]
    [UserTracking(typeof(Product))]
    public class SupplierProduct : StockEntity, IRemotable, IPersistent, ILicense<ProductManagementLicense>, IManyToMany<Supplier, Product>, IJobMaterial
    {
        /// <summary>
        /// True only while DoPropertyChanged is doing its recalculation; while set, further
        /// notifications skip the recalculation so derived prices and the style/group clearing do
        /// not cascade into each other.
        /// </summary>
        private bool bChanging;

        private SupplierLink _supplier;

        private ProductLink _product;

        private StockDimensions _dimensions;

        private ProductStyleGroupLink _styleGroup;

        private ProductStyleLink _style;

        private string _supplierCode;

        private string _supplierDescription;

        private string _supplierCategory;

        private SupplierDiscountGroupLink _discountGroup;

        private JobLink _job;

        private double _foreignCurrencyPrice;

        private double _tradePrice;

        private double _discount;

        private double _costPrice;

        private TaxCodeLink _taxCode;

        private string _url;

        private System.DateTime _expired;

        /// <summary>
        /// Offers only discount groups belonging to the supplier of the rows being edited, and
        /// shows each choice as its code and description.
        /// </summary>
        private class DiscountGroupLookup : LookupDefinitionGenerator<SupplierDiscountGroup, SupplierProduct>
        {
            public override Filter<SupplierDiscountGroup> DefineFilter(SupplierProduct[] items)
            {
                // Distinct supplier IDs over every edited row; for example, three rows with
                // suppliers A, A and B give two IDs.
                System.Guid[] array = items.Select((SupplierProduct x) => x.Supplier.ID).Distinct().ToArray();
                // Zero rows, or rows from more than one supplier, leave no single supplier to
                // match, so the filter admits no groups at all rather than mixing suppliers'
                // groups.
                if (array.Length != 1)
                {
                    return new Filter<SupplierDiscountGroup>().None();
                }
                return Filter<SupplierDiscountGroup>.Where((SupplierDiscountGroup x) => x.Supplier.ID).IsEqualTo(array[0]);
            }

            public override Columns<SupplierProduct> DefineFilterColumns()
            {
                // Supplier.ID must be loaded on the edited rows because DefineFilter reads it from
                // each of them.
                return Columns.None<SupplierProduct>().Add((SupplierProduct x) => x.Supplier.ID);
            }

            public override Columns<SupplierDiscountGroup> DefineColumns()
            {
                // Code and Description are loaded because FormatDisplay reads both from the row;
                // ID identifies the chosen group.
                return Columns.None<SupplierDiscountGroup>().Add((SupplierDiscountGroup x) => x.ID).Add((SupplierDiscountGroup x) => x.Code)
                    .Add((SupplierDiscountGroup x) => x.Description);
            }

            public override string FormatDisplay(CoreRow row)
            {
                // A group with code A1 and description Timber displays as "A1: Timber".
                return row.Get((SupplierDiscountGroup x) => x.Code) + ": " + row.Get((SupplierDiscountGroup x) => x.Description);
            }
        }

        [RequiredColumn]
        [EditorSequence(0)]
        public SupplierLink Supplier
        {
            get
            {
                return GetValue(ref _supplier, "Supplier");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (!object.Equals(_supplier, value))
                {
                    // Both old values are read before SetValue so they hold the previous link; the
                    // obsolete SupplierLink name is announced before Supplier so listeners bound
                    // to either name see the change.
                    object before = supplierProduct.Supplier;
                    object before2 = supplierProduct.SupplierLink;
                    SetValue(ref _supplier, "Supplier", value);
                    this.OnPropertyChanged("SupplierLink", before2, supplierProduct.SupplierLink);
                    this.OnPropertyChanged("Supplier", before, supplierProduct.Supplier);
                }
            }
        }

        [Obsolete("Replaced by Supplier")]
        [ObsoleteProperty("Supplier")]
        public SupplierLink SupplierLink
        {
            get
            {
                // Reads through to Supplier, so the old name and the new share one stored value.
                return Supplier;
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (!object.Equals(SupplierLink, value))
                {
                    object before = supplierProduct.SupplierLink;
                    object after = supplierProduct.SupplierLink;
                    this.OnPropertyChanged("SupplierLink", before, after);
                }
            }
        }

        /// <summary>
        /// Obsolete with the error flag, so any use of it is a compile error; both accessors
        /// forward to Product, which holds the stored value.
        /// </summary>
        [EntityRelationship(DeleteAction.Unlink)]
        [NullEditor]
        [Obsolete("Replaced with Product", true)]
        [ObsoleteProperty("Product")]
        public ProductLink ProductLink
        {
            get
            {
                return Product;
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (!object.Equals(ProductLink, value))
                {
                    object before = supplierProduct.ProductLink;
                    // Assigning through Product stores the value and raises Product's own
                    // notifications before the ProductLink one below.
                    Product = value;
                    this.OnPropertyChanged("ProductLink", before, supplierProduct.ProductLink);
                }
            }
        }

        [EntityRelationship(DeleteAction.Unlink)]
        [EditorSequence(1)]
        public override ProductLink Product
        {
            get
            {
                return GetValue(ref _product, "Product");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (!object.Equals(_product, value))
                {
                    object before = Product;
                    object before2 = supplierProduct.Product;
                    SetValue(ref _product, "Product", value);
                    // As with Supplier, the obsolete ProductLink name is announced first and then
                    // Product, both with the old link captured before SetValue.
                    this.OnPropertyChanged("ProductLink", before2, supplierProduct.Product);
                    this.OnPropertyChanged("Product", before, Product);
                }
            }
        }

        [EditorSequence(2)]
        [RequiredColumn]
        [DimensionsEditor(typeof(StockDimensions))]
        public override StockDimensions Dimensions
        {
            get
            {
                return GetValue(ref _dimensions, "Dimensions");
            }
            set
            {
                if (!object.Equals(_dimensions, value))
                {
                    object before = Dimensions;
                    SetValue(ref _dimensions, "Dimensions", value);
                    this.OnPropertyChanged("Dimensions", before, Dimensions);
                }
            }
        }

        /// <summary>
        /// Setting this link's ID blanks Style, and setting Style's ID blanks this one (see
        /// DoPropertyChanged).
        /// </summary>
        [EntityRelationship(DeleteAction.Unlink)]
        [EditorSequence(3)]
        public ProductStyleGroupLink StyleGroup
        {
            get
            {
                return GetValue(ref _styleGroup, "StyleGroup");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (!object.Equals(_styleGroup, value))
                {
                    object before = supplierProduct.StyleGroup;
                    SetValue(ref _styleGroup, "StyleGroup", value);
                    this.OnPropertyChanged("StyleGroup", before, supplierProduct.StyleGroup);
                }
            }
        }

        [EntityRelationship(DeleteAction.Unlink)]
        [EditorSequence(4)]
        public ProductStyleLink Style
        {
            get
            {
                return GetValue(ref _style, "Style");
            }
            set
            {
                if (!object.Equals(_style, value))
                {
                    object before = Style;
                    SetValue(ref _style, "Style", value);
                    this.OnPropertyChanged("Style", before, Style);
                }
            }
        }

        /// <summary>
        /// The static constructor registers the product's Code as linked to this property.
        /// </summary>
        [Comment("Product code as the supplier knows it.")]
        [CodeEditor(Editable = Editable.Enabled)]
        [EditorSequence(5)]
        public string SupplierCode
        {
            get
            {
                return GetValue(ref _supplierCode, "SupplierCode");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                // Ordinal comparison, so a change only in letter case still counts as a change and
                // is stored and announced.
                if (!string.Equals(_supplierCode, value, System.StringComparison.Ordinal))
                {
                    object before = supplierProduct.SupplierCode;
                    SetValue(ref _supplierCode, "SupplierCode", value);
                    this.OnPropertyChanged("SupplierCode", before, supplierProduct.SupplierCode);
                }
            }
        }

        /// <summary>
        /// The static constructor registers the product's Name as linked to this property.
        /// </summary>
        [Comment("Product description as the supplier knows it.")]
        [TextBoxEditor]
        [EditorSequence(6)]
        public string SupplierDescription
        {
            get
            {
                return GetValue(ref _supplierDescription, "SupplierDescription");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (!string.Equals(_supplierDescription, value, System.StringComparison.Ordinal))
                {
                    object before = supplierProduct.SupplierDescription;
                    SetValue(ref _supplierDescription, "SupplierDescription", value);
                    this.OnPropertyChanged("SupplierDescription", before, supplierProduct.SupplierDescription);
                }
            }
        }

        [TextBoxEditor]
        [EditorSequence(7)]
        public string SupplierCategory
        {
            get
            {
                return GetValue(ref _supplierCategory, "SupplierCategory");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (!string.Equals(_supplierCategory, value, System.StringComparison.Ordinal))
                {
                    object before = supplierProduct.SupplierCategory;
                    SetValue(ref _supplierCategory, "SupplierCategory", value);
                    this.OnPropertyChanged("SupplierCategory", before, supplierProduct.SupplierCategory);
                }
            }
        }

        /// <summary>
        /// Choices come from DiscountGroupLookup, so groups are offered only when every edited row
        /// has the same supplier.
        /// </summary>
        [LookupDefinition(typeof(DiscountGroupLookup))]
        [EntityRelationship(DeleteAction.Unlink)]
        [EditorSequence(8)]
        public SupplierDiscountGroupLink DiscountGroup
        {
            get
            {
                return GetValue(ref _discountGroup, "DiscountGroup");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (!object.Equals(_discountGroup, value))
                {
                    object before = supplierProduct.DiscountGroup;
                    SetValue(ref _discountGroup, "DiscountGroup", value);
                    this.OnPropertyChanged("DiscountGroup", before, supplierProduct.DiscountGroup);
                }
            }
        }

        [EditorSequence(8)]
        public JobLink Job
        {
            get
            {
                return GetValue(ref _job, "Job");
            }
            set
            {
                if (!object.Equals(_job, value))
                {
                    object before = Job;
                    SetValue(ref _job, "Job", value);
                    this.OnPropertyChanged("Job", before, Job);
                }
            }
        }

        /// <summary>
        /// Price in the supplier's currency; changing it recomputes TradePrice and CostPrice when
        /// the supplier has a currency, and a TradePrice change recomputes it in turn.
        /// </summary>
        [CurrencyEditor(Visible = Visible.Optional)]
        [EditorSequence(9)]
        public double ForeignCurrencyPrice
        {
            get
            {
                return GetValue(ref _foreignCurrencyPrice, "ForeignCurrencyPrice");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                // Exact double comparison: any difference, however small, stores and announces the
                // value, which is what drives the recalculation in DoPropertyChanged.
                if (_foreignCurrencyPrice != value)
                {
                    object before = supplierProduct.ForeignCurrencyPrice;
                    SetValue(ref _foreignCurrencyPrice, "ForeignCurrencyPrice", value);
                    this.OnPropertyChanged("ForeignCurrencyPrice", before, supplierProduct.ForeignCurrencyPrice);
                }
            }
        }

        [CurrencyEditor(Visible = Visible.Optional)]
        [EditorSequence(10)]
        public double TradePrice
        {
            get
            {
                return GetValue(ref _tradePrice, "TradePrice");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (_tradePrice != value)
                {
                    object before = supplierProduct.TradePrice;
                    SetValue(ref _tradePrice, "TradePrice", value);
                    this.OnPropertyChanged("TradePrice", before, supplierProduct.TradePrice);
                }
            }
        }

        /// <summary>
        /// Percentage taken off TradePrice to give CostPrice, so 10 means ten percent off.
        /// </summary>
        [DoubleEditor(Visible = Visible.Optional)]
        [EditorSequence(11)]
        public double Discount
        {
            get
            {
                return GetValue(ref _discount, "Discount");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (_discount != value)
                {
                    object before = supplierProduct.Discount;
                    SetValue(ref _discount, "Discount", value);
                    this.OnPropertyChanged("Discount", before, supplierProduct.Discount);
                }
            }
        }

        /// <summary>
        /// Not editable because DoPropertyChanged derives it as TradePrice × (100 − Discount) / 100
        /// whenever the trade price, foreign price or discount changes.
        /// </summary>
        [CurrencyEditor(Visible = Visible.Optional, Editable = Editable.Disabled)]
        [EditorSequence(12)]
        public double CostPrice
        {
            get
            {
                return GetValue(ref _costPrice, "CostPrice");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (_costPrice != value)
                {
                    object before = supplierProduct.CostPrice;
                    SetValue(ref _costPrice, "CostPrice", value);
                    this.OnPropertyChanged("CostPrice", before, supplierProduct.CostPrice);
                }
            }
        }

        [EditorSequence(13)]
        public TaxCodeLink TaxCode
        {
            get
            {
                return GetValue(ref _taxCode, "TaxCode");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (!object.Equals(_taxCode, value))
                {
                    object before = supplierProduct.TaxCode;
                    SetValue(ref _taxCode, "TaxCode", value);
                    this.OnPropertyChanged("TaxCode", before, supplierProduct.TaxCode);
                }
            }
        }

        [URLEditor]
        [EditorSequence(14)]
        public string URL
        {
            get
            {
                return GetValue(ref _url, "URL");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                if (!string.Equals(_url, value, System.StringComparison.Ordinal))
                {
                    object before = supplierProduct.URL;
                    SetValue(ref _url, "URL", value);
                    this.OnPropertyChanged("URL", before, supplierProduct.URL);
                }
            }
        }

        [TimestampEditor]
        [EditorSequence(15)]
        public System.DateTime Expired
        {
            get
            {
                return GetValue(ref _expired, "Expired");
            }
            set
            {
                SupplierProduct supplierProduct = this;
                // DateTime.Equals compares ticks only, so a value differing just in Kind counts as
                // equal and is neither stored nor announced.
                if (!System.DateTime.Equals(_expired, value))
                {
                    object before = supplierProduct.Expired;
                    SetValue(ref _expired, "Expired", value);
                    this.OnPropertyChanged("Expired", before, supplierProduct.Expired);
                }
            }
        }

        /// <summary>
        /// Dotted property path of StyleGroup.ID, computed once so DoPropertyChanged can recognise
        /// changes to the nested ID by name.
        /// </summary>
        private static string STYLEGROUPID;

        private static string STYLEID;

        /// <summary>
        /// Runs once before first use: fills the two path names, registers the product's Code and
        /// Name as linked to SupplierCode and SupplierDescription, then calls the stock dimension
        /// linking for this class.
        /// </summary>
        static SupplierProduct()
        {
            SupplierProduct.STYLEGROUPID = CoreUtils.GetFullPropertyName<SupplierProduct, System.Guid>((SupplierProduct x) => x.StyleGroup.ID);
            SupplierProduct.STYLEID = CoreUtils.GetFullPropertyName<SupplierProduct, System.Guid>((SupplierProduct x) => x.Style.ID);
            LinkedProperties.Register((SupplierProduct x) => x.Product, (ProductLink x) => x.Code, (SupplierProduct x) => x.SupplierCode);
            LinkedProperties.Register((SupplierProduct x) => x.Product, (ProductLink x) => x.Name, (SupplierProduct x) => x.SupplierDescription);
            StockEntity.LinkStockDimensions<SupplierProduct>();
        }

        protected override void DoPropertyChanged(string name, object before, object after)
        {
            // Base handling runs first, even during a nested change, so the flag suppresses only
            // the recalculation below.
            base.DoPropertyChanged(name, before, after);
            // If the assignments below notify back through this method, this return stops the
            // cascade; otherwise, for example, blanking Style could hit the Style branch and blank
            // StyleGroup as well.
            if (bChanging)
            {
                return;
            }
            bChanging = true;
            // Applies only when the supplier has a currency. For example, foreign price 150 at
            // rate 1.5 gives TradePrice 100, and with Discount 10 gives CostPrice 90; an
            // effectively zero rate is replaced by 1, so 150 gives TradePrice 150.
            if (name.Equals("ForeignCurrencyPrice") && Supplier.Currency.ID != System.Guid.Empty)
            {
                TradePrice = (double)after / (CoreUtils.IsEffectivelyEqual(Supplier.Currency.ExchangeRate, 0.0) ? 1.0 : Supplier.Currency.ExchangeRate);
                // Discount is read from the entity because only the price changed here.
                CostPrice = TradePrice * (100.0 - Discount) / 100.0;
            }
            else if (name.Equals("TradePrice"))
            {
                // Without a supplier currency the foreign price is left as it is and only
                // CostPrice follows.
                if (Supplier.Currency.ID != System.Guid.Empty)
                {
                    // For example, TradePrice 100 at rate 1.5 gives ForeignCurrencyPrice 150.
                    ForeignCurrencyPrice = (double)after * Supplier.Currency.ExchangeRate;
                }
                // Uses the new value passed in; 100 with Discount 10 gives 90.
                CostPrice = (double)after * (100.0 - Discount) / 100.0;
            }
            else if (name.Equals("Discount"))
            {
                // For example, Discount 25 on TradePrice 80 gives CostPrice 60; the prices
                // themselves are not touched.
                CostPrice = TradePrice * (100.0 - (double)after) / 100.0;
            }
            else if (name.Equals(STYLEGROUPID))
            {
                // Blanks the style by copying an empty link into the existing one, so the Style
                // object itself is kept.
                Style.CopyFrom(new ProductStyleLink());
            }
            else if (name.Equals(STYLEID))
            {
                StyleGroup.CopyFrom(new ProductStyleGroupLink());
            }
            // Cleared again so the next outside change is recalculated.
            bChanging = false;
        }
    }
}
