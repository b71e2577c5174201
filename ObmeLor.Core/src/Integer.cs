/*
 * Defines the integer layout field and its properties. A null value shows as an empty string and
 * resolves to Default. On load, the value can come from an int, another numeric type or a numeric
 * string.
 */
using System;

namespace ObmeLor.Core
{
    [Caption("Integer")]
    public class DFLayoutIntegerField : DFLayoutField<DFLayoutIntegerFieldProperties>, IDFLayoutFormField
    {
        public DFLayoutIntegerField()
        {
        }

    }

    public class DFLayoutIntegerFieldProperties : DFLayoutFieldProperties<int, int?>
    {
        private int _default;
        [EditorSequence(-995)]
        [IntegerEditor()]
        public override int Default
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

        public override string FormatValue(int? value)
        {
            return value == null ? "" : $"{value}";
        }

        public override int GetValue(int? value)
        {
            return value ?? Default;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, int? value)
        {
            if (value is not null)
            {
                // The cast boxes the non-null value as a plain int before it is stored.
                entry.SetValue((object)value);
            }
        }

        public override int? DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = entry.GetValue();
            if (value is int iValue)
                return iValue;
            if (value is not null && CoreUtils.IsNumeric(value.GetType()))
            {
                try
                {
                    // Convert.ToInt32 rounds fractional values to the nearest even integer, so 2.5
                    // gives 2 and 3.5 gives 4. A value outside the int range throws, and the
                    // result is null.
                    return Convert.ToInt32(value);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            // int.TryParse rejects fractions, so the string "2.5" gives null.
            if (int.TryParse(value as string, out var intValue))
                return intValue;
            return null;
        }
    }
}
