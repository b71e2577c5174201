/*
 * Defines the text layout field, captioned Text, whose properties pass string values to and from
 * storage unchanged.
 */
using System;

namespace ObmeLor.Core
{
    [Caption("Text")]
    public class DFLayoutStringField : DFLayoutField<DFLayoutStringFieldProperties>, IDFLayoutFormField
    {
        public DFLayoutStringField()
        {
        }

    }

    public class DFLayoutStringFieldProperties : DFLayoutFieldProperties<string,string>
    {
        private string _default;
        [EditorSequence(-996)]
        [TextBoxEditor()]
        public override string Default
        {
            get => _default;
            set
            {
                // The comparison is ordinal, so an edit that changes only letter case still counts
                // as a change.
                if (!string.Equals(_default, value, StringComparison.Ordinal))
                {
                    var before = Default;
                    _default = value;
                    var after = Default;
                    OnPropertyChanged(nameof(Default), before, after);
                }
            }
        }

        public override string FormatValue(string value)
        {
            // Display and resolution treat null differently: display gives an empty string, while
            // GetValue below gives Default.
            return value ?? string.Empty;
        }

        public override string GetValue(string value)
        {
            return value ?? Default;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, string value)
        {
            // Null is also handed to SetValue, rather than being skipped as the numeric fields do.
            entry.SetValue(value);
        }

        public override string DeserializeValue(DFLoadStorageEntry entry)
        {
            return entry.GetValue<string>();
        }
    }
}
