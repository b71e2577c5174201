/*
 * Defines a quote cost sheet line item, the link that ties an item to its parent cost sheet, and
 * the lookup used to pick cost sheets. Every field is stored in a private backing field and read
 * or written only through GetValue and SetValue. The static constructor pairs product and tax code
 * fields with item fields and sets the default grid columns. DoPropertyChanged keeps ExTax equal
 * to Qty times Cost whenever either of them changes. The link type carries a sheet's totals,
 * description and sequence along with its ID.
 */
using System;
using System.Linq;
using ObmeLor.Core;



namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing needs the cost sheet's view permission, while both editing and deleting an item need
    /// the cost sheet's edit permission.
    /// </summary>
    [UserTracking(typeof(Quote))]
    [EntitySecurity(CanView = typeof(CanView<QuoteCostSheet>), CanEdit = typeof(CanEdit<QuoteCostSheet>),  CanDelete =  typeof(CanEdit<QuoteCostSheet>))]
    public class QuoteCostSheetItem : StockEntity, IRemotable, IPersistent, IQuoteCostSheetItem, IQuoteCostSheetChild, ILicense<QuotesManagementLicense>
    {

        private QuoteCostSheetLink iCostSheet;

        /// <summary>
        /// Marked Cascade against the parent cost sheet, unlike Kit, Product and Style, which are
        /// marked SetNull.
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.Cascade)]
        public QuoteCostSheetLink CostSheet
        {
            get => GetValue(ref iCostSheet);
            set => SetValue(ref iCostSheet, value);
            
        }

        private KitLink iKit;

        [NullEditor]
        [EntityRelationship(DeleteAction.SetNull)]
        public KitLink Kit
        {
            get => GetValue(ref iKit);
            set => SetValue(ref iKit, value);
        }
        

        private ProductLink iProduct;

        /// <summary>
        /// The EditorSequence values, from 1 to 11, set the order in which the editable fields
        /// appear.
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull)]
        [EditorSequence(1)]
        public override ProductLink Product
        {
            get => GetValue(ref iProduct);
            set => SetValue(ref iProduct, value);
        }

        private ProductStyleLink iStyle;

        [EditorSequence(2)]
        [EntityRelationship(DeleteAction.SetNull)]
        public ProductStyleLink Style
        {
            get => GetValue(ref iStyle);
            set => SetValue(ref iStyle, value);
        }

        private StockDimensions iDimensions;

        /// <summary>
        /// Dimensions is the only field here marked as a required column.
        /// </summary>
        [EditorSequence(3)]
        [RequiredColumn]
        [DimensionsEditor(typeof(StockDimensions))]
        public override StockDimensions Dimensions
        {
            get => GetValue(ref iDimensions);
            set => SetValue(ref iDimensions, value);
        }
        

        private string iDescription;
        
        [TextBoxEditor]
        [EditorSequence(4)]
        public string Description
        {
            get => GetValue(ref iDescription);
            set => SetValue(ref iDescription, value);
        }

        private double iQty;
        
        [DoubleEditor]
        [EditorSequence(5)]
        public double Qty
        {
            get => GetValue(ref iQty);
            set => SetValue(ref iQty, value);
        }
        
        private double iCost;
        
        [DoubleEditor]
        [EditorSequence(6)]
        public double Cost
        {
            get => GetValue(ref iCost);
            set => SetValue(ref iCost, value);
        }

        private double iExTax;
        
        /// <summary>
        /// Disabled in the editor because DoPropertyChanged derives it. Summary.Sum totals it
        /// across the items.
        /// </summary>
        [DoubleEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        [EditorSequence(7)]
        public double ExTax
        {
            get => GetValue(ref iExTax);
            set => SetValue(ref iExTax, value);
        }

        private TaxCodeLink iTaxCode;
        
        [EditorSequence(8)]
        public TaxCodeLink TaxCode 
        {
            get => GetValue(ref iTaxCode);
            set => SetValue(ref iTaxCode, value);
        }

        private double iTaxRate;
        
        /// <summary>
        /// Has no editor. It is paired with the chosen tax code's Rate by the last linked-property
        /// registration in the static constructor.
        /// </summary>
        [NullEditor]
        public double TaxRate
        {
            get => GetValue(ref iTaxRate);
            set => SetValue(ref iTaxRate, value);
        }
        
        private double iTax;
        
        [DoubleEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        [EditorSequence(9)]
        public double Tax
        {
            get => GetValue(ref iTax);
            set => SetValue(ref iTax, value);
        }
        
        private double iIncTax;
        
        [DoubleEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        [EditorSequence(10)]
        public double IncTax
        {
            get => GetValue(ref iIncTax);
            set => SetValue(ref iIncTax, value);
        }

        private QuoteCostSheetItemLineType iType;
        [EditorSequence(11)]
        [EnumLookupEditor(typeof(QuoteCostSheetItemLineType))]
        public QuoteCostSheetItemLineType Type
        {
            get => GetValue(ref iType);
            set => SetValue(ref iType, value);
        }

        private long iSequence;
        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref iSequence);
            set => SetValue(ref iSequence, value);
        }

        static QuoteCostSheetItem()
        {
            // Pairs the product link's Name with the item's Description.
            LinkedProperties.Register<QuoteCostSheetItem, ProductLink, String>(
                Product => Product.Product,
                NameProperty => NameProperty.Name,
                Description => Description.Description
            );

            // Pairs the product's NettCost with the item's Cost.
            LinkedProperties.Register<QuoteCostSheetItem, ProductLink, double>(
                Product => Product.Product,
                CostProperty => CostProperty.NettCost,
                Cost => Cost.Cost);

            // Pairs the ID of the product's own tax code with the item's TaxCode.ID.
            LinkedProperties.Register<QuoteCostSheetItem, TaxCodeLink, Guid>(
                Product => Product.Product.TaxCode, 
                TaxCodeProperty => TaxCodeProperty.ID, 
                Tax => Tax.TaxCode.ID);

            // Pairs the rate of the product's tax code with the item's TaxCode.Rate.
            LinkedProperties.Register<QuoteCostSheetItem, TaxCodeLink, double>(
                Product => Product.Product.TaxCode,
                RateProperty => RateProperty.Rate,
                Tax => Tax.TaxCode.Rate);

            // Pairs the Rate of the item's own TaxCode with its TaxRate field.
            LinkedProperties.Register<QuoteCostSheetItem, TaxCodeLink, double>(
                TaxCode => TaxCode.TaxCode,
                RateProperty => RateProperty.Rate,
                Tax => Tax.TaxRate);

            // Default columns are added in this order: description, product code, style code, unit
            // size, quantity, cost, ex-tax, tax code, inc-tax.
            DefaultColumns.Add<QuoteCostSheetItem>(Item => Item.Description);
            DefaultColumns.Add<QuoteCostSheetItem>(Item => Item.Product.Code);
            DefaultColumns.Add<QuoteCostSheetItem>(Item => Item.Style.Code);
            DefaultColumns.Add<QuoteCostSheetItem>(Item => Item.Dimensions.UnitSize);
            DefaultColumns.Add<QuoteCostSheetItem>(Item => Item.Qty);
            DefaultColumns.Add<QuoteCostSheetItem>(Item => Item.Cost);
            DefaultColumns.Add<QuoteCostSheetItem>(Item => Item.ExTax);
            DefaultColumns.Add<QuoteCostSheetItem>(Item => Item.TaxCode.Code);
            DefaultColumns.Add<QuoteCostSheetItem>(Item => Item.IncTax);

        }

        
        /// <summary>
        /// The base handler runs first. The name check is an exact, case-sensitive match, so only
        /// the Qty and Cost properties trigger a recalculation of ExTax.
        /// </summary>
        protected override void DoPropertyChanged(string name, object before, object after)
        {
            base.DoPropertyChanged(name, before, after);
            // Uses the new value from after rather than the property, and casts it from object to
            // double. For example, with Cost 2.5, setting Qty to 4 gives ExTax 10. With Qty 3,
            // setting Cost to 1.2 gives ExTax 3.6.
            if (name.Equals("Qty"))
                ExTax = (double)after * Cost;
            else if (name.Equals("Cost"))
                ExTax = (double)after * Qty;
        }
        
    }
    

    /// <summary>
    /// Besides the ID, the link carries the sheet's ExTax, Tax, IncTax, Description and Sequence.
    /// All of them are hidden from editing, and the totals are marked Summary.Sum.
    /// </summary>
    public class QuoteCostSheetLink : EntityLink<QuoteCostSheet>, IQuoteCostSheet
    {
        private double iExTax;

        [CurrencyEditor(Editable = Editable.Hidden, Summary = Summary.Sum)]
        public double ExTax
        {
            get => GetValue(ref iExTax);
            set => SetValue(ref iExTax, value);
        }
        
        private double iTax;

        [CurrencyEditor(Editable = Editable.Hidden, Summary = Summary.Sum)]
        public double Tax
        {
            get => GetValue(ref iTax);
            set => SetValue(ref iTax, value);
        }

        private double iIncTax;

        [CurrencyEditor(Visible = Visible.Hidden, Editable = Editable.Hidden, Summary = Summary.Sum)]
        public double IncTax
        {
            get => GetValue(ref iIncTax);
            set => SetValue(ref iIncTax, value);
        }
        
        private Guid iID;

        /// <summary>
        /// The ID is chosen through a lookup over QuoteCostSheet records.
        /// </summary>
        [LookupEditor(typeof(QuoteCostSheet))]
        public override Guid ID
        {
            get => GetValue<Guid>(ref iID);
            set => SetValue(ref iID, value);
        }
        
        private string iDescription;

        [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public string Description
        {
            get => GetValue(ref iDescription);
            set => SetValue(ref iDescription, value);
        }
        
        private long iSequence;
        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref iSequence);
            set => SetValue(ref iSequence, value);
        }
    }

    /// <summary>
    /// Defines the columns, filter and sort order used when QuoteCostSheet records are looked up.
    /// </summary>
    class QuoteCostSheetLookups : EntityLookup<QuoteCostSheet>
    {
        public override Columns<QuoteCostSheet> DefineColumns()
        {
            // Only the columns flagged DefaultVisible are shown.
            return new Columns<QuoteCostSheet>(ColumnTypeFlags.DefaultVisible);
        }

        public override Filter<QuoteCostSheet> DefineFilter()
        {
            // Matches only the sheets whose ID equals CoreUtils.FullGuid.
            return Filter<QuoteCostSheet>
                .Where(x => x.ID)
                .IsEqualTo(CoreUtils.FullGuid);
        }
        public override SortOrder<QuoteCostSheet> DefineSortOrder()
        {
            // Orders the sheets by Sequence, lowest first.
            return new SortOrder<QuoteCostSheet>(x => x.Sequence, SortDirection.Ascending);
        }
        
    }
}
