/*
 * Defines a URL field whose value is a plain string, stored and loaded directly, with a Default
 * that raises change events only on ordinal text changes.
 */
using System;

namespace ObmeLor.Core
{
    public class DFLayoutURLField : DFLayoutField<DFLayoutURLFieldProperties>
    {
        
    }

    public class DFLayoutURLFieldProperties : DFLayoutFieldProperties<string, string>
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
        
        public override string FormatValue(string value) => value ?? string.Empty;
        
        public override string DeserializeValue(DFLoadStorageEntry entry)
        {
            // A missing key gives null, which both FormatValue and GetValue map to an empty
            // string.
            return entry.GetValue<string>();
        }
        
        public override void SerializeValue(DFSaveStorageEntry entry, string value) => entry.SetValue(value);

        /// <summary>
        /// Here a null value reads as an empty string rather than as Default.
        /// </summary>
        public override string GetValue(string? value) => value ?? string.Empty;
    }
}
