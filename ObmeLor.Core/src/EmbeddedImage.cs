/*
 * Defines an embedded-image form field whose value is a media object holding image bytes, an ID
 * and a thumbnail. The properties class hands reading and writing of that object to the object
 * itself, reduces it to its Guid ID in GetValue, and spreads it over three display columns. It
 * also keeps two editor flags, DisableLibrary and Editable, which are saved and loaded with the
 * field's other properties.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Core
{
    [Caption("Embedded Image")]
    public class DFLayoutEmbeddedImage : DFLayoutField<DFLayoutEmbeddedImageProperties>, IDFLayoutFormField
    {
        public DFLayoutEmbeddedImage()
        {
        }

    }

    /// <summary>
    /// The stored value is a media object, but GetValue reduces it to the media's ID.
    /// </summary>
    public class DFLayoutEmbeddedImageProperties : DFLayoutFieldProperties<Guid, DFLayoutEmbeddedMediaValue>
    {
        private Guid _default;
        [EditorSequence(-995)]
        [NullEditor]
        public override Guid Default
        {
            get => _default;
            set
            {
                // Each setter here raises OnPropertyChanged only when the value actually changes,
                // passing the old and new values, so setting the same Guid twice notifies once.
                if (_default != value)
                {
                    Guid before = Default;
                    _default = value;
                    Guid after = Default;
                    OnPropertyChanged(nameof(Default), before, after);
                }
            }
        }
        private bool _disableLibrary;
        [CheckBoxEditor]
        [EditorSequence(1)]
        public bool DisableLibrary
        {
            get => _disableLibrary;
            set
            {
                if (_disableLibrary != value)
                {
                    var before = DisableLibrary;
                    _disableLibrary = value;
                    var after = DisableLibrary;
                    OnPropertyChanged(nameof(DisableLibrary), before, after);
                }
            }
        }

        /// <summary>
        /// Editable starts true and DisableLibrary starts false, so a new field is editable and
        /// keeps its library until changed.
        /// </summary>
        private bool _editable = true;
        [CheckBoxEditor]
        [EditorSequence(2)]
        public bool Editable
        {
            get => _editable;
            set
            {
                if (_editable != value)
                {
                    bool before = Editable;
                    _editable = value;
                    bool after = Editable;
                    OnPropertyChanged(nameof(Editable), before, after);
                }
            }
        }

        /// <summary>
        /// Blank when no media is set (Guid.Empty), otherwise "Yes".
        /// </summary>
        public override string FormatValue(DFLayoutEmbeddedMediaValue value)
        {
            // Only the ID is checked, so a value with an ID shows "Yes" even when it has no inline
            // Data.
            return value.ID == Guid.Empty ? "" : "Yes";
        }

        public override DFLayoutEmbeddedMediaValue DeserializeValue(DFLoadStorageEntry entry)
        {
            // A fresh media value is built and filled from the entry each time, so this method
            // returns an object rather than null.
            var media = new DFLayoutEmbeddedMediaValue();
            media.Deserialize(entry);
            return media;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, DFLayoutEmbeddedMediaValue value)
        {
            // The media value writes itself; the same type reads it back in DeserializeValue.
            value.Serialize(entry);
        }

        public override Guid GetValue(DFLayoutEmbeddedMediaValue value)
        {
            // Callers of GetValue see only the ID; the bytes and thumbnail reach consumers through
            // GetDisplayValues.
            return value.ID;
        }

        /// <summary>
        /// Three display columns per field: the image bytes under Code, plus Code.ID and
        /// Code.Thumbnail. These must match the keys yielded by GetDisplayValues.
        /// </summary>
        public override IEnumerable<CoreColumn> GetDisplayColumns()
        {
            // Names come from the field's Code, so a field coded "Photo" gives the columns Photo,
            // Photo.ID and Photo.Thumbnail.
            yield return new CoreColumn() { ColumnName = Code, DataType = typeof(byte[]) };
            yield return new CoreColumn() {ColumnName = Code + ".ID", DataType = typeof(Guid)};
            yield return new CoreColumn() { ColumnName = Code + ".Thumbnail", DataType = typeof(byte[]) };
        }

        public override IEnumerable<KeyValuePair<string, object>> GetDisplayValues(DFLayoutEmbeddedMediaValue value)
        {
            // Data held inline is used first; otherwise the bytes are loaded by ID.
            if(value.Data is {Length: > 0})
            {
                yield return new KeyValuePair<string, object>(Code, value.Data);
            }
            else
            {
                yield return new KeyValuePair<string, object>(Code, DigitalFormDocumentFactory.LoadDocument(value.ID));
            }
            // ID and thumbnail are yielded in both branches, after the image entry, in the same
            // order as the columns.
            yield return new KeyValuePair<string, object>(Code + ".ID", value.ID);
            yield return new KeyValuePair<string, object>(Code + ".Thumbnail", value.Thumbnail);
        }

        protected override void LoadProperties()
        {
            base.LoadProperties();
            // Defaults here (false, true) match the field initialisers, so a form saved without
            // these keys keeps the same behaviour.
            DisableLibrary = GetProperty(nameof(DisableLibrary), false);
            Editable = GetProperty(nameof(Editable), true);
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            // Keys are the property names, so renaming a property changes the key LoadProperties
            // looks for, and older saved forms would fall back to the defaults.
            SetProperty(nameof(DisableLibrary), DisableLibrary);
            SetProperty(nameof(Editable),Editable);
        }
    }
}
