/*
 * Converters from a value to a bool, each with a flag that flips which inputs give true.
 */
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObmeLor.Avalonia.Converters;

public partial class ObjectToBooleanConverter: AbstractConverter<object?, bool>
{
    [ObservableProperty] private bool _inverted;
    
    protected override bool Convert(object? value, object? parameter = null)
    {
        var result = value is null;
        // With Inverted false a non-null value gives true; with Inverted true only null does.
        return Inverted ? result : !result;
    }

    public ObjectToBooleanConverter()
    {
        Inverted = false;
    }
}

public partial class StringToBooleanConverter: AbstractConverter<string, bool>
{
    [ObservableProperty] private bool _hasValue;
    
    
    protected override bool Convert(string value, object? parameter = null)
    {
        var result = string.IsNullOrWhiteSpace(value);
        // HasValue starts true, so text such as abc gives true and blank or whitespace text gives
        // false.
        return HasValue ? !result : result;
    }

    public StringToBooleanConverter()
    {
        HasValue = true;
    }
}
