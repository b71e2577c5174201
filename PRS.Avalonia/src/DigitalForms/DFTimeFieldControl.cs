/*
 * Wraps a TimeSelectorButton as a time form field, starting from the configured default or, when
 * that default is zero, from the current time of day. Every TimeChanged event reports a field
 * change, and the value methods read or write the selector's nullable Time.
 */
using Avalonia.Controls;
using Avalonia.Media;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using System;

namespace PRS.Avalonia.DigitalForms
{
    class DFTimeFieldControl : DigitalFormFieldControl<DFLayoutTimeField, DFLayoutTimeFieldProperties, TimeSpan, TimeSpan?>
    {
        private TimeSelectorButton Time;

        protected override Control Create()
        {
            Time = new TimeSelectorButton();
            var defaultTime = Field.Properties.Default;
            // A default of 00:00 equals default(TimeSpan), so it cannot be told apart from "no
            // default" and becomes the current time.
            Time.Time = defaultTime == default ? DateTime.Now.TimeOfDay : defaultTime;
            Time.TimeChanged += (sender, e) =>
            {
                ChangeField();
            };
            return Time;
        }

        public override TimeSpan? GetSerializedValue()
        {
            return Time.Time;
        }

        public override void SetSerializedValue(TimeSpan? value)
        {
            Time.Time = value;
        }

        public override TimeSpan GetValue()
        {
            // No time maps to TimeSpan.MinValue, which IsEmpty also treats as empty, so null and
            // MinValue mean the same.
            return Time.Time ?? TimeSpan.MinValue;
        }

        public override void SetValue(TimeSpan value)
        {
            Time.Time = value;
        }

        protected override bool IsEmpty()
        {
            return Time.Time == null || Time.Time == TimeSpan.MinValue;
        }

        public override void SetBackground(IBrush? brush, bool defaultColour)
        {
            Time.Background = brush;
        }

        public override void SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
        }

        public override bool GetEnabled()
        {
            return IsEnabled;
        }

    }
}
