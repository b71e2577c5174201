using System;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObmeLor.Avalonia.Converters;

/// <summary>
/// Implement AbstractConverter with a value DEFAULT that is returned when the input is null or whitespace.
/// </summary>
public partial class StringWithDefaultConverter: AbstractConverter<string, string>
{
    [ObservableProperty] private string _default = "";
    
    protected override string? Convert(string value, object? parameter = null)
    {
        // Whitespace-only text also falls back to the default.
        if (string.IsNullOrWhiteSpace(value))
            return _default;
        return value;
    }
    
}
