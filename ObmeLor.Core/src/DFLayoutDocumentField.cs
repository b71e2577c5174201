/*
 * Defines a layout field that refers to a document by Guid and carries a FileMask setting
 * alongside the inherited properties. The display text only says whether a document is attached,
 * and a missing value resolves to Default. FileMask is saved and loaded after the base properties,
 * and loading keeps the current mask when nothing is stored.
 */
using System;

namespace ObmeLor.Core
{
    public class DFLayoutDocumentField : DFLayoutField<DFLayoutDocumentFieldProperties>
    {

        public DFLayoutDocumentField()
        { }

    }

    public class DFLayoutDocumentFieldProperties : DFLayoutFieldProperties<Guid,Guid?>
    {
        private Guid _default;
        [EditorSequence(-995)]
        [NullEditor]
        public override Guid Default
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

        private string _fileMask;
        public string FileMask
        {
            get => _fileMask;
            set
            {
                if (!string.Equals(_fileMask, value, StringComparison.Ordinal))
                {
                    var before = FileMask;
                    _fileMask = value;
                    var after = FileMask;
                    OnPropertyChanged(nameof(FileMask), before, after);
                }
            }
        }

        public override string FormatValue(Guid? value)
        {
            // Null and Guid.Empty both count as no document and give an empty string; any other
            // Guid shows "Yes".
            return value.HasValue && value != Guid.Empty ? "Yes" : "";
        }

        public override Guid? DeserializeValue(DFLoadStorageEntry entry)
        {
            return entry.GetValue<Guid?>();
        }

        public override void SerializeValue(DFSaveStorageEntry entry, Guid? value)
        {
            entry.SetValue(value);
        }

        public override Guid GetValue(Guid? value)
        {
            return value ?? Default;
        }

        protected override void LoadProperties()
        {
            base.LoadProperties();
            // The current FileMask is the fallback, so a stored layout without this key leaves the
            // mask as it was.
            FileMask = GetProperty(nameof(FileMask), FileMask);
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty(nameof(FileMask), FileMask);
        }

    }
}
