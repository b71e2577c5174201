/*
 * Defines the time layout field. Its properties keep a TimeSpan and store it as text holding the
 * total milliseconds, or the word null when there is no value.
 */
using System;

namespace ObmeLor.Core
{
    [Caption("Time")]
    public class DFLayoutTimeField : DFLayoutField<DFLayoutTimeFieldProperties>, IDFLayoutFormField
    {
        public DFLayoutTimeField()
        {
        }

    }

    public class DFLayoutTimeFieldProperties : DFLayoutFieldProperties<TimeSpan, TimeSpan?>
    {
        private TimeSpan _default;
        [EditorSequence(-995)]
        [TimeEditor()]
        public override TimeSpan Default
        {
            get => _default;
            set
            {
                if (!Equals(_default, value))
                {
                    var before = Default;
                    _default = value;
                    var after = Default;
                    OnPropertyChanged(nameof(Default), before, after);
                }
            }
        }
        public override string FormatValue(TimeSpan? value)
        {
            // Uses TimeSpan's default text, so one and a half hours shows as "01:30:00"; null
            // shows as an empty string.
            return value?.ToString() ?? "";
        }

        public override TimeSpan GetValue(TimeSpan? value)
        {
            return value ?? Default;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, TimeSpan? value)
        {
            // For example, one and a half hours is written as "5400000".
            entry.SetValue(value is null ? "null" : value.Value.TotalMilliseconds.ToString());
        }

        public override TimeSpan? DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = entry.GetValue();
            if (value is TimeSpan ts)
                return ts;
            // A stored int is read as milliseconds, matching what SerializeValue writes.
            if (value is int i) {
                var value1 = new TimeSpan(0, 0, 0, 0, i);
                return value1;
            }

            // The text "null" gives null; a missing entry reads as "0", which yields
            // TimeSpan.Zero, and any other text is parsed as milliseconds.
            return value as string == "null" ? null : new TimeSpan(0,0,0,0,int.Parse(value as string ?? "0"));
        }
    }
}
