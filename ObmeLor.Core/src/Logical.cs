/*
 * Defines the yes/no layout field and its properties. The value is a nullable bool that resolves
 * to Default when missing.
 */
namespace ObmeLor.Core
{
    [Caption("Logical")]
    public class DFLayoutLogicalField : DFLayoutField<DFLayoutLogicalFieldProperties>, IDFLayoutFormField
    {

        public DFLayoutLogicalField()
        {
        }


    }

    public class DFLayoutLogicalFieldProperties : DFLayoutFieldProperties<bool, bool?>
    {
        private bool _default;
        [EditorSequence(-995)]
        [CheckBoxEditor()]
        public override bool Default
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

        public override string FormatValue(bool? value)
        {
            // Interpolation gives "True" or "False", and an empty string for null.
            return $"{value}";
        }

        public override bool GetValue(bool? value)
        {
            return value ?? Default;
        }


        public override void SerializeValue(DFSaveStorageEntry entry, bool? value)
        {
            if (value is not null)
            {
                // A null value makes no SetValue call at all.
                entry.SetValue(value);
            }
        }

        public override bool? DeserializeValue(DFLoadStorageEntry entry)
        {
            // Converting whatever is stored is left to the entry's generic GetValue, unlike the
            // numeric fields, which inspect the raw value themselves.
            return entry.GetValue<bool?>();
        }

    }
}
