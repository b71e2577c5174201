/*
 * Shows an element when its string has non-whitespace text and collapses it otherwise. Setting
 * HideIfEmpty to false inverts this, so the element shows only for null, empty or whitespace
 * strings.
 */
using System.Windows;

namespace ObmeLor.WPF;

public class StringToVisibilityConverter: AbstractConverter<string, Visibility>
{

    public bool HideIfEmpty { get; set; } = true;
    
    public override Visibility Convert(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return HideIfEmpty ? Visibility.Visible : Visibility.Collapsed;
        }
        return HideIfEmpty ? Visibility.Collapsed : Visibility.Visible;
    }
}
