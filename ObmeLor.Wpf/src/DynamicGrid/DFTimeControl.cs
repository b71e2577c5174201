/*
 * Edits a TimeSpan with a DateTimeEdit that shows only the long-time pattern. It stores the time
 * as DateTime.MinValue plus the span and reads it back through TimeOfDay. A null DateTime is the
 * empty state: the serialized value is then null, while GetValue reports zero.
 */
using System;
using System.Windows;

using ObmeLor.Core;

using Syncfusion.Windows.Shared;

namespace ObmeLor.DynamicGrid
{
    
    /// <summary>
    /// Allows the user to select a time value using a date time picker. Only the time portion of 
    /// that control is displayed or editable.
    /// </summary>
    public class DFTimeControl : DynamicFormFieldControl<DFLayoutTimeField, DFLayoutTimeFieldProperties, TimeSpan, TimeSpan?>
    {
        private DateTimeEdit Time;


        protected override FrameworkElement Create()
        {
            Time = new DateTimeEdit();
            Time.DateTimeFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
            Time.Pattern = DateTimePattern.LongTime;
            // Example: a default of 13:30 becomes 0001-01-01 13:30:00 and reads back as 13:30. A
            // span of a day or more keeps only its time of day, and a negative span makes Add
            // throw.
            Time.DateTime = DateTime.MinValue.Add(Field.Properties.Default);
            Time.DateTimeChanged += (sender, e) => ChangeField();

            // Turns off changing the time with the mouse wheel.
            Time.EnableMouseWheelEdit = false;

            return Time;

        }

        public override TimeSpan? GetSerializedValue()
        {
            return Time.DateTime?.TimeOfDay;
        }

        public override void SetSerializedValue(TimeSpan? value)
        {
            Time.DateTime = value == null ? null : DateTime.MinValue.Add(value.Value);
        }


        public override TimeSpan GetValue()
        {
            // An empty picker and midnight both give TimeSpan.Zero here. Only IsEmpty tells them
            // apart.
            return Time.DateTime?.TimeOfDay ?? TimeSpan.Zero;
        }

        public override void SetValue(TimeSpan value)
        {
            Time.DateTime = DateTime.MinValue.Add(value);
        }

        protected override bool IsEmpty()
        {
            return Time.DateTime == null;
        }
    }
}
