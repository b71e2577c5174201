/*
 * Provides a WPF value converter that turns a serialized description block into one display field.
 * The bound value's string form is deserialized into JobDocumentSetDescriptionBlock, and the
 * converter parameter chooses which field to return. Null or empty input gives an empty string.
 */
using System;
using System.Windows.Data;
using ObmeLor.Core;

namespace PrivaTor
{
    public class JobDocumentSetDescriptionBlock
    {
        public Guid ID { get; private set; }
        public string Code { get; private set; }
        public string Description { get; private set; }
        public string[] Tags { get; private set; }

        public JobDocumentSetDescriptionBlock(Guid id, string code, string description, string[] tags)
        {
            ID = id;
            Code = code;
            Description = description;
            Tags = tags;
        }
    }
    
    /// <summary>
    /// Any exception, such as a failed deserialization, is caught, and its message is returned as
    /// the displayed value.
    /// </summary>
    public class JobDocumentSetDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type t, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value == null || Equals(value, ""))
                    return "";

                JobDocumentSetDescriptionBlock? desc = value.ToString()!.Deserialize<JobDocumentSetDescriptionBlock>();

                if (Equals(parameter, "ID"))
                    return desc?.ID ?? Guid.Empty;
                
                if (Equals(parameter, "Code"))
                    return desc?.Code ?? "";

                if (Equals(parameter, "Description"))
                    return  desc?.Description ?? "";
                
                if (Equals(parameter, "Tags"))
                    return string.Join(", ", desc?.Tags ?? Array.Empty<string>());

                // An unrecognised parameter is echoed back as text.
                return $"{parameter}";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public object ConvertBack(object value, Type t, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the parameter for any value other than false, and UnsetValue for false,
            // which leaves the source unchanged.
            if (!value.Equals(false))
                return parameter;
            return System.Windows.DependencyProperty.UnsetValue;
        }
    }
}
