/*
 * Describes a stock item identified by product, style and dimensions, together with its link type
 * and calculated stock and cost values. Two aggregates sum StockHolding rows that have no valid
 * job link and share the instance's product ID, style ID and dimension links. One sums Units into
 * FreeStock and the other sums Value into FreeStockValue. A formula divides FreeStockValue by
 * FreeStock to give AverageCost, so that field depends on both aggregate results. Attributes on
 * the entity connect these pieces and set editor order, and the link type carries style,
 * dimensions, minimum stock and cost fields for entities that refer to an instance.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// A holding counts toward an instance only when every pair in Links matches: product ID, style
    /// ID and each link from Dimensions.GetLinks. For example, holdings of 4 and 6 units with the
    /// same product, style and dimensions, neither tied to a job, sum to a FreeStock of 10.
    /// </summary>
    public class ProductInstanceFreeStockAggregate : CoreAggregate<ProductInstance, StockHolding, double>
    {
        public override Expression<Func<StockHolding, double>> Aggregate => x => x.Units;

        /// <summary>
        /// NotLinkValid on Job limits the sum to holdings not assigned to a job, so stock held
        /// against a job stays out of free stock.
        /// </summary>
        public override Filter<StockHolding>? Filter => Filter<StockHolding>.Where(x => x.Job).NotLinkValid();

        /// <summary>
        /// Being expression-bodied, this builds a new dictionary on every read, with StockHolding
        /// paths as keys and the matching ProductInstance paths as values.
        /// </summary>
        public override Dictionary<Expression<Func<StockHolding, object>>, Expression<Func<ProductInstance, object>>> Links =>
            new Dictionary<Expression<Func<StockHolding, object>>, Expression<Func<ProductInstance, object>>> {
               { StockHolding => StockHolding.Product.ID, Instance => Instance.Product.ID },
               { StockHolding => StockHolding.Style.ID, Instance => Instance.Style.ID }
            }.AddRange(Dimensions.GetLinks<StockHolding, ProductInstance>(x => x.Dimensions, x => x.Dimensions));

        public override AggregateCalculation Calculation => AggregateCalculation.SUM;
    }

    /// <summary>
    /// Uses the same filter and links as the unit aggregate, so FreeStock and FreeStockValue cover
    /// the same holdings. Keeping both definitions in step keeps the AverageCost division
    /// consistent.
    /// </summary>
    public class ProductInstanceFreeStockValueAggregate : CoreAggregate<ProductInstance, StockHolding, double>
    {
        public override Expression<Func<StockHolding, double>> Aggregate => x => x.Value;


        public override Filter<StockHolding>? Filter => Filter<StockHolding>.Where(x => x.Job).NotLinkValid();

        public override Dictionary<Expression<Func<StockHolding, object>>, Expression<Func<ProductInstance, object>>> Links =>
           new Dictionary<Expression<Func<StockHolding, object>>, Expression<Func<ProductInstance, object>>> {
              { StockHolding => StockHolding.Product.ID, Instance => Instance.Product.ID },
              { StockHolding => StockHolding.Style.ID, Instance => Instance.Style.ID }
           }.AddRange(Dimensions.GetLinks<StockHolding, ProductInstance>(x => x.Dimensions, x => x.Dimensions));

        public override AggregateCalculation Calculation => AggregateCalculation.SUM;
    }

    /// <summary>
    /// Under DIVIDE, Value is the numerator and the single modifier is the divisor, so AverageCost
    /// is FreeStockValue / FreeStock. For example, a free stock value of 250 over 10 units gives
    /// 25.
    /// </summary>
    public class ProductInstanceAverageCostFormula : IFormula<ProductInstance, double>
    {
        public Expression<Func<ProductInstance, double>> Value => x => x.FreeStockValue;

        public Expression<Func<ProductInstance, double>>[] Modifiers => new Expression<Func<ProductInstance, double>>[] { x => x.FreeStock };

        public FormulaOperator Operator => FormulaOperator.DIVIDE;

        public FormulaType Type => FormulaType.Any;
    }

    /// <summary>
    /// Permissions come from Product. Viewing needs the Product view permission, while editing and
    /// deleting both need the Product edit permission.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Product>), CanEdit = typeof(CanEdit<Product>), CanDelete = typeof(CanEdit<Product>))]
    public class ProductInstance : StockEntity, IRemotable, IPersistent, IProductInstance, ISequenceable, ILicense<ProductManagementLicense>
    {
        private long fi_Sequence;
        /// <summary>
        /// Sequence meets ISequenceable and carries NullEditor instead of an EditorSequence
        /// position.
        /// </summary>
        [NullEditor]
        public long Sequence { get { return GetValue<long>(ref fi_Sequence); } set { if (fi_Sequence != value) { OnPropertyChanged("Sequence", Sequence, fi_Sequence = SetValue<long>(ref fi_Sequence, value)); } } }

        private ProductLink fi_Product;
        [EditorSequence(1)]
        public override ProductLink Product { get { return GetValue<ProductLink>(ref fi_Product); } set { if (fi_Product != value) { OnPropertyChanged("Product", Product, fi_Product = SetValue<ProductLink>(ref fi_Product, value)); } } }

        private ProductStyleLink fi_Style;
        [EditorSequence(2)]
        public ProductStyleLink Style { get { return GetValue<ProductStyleLink>(ref fi_Style); } set { if (fi_Style != value) { OnPropertyChanged("Style", Style, fi_Style = SetValue<ProductStyleLink>(ref fi_Style, value)); } } }

        private StockDimensions fi_Dimensions;
        /// <summary>
        /// Dimensions is a RequiredColumn and also feeds both aggregates through the links returned
        /// by Dimensions.GetLinks.
        /// </summary>
        [EditorSequence(3)]
        [RequiredColumn]
        [DimensionsEditor(typeof(StockDimensions))]
        public override StockDimensions Dimensions { get { return GetValue<StockDimensions>(ref fi_Dimensions); } set { if (fi_Dimensions != value) { OnPropertyChanged("Dimensions", Dimensions, fi_Dimensions = SetValue<StockDimensions>(ref fi_Dimensions, value)); } } }

        private ProductInstanceMinimumStock fi_MinimumStock;
        [EditorSequence(4)]
        [MinimumStockEditor]
        [Caption("Min.Stock")]
        public ProductInstanceMinimumStock MinimumStock { get { return GetValue<ProductInstanceMinimumStock>(ref fi_MinimumStock); } set { if (fi_MinimumStock != value) { OnPropertyChanged("MinimumStock", MinimumStock, fi_MinimumStock = SetValue<ProductInstanceMinimumStock>(ref fi_MinimumStock, value)); } } }

        private int fi_MinimumStockLevel;
        /// <summary>
        /// Obsolete with its error flag set makes any compiled reference to MinimumStockLevel a
        /// build error, though the property is still declared. MinimumStock above is the field that
        /// carries the minimum-stock editor.
        /// </summary>
        [Obsolete("Replaced with MinimumStockEnclosedEntity", true)]
        [NullEditor]
        public int MinimumStockLevel { get { return GetValue<int>(ref fi_MinimumStockLevel); } set { if (fi_MinimumStockLevel != value) { OnPropertyChanged("MinimumStockLevel", MinimumStockLevel, fi_MinimumStockLevel = SetValue<int>(ref fi_MinimumStockLevel, value)); } } }

        private double fi_FreeStock;
        /// <summary>
        /// FreeStock is filled by ProductInstanceFreeStockAggregate and read-only in the editor, so
        /// its value follows the StockHolding rows it sums.
        /// </summary>
        [EditorSequence(6)]
        [Aggregate(typeof(ProductInstanceFreeStockAggregate))]
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double FreeStock { get { return GetValue<double>(ref fi_FreeStock); } set { if (fi_FreeStock != value) { OnPropertyChanged("FreeStock", FreeStock, fi_FreeStock = SetValue<double>(ref fi_FreeStock, value)); } } }

        private double fi_FreeStockValue;
        [EditorSequence(7)]
        [Aggregate(typeof(ProductInstanceFreeStockValueAggregate))]
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double FreeStockValue { get { return GetValue<double>(ref fi_FreeStockValue); } set { if (fi_FreeStockValue != value) { OnPropertyChanged("FreeStockValue", FreeStockValue, fi_FreeStockValue = SetValue<double>(ref fi_FreeStockValue, value)); } } }

        private double fi_NettCost;
        /// <summary>
        /// NettCost and LastCost are marked LoggableProperty and AverageCost is not. Of the three
        /// cost fields, NettCost is the only one whose editor is not disabled.
        /// </summary>
        [CurrencyEditor(Visible = Visible.DontCare), EditorSequence(8), LoggableProperty]
        public double NettCost { get { return GetValue<double>(ref fi_NettCost); } set { if (fi_NettCost != value) { OnPropertyChanged("NettCost", NettCost, fi_NettCost = SetValue<double>(ref fi_NettCost, value)); } } }

        private double fi_AverageCost;
        /// <summary>
        /// AverageCost comes from ProductInstanceAverageCostFormula over the two aggregate fields
        /// above, and its editor is disabled.
        /// </summary>
        [Formula(typeof(ProductInstanceAverageCostFormula))]
        [CurrencyEditor(Visible = Visible.DontCare, Editable = Editable.Disabled), EditorSequence(9)]
        public double AverageCost { get { return GetValue<double>(ref fi_AverageCost); } set { if (fi_AverageCost != value) { OnPropertyChanged("AverageCost", AverageCost, fi_AverageCost = SetValue<double>(ref fi_AverageCost, value)); } } }
        
        private double fi_LastCost;
        [CurrencyEditor(Visible = Visible.DontCare, Editable = Editable.Disabled), EditorSequence(10), LoggableProperty]
        public double LastCost { get { return GetValue<double>(ref fi_LastCost); } set { if (fi_LastCost != value) { OnPropertyChanged("LastCost", LastCost, fi_LastCost = SetValue<double>(ref fi_LastCost, value)); } } }

        private ProductCharge fi_Charge;
        [ProductChargeEditor]
        public ProductCharge Charge { get { return GetValue<ProductCharge>(ref fi_Charge); } set { if (fi_Charge != value) { OnPropertyChanged("Charge", Charge, fi_Charge = SetValue<ProductCharge>(ref fi_Charge, value)); } } }

        private double fi_Parameter;
        /// <summary>
        /// Parameter is also Obsolete with its error flag set, so any reference to it fails to
        /// compile.
        /// </summary>
        [NullEditor]
        [Obsolete("", true)]
        public double Parameter { get { return GetValue<double>(ref fi_Parameter); } set { if (fi_Parameter != value) { OnPropertyChanged("Parameter", Parameter, fi_Parameter = SetValue<double>(ref fi_Parameter, value)); } } }
    }

    /// <summary>
    /// The link identifies the instance by ID through a lookup over ProductInstance and carries
    /// Style and Dimensions as required columns. All three of its cost fields have read-only
    /// editors.
    /// </summary>
    public class ProductInstanceLink : EntityLink<ProductInstance>, IProductInstance
    {
        private Guid fi_ID;
        [LookupEditor(typeof(ProductInstance))]
        public override Guid ID { get { return GetValue<Guid>(ref fi_ID); } set { if (fi_ID != value) { OnPropertyChanged("ID", ID, fi_ID = SetValue<Guid>(ref fi_ID, value)); } } }

        private ProductStyleLink fi_Style;
        [RequiredColumn]
        public ProductStyleLink Style { get { return GetValue<ProductStyleLink>(ref fi_Style); } set { if (fi_Style != value) { OnPropertyChanged("Style", Style, fi_Style = SetValue<ProductStyleLink>(ref fi_Style, value)); } } }

        private StockDimensions fi_Dimensions;
        [RequiredColumn]
        public StockDimensions Dimensions { get { return GetValue<StockDimensions>(ref fi_Dimensions); } set { if (fi_Dimensions != value) { OnPropertyChanged("Dimensions", Dimensions, fi_Dimensions = SetValue<StockDimensions>(ref fi_Dimensions, value)); } } }

        private ProductInstanceMinimumStock fi_MinimumStock;
        public ProductInstanceMinimumStock MinimumStock { get { return GetValue<ProductInstanceMinimumStock>(ref fi_MinimumStock); } set { if (fi_MinimumStock != value) { OnPropertyChanged("MinimumStock", MinimumStock, fi_MinimumStock = SetValue<ProductInstanceMinimumStock>(ref fi_MinimumStock, value)); } } }

        private double fi_AverageCost;
        [CurrencyEditor(Visible = Visible.DontCare, Editable = Editable.ReadOnly)]
        public double AverageCost { get { return GetValue<double>(ref fi_AverageCost); } set { if (fi_AverageCost != value) { OnPropertyChanged("AverageCost", AverageCost, fi_AverageCost = SetValue<double>(ref fi_AverageCost, value)); } } }

        private double fi_NettCost;
        [CurrencyEditor(Visible = Visible.DontCare, Editable = Editable.ReadOnly)]
        public double NettCost { get { return GetValue<double>(ref fi_NettCost); } set { if (fi_NettCost != value) { OnPropertyChanged("NettCost", NettCost, fi_NettCost = SetValue<double>(ref fi_NettCost, value)); } } }

        private double fi_LastCost;
        [CurrencyEditor(Visible = Visible.DontCare, Editable = Editable.ReadOnly)]
        public double LastCost { get { return GetValue<double>(ref fi_LastCost); } set { if (fi_LastCost != value) { OnPropertyChanged("LastCost", LastCost, fi_LastCost = SetValue<double>(ref fi_LastCost, value)); } } }
    }
}
