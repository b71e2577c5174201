/*
 * Supplies the repository and bindable row for stock movement batches: the model hands its host,
 * filter factory and filename factory straight to CoreRepository, and the shell reads and writes
 * type, employee, notes and timestamp through named values that ConfigureColumns ties to entity
 * fields.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Interactivity;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Clients;
using ObmeLor.Core;
using Avalonia.Controls;

namespace PRS.Avalonia;

public class StockMovementBatchModel(
    IModelHost host,
    Func<Filter<StockMovementBatch>> filter,
    Func<string> filename) : CoreRepository<StockMovementBatchModel, StockMovementBatchShell, StockMovementBatch>(host, filter, filename)
{
}

public class StockMovementBatchShell: Shell<StockMovementBatchModel, StockMovementBatch>
{
    public StockMovementBatchType Type
    {
        get => Get<StockMovementBatchType>(nameof(Type));
        set => Set(value, true, nameof(Type));
    }
    
    /// <summary>
    /// Holds only the employee's ID, taken from the linked Employee record.
    /// </summary>
    public Guid EmployeeID
    {
        get => Get<Guid>(nameof(EmployeeID));
        set => Set(value, true, nameof(EmployeeID));
    }

    public string Notes
    {
        get => Get<string>(nameof(Notes));
        set => Set(value, true, nameof(Notes));
    }

    /// <summary>
    /// The property is spelled Timestamp but maps to the entity's TimeStamp field; the nameof key
    /// follows the property name.
    /// </summary>
    public DateTime Timestamp
    {
        get => Get<DateTime>(nameof(Timestamp));
        set => Set(value, true, nameof(Timestamp));
    }

    protected override void ConfigureColumns(ShellColumns<StockMovementBatchModel, StockMovementBatch> columns)
    {
        columns
            .Map(nameof(Type), x => x.Type)
            .Map(nameof(EmployeeID), x => x.Employee.ID)
            .Map(nameof(Notes), x => x.Notes)
            .Map(nameof(Timestamp), x => x.TimeStamp);
    }
}
