/*
 * Declares a dialog for picking several records, optionally pre-filtered by a column and text.
 * ShowDialog returns a bool, and the selection is read back as IDs, a CoreTable or entities.
 */
using System;
using ObmeLor.Core;
using Syncfusion.Data;

namespace ObmeLor.DynamicGrid
{
    public interface IMultiSelectDialog
    {
        bool ShowDialog(string? column = null, string? filter = null, FilterType filtertype = FilterType.Contains);

        Guid[] IDs();

        CoreTable Data();

        Entity[] Items(IColumns? columns = null);

        bool CanAdd { get; set; }
    }
}
