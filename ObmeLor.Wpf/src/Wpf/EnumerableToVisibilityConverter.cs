using System.Collections;
using System.Linq;
using System.Windows;

namespace ObmeLor.WPF;

/// <summary>
/// Converts an enumerable collection to a WPF Visibility value based on whether the collection is empty or contains
/// items.
/// </summary>
/// <remarks>This converter is typically used in data binding scenarios to control the visibility of UI elements
/// depending on the contents of a collection. If the collection is null or empty, the converter returns the value
/// specified by the Empty property; otherwise, it returns the value specified by the NotEmpty
/// property.</remarks>
public class EnumerableToVisibilityConverter : AbstractConverter<IEnumerable, Visibility>
{
    /// <summary>
    /// Defaults to Visible, while Empty defaults to Collapsed; a null collection counts as empty.
    /// </summary>
    public Visibility NotEmpty { get; set; }
    public override Visibility Convert(IEnumerable value)
    {
        if (value == null)
            return Empty;
            
        return value.Cast<System.Object>().GetEnumerator().MoveNext() ? NotEmpty : Empty;
    }

    public Visibility Empty { get; set; } = Visibility.Collapsed;
    

 }
