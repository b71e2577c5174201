/*
 * Provides a WPF value converter for a serialized details block of employee, scale, paper size and
 * date. The bound value is deserialized, and the converter parameter selects which formatted field
 * to return. Any exception is caught, and its message is displayed instead.
 */
using System;
using System.Windows.Data;
using ObmeLor.Core;

namespace PrivaTor
{
    public class JobDocumentSetDetailsBlock
    {
        public Guid ID { get; set; }
        
        public string Employee { get; set; }
        public string Scale { get; set; }
        public Selnoto.Classes.PaperSize Size { get; set; }
        public DateTime Date { get; set; }
    }
    
    public class JobDocumentSetDetailsConverter : IValueConverter
    {
        public object Convert(object value, Type t, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value == null || Equals(value, ""))
                    return "";

                JobDocumentSetDetailsBlock? desc = value.ToString()!.Deserialize<JobDocumentSetDetailsBlock>();

                // A null deserialization result reaches the catch through the null-forgiving
                // access, and the exception message is shown.
                if (Equals(parameter, "ID"))
                    return desc!.ID;
                if (Equals(parameter, "Date"))
                    return desc!.Date.IsEmpty()
                        ? ""
                        : $"{desc.Date:dd MMM yy}";
                if (Equals(parameter, "Size"))
                    return desc!.Size == Selnoto.Classes.PaperSize.Other && string.IsNullOrWhiteSpace(desc.Scale)
                        ? ""
                        : $"{desc!.Size} {desc.Scale}".Trim();

                if (Equals(parameter, "Employee"))
                    return desc!.Employee;

                return $"{parameter}";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public object ConvertBack(object value, Type t, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the parameter unless the value is false, in which case it returns
            // UnsetValue.
            if (!value.Equals(false))
                return parameter;
            return System.Windows.DependencyProperty.UnsetValue;
        }
    }
}
