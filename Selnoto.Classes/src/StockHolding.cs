/*
 * Models the stock of one product (with style, job and dimensions) held at a stock location,
 * together with summed totals for units, quantity, weight, availability, allocation and value.
 * Every property setter returns early when the new value equals the stored one, otherwise stores
 * it through SetValue and raises OnPropertyChanged with the old and new values. Columns names the
 * fields that identify a holding. GetFilter turns those fields into equality tests on
 * StockMovement records that match a given holding. AverageValue is a formula of Value divided by
 * Units, and the product lookup offers only products whose NonStock flag is false.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    /// <summary>
    /// Represents the current stock on hand in a stock location
    /// </summary>
    [AutoEntity(typeof(StockHoldingSummaryGenerator))]
    [UserTracking(typeof(StockMovement))]
    [EntitySecurity(CanView = typeof(CanView<StockLocation>), CanEdit = typeof(CanEdit<StockLocation>), CanDelete = typeof(CanEdit<StockLocation>))]
    public class StockHolding: StockEntity, IRemotable, IPersistent, IOneToMany<StockLocation>, IOneToMany<Product>, IStockHolding, IJobMaterial, ILicense<WarehouseLicense>
    {
        /// <summary>
        /// Supplies the lookup filter for the Product property, as wired up by the LookupDefinition
        /// attribute on that property.
        /// </summary>
        private class ProductLookupGenerator : LookupDefinitionGenerator<Product, StockHolding>
        {
            /// <summary>
            /// The items argument is not read, so every holding gets the same filter.
            /// </summary>
            public override Filter<Product> DefineFilter(StockHolding[] items)
            {
                // Excludes products flagged NonStock, so a holding can only reference products
                // that carry stock.
                return LookupFactory.DefineFilter<Product>().And(x => x.NonStock).IsEqualTo(false);
            }
        }
        
        private StockLocationLink fLocation;

        /// <summary>
        /// The getter reads through GetValue with the backing field. The setter reads the old value
        /// through the getter before SetValue, so the change notification carries both the previous
        /// and the current value. The other properties below follow the same pattern.
        /// </summary>
        [Editable(Editable.Disabled)]
        [EditorSequence(1)]
        public StockLocationLink Location { get { return GetValue(typeof(StockLocationLink), ref fLocation, "Location"); } set { if (object.Equals(fLocation, value)) { return; } var old = Location; SetValue(typeof(StockLocationLink), ref fLocation, "Location", value); OnPropertyChanged("Location", old, Location); } }

        private ProductLink fProduct;

        /// <summary>
        /// Restricts the product picker to the filter built by ProductLookupGenerator.
        /// </summary>
        [LookupDefinition(typeof(ProductLookupGenerator))]
        [Editable(Editable.Disabled)]
        [EditorSequence(2)]
        public override ProductLink Product { get { return GetValue(typeof(ProductLink), ref fProduct, "Product"); } set { if (object.Equals(fProduct, value)) { return; } var old = Product; SetValue(typeof(ProductLink), ref fProduct, "Product", value); OnPropertyChanged("Product", old, Product); } }

        private StockDimensions fDimensions;

        /// <summary>
        /// DimensionsEditor edits the dimensions as a StockDimensions value; the nested Unit,
        /// Quantity, Length, Width, Height and Weight are what Columns matches on.
        /// </summary>
        [DimensionsEditor(typeof(StockDimensions))]
        [Editable(Editable.Disabled)]
        [EditorSequence(3)]
        public override StockDimensions Dimensions { get { return GetValue(typeof(StockDimensions), ref fDimensions, "Dimensions"); } set { if (object.Equals(fDimensions, value)) { return; } var old = Dimensions; SetValue(typeof(StockDimensions), ref fDimensions, "Dimensions", value); OnPropertyChanged("Dimensions", old, Dimensions); } }

        private ProductStyleLink fStyle;

        [Editable(Editable.Disabled)]
        [EditorSequence(4)]
        public ProductStyleLink Style { get { return GetValue(typeof(ProductStyleLink), ref fStyle, "Style"); } set { if (object.Equals(fStyle, value)) { return; } var old = Style; SetValue(typeof(ProductStyleLink), ref fStyle, "Style", value); OnPropertyChanged("Style", old, Style); } }

        private JobLink fJob;

        [Editable(Editable.Disabled)]
        [EditorSequence(4)]
        public JobLink Job { get { return GetValue(typeof(JobLink), ref fJob, "Job"); } set { if (object.Equals(fJob, value)) { return; } var old = Job; SetValue(typeof(JobLink), ref fJob, "Job", value); OnPropertyChanged("Job", old, Job); } }

        /// <summary>
        /// This is an expression-bodied property, so each read builds a new array. The ten paths,
        /// including nested ones such as Dimensions.Unit.ID, are the fields that decide whether a
        /// stock movement belongs to a holding.
        /// </summary>
        public static Column<IStockHolding>[] Columns => new[]
        {
            new Column<IStockHolding>(x => x.Job.ID),
            new Column<IStockHolding>(x => x.Location.ID),
            new Column<IStockHolding>(x => x.Product.ID),
            new Column<IStockHolding>(x => x.Style.ID),
            new Column<IStockHolding>(x => x.Dimensions.Unit.ID),
            new Column<IStockHolding>(x => x.Dimensions.Quantity),
            new Column<IStockHolding>(x => x.Dimensions.Length),
            new Column<IStockHolding>(x => x.Dimensions.Width),
            new Column<IStockHolding>(x => x.Dimensions.Height),
            new Column<IStockHolding>(x => x.Dimensions.Weight)
        };

        /// <summary>
        /// Builds one equality filter per entry in Columns and merges them with Combine. For
        /// example, a holding with quantity 2 at location L produces tests such as Location.ID
        /// equals L and Dimensions.Quantity equals 2, alongside the tests on the other eight paths.
        /// </summary>
        public static Filter<StockMovement> GetFilter(IStockHolding holding)
        {
            var result = new Filters<StockMovement>();
            
            foreach (var column in Columns)
            {
                // The column is cast to StockMovement so that the same property path is tested on
                // movements. The comparison value is read from the holding by that column's
                // property.
                result.Add(Filter<StockMovement>.Where<object>(column.Cast<StockMovement>()).IsEqualTo(holding.GetPropertyValue(column.Property)));
            }

            return result.Combine();
        }
        
        private double fUnits;
        
        /// <summary>
        /// Each numeric total is shown read-only and summed in summary rows. Because the setter
        /// compares doubles with ==, assigning NaN over a stored NaN is not skipped, since NaN
        /// never equals itself.
        /// </summary>
        [DoubleEditor(Summary = Summary.Sum, Editable = Editable.Disabled)]
        [EditorSequence(5)]
        public double Units { get { return GetValue(typeof(double), ref fUnits, "Units"); } set { if (fUnits == value) { return; } var old = Units; SetValue(typeof(double), ref fUnits, "Units", value); OnPropertyChanged("Units", old, Units); } }

        private double fQty;
        [DoubleEditor(Summary = Summary.Sum, Editable = Editable.Disabled)]
        [EditorSequence(6)]
        public double Qty { get { return GetValue(typeof(double), ref fQty, "Qty"); } set { if (fQty == value) { return; } var old = Qty; SetValue(typeof(double), ref fQty, "Qty", value); OnPropertyChanged("Qty", old, Qty); } }

        private double fWeight;
        [DoubleEditor(Summary = Summary.Sum, Editable = Editable.Disabled)]
        [EditorSequence(7)]
        public double Weight { get { return GetValue(typeof(double), ref fWeight, "Weight"); } set { if (fWeight == value) { return; } var old = Weight; SetValue(typeof(double), ref fWeight, "Weight", value); OnPropertyChanged("Weight", old, Weight); } }

        private double fAvailable;
        [DoubleEditor(Summary = Summary.Sum, Editable = Editable.Disabled)]
        [EditorSequence(8)]
        public double Available { get { return GetValue(typeof(double), ref fAvailable, "Available"); } set { if (fAvailable == value) { return; } var old = Available; SetValue(typeof(double), ref fAvailable, "Available", value); OnPropertyChanged("Available", old, Available); } }

        private double fAllocated;
        [DoubleEditor(Summary = Summary.Sum, Editable = Editable.Disabled)]
        [EditorSequence(9)]
        public double Allocated { get { return GetValue(typeof(double), ref fAllocated, "Allocated"); } set { if (fAllocated == value) { return; } var old = Allocated; SetValue(typeof(double), ref fAllocated, "Allocated", value); OnPropertyChanged("Allocated", old, Allocated); } }

        private double fValue;
        [DoubleEditor(Summary = Summary.Sum, Editable = Editable.Disabled)]
        [EditorSequence(10)]
        public double Value { get { return GetValue(typeof(double), ref fValue, "Value"); } set { if (fValue == value) { return; } var old = Value; SetValue(typeof(double), ref fValue, "Value", value); OnPropertyChanged("Value", old, Value); } }
        
        private double fAverageValue;
        /// <summary>
        /// Read-only and without a Sum summary. Its value is defined by AverageValueFormula rather
        /// than by adding up rows.
        /// </summary>
        [ComplexFormula(typeof(AverageValueFormula))]
        [DoubleEditor(Editable = Editable.Disabled)]
        [EditorSequence(11)]
        public double AverageValue { get { return GetValue(typeof(double), ref fAverageValue, "AverageValue"); } set { if (fAverageValue == value) { return; } var old = AverageValue; SetValue(typeof(double), ref fAverageValue, "AverageValue", value); OnPropertyChanged("AverageValue", old, AverageValue); } }
        
        /// <summary>
        /// The equality check uses DateTime.Equals, which compares tick values only.
        /// </summary>
        private DateTime fLastStockTake;
        [DateEditor(Editable = Editable.Disabled)]
        [EditorSequence(11)]
        public DateTime LastStockTake { get { return GetValue(typeof(DateTime), ref fLastStockTake, "LastStockTake"); } set { if (DateTime.Equals(fLastStockTake, value)) { return; } var old = LastStockTake; SetValue(typeof(DateTime), ref fLastStockTake, "LastStockTake", value); OnPropertyChanged("LastStockTake", old, LastStockTake); } }
        
        /// <summary>
        /// Defines the formula behind AverageValue as a node tree over this entity's properties
        /// rather than as C# arithmetic.
        /// </summary>
        private class AverageValueFormula : ComplexFormulaGenerator<StockHolding, double>
        {
            public override IComplexFormulaNode<StockHolding, double> GetFormula()
            {
                // Value divided by Units, so a holding worth 100 over 4 units averages 25.
                return Formula(FormulaOperator.Division, Property(x => x.Value), Property(x => x.Units));
            }
        }
    }
}
