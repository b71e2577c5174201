/*
 * Defines a signature field whose value is raw bytes, read and written straight through the
 * storage entry. A present value shows as "Yes", and an absent one reads as an empty array.
 */
#nullable enable
using System;

namespace ObmeLor.Core
{
    [Caption("Signature")]
    public class DFLayoutSignaturePad : DFLayoutField<DFLayoutSignaturePadProperties>, IDFLayoutFormField
    {
        
    }

    public class DFLayoutSignaturePadProperties : DFLayoutFieldProperties<byte[], byte[]>
    {
        [EditorSequence(-995)]
        [NullEditor]
        public override byte[] Default
        {
            get => _default;
            set
            {
                // For arrays, object.Equals compares references, so assigning a different array
                // with the same bytes still raises a change event.
                if (object.Equals(_default, value)) return;
                var oldValue = Default;
                _default = value;
                var newValue = Default;
                OnPropertyChanged(nameof(Default), oldValue, newValue);
            }
        }

        private byte[] _default = Array.Empty<byte>();

        public override string FormatValue(byte[]? value)
        {
            // An empty but non-null array still shows "Yes"; only null shows nothing.
            return value is null ? "" : "Yes";
        }
        
        public override byte[] GetValue(byte[]? value) => value ?? Array.Empty<byte>();

        public override byte[]? DeserializeValue(DFLoadStorageEntry entry)
        {
            return entry.GetValue<byte[]?>();
        }
            
        public override void SerializeValue(DFSaveStorageEntry entry, byte[]? value)
        {
            entry.SetValue(value);
        }
    }
}
