/*
 * Lists the three selection-page behaviours: multi-select, confirm, or immediate.
 */
namespace PRS.Avalonia.Components;

public enum SelectionPageMode
{
    MultiSelect,
    Confirm,
    Immediate
}
