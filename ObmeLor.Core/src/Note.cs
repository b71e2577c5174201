/*
 * Defines the note layout field for free text. Its properties store the string unchanged, show
 * null as empty text and resolve null to Default. The default is edited in a text box constructed
 * with true, which sets this field apart from the plain text field.
 */
using System;

namespace ObmeLor.Core
{
    [Caption("Note")]
    public partial class DFLayoutNoteField : DFLayoutField<DFLayoutNoteFieldProperties>, IDFLayoutFormField
    {

        public DFLayoutNoteField()
        {
        }

    }

    public partial class DFLayoutNoteFieldProperties : DFLayoutFieldProperties<string, string>
    {
        private string _default;
        [EditorSequence(-996)]
        [TextBoxEditor(true)]
        public override string Default
        {
            get => _default;
            set
            {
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
            return value ?? string.Empty;
        }

        public override string GetValue(string value)
        {
            // Only null falls back to Default; an empty note stays empty.
            return value ?? Default;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, string value)
        {
            // Null is also passed to SetValue, rather than being skipped as the numeric fields do.
            entry.SetValue(value);
        }

        public override string DeserializeValue(DFLoadStorageEntry entry)
        {
            return entry.GetValue<string>();
        }
    }
}
