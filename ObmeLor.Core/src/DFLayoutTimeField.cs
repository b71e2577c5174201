using System;
using System.Globalization;

namespace ObmeLor.Core
{
    [Caption("Time")]
    public class DFLayoutTimeField : DFLayoutField<DFLayoutTimeFieldProperties>, IDFLayoutFormField
    {
        
    }
    
    public class DFLayoutTimeFieldProperties : DFLayoutFieldProperties<TimeSpan, TimeSpan?>
    {
        private TimeSpan _default;

        [EditorSequence(-995)]
        [TimeOfDayEditor]
        public override TimeSpan Default
        {
            get => _default;
            set
            {
                if (TimeSpan.Equals(_default, value)) return;
                var oldValue = Default;
                _default = value;
                var newValue = Default;
                OnPropertyChanged(nameof(Default), oldValue, newValue);
            }
        }
        
        private string _format;

        public DFLayoutTimeFieldProperties()
        {
            Format = "hh:mm";
        }
        
        public string Format
        {
            get => _format;
            set
            {
                if (string.Equals(_format, value, StringComparison.Ordinal)) return;
                var oldValue = Format;
                _format = value;
                var newValue = Format;
                OnPropertyChanged(nameof(Format), oldValue, newValue);
            }
        }

        public override string FormatValue(TimeSpan? value)
        {
            var time = value.GetValueOrDefault();
            if (!string.IsNullOrWhiteSpace(Format) && !string.Equals(Format, "hh:mm"))
            {
                return string.Format($"{{0:{Format.Replace(":", "\\:")}}}", time);
            }
            var hours = Math.Truncate(time.TotalHours);
            return $"{hours:#00}:{time.Minutes:D2}";
        }
        
        public override void SerializeValue(DFSaveStorageEntry entry, TimeSpan? value)
        {
            if (value.HasValue)
                entry.SetValue(value.Value.ToString("c"));
        }
        
        public override TimeSpan? DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = entry.GetValue();
            if (value is TimeSpan ts)
            {
                return ts;
            }
            
            if (TimeSpan.TryParseExact(value as string, "c", CultureInfo.InvariantCulture, TimeSpanStyles.None, out ts))
            {
                return ts;
            }
            
            return null;
        }
        
        public override TimeSpan GetValue(TimeSpan? value)
        {
            return value ?? Default;
        }
        
        protected override void LoadProperties()
        {
            base.LoadProperties();
            Format = GetProperty("Format", "hh:mm");
        }
        
        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty("Format", Format);
        }
    }
}
