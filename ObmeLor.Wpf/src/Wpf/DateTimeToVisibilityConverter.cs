using ObmeLor.Core;

using System.Windows;

namespace ObmeLor.WPF;

/// <summary>
/// Converts DateTime values to Visibility values for use in data binding scenarios.
/// </summary>
public class DateTimeToVisibilityConverter : AbstractConverter<System.DateTime,Visibility>
{
    /// <summary>
    /// Converts a DateTime value to a Visibility value based on whether the date is empty.
    /// </summary>
    /// <param name="value">The DateTime value to evaluate for visibility conversion.</param>
    /// <returns>If HideIfEmpty is true, returns Visibility.Visible when the date is not empty and
    /// Visibility.Collapsed when it is empty; if HideIfEmpty is false, the results are reversed.</returns>
    public override Visibility Convert(System.DateTime value)
    {
        // With the default HideIfEmpty of true, a set date is Visible and an empty one is
        // Collapsed.
        if (!value.IsEmpty())
            return HideIfEmpty ? Visibility.Visible : Visibility.Collapsed;
        return HideIfEmpty ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// If True, hides the control when the date is empty; otherwise hides it when the date is set
    /// </summary>
    public bool HideIfEmpty { get; set; } = true;
}
