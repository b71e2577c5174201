/*
 * Defines the date and the date-time layout fields along with their properties. Both format a
 * value through a composite format string built from the Format setting, and both resolve a
 * missing value to Default. They differ in storage: the date field writes a day-month-year string
 * and drops the time of day, while the date-time field hands over the DateTime itself. On load,
 * each accepts a DateTime directly or parses a string, and for both a null value writes nothing.
 */
using System;

namespace ObmeLor.Core
{
    [Caption("Date")]
    public class DFLayoutDateField : DFLayoutField<DFLayoutDateFieldProperties>, IDFLayoutFormField
    {
        public DFLayoutDateField()
        {
        }

    }

    public class DFLayoutDateFieldProperties : DFLayoutFieldProperties<DateTime,DateTime?>
    {
        private DateTime _default;
        [EditorSequence(-995)]
        [DateEditor()]
        public override DateTime Default
        {
            get => _default;
            set
            {
                if (!Equals(_default, value))
                {
                    var before = Default;
                    _default = value;
                    var after = Default;
                    OnPropertyChanged(nameof(Default), before, after);
                    
                }
            }
        }

        public DFLayoutDateFieldProperties()
        {
            // The default pattern is day, abbreviated month and two-digit year; LoadProperties
            // keeps it when no Format is stored.
            Format = "dd MMM yy";
        }

        private string _format;
        public string Format
        {
            get => _format;
            set
            {
                if (!string.Equals(_format, value, StringComparison.Ordinal))
                {
                    var before = Format;
                    _format = value;
                    var after = Format;
                    OnPropertyChanged(nameof(Format), before, after);
                }
            }
        }

        public override string FormatValue(DateTime? value)
        {
            // Wraps Format in a format item and escapes each colon so it prints as a literal colon
            // instead of the culture's time separator. For example, "dd MMM yy" becomes "{0:dd MMM
            // yy}", and a blank Format gives "{0}", which is the value's default text.
            return $"{{0{(string.IsNullOrWhiteSpace(Format) ? "" : ":" + Format.Replace(":","\\:"))}}}".Format(value);
        }

        public override DateTime GetValue(DateTime? value)
        {
            return value ?? Default;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, DateTime? value)
        {
            if (value is not null)
            {
                // Only the date is kept, written as a two-digit day, two-digit month and
                // four-digit year separated by hyphens; the time of day is lost.
                entry.SetValue(value.Value.ToString("dd-MM-yyyy"));
            }
        }

        public override DateTime? DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = entry.GetValue();
            if (value is DateTime dt)
                return dt;
            // The string must match exactly that pattern under the invariant culture; any other
            // string, or a value that is not a string, gives null.
            if (DateTime.TryParseExact(value as string, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var date))
                return date;
            return null;
        }

        protected override void LoadProperties()
        {
            base.LoadProperties();
            // The constructor's pattern is the fallback, so layouts without Format keep the
            // default display.
            Format = GetProperty(nameof(Format), Format);
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty(nameof(Format), Format);
        }

    }

    public class DFLayoutDateTimeField : DFLayoutField<DFLayoutDateTimeFieldProperties>
    {
        public DFLayoutDateTimeField()
        {

        }
    }

    public class DFLayoutDateTimeFieldProperties : DFLayoutFieldProperties<DateTime, DateTime?>
    {
        private DateTime _default;
        [EditorSequence(-995)]
        [DateTimeEditor()]
        public override DateTime Default
        {
            get => _default;
            set
            {
                if (!Equals(_default, value))
                {
                    var before = Default;
                    _default = value;
                    var after = Default;
                    OnPropertyChanged(nameof(Default), before, after);
                }
            }
        }
        public DFLayoutDateTimeFieldProperties()
        {
            // This is the date pattern plus hours and minutes; FormatValue escapes the colon,
            // giving "{0:dd MMM yy HH\:mm}".
            Format = "dd MMM yy HH:mm";
        }

        private string _format;
        public string Format
        {
            get => _format;
            set
            {
                if (!string.Equals(_format, value, StringComparison.Ordinal))
                {
                    var before = Format;
                    _format = value;
                    var after = Format;
                    OnPropertyChanged(nameof(Format), before, after);
                }
            }
        }

        public override string FormatValue(DateTime? value)
        {
            return $"{{0{(string.IsNullOrWhiteSpace(Format) ? "" : ":" + Format.Replace(":","\\:"))}}}".Format(value);
        }

        public override DateTime GetValue(DateTime? value)
        {
            return value ?? Default;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, DateTime? value)
        {
            if (value is not null)
            {
                // Unlike the date field, the DateTime? itself is passed to storage, so the time of
                // day is kept.
                entry.SetValue(value);
            }
        }

        public override DateTime? DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = entry.GetValue();
            if (value is DateTime dt)
                return dt;
            // Strings are parsed with the current culture's rules rather than a fixed pattern;
            // unparsable text or values that are not strings give null.
            if (DateTime.TryParse(value as string, out var date))
                return date;
            return null;
        }

        protected override void LoadProperties()
        {
            base.LoadProperties();
            Format = GetProperty(nameof(Format), Format);
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty(nameof(Format), Format);
        }

    }
}
