/*
 * GuidToBooleanConverter returns true for any Guid other than Guid.Empty, and Inverted flips the
 * result. Because Inverted is generated as an observable property, changes to it raise change
 * notifications. GuidToColorConverter picks the Empty brush for Guid.Empty and the Default brush
 * otherwise.
 */
using System;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObmeLor.Avalonia.Converters;

public partial class GuidToBooleanConverter : AbstractConverter<Guid,bool>
{
    [ObservableProperty]
    private bool _inverted = false;
    protected override bool Convert(Guid value, object parameter = null)
    {
        // Comparing against Guid.Empty is the only test, so every other Guid counts as set.
        var empty = object.Equals(value, Guid.Empty);
        if (Inverted == false)
        {
            return !empty;
        }
        else
        {
            return empty;
        }
    }
}

public class GuidToColorConverter : AbstractConverter<Guid,global::Avalonia.Media.IBrush>
{
    public global::Avalonia.Media.IBrush Empty { get; set; }
    public global::Avalonia.Media.IBrush Default { get; set; }
    protected override global::Avalonia.Media.IBrush Convert(Guid value, object parameter = null)
    {
        return value == Guid.Empty ? Empty : Default;
    }
}
