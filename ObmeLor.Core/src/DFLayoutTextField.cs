/*
 * Defines a text field whose value is a string, with a Default that raises change events only on
 * ordinal text changes. Stored entries load as text, and a missing or null entry becomes an empty
 * string.
 */
using System;

namespace ObmeLor.Core
{
    public class DFLayoutTextField : DFLayoutField<DFLayoutTextFieldProperties>
    {
        
    }
    
    public class DFLayoutTextFieldProperties : DFLayoutFieldProperties<string, string>
    {
        private string _default;

        [EditorSequence(-995)]
        [TextBoxEditor]
        public override string Default
        {
            get => _default;
            set
            {
                if (string.Equals(_default, value, StringComparison.Ordinal)) return;
                var oldValue = Default;
                _default = value;
                var newValue = Default;
                OnPropertyChanged(nameof(Default), oldValue, newValue);
            }
        }

        public override string FormatValue(string value) => value;

        public override string DeserializeValue(DFLoadStorageEntry entry)
        {
            // Because loading already turns null into "", GetValue passes values through unchanged
            // and never substitutes Default.
            return entry.GetValue<string?>() ?? string.Empty;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, string value)
        {
            entry.SetValue(value);
        }

        public override string GetValue(string? value) => value;
    }
}
