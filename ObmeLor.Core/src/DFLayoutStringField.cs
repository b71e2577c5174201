/*
 * Defines a plain string form field and its settings: a default text plus flags for wrapping and a
 * popup editor. Each setting raises a change event only when its value actually changes. The two
 * flags reach the layout's property store through LoadProperties and SaveProperties. A null value
 * falls back to Default when read and to an empty string when shown.
 */
#nullable enable
using System;
using System.ComponentModel;

namespace ObmeLor.Core
{
    [Caption("String")]
    public class DFLayoutStringField : DFLayoutField<DFLayoutStringFieldProperties>, IDFLayoutFormField
    {
        
    }
    
    public class DFLayoutStringFieldProperties : DFLayoutFieldProperties<string, string>
    {
        private string _default;
        private bool _textWrapping;
        private bool _popupEditor;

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

        [EditorSequence(3)]
        [CheckBoxEditor(Caption = "Allow Wrap?")]
        public bool TextWrapping
        {
            get => _textWrapping;
            set
            {
                if (_textWrapping == value) return;
                var oldValue = TextWrapping;
                _textWrapping = value;
                var newValue = TextWrapping;
                OnPropertyChanged(nameof(TextWrapping), oldValue, newValue);
            }
        }
        
        [EditorSequence(4)]
        [CheckBoxEditor(Caption = "Popup Editor?")]
        public bool PopupEditor
        {
            get => _popupEditor;
            set
            {
                if (_popupEditor == value) return;
                var oldValue = PopupEditor;
                _popupEditor = value;
                var newValue = PopupEditor;
                OnPropertyChanged(nameof(PopupEditor), oldValue, newValue);
            }
        }

        public override string DeserializeValue(DFLoadStorageEntry entry)
        {
            // A missing key gives null here, which GetValue below replaces with Default.
            return entry.GetValue<string?>();
        }

        public override void SerializeValue(DFSaveStorageEntry entry, string value)
        {
            entry.SetValue(value);
        }

        public override string GetValue(string? value) => value ?? Default;

        /// <summary>
        /// A null value shows as empty text, not as the Default that GetValue would return.
        /// </summary>
        public override string FormatValue(string? value) => value ?? string.Empty;

        protected override void LoadProperties()
        {
            base.LoadProperties();
            // Keys absent from the stored properties fall back to false, matching the flags'
            // initial values.
            PopupEditor = GetProperty("PopupEditor", false);
            TextWrapping = GetProperty("TextWrapping", false);
        }
        
        protected override void SaveProperties()
        {
            base.SaveProperties();
            // These key strings match the ones read in LoadProperties, so saved flags load back
            // under the same names.
            SetProperty("PopupEditor", PopupEditor);
            SetProperty("TextWrapping", TextWrapping);
        }
    }
}
