/*
 * Avalonia value converters that turn an employee qualification shell into expiry text, an ID
 * label and a status colour. Each converter is exposed through a static Instance for use in
 * bindings.
 */
using System;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules.MyHR;

public class QualificationExpiryConverter : AbstractConverter<EmployeeQualificationShell, string>
{
    public static QualificationExpiryConverter Instance = new();
    
    protected override string Convert(EmployeeQualificationShell value, object? parameter= null)
    {
        // Only a qualified record gets expiry text; a null or unqualified shell gives an empty
        // string.
        if (value != null && !value.Qualified.IsEmpty())
        {
            // The date shows as a two-digit day, an abbreviated month and a two-digit year; a
            // qualified record with no expiry reads Permanent.
            if (!value.Expiry.IsEmpty())
                return $"Expires {value.Expiry:dd MMM yy}";
            return "Permanent";
        }
        return "";
    }
}

public class QualificationNumberConverter : AbstractConverter<EmployeeQualificationShell, string>
{
    public static QualificationNumberConverter Instance = new();
    
    protected override string Convert(EmployeeQualificationShell value, object? parameter= null)
    {
        // A null shell, or a number that is null or whitespace, falls through to Not Provided.
        if (!value?.Number.IsNullOrWhiteSpace() ?? false)
            return $"ID: {value.Number}";
        return "Not Provided";
    }
}

public class QualificationColorConverter : AbstractConverter<EmployeeQualificationShell, IBrush>
{
    public static QualificationColorConverter Instance = new();

    protected override IBrush? Convert(EmployeeQualificationShell value, object? parameter = null)
    {
        if (value == null) return null;
        
        // An unverified record is yellow whatever its expiry; a verified one expiring today or
        // earlier is salmon; a verified one with no expiry or a future expiry is green.
        var Color = value.Verified.IsEmpty() ? Colors.LightYellow : (!value.Expiry.IsEmpty() && value.Expiry <= DateTime.Today) ? Colors.LightSalmon : Colors.LightGreen;
        
        return new SolidColorBrush(Color, 1.0);
    }
}
