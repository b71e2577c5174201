/*
 * Two converters pass through any string with visible text and replace a blank one with a fixed
 * catch-all label, one label for warehouses and one for areas.
 */
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public class AllWarehouseConverter : AbstractConverter<string, string>
{
    protected override string Convert(string value, object? parameter)
    {
        // Blank input falls through to the label.
        if (!value.IsNullOrWhiteSpace())
            return value;

        return "All Warehouses";
    }
}

public class AllAreasConverter : AbstractConverter<string, string>
{
    protected override string Convert(string value, object? parameter)
    {
        if (!value.IsNullOrWhiteSpace())
            return value;

        return "All Areas";
    }
}
