/*
 * Shows an in-memory CoreTable in a dynamic grid with no backing store: ReloadData hands Table
 * straight back, and adding, deleting or moving rows changes Table itself. The inherited
 * _recordmap links each displayed row in Data to its row in Table, and the add, delete and move
 * steps all go through it. Columns come from ColumnSchema if it is set, otherwise from a
 * CoreTableColumnSchema built from Table's columns. A layout chosen in the column editor is kept
 * only in _columns for this instance, and assigning a new table through OnItemSourceChanged
 * triggers a full refresh.
 */
using ObmeLor.Core;

using System.Diagnostics.CodeAnalysis;

namespace ObmeLor.DynamicGrid;

public class CoreTableColumnSchema : IDynamicGridColumnSchema
{
    private DynamicGridColumn[] _columns;
    
    public CoreTableColumnSchema(CoreTable table)
    {
        // Columns for which FromCoreColumn gives null are dropped, so the schema can have fewer
        // columns than the table.
        _columns =
            (from x in table.Columns
                select DynamicGridColumn.FromCoreColumn(x)).NotNull().ToArray();
    }
    
    public IEnumerable<string> ColumnNames => _columns.Select(x => x.ColumnName);

    /// <summary>
    /// The name must match exactly; First throws InvalidOperationException when no column has that
    /// name.
    /// </summary>
    public DynamicGridColumn GetColumn(string column)
        => _columns.First(x => x.ColumnName == column);

    public string? GetComment(string column)
        => null;

    public bool IsVisible(string column)
        => true;
}

public class CoreTableGrid : BaseDynamicGrid
{
    /// <summary>
    /// Holds the layout passed to SaveColumns; while it is null, LoadColumns falls back to the base
    /// layout.
    /// </summary>
    private DynamicGridColumns? _columns;
    public CoreTable Table { get; set; } = new CoreTable();
    public IDynamicGridColumnSchema? ColumnSchema { get; set; }

    protected override void Init()
    {
    }
    
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        options.EditRows = false;
    }
    
    protected override void NewRow()
    {
        // The new Table row is appended, and Data gets a row with the same values that is mapped
        // back to it, so later delete and move calls can find it.
        var core = Table.NewRow(true);
        Table.Rows.Add(core);
        var row = Data.NewRow(false);
        row.LoadValues(core.Values);
        Data.Rows.Add(row);
        _recordmap[row] = core;
        InvalidateGrid();
        SelectedRows = [row];
        DoChanged();
    }

    /// <summary>
    /// Only a null rows argument, which is a request for a new row, is handled, in the same way as
    /// NewRow; editing existing rows returns false.
    /// </summary>
    protected override bool EditRows(CoreRow[]? rows)
    {
        if (rows == null)
        {
            var core = Table.NewRow(true);
            Table.Rows.Add(core);
            var row = Data.NewRow(false);
            row.LoadValues(core.Values);
            Data.Rows.Add(row);
            _recordmap[row] = core;
            InvalidateGrid();
            SelectedRows = [row];
            DoChanged();
            return true;
        }
        return false;
    }

    public override void DeleteRows(params CoreRow[] rows)
    {
        foreach( var row in rows )
        {
            // Rows with no map entry are skipped; only Table and the map change here.
            if (_recordmap.Remove(row, out var core))
            {
                Table.Rows.Remove(core);
            }
        }
    }

    protected override void MoveRows( CoreRow[] rows, int index, bool isCopy = false)
    {

        CoreRow? target;
        // Target is the Table row that the moved rows go before, and null means append. Example:
        // dropping past the end, where the last displayed row maps to Table index 3 of 6, targets
        // Table row 4; if it maps to the last Table row, the rows are appended.
        if (index < Data.Rows.Count)
        {
            var sort = Data.Rows[index];
            target = _recordmap.GetValueOrDefault(sort);
        }
        else
        {
            var lastrow = Data.Rows.LastOrDefault();
            if (lastrow == null)
            {
                target = null;
            }
            else if (!_recordmap.TryGetValue(lastrow, out var core))
            {
                target = null;
            }
            else if (core == Table.Rows.LastOrDefault())
            {
                target = null;
            }
            else
            {
                target = Table.Rows[core.Index + 1];
            }
        }
        
        if (isCopy)
        {
            // Create a copy of the selected items by creating a new entity row and copying all the values in.
            rows = rows.ToArray(x =>
            {
                // Copies are new rows, so the originals stay where they are.
                var cp = Table.NewRow(false);
                cp.LoadValues(x.Values);
                return cp;
            });
        }
        else
        {
            // Remove the selected items from the list
            rows = rows.Select(sort => _recordmap.GetValueOrDefault(sort)).NotNull().ToArray();
            if (target != null)
                target = Table.Rows.Skip(target.Index).FirstOrDefault(x => !rows.Contains(x));
            foreach (var core in rows)
            {
                Table.Rows.Remove(core);
            }
        }

        // Insert the selected items before the target item
        if (target != null)
        {
            // The index is looked up again because the removals above have shifted positions.
            var index2 = Table.Rows.IndexOf(target);
            Table.Rows.InsertRange(index2, rows);
        }
        else
        {
            Table.Rows.AddRange(rows);
        }
        
        Refresh( false, true );
        
        // The selection is found by searching the map for each moved Table row; rows with no entry
        // are left out, and each lookup scans the whole map.
        SelectedRows = rows.Select(row => _recordmap.FirstOrDefault(x => x.Value == row).Key).NotNull().ToArray();
    }

    private IDynamicGridColumnSchema GetColumnSchema()
        => ColumnSchema ?? new CoreTableColumnSchema(Table);

    protected override bool SelectColumns([NotNullWhen(true)] out DynamicGridColumns? columns)
    {
        var schema = GetColumnSchema();
        var editor = new DynamicGridColumnsEditor(schema, null)
        {
            DirectEdit = IsDirectEditMode(),
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
        };
        editor.Columns.AddRange(VisibleColumns);
        
        // ShowDialog returns bool?, so both null and false count as cancel.
        if( editor.ShowDialog().Equals(true) )
        {
            columns = editor.Columns;
            return true;
        }

        columns = null;
        return false;
    }

    protected override DynamicGridColumns LoadColumns()
        => _columns ?? base.LoadColumns();

    public override DynamicGridColumns GenerateColumns()
    {
        var schema = GetColumnSchema();
        var result = new DynamicGridColumns();
        // Makes one column per schema name, in schema order.
        result.AddRange(schema.ColumnNames.Select(schema.GetColumn));
        return result;
    }
    
    protected override void SaveColumns(DynamicGridColumns columns)
    {
        _columns = columns;
    }

    /// <summary>
    /// Completes at once with the current Table; the token is not used.
    /// </summary>
    protected override void ReloadData(CancellationToken token, Action<CoreTable, Exception?> action)
        => action(Table, null);

    public override void OnItemSourceChanged(object value)
    {
        // Values that are not a CoreTable are ignored.
        if (value is CoreTable table)
        {
            Table = table;
            Refresh( true, true );
        }
    }
    
}
