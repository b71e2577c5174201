/*
 * Defines the money layout field, whose properties hold decimal amounts with a decimal Default and
 * display them as a dollar amount.
 */
namespace ObmeLor.Core
{
    public partial class DFLayoutMoneyField : DFLayoutField<DFLayoutMoneyFieldProperties>, IDFLayoutFormField
    {
        public DFLayoutMoneyField()
        {
        }

    }

    public class DFLayoutMoneyFieldProperties : DFLayoutFieldProperties<decimal,decimal?>
    {
        private decimal _default;
        [EditorSequence(-995)]
        public override decimal Default
        {
            get => _default;
            set
            {
                if (_default != value)
                {
                    var before = _default;
                    _default = value;
                    var after = _default;
                    OnPropertyChanged(nameof(Default), before, after);
                }
            }
        }

        public override string FormatValue(decimal? value)
        {
            // A null value is shown as Default rather than blank; 12.5 displays as "$12.50" and 3
            // as "$3.00", with the decimal separator taken from the current culture.
            return $"${value??Default:0.00}";
        }

        public override decimal GetValue(decimal? value)
        {
            return value ?? Default;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, decimal? value)
        {
            if (value is not null)
            {
                entry.SetValue(value);
            }
        }

        public override decimal? DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = entry.GetValue();
            if (value is decimal decValue)
                return decValue;

            // Only a stored decimal or a string that decimal.TryParse accepts gives a value; any
            // other stored type gives null.
            if (decimal.TryParse(value as string, out var decimalValue))
                return decimalValue;
            return null;
        }
    }
}
