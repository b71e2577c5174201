/*
 * Selection modes for a data grid: none, single or multiple.
 */
namespace ObmeLor.Avalonia.Components;

public enum AvaloniaDataGridSelectionMode
{
    None,
    Single,
    Multiple
}
