/*
 * Shows license tracking items in a grid with all options cleared. Type and ExGST are hidden, and
 * Rate and ExGST are also removed unless the current license is dynamic.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using PRS.Shared;

namespace PRSServer.Forms.DatabaseLicense;

public class LicenseTrackingItemGrid : DynamicItemsListGrid<LicenseTrackingItem>
{
    public LicenseData CurrentLicense { get; set; }

    public LicenseTrackingItemGrid() : base()
    {
        HiddenColumns.Add(x => x.Type);
        HiddenColumns.Add(x => x.ExGST);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        // The options are cleared without calling the base method.
        options.Clear();
        
    }

    protected override DynamicGridColumns LoadColumns()
    {
        var columns = base.LoadColumns();
        // The comparison with true treats a null license, or a null IsDynamic, as non-dynamic, so
        // both columns are removed.
        if (CurrentLicense?.IsDynamic != true)
        {
            // Non-dynamic license... don't allow rate changes
            var rate = columns.FirstOrDefault(x => string.Equals(x.ColumnName, "Rate"));
            if (rate != null)
                columns.Remove(rate);
            var exGST = columns.FirstOrDefault(x => string.Equals(x.ColumnName, "ExGST"));
            if (exGST != null)
                columns.Remove(exGST);
        }
        return columns;
    }
}
