/*
 * Event argument types: one holds the objects selected in a data grid, the other carries no data.
 */
namespace ObmeLor.Avalonia.Components;

public class AvaloniaDataGridSelectionChangedEventArgs
{
    public AvaloniaDataGridSelectionChangedEventArgs(object?[] selection)
    {
        Selection = selection;
    }

    public object?[] Selection { get; set; }
}

public class AvaloniaDataGridRefreshRequestedEventArgs
{
    
}
