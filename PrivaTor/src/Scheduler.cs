/*
 * Provides one-way WPF value converters that style scheduler cells from a LeaveValue. For a date
 * with no leave record, the background converter looks up the employee's roster and colours by the
 * roster's date range, whether the roster item is enabled and its duration. For a leave record, it
 * colours by approval and activity. Foreground and font style mark unapproved leave grey and
 * italic, font weight is always bold, and every ConvertBack throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Scripting;
using Microsoft.VisualBasic.CompilerServices;
using Syncfusion.Windows.Tools.Controls;

namespace PrivaTor
{
    public class LeaveBackgroundConverter : IValueConverter
    {
        
        public Dictionary<Guid, Color> Colors { get; set; }

        /// <summary>
        /// Item1 is matched against the employee ID. Item2 and Item3 bound the roster's dates, and
        /// an empty value leaves that side open. Item4 and Item5 are passed to
        /// RosterUtils.GetRoster. Only the first tuple for an employee is used.
        /// </summary>
        public List<Tuple<Guid, DateTime, DateTime, EmployeeRosterItem[], DateTime>> Rosters { get; set; }
            
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // Any other value returns UnsetValue, so the binding falls back to its default.
            if (!(value is LeaveValue val))
                return DependencyProperty.UnsetValue;
            if (val.ID == Guid.Empty)
            {
                var roster = Rosters?.FirstOrDefault(x => x.Item1 == val.Employee);
                // An employee with no roster is shown red.
                if (roster == null)
                    return new SolidColorBrush(System.Windows.Media.Colors.Red){ Opacity = 0.8 };
                // && binds tighter than ||, so either bound alone can exclude a date. Example: a
                // roster starting 1 March greys out 28 February.
                if (!CoreUtils.IsEmpty(roster.Item2) && roster.Item2 > val.Date || !CoreUtils.IsEmpty(roster.Item3) && roster.Item3 < val.Date)
                    return new SolidColorBrush(System.Windows.Media.Colors.LightGray){ Opacity = 0.8 };
                else
                {
                    var rosteritem = RosterUtils.GetRoster(roster.Item4, roster.Item5, val.Date);
                    // A missing or disabled roster item is grey. An enabled item under 5 in
                    // duration gets a yellow-to-grey vertical gradient, and longer items are plain
                    // yellow.
                    if (rosteritem?.Enabled != true)
                        return new SolidColorBrush(System.Windows.Media.Colors.LightGray) { Opacity = 0.8 };
                    else if (rosteritem == null || !(rosteritem.Duration < 5))
                        return new SolidColorBrush(System.Windows.Media.Colors.LightYellow) { Opacity = 0.8 };
                    else
                        return new LinearGradientBrush(System.Windows.Media.Colors.LightYellow, System.Windows.Media.Colors.LightGray, 90) { Opacity = 0.8 };
                }
            }
            else
            {
                // Unapproved leave is dim grey; approved leave uses its activity's colour at half
                // opacity, or the default when no colour is set.
                if (val.Status != LeaveRequestStatus.Approved)
                    return new SolidColorBrush(System.Windows.Media.Colors.DimGray){ Opacity = 0.8 };
                else if (Colors != null && Colors.ContainsKey(val.Activity))
                    return new SolidColorBrush(Colors[val.Activity]){ Opacity = 0.5 };
                else
                    return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // These converters are one-way, so any two-way binding fails here.
            throw new NotSupportedException();
        }
    }
    
    public class LeaveForegroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // Only existing leave records that are not approved get grey text.
            if (value is LeaveValue val && val.ID != Guid.Empty && val.Status != LeaveRequestStatus.Approved)
                return new SolidColorBrush(System.Windows.Media.Colors.LightGray);
            else
                return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    
    public class LeaveFontStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // Uses the same test as the foreground converter, so unapproved leave is both grey and
            // italic.
            if (value is LeaveValue val && val.ID != Guid.Empty && val.Status != LeaveRequestStatus.Approved)
                return FontStyles.Italic;
            else
                return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    
    public class LeaveFontWeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Bold is returned regardless of the value.
            return FontWeights.Bold;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
