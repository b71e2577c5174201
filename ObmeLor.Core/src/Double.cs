/*
 * Defines the double layout field, its properties and a converter from integer field values.
 * Values are shown through a composite format built from Format and fall back to Default when
 * missing. On load, the value can come from a double, another numeric type or a numeric string.
 */
using System;

namespace ObmeLor.Core
{
    [Caption("Double")]
    public class DFLayoutDoubleField : DFLayoutField<DFLayoutDoubleFieldProperties>, IDFLayoutFormField
    {
        public DFLayoutDoubleField()
        {
        }

    }

    public class DFLayoutDoubleFieldConverters : IDFLayoutFieldConverter<DFLayoutIntegerFieldProperties, int, DFLayoutDoubleFieldProperties, double>
    {
        /// <summary>
        /// An int always fits in a double, so the implicit widening loses nothing.
        /// ConvertProperties copies no settings, so the target keeps its own Format and Default.
        /// </summary>
        public double Convert(DFLayoutIntegerFieldProperties properties, int value, DFLayoutDoubleFieldProperties toProperties)
        {
            return value;
        }

        public void ConvertProperties(DFLayoutIntegerFieldProperties properties, DFLayoutDoubleFieldProperties toProperties)
        {
        }
    }

    public class DFLayoutDoubleFieldProperties : DFLayoutFieldProperties<double, double?>
    {

        private double _default;
        [EditorSequence(-995)]
        [DoubleEditor()]
        public override double Default
        {
            get => _default;
            set
            {
                if (_default != value)
                {
                    var before = Default;
                    _default = value;
                    var after = Default;
                    OnPropertyChanged(nameof(Default), before, after);
                }
            }
        }
        public DFLayoutDoubleFieldProperties()
        {
            // F2 shows two decimal places, so 3.14159 displays as 3.14 and 2 as 2.00.
            Format = "F2";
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

        public override string FormatValue(double? value)
        {
            // Unlike the date fields, no colons are escaped here; a blank Format gives "{0}".
            return $"{{0{(string.IsNullOrWhiteSpace(Format) ? "" : ":" + Format)}}}".Format(value);
        }

        public override double GetValue(double? value)
        {
            return value ?? Default;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, double? value)
        {
            if (value is not null)
            {
                entry.SetValue(value);
            }
        }

        public override double? DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = entry.GetValue();
            if (value is double dbl)
                return dbl;
            if (value is not null && CoreUtils.IsNumeric(value.GetType()))
            {
                try
                {
                    return Convert.ToDouble(value);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            // Strings are parsed with the current culture, so the decimal separator follows the
            // machine's settings; anything else gives null.
            if (double.TryParse(value as string, out var doubleValue))
                return doubleValue;
            return null;
        }

        protected override void LoadProperties()
        {
            base.LoadProperties();
            // The F2 default is kept when no Format is stored.
            Format = GetProperty(nameof(Format), Format);
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty(nameof(Format), Format);
        }

    }
}
