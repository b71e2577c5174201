/*
 * Defines a video form field whose value is a DFLayoutEmbeddedMediaValue. Saving writes the media
 * ID under the field code and the thumbnail as a blob under Code.Thumbnail, and loading rebuilds
 * the value from those entries. The library, maximum length and quality settings raise change
 * events and travel through the layout's property store in LoadProperties and SaveProperties. For
 * display the field yields three entries in matching order: the result of
 * DigitalFormDocumentFactory.LoadDocument for the ID, the ID itself and the thumbnail.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Core
{
    [Caption("Video")]
    public class DFLayoutVideoField : DFLayoutField<DFLayoutVideoFieldProperties>, IDFLayoutFormField
    {
        
    }

    public class DFLayoutVideoFieldProperties : DFLayoutFieldProperties<byte[], DFLayoutEmbeddedMediaValue>
    {
        [EditorSequence(-995)]
        [NullEditor]
        public override byte[] Default
        {
            get => _default;
            set
            {
                // object.Equals on arrays compares references, so a new array holding the same
                // bytes still counts as a change.
                if (object.Equals(_default, value)) return;
                var oldValue = Default;
                _default = value;
                var newValue = Default;
                OnPropertyChanged(nameof(Default), oldValue, newValue);
            }
        }

        private byte[] _default = Array.Empty<byte>();
        
        private bool _disableLibrary;
        
        [CheckBoxEditor]
        [EditorSequence(100)]
        public bool DisableLibrary
        {
            get => _disableLibrary;
            set
            {
                if(_disableLibrary == value) return;
                var oldValue = DisableLibrary;
                _disableLibrary = value;
                var newValue = DisableLibrary;
                OnPropertyChanged(nameof(DisableLibrary), oldValue, newValue);
            }
        }
        
        private int _maximumPictureSize;
        /// <summary>
        /// Maximum length of video (seconds)
        /// </summary>
        [Comment("Maximum video length (sec)")]
        [IntegerEditor]
        [EditorSequence(101)]
        public int MaximumVideoLength
        {
            // The backing field is _maximumPictureSize and holds the length in seconds;
            // LoadProperties uses 0 when no value is stored.
            get => _maximumPictureSize;
            set
            {
                if(_maximumPictureSize == value) return;
                var oldValue = MaximumVideoLength;
                _maximumPictureSize = value;
                var newValue = MaximumVideoLength;
                OnPropertyChanged(nameof(MaximumVideoLength), oldValue, newValue);
            }
        }
        
        public enum VideoQuality
        {
            /// <summary>
            /// Quality is saved with SetProperty and read back with Default as the fallback, so
            /// Default (0) is also what a layout without a stored quality gets.
            /// </summary>
            Default = 0,
            Low = 1,
            Medium = 2,
            High = 3
        }
        
        private VideoQuality _quality;
        
        [EnumLookupEditor(typeof(VideoQuality))]
        [EditorSequence(102)]
        public VideoQuality Quality
        {
            get => _quality;
            set
            {
                if(_quality == value) return;
                var oldValue = Quality;
                _quality = value;
                var newValue = Quality;
                OnPropertyChanged(nameof(Quality), oldValue, newValue);
            }
        }

        
        public override string FormatValue(DFLayoutEmbeddedMediaValue value)
        {
            // Only the ID is checked, so a value loaded from a raw base64 string has Guid.Empty as
            // its ID and shows empty even though it carries Data.
            return value.ID != Guid.Empty ? "Yes" : "";
        }

        public override DFLayoutEmbeddedMediaValue DeserializeValue(DFLoadStorageEntry entry)
        {
            DFLayoutEmbeddedMediaValue value = new DFLayoutEmbeddedMediaValue();
            value.Deserialize(entry);
            return value;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, DFLayoutEmbeddedMediaValue value)
        {
            value.Serialize(entry);
        }

        /// <summary>
        /// Data is set only when Deserialize met a base64 string; values loaded from a GUID or from
        /// an ID-and-thumbnail entry return Default instead.
        /// </summary>
        public override byte[] GetValue(DFLayoutEmbeddedMediaValue value) => value.Data ?? Default;

        public override IEnumerable<CoreColumn> GetDisplayColumns()
        {
            // The column names match the keys yielded by GetDisplayValues one for one.
            yield return new CoreColumn { ColumnName = Code, DataType = typeof(byte[])};
            yield return new CoreColumn { ColumnName = Code + ".ID", DataType = typeof(Guid)};
            yield return new CoreColumn { ColumnName = Code + ".Thumbnail", DataType = typeof(byte[])};
        }

        public override IEnumerable<KeyValuePair<string, object?>> GetDisplayValues(DFLayoutEmbeddedMediaValue value)
        {
            yield return new KeyValuePair<string, object?>(Code, DigitalFormDocumentFactory.LoadDocument(value.ID));
            yield return new KeyValuePair<string, object?>(Code + ".ID", value.ID);
            yield return new KeyValuePair<string, object?>(Code + ".Thumbnail", value.Thumbnail);
        }

        protected override void LoadProperties()
        {
            base.LoadProperties();
            DisableLibrary = GetProperty("DisableLibrary", false);
            // Missing keys fall back to false, 0 and VideoQuality.Default, the same values the
            // backing fields start with.
            MaximumVideoLength = GetProperty("MaximumVideoLength", 0);
            Quality = GetProperty("Quality", VideoQuality.Default);
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty("DisableLibrary", DisableLibrary);
            SetProperty("MaximumVideoLength", MaximumVideoLength);
            SetProperty("Quality", Quality);
        }
    }
}
