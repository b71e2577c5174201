/*
 * Describes a PIN entry field whose value is a string. The Default and Length settings raise
 * change events only when their values change. Length starts at 4 and is kept in the layout's
 * property store by the load and save overrides. Stored values are read back as text, with an int
 * entry turned into its digits.
 */
#nullable enable
using System;

namespace ObmeLor.Core
{
    public class DFLayoutPINFieldProperties : DFLayoutFieldProperties<string, string>
    {
        private string _default;
        
        [EditorSequence(-995)]
        [PINEditor]
        public override string Default
        {
            get => _default;
            set
            {
                // Ordinal comparison means setting the same text, or null over null, returns early
                // and raises no change event.
                if(string.Equals(_default, value, StringComparison.Ordinal)) return;
                var oldValue = Default;
                _default = value;
                var newValue = Default;
                OnPropertyChanged(nameof(Default), oldValue, newValue);
            }
        }
        
        private int _length;
        
        public int Length
        {
            get => _length;
            set
            {
                if (_length == value) return;
                var oldValue = Length;
                _length = value;
                var newValue = Length;
                OnPropertyChanged(nameof(Length), oldValue, newValue);
            }
        }

        public DFLayoutPINFieldProperties()
        {
            // Length stays 4 until LoadProperties reads a stored value, and 4 is also the fallback
            // there when none is stored.
            Length = 4;
        }
        
        public override string FormatValue(string value) => value ?? string.Empty;
        public override string DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = entry.GetValue();
            if (value is int i)
                return i.ToString();
            if(value is null)
                return null;
            return value.ToString();
        }
        
        public override string GetValue(string value) => value ?? Default;

        public override void SerializeValue(DFSaveStorageEntry entry, string value) => entry.SetValue(value);

        protected override void LoadProperties()
        {
            base.LoadProperties();
            Length = GetProperty("Length", 4);
        }
        
        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty("Length", Length);
        }
    }
}
