/*
 * Binds a numeric form field to a DoubleBox. The box starts at the field's default value and
 * format, and every edit calls ChangeField. Values move between double and the box's decimal by
 * casting, so a double outside the decimal range throws OverflowException on the way in.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

using PRS.Avalonia.Components;

namespace PRS.Avalonia.DigitalForms
{

    class DFDoubleFieldControl : DigitalFormFieldControl<DFLayoutDoubleField, DFLayoutDoubleFieldProperties, double, double?>
    {
        
        DoubleBox Double;

        protected override Control Create()
        {
            Double = new DoubleBox
            {
                Value = (decimal?)Field.Properties.Default,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top
            };
            Double.ValueChanged += (sender, e) => ChangeField();
            Double.FormatString = Field.Properties.Format;
            return Double;
        }

        public override void SetSerializedValue(double? value)
        {
            Double.Value = (decimal?)value;
        }

        public override double? GetSerializedValue()
        {
            return (double?)Double.Value;
        }

        /// <summary>
        /// An empty box reads as 0 here, while GetSerializedValue returns null for it. IsEmpty is
        /// the check that tells the two apart.
        /// </summary>
        public override double GetValue()
        {
            return (double)(Double.Value ?? 0);
        }

        public override void SetValue(double value)
        {
            Double.Value = (decimal?)value;
        }
        
        protected override bool IsEmpty()
        {
            return Double.Value == null;
        }

        /// <summary>
        /// Only the brush is used; defaultColour is ignored.
        /// </summary>
        public override void SetBackground(IBrush brush, bool defaultColour)
        {
            Double.Background = brush;
        }

        /// <summary>
        /// Enables or disables this field control as a whole, not just the DoubleBox. GetEnabled
        /// reads the same property back.
        /// </summary>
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
