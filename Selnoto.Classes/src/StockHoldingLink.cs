/*
 * Defines a legacy link to a stock holding, a lookup that lists and formats stock holdings, and a
 * generator that builds stock holding summaries from stock movements. The link stores every field
 * in its base value store under a name key. The lookup's columns supply the keys that FormatLookup
 * reads and the sort order uses. The generator groups movements by location, product, style, job
 * and each dimension field, sums per-movement formulas into holding totals, and then applies a
 * Having filter on those totals.
 */
using ObmeLor.Core;
using ObmeLor.Integration;
using System;
using System.Collections.Generic;
using System.Text;

namespace Selnoto.Classes;

[Obsolete("Replaced with StockLocationLink")]
public class StockHoldingLink : EntityLink<StockHolding>, IStockHolding, IJobMaterial
{
    [LookupEditor(typeof(StockHolding))]
    public override Guid ID
    {
        // Every property reads and writes the base value store under a string key equal to its own
        // name, so a renamed property must have its key changed with it.
        get => GetValue<Guid>("ID");
        set => SetValue("ID", value);
    }

    [NullEditor]
    public JobLink? Job
    {
        get => GetValue<JobLink?>("Job");
        set => SetValue("Job", value);
    }

    [NullEditor]
    public StockLocationLink? Location
    {
        get => GetValue<StockLocationLink?>("Location");
        set => SetValue("Location", value);
    }

    [NullEditor]
    public ProductLink? Product
    {
        get => GetValue<ProductLink?>("Product");
        set => SetValue("Product", value);
    }

    [NullEditor]
    public ProductStyleLink? Style
    {
        get => GetValue<ProductStyleLink?>("Style");
        set => SetValue("Style", value);
    }

    [NullEditor]
    public StockDimensions Dimensions
    {
        get => GetValue<StockDimensions>("Dimensions");
        set => SetValue("Dimensions", value);
    }
    public StockHoldingLink() : base()
    {

    }
}

public class StockHoldingLookups : EntityLookup<StockHolding>
{

    public override Columns<StockHolding> DefineColumns()
    {
        // Location.Code and Job.JobNumber feed DefineSortOrder, and the remaining columns supply
        // the keys that FormatLookup reads; the null-forgiving operators only silence nullability
        // warnings inside the expressions.
        return base.DefineColumns()
            .Add(x => x.Location!.Code)
            .Add(x => x.Location!.Description)
            .Add(x => x.Style!.Description)
            .Add(x => x.Job!.JobNumber)
            .Add(x => x.Units)
            .Add(x => x.Dimensions.UnitSize)
            .Add(x => x.Product.Units.Description);
    }

    bool HasValue(Dictionary<string, object?> values, string key)
    {
        // Returns false when the key is missing, the value is null, or the value is a blank
        // string; a value that is not a string, such as a boxed number, also counts as absent
        // because the as-cast yields null.
        return values.ContainsKey(key) && values[key] != null && !string.IsNullOrWhiteSpace(values[key] as string);
    }

    public override string FormatLookup(Dictionary<string, object?> values, IEnumerable<string>? exclude)
    {
        StringBuilder lookup = new StringBuilder();
        // Indexes these keys directly, so the values must contain Location.Description, Units,
        // Dimensions.UnitSize and Product.Units.Description or a KeyNotFoundException is thrown. Example:
        // "Store: 12 @ 6 m" then optional " (Red)" and " - Job 1001".
        lookup.AppendFormat("{0}: {1} @ {2} {3}", values["Location.Description"], values["Units"], values["Dimensions.UnitSize"], values["Product.Units.Description"]);
        if (HasValue(values, "Style.Description"))
        {
            lookup.AppendFormat(" ({0})", values["Style.Description"]);
        }
        if (HasValue(values, "Job.JobNumber"))
        {
            lookup.AppendFormat(" - Job {0}", values["Job.JobNumber"]);
        }
        return lookup.ToString();
    }

    public override Filter<StockHolding> DefineFilter()
    {
        return Filter<StockHolding>.Where(x => x.ID).IsEqualTo(CoreUtils.FullGuid);
    }

    public override SortOrder<StockHolding> DefineSortOrder()
    {
        return new SortOrder<StockHolding>(x => x.Location!.Code).ThenBy(x => x.Job!.JobNumber);
    }
}

public class StockHoldingSummaryGenerator : AutoEntitySummaryGenerator<StockHolding, StockMovement>
{

    public override void Configure()
    {
        // Each pair maps a StockHolding property to the StockMovement property it is taken from;
        // the twelve keys cover location, product, style, job, unit and every dimension value.
        GroupBy(x => x.Location.ID, x => x.Location.ID);
        GroupBy(x => x.Product.ID, x => x.Product.ID);
        GroupBy(x => x.Style.ID, x => x.Style.ID);
        GroupBy(x => x.Job.ID, x => x.Job.ID);
        GroupBy(x => x.Dimensions.Unit.ID, x => x.Dimensions.Unit.ID);
        GroupBy(x => x.Dimensions.Length, x => x.Dimensions.Length);
        GroupBy(x => x.Dimensions.Width, x => x.Dimensions.Width);
        GroupBy(x => x.Dimensions.Height, x => x.Dimensions.Height);
        GroupBy(x => x.Dimensions.Weight, x => x.Dimensions.Weight);
        GroupBy(x => x.Dimensions.Quantity, x => x.Dimensions.Quantity);
        GroupBy(x => x.Dimensions.Value, x => x.Dimensions.Value);
        GroupBy(x => x.Dimensions.UnitSize, x => x.Dimensions.UnitSize);

        // Units is the sum of Received plus Issued over the grouped movements; for example,
        // movements of 10 + 0 and 0 + -4 give Units 6.
        Aggregate(x => x.Units, AutoEntitySummaryAggregate.Sum, new UnitsFormula());
        Aggregate(x => x.Qty, AutoEntitySummaryAggregate.Sum, new QtyFormula());
        Aggregate(x => x.Weight, AutoEntitySummaryAggregate.Sum, new WeightFormula());
        // Available and Allocated split each movement by whether it has a JobRequisitionItem, so
        // for any single movement Available plus Allocated equals its Units.
        Aggregate(x => x.Available, AutoEntitySummaryAggregate.Sum, new AvailableStockFomula());
        Aggregate(x => x.Allocated, AutoEntitySummaryAggregate.Sum, new AllocatedStockFomula());
        Aggregate(x => x.Value, AutoEntitySummaryAggregate.Sum, new TotalCostFomula());
        // Max over StockTakeFormula gives the latest stock-take date, or DateTime.MinValue when no
        // movement in the group is a stock take.
        Aggregate(x => x.LastStockTake, AutoEntitySummaryAggregate.Max, new StockTakeFormula());

        // A row passes only if at least one of Units, Available or Allocated lies outside ±0.0001,
        // so Units 0.00005 with zero Available and Allocated fails and tiny rounding residues
        // count as empty.
        Having(Filter<StockHolding>.Where(x => x.Units).IsGreaterThan(0.0001).Or(x => x.Units).IsLessThan(-0.0001).Or(x => x.Available).IsGreaterThan(0.0001).Or(x => x.Available).IsLessThan(-0.0001).Or(x => x.Allocated).IsGreaterThan(0.0001).Or(x => x.Allocated).IsLessThan(-0.0001));

    }

    class UnitsFormula : ComplexFormulaGenerator<StockMovement, object>
    {
        public override IComplexFormulaNode<StockMovement, object> GetFormula()
        {
            return Formula(FormulaOperator.Addition,
                Property(x => x.Received),
                Property(x => x.Issued));
        }
    }

    class QtyFormula : ComplexFormulaGenerator<StockMovement, object>
    {
        public override IComplexFormulaNode<StockMovement, object> GetFormula()
        {
            // Net units times Dimensions.Value; Received 5, Issued 0 and Value 2 give Qty 10.
            return Formula(FormulaOperator.Multiplication,
                Formula(FormulaOperator.Addition,
                    Property(x => x.Received),
                    Property(x => x.Issued)),
                Property(x => x.Dimensions.Value));
        }
    }
    class WeightFormula : ComplexFormulaGenerator<StockMovement, object>
    {
        public override IComplexFormulaNode<StockMovement, object> GetFormula()
        {
            // Net units times the per-unit Dimensions.Weight, in the same way as QtyFormula.
            return Formula(FormulaOperator.Multiplication,
                Formula(FormulaOperator.Addition,
                    Property(x => x.Received),
                    Property(x => x.Issued)),
                Property(x => x.Dimensions.Weight));
        }
    }
    class StockTakeFormula : ComplexFormulaGenerator<StockMovement, object>
    {
        public override IComplexFormulaNode<StockMovement, object> GetFormula()
        {
            // Yields the movement Date only for StockTake movements; every other type gives
            // DateTime.MinValue, so that it never wins the Max aggregate.
            return If<StockMovementType>(x => x.Property(x => x.Type), Condition.Equal, x => x.Constant(StockMovementType.StockTake), null)
                .Then(Property(x => x.Date))
                .Else(Constant(DateTime.MinValue));
        }
    }
    class AvailableStockFomula : ComplexFormulaGenerator<StockMovement, object>
    {
        public override IComplexFormulaNode<StockMovement, object> GetFormula()
        {
            // A Guid.Empty requisition item ID marks the movement as unallocated, so its net units
            // count as available and otherwise it contributes 0.0.
            return If<Guid>(x => x.Property(x => x.JobRequisitionItem.ID), Condition.Equal, x => x.Constant(Guid.Empty))
                .Then(Formula(FormulaOperator.Addition,
                    Property(x => x.Received),
                    Property(x => x.Issued)))
                .Else(Constant(0.0));
        }
    }
    class AllocatedStockFomula : ComplexFormulaGenerator<StockMovement, object>
    {
        public override IComplexFormulaNode<StockMovement, object> GetFormula()
        {
            // The exact complement of AvailableStockFomula: net units count as allocated only when
            // a requisition item ID is set.
            return If<Guid>(x => x.Property(x => x.JobRequisitionItem.ID), Condition.NotEqual, x => x.Constant(Guid.Empty))
                .Then(Formula(FormulaOperator.Addition,
                    Property(x => x.Received),
                    Property(x => x.Issued)))
                .Else(Constant(0.0));
        }
    }
    class TotalCostFomula : ComplexFormulaGenerator<StockMovement, object>
    {
        public override IComplexFormulaNode<StockMovement, object> GetFormula()
        {
            // Net units times the movement Cost, summed into the holding Value.
            return Formula(FormulaOperator.Multiplication,
                Formula(FormulaOperator.Addition,
                    Property(x => x.Received),
                    Property(x => x.Issued)),
                Property(x => x.Cost));
        }
    }
}
