/*
 * Avalonia binding converters that choose display text, brushes and enabled state. The Guid
 * converters allow editing when the Guid is empty, and otherwise only with the
 * CanEditAllocatedJobRequisitions permission; the multi-value converter compares two doubles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

using Selnoto.Classes;

using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules
{
    public class EmptyOrNullStringConverter : AbstractConverter<string, string>
    {
        public string Output { get; set; }
        
        protected override string Convert(string value, object parameter = null)
        {
            // Whitespace-only text counts as empty, so "  " yields Output.
            return value.IsNullOrWhiteSpace() ? Output : value;
        }
    }

    public class CanEditJobConverter : AbstractConverter<Guid, IBrush>
    {
        public IBrush CanEdit { get; set; }
        public IBrush CannotEdit { get; set; }
        protected override IBrush Convert(Guid ID, object parameter = null)
        {
            return (ID != Guid.Empty && !Security.IsAllowed<CanEditAllocatedJobRequisitions>()) ? CannotEdit : CanEdit;
        }
    }
    
    public class DoubleBoxEnabledConverter : AbstractConverter<Guid, bool>
    {
        protected override bool Convert(Guid ID, object parameter = null)
        {
            // Same rule as CanEditJobConverter: true exactly where that converter returns CanEdit.
            return !(ID != Guid.Empty && !Security.IsAllowed<CanEditAllocatedJobRequisitions>());
        }
    }
    
    public class DoubleBoxBackgroundConverter : IMultiValueConverter
    {
        public IBrush Positive { get; set; }
        public IBrush Negative { get; set; }
        
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            // values[0] is the threshold and values[1] the actual amount; if either is not a
            // double, null is returned.
            if (values[1] is double actualQuantity && values[0] is double lowQuantity)
            {
                // Written as not-less-than, so equal values (5 vs 5) or a NaN give Positive.
                if (!(actualQuantity < lowQuantity)) return Positive;
                return Negative;
            }
            return null;
        }
    }
}
