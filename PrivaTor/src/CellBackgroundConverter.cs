/*
 * Picks a cell background for the employee qualification grid from the bound value. An expiry date
 * is coloured by how close it is, and a CellValue marker can shade a cell through a resource on
 * the owning dashboard. Any other value leaves the background unset.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PrivaTor
{
    internal class CellBackgroundConverter : IValueConverter
    {
        /// <summary>
        /// The resource lookup for CellValue.Required reads this dashboard's Resources, so it must
        /// be the dashboard whose resources define "shadedBackground".
        /// </summary>
        private EmployeeQualificationDashboard Dashboard;
        
        public CellBackgroundConverter(EmployeeQualificationDashboard dashboard)
        {
            Dashboard = dashboard;
        }
        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime expiryDate)
            {
                // Check if blank
                if (expiryDate == DateTime.MinValue || expiryDate == DateTime.MaxValue)
                    return DependencyProperty.UnsetValue;
                
                // The difference is taken from the current date and time, not midnight, so an
                // expiry earlier today already counts as expired.
                var daysToExpiry = expiryDate - DateTime.Now;
                // Arms are checked in order, so each band excludes the ones above it: 3 days left
                // gives orange, 20 gives yellow, and 45 falls through to unset.
                return daysToExpiry switch
                {
                    // Expired, red
                    { Ticks: <= 0 } => new SolidColorBrush(Colors.Salmon),
                    // Less than 7 days till expiry, orange
                    { TotalDays: < 7 } => new SolidColorBrush(Colors.Orange),
                    // Less than 30 days till expiry, yellow
                    { TotalDays: < 30 } => new SolidColorBrush(Colors.Yellow),
                    _ => DependencyProperty.UnsetValue
                };
            }
            else if (value is EmployeeQualificationDashboard.CellValue cellValue)
            {
                switch (cellValue)
                {
                    case EmployeeQualificationDashboard.CellValue.None:
                        return DependencyProperty.UnsetValue;
                    case EmployeeQualificationDashboard.CellValue.Required:
                        // Return the shaded background
                        return Dashboard.Resources["shadedBackground"];
                }
            }
            
            // Reached by non-DateTime, non-CellValue input and by CellValue members other than
            // None and Required.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
