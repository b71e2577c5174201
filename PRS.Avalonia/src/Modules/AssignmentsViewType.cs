/*
 * Chooses whether assignments are shown by single day or by month.
 */
using ObmeLor.Avalonia;

namespace PRS.Avalonia.Modules;

public enum AssignmentsViewType
{
    Day,
    Month
}
