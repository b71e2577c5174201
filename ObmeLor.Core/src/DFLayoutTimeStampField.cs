/*
 * Defines a timestamp field whose value is a DateTime, with a Default that raises change events.
 * The stored form is nullable: it is written only when present and read back either as a stored
 * DateTime or by parsing a string. GetValue fills a missing value with Default.
 */
using System;

namespace ObmeLor.Core
{
    public class DFLayoutTimeStampField : DFLayoutField<DFLayoutTimeStampFieldProperties>
    {
        
    }
    
    public class DFLayoutTimeStampFieldProperties : DFLayoutFieldProperties<DateTime, DateTime?>
    {
        private DateTime _default;

        [EditorSequence(-995)]
        [TimestampEditor]
        public override DateTime Default
        {
            get => _default;
            set
            {
                if (DateTime.Equals(_default, value)) return;
                var oldValue = Default;
                _default = value;
                var newValue = Default;
                OnPropertyChanged(nameof(Default), oldValue, newValue);
            }
        }

        /// <summary>
        /// Shows day, month, two-digit year, then hours and minutes; for 14:05 on 3 Mar 2024 the
        /// text is "03 Mar 24 14:05". A null value gives an empty string.
        /// </summary>
        public override string FormatValue(DateTime? value) => string.Format("{0:dd MMM yy HH:mm}", value); 

        public override void SerializeValue(DFSaveStorageEntry entry, DateTime? value)
        {
            // A null value writes nothing, so the key stays absent and a later load returns null.
            if (value.HasValue)
                entry.SetValue(value);
        }

        public override DateTime? DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = entry.GetValue();
            if (value is DateTime ts)
            {
                return ts;
            }
            
            // This TryParse overload uses the current culture; a null, non-string or unparsable
            // entry falls through to null.
            if (DateTime.TryParse(value as string, out ts))
            {
                return ts;
            }
            
            return null;
        }
        
        public override DateTime GetValue(DateTime? value)
        {
            return value ?? Default;
        }
    }
}
