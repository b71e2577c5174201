/*
 * Describes a colour-valued layout field whose values are plain strings chosen through a colour
 * editor. Values pass to and from storage unchanged, and a missing value falls back to Default.
 */
using System;

namespace ObmeLor.Core
{
    public class DFLayoutColorFieldProperties : DFLayoutFieldProperties<string,string>
    {
        private string _default;
        [EditorSequence(-995)]
        [ColorEditor()]
        public override string Default
        {
            get => _default;
            set
            {
                // The comparison is ordinal, so a change in letter case alone, such as red to Red,
                // still counts as a change and raises a notification.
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

        public override string DeserializeValue(DFLoadStorageEntry entry)
        {
            return entry.GetValue<string>();
        }

        public override void SerializeValue(DFSaveStorageEntry entry, string value)
        {
            entry.SetValue(value);
        }

        public override string GetValue(string value)
        {
            // Only null falls back to Default; an empty string is returned as it is.
            return value ?? Default;
        }


    }
}
