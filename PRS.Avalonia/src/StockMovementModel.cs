/*
 * Loads stock movement rows through the base repository and wraps each one in a shell whose
 * properties read and write values stored under their own names. ConfigureColumns links those
 * names to fields of the movement entity and its linked product, job, location, style and batch.
 * After each load the model reads the unit size and style values back out of its shells to rebuild
 * Groups, so the model depends on those shell properties being mapped. The shells also compute
 * Units and Qty on every read from the mapped Received, Issued and DimensionsValue.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Interactivity;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Clients;
using ObmeLor.Core;
using Avalonia.Controls;

namespace PRS.Avalonia;

/// <summary>
/// Repository for stock movements that also builds the list of distinct unit size and style groups
/// found in the loaded rows.
/// </summary>
public class StockMovementModel(
    IModelHost host,
    Func<Filter<StockMovement>> filter,
    Func<string> cachefile) : CoreRepository<StockMovementModel, StockMovementShell, StockMovement>(
    host, filter, cachefile)
{
    /// <summary>
    /// The setter is private, so only Initialize and AfterLoad assign it. Each load assigns a new
    /// array from ToArray rather than changing the old one, so a reference taken earlier keeps the
    /// earlier groups.
    /// </summary>
    public StockMovementGroup[] Groups { get; private set; }

    /// <summary>
    /// The base setup runs first, and Groups is assigned only after it.
    /// </summary>
    protected override void Initialize()
    {
        base.Initialize();
        // Starts as an empty array so bindings see no groups, rather than null, before the first
        // load.
        Groups = [];
    }

    /// <summary>
    /// The base AfterLoad is called before the grouping, so whatever the base does after a load is
    /// finished before the model enumerates its own shells. A null StyleDescription still produces
    /// a group, because string interpolation turns null into empty text. For example, size "6m"
    /// with no style description becomes "6m ()".
    /// </summary>
    protected override void AfterLoad(MultiQuery query)
    {
        base.AfterLoad(query);
        // Rebuilt after every load from the rows now held. Sorting happens before Distinct, so
        // when several rows share a size and style, the first one in sorted order supplies the
        // kept Description. For example, size "6m" with style "Red" shows as "6m (Red)".
        Groups = this.Select(
                x => new StockMovementGroup(
                    x.DimensionsUnitSize,
                    x.StyleID,
                    $"{x.DimensionsUnitSize} ({x.StyleDescription})"
                )
            )
            .OrderBy(x => x.UnitSize)
            .ThenBy(x => x.Description)
            .Distinct(new StockMovementGroupEqualityComparer())
            .ToArray();
    }
}

/// <summary>
/// Bindable wrapper over one stock movement row.
/// </summary>
public class StockMovementShell : Shell<StockMovementModel, StockMovement>
{
    /// <summary>
    /// Each getter and setter uses nameof for its key, and ConfigureColumns uses nameof for the
    /// same property. Renaming a property therefore renames its key on both sides together. A
    /// property added without a matching Map entry has no source field to be loaded from.
    /// </summary>
    public Guid ProductID
    {
        get => Get<Guid>(nameof(ProductID));
        set => Set(value, true, nameof(ProductID));
    }

    public string ProductCode
    {
        get => Get<string>(nameof(ProductCode));
        set => Set(value, true, nameof(ProductCode));
    }

    public string ProductName
    {
        get => Get<string>(nameof(ProductName));
        set => Set(value, true, nameof(ProductName));
    }


    public Guid JobID
    {
        get => Get<Guid>(nameof(JobID));
        set => Set(value, true, nameof(JobID));
    }

    public string JobNumber
    {
        get => Get<string>(nameof(JobNumber));
        set => Set(value, true, nameof(JobNumber));
    }
    public string JobName
    {
        get => Get<string>(nameof(JobName));
        set => Set(value, true, nameof(JobName));
    }

    public Guid LocationID
    {
        get => Get<Guid>(nameof(LocationID));
        set => Set(value, true, nameof(LocationID));
    }
    public string LocationCode
    {
        get => Get<string>(nameof(LocationCode));
        set => Set(value, true, nameof(LocationCode));
    }
    public string LocationDescription
    {
        get => Get<string>(nameof(LocationDescription));
        set => Set(value, true, nameof(LocationDescription));
    }

    /// <summary>
    /// Read-only here, unlike the other location fields.
    /// </summary>
    public Guid LocationAreaID => Get<Guid>(nameof(LocationAreaID));
    /// <summary>
    /// The area code and description come two levels down, from the area of the movement's
    /// location, not from the movement itself.
    /// </summary>
    public string LocationAreaCode
    {
        get => Get<string>(nameof(LocationAreaCode));
        set => Set(value, true, nameof(LocationAreaCode));
    }
    public string LocationAreaDescription
    {
        get => Get<string>(nameof(LocationAreaDescription));
        set => Set(value, true, nameof(LocationAreaDescription));
    }

    /// <summary>
    /// StyleID and StyleDescription are read by the model's AfterLoad to build Groups. Changing how
    /// they are mapped changes which groups appear and how they are labelled.
    /// </summary>
    public Guid StyleID
    {
        get => Get<Guid>(nameof(StyleID));
        set => Set(value, true, nameof(StyleID));
    }
    public string StyleCode
    {
        get => Get<string>(nameof(StyleCode));
        set => Set(value, true, nameof(StyleCode));
    }
    public string StyleDescription
    {
        get => Get<string>(nameof(StyleDescription));
        set => Set(value, true, nameof(StyleDescription));
    }

    /// <summary>
    /// Filled from the linked job requisition item's ID.
    /// </summary>
    public Guid RequisitionItemID
    {
        get => Get<Guid>(nameof(RequisitionItemID));
        set => Set(value, true, nameof(RequisitionItemID));
    }

    public Guid DimensionsUnitID
    {
        get => Get<Guid>(nameof(DimensionsUnitID));
        set => Set(value, true, nameof(DimensionsUnitID));
    }
    public double DimensionsQuantity
    {
        get => Get<double>(nameof(DimensionsQuantity));
        set => Set(value, true, nameof(DimensionsQuantity));
    }
    public double DimensionsLength
    {
        get => Get<double>(nameof(DimensionsLength));
        set => Set(value, true, nameof(DimensionsLength));
    }
    
    public double DimensionsWidth
    {
        get => Get<double>(nameof(DimensionsWidth));
        set => Set(value, true, nameof(DimensionsWidth));
    }

    public double DimensionsHeight
    {
        get => Get<double>(nameof(DimensionsHeight));
        set => Set(value, true, nameof(DimensionsHeight));
    }

    public double DimensionsWeight
    {
        get => Get<double>(nameof(DimensionsWeight));
        set => Set(value, true, nameof(DimensionsWeight));
    }

    /// <summary>
    /// This is the multiplier in Qty. A value of 0 makes Qty 0 whatever the net units are; for
    /// example, 6 units times 0 gives 0.
    /// </summary>
    public double DimensionsValue
    {
        get => Get<double>(nameof(DimensionsValue));
        set => Set(value, true, nameof(DimensionsValue));
    }

    /// <summary>
    /// The model's AfterLoad uses this value both as a group's UnitSize and as the leading text of
    /// the group's Description.
    /// </summary>
    public string DimensionsUnitSize
    {
        get => Get<string>(nameof(DimensionsUnitSize));
        set => Set(value, true, nameof(DimensionsUnitSize));
    }


    public Guid TransactionID
    {
        get => Get<Guid>(nameof(TransactionID));
        set => Set(value, true, nameof(TransactionID));
    }

    public Guid BatchID
    {
        get => Get<Guid>(nameof(BatchID));
        set => Set(value, true, nameof(BatchID));
    }

    public Guid EmployeeID
    {
        get => Get<Guid>(nameof(EmployeeID));
        set => Set(value, true, nameof(EmployeeID));
    }
    public StockMovementType Type
    {
        get => Get<StockMovementType>(nameof(Type));
        set => Set(value, true, nameof(Type));
    }
    public DateTime Date
    {
        get => Get<DateTime>(nameof(Date));
        set => Set(value, true, nameof(Date));
    }
    /// <summary>
    /// Received and Issued are the only stored inputs to Units. Units and Qty are computed again on
    /// every read, so a change made through either setter shows up the next time they are read.
    /// </summary>
    public double Received
    {
        get => Get<double>(nameof(Received));
        set => Set(value, true, nameof(Received));
    }
    public double Issued
    {
        get => Get<double>(nameof(Issued));
        set => Set(value, true, nameof(Issued));
    }

    /// <summary>
    /// Net movement: positive when more was received than issued. For example, Received 10 and
    /// Issued 4 give 6.
    /// </summary>
    public double Units => Received - Issued;
    /// <summary>
    /// Net units scaled by the dimension value. For example, 6 units with a value of 2.5 give 15.
    /// </summary>
    public double Qty => Units * DimensionsValue;

    /// <summary>
    /// Cost and Balance are taken directly from the entity's own fields. Neither is derived here
    /// from Units or Qty.
    /// </summary>
    public double Cost
    {
        get => Get<double>(nameof(Cost));
        set => Set(value, true, nameof(Cost));
    }
    public double Balance
    {
        get => Get<double>(nameof(Balance));
        set => Set(value, true, nameof(Balance));
    }
    public string Notes
    {
        get => Get<string>(nameof(Notes));
        set => Set(value, true, nameof(Notes));
    }
    
    /// <summary>
    /// LocationAreaID is mapped even though its property has no setter, so its value can come only
    /// from loading. The model's Groups also depend on the DimensionsUnitSize, StyleID and
    /// StyleDescription mappings.
    /// </summary>
    protected override void ConfigureColumns(ShellColumns<StockMovementModel, StockMovement> columns)
    {
        // TransactionID maps the Transaction field directly, not a linked entity's ID. Units and
        // Qty are calculated properties and are not mapped.
        columns
            .Map(nameof(ProductID), x => x.Product.ID)
            .Map(nameof(ProductCode), x => x.Product.Code)
            .Map(nameof(ProductName), x => x.Product.Name)
            .Map(nameof(JobID), x => x.Job.ID)
            .Map(nameof(JobNumber), x => x.Job.JobNumber)
            .Map(nameof(JobName), x => x.Job.Name)
            .Map(nameof(LocationID), x => x.Location.ID)
            .Map(nameof(LocationCode), x => x.Location.Code)
            .Map(nameof(LocationDescription), x => x.Location.Description)
            .Map(nameof(LocationAreaID), x => x.Location.Area.ID)
            .Map(nameof(LocationAreaCode), x => x.Location.Area.Code)
            .Map(nameof(LocationAreaDescription), x => x.Location.Area.Description)
            .Map(nameof(StyleID), x => x.Style.ID)
            .Map(nameof(StyleCode), x => x.Style.Code)
            .Map(nameof(StyleDescription), x => x.Style.Description)
            .Map(nameof(RequisitionItemID), x => x.JobRequisitionItem.ID)
            .Map(nameof(Received), x => x.Received)
            .Map(nameof(Issued), x => x.Issued)
            .Map(nameof(Date), x => x.Date)
            .Map(nameof(TransactionID), x => x.Transaction)
            .Map(nameof(BatchID), x => x.Batch.ID)
            .Map(nameof(EmployeeID), x => x.Employee.ID)
            .Map(nameof(Type), x => x.Type)
            .Map(nameof(Notes), x => x.Notes)
            .Map(nameof(DimensionsUnitID), x => x.Dimensions.Unit.ID)
            .Map(nameof(DimensionsQuantity), x => x.Dimensions.Quantity)
            .Map(nameof(DimensionsLength), x => x.Dimensions.Length)
            .Map(nameof(DimensionsHeight), x => x.Dimensions.Height)
            .Map(nameof(DimensionsWeight), x => x.Dimensions.Weight)
            .Map(nameof(DimensionsWidth), x => x.Dimensions.Width)
            .Map(nameof(DimensionsValue), x => x.Dimensions.Value)
            .Map(nameof(DimensionsUnitSize), x => x.Dimensions.UnitSize)
            .Map(nameof(Cost), x => x.Cost)
            .Map(nameof(Balance), x => x.Balance)
            ;
    }
}
