/*
 * Shows "Select Product" in place of a null or empty product code and passes any other value
 * through unchanged.
 */
using ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.Modules;

public class ProductCodeNull : AbstractConverter<string, string>
{
    protected override string Convert(string value, object? parameter = null)
    {
        if (!string.IsNullOrEmpty(value))
            return value;
        
        return "Select Product";
    }
}
