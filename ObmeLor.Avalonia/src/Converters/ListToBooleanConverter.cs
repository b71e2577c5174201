/*
 * A null or empty list yields EmptyValue, which is false unless set, and a list with any items
 * yields the opposite.
 */
using System.Collections;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Converters;

public class ListToBooleanConverter : AbstractConverter<IList,bool>
{
    public bool EmptyValue { get; set; }

    protected override bool Convert(IList value, object parameter = null)
    {
        if (value == null || value.Count == 0)
            return EmptyValue;
        return !EmptyValue;
    }
}
