/*
 * Holds the measured sizes of one quote take-off line against a chosen QuoteTakeOffUnit: a unit
 * link, a quantity, length, width, height and weight, a summed Value and a size string. Every
 * property follows the same pattern. The setter returns early when the new value equals the stored
 * field. Otherwise it reads the old value through the getter, stores the new one with SetValue and
 * raises OnPropertyChanged with the old and new values. All members override ones declared by
 * Dimensions<QuoteTakeOffUnitLink, QuoteTakeOffUnit>, so this class only fixes their storage and
 * editor layout.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// The security types named here are those of QuoteTakeOffUnit, not of this class.
    /// </summary>
    [EntitySecurity(typeof(CanView<QuoteTakeOffUnit>), typeof(CanEdit<QuoteTakeOffUnit>), typeof(CanEdit<QuoteTakeOffUnit>))]
    public class QuoteTakeOffDimensions : Dimensions<QuoteTakeOffUnitLink, QuoteTakeOffUnit>
    {
        private QuoteTakeOffUnitLink _quoteTakeOffUnitLink;
        [EditorSequence(1)]
        [Caption("Sizing", IncludePath = false)]
        public override QuoteTakeOffUnitLink Unit
        {
            get { return GetValue<QuoteTakeOffUnitLink>(ref _quoteTakeOffUnitLink); }
            set
            {
                // This resolves to the static object.Equals, so assigning null over a null link
                // counts as equal and raises no event.
                if (Equals(_quoteTakeOffUnitLink, value))
                    return;
                // The old value is read before SetValue so that the change event carries the
                // previous link.
                var oldValue = Unit;
                SetValue(ref _quoteTakeOffUnitLink, value);
                OnPropertyChanged(nameof(Unit), oldValue, Unit);
            }
        }

        private double _quantity;
        /// <summary>
        /// Quantity uses NullEditor, and the editor sequence numbers here run 1 and then 3 to 8, so
        /// Quantity takes no slot among the size fields.
        /// </summary>
        [NullEditor]
        public override double Quantity
        {
            get { return GetValue<double>(ref _quantity); }
            set
            {
                if (_quantity == value)
                    return;
                var oldValue = Quantity;
                SetValue(ref _quantity, value);
                OnPropertyChanged(nameof(Quantity), oldValue, Quantity);
            }
        }

        private double _length;
        [DoubleEditor(Visible = Visible.Optional)]
        [EditorSequence(3)]
        [Caption("Length", IncludePath = false)]
        public override double Length
        {
            get { return GetValue<double>(ref _length); }
            set
            {
                if (_length == value)
                    return;
                var oldValue = Length;
                SetValue(ref _length, value);
                OnPropertyChanged(nameof(Length), oldValue, Length);
            }
        }

        private double _width;
        [DoubleEditor(Visible = Visible.Optional)]
        [EditorSequence(4)]
        [Caption("Width", IncludePath = false)]
        public override double Width
        {
            get { return GetValue<double>(ref _width); }
            set
            {
                if (_width == value)
                    return;
                var oldValue = Width;
                SetValue(ref _width, value);
                OnPropertyChanged(nameof(Width), oldValue, Width);
            }
        }

        private double _height;
        [DoubleEditor(Visible = Visible.Optional)]
        [EditorSequence(5)]
        [Caption("Height", IncludePath = false)]
        public override double Height
        {
            get { return GetValue<double>(ref _height); }
            set
            {
                if (_height == value)
                    return;
                var oldValue = Height;
                SetValue(ref _height, value);
                OnPropertyChanged(nameof(Height), oldValue, Height);
            }
        }

        private double _weight;
        [DoubleEditor(Visible = Visible.Optional)]
        [EditorSequence(6)]
        [Caption("Weight", IncludePath = false)]
        public override double Weight
        {
            get { return GetValue<double>(ref _weight); }
            set
            {
                if (_weight == value)
                    return;
                var oldValue = Weight;
                SetValue(ref _weight, value);
                OnPropertyChanged(nameof(Weight), oldValue, Weight);
            }
        }

        private double _value;
        /// <summary>
        /// Value is visible but not editable, and Summary.Sum marks it for summing across rows.
        /// </summary>
        [DoubleEditor(Visible = Visible.Default, Editable = Editable.Hidden, Summary = Summary.Sum)]
        [Caption("Value", IncludePath = false)]
        [EditorSequence(7)]
        public override double Value
        {
            get { return GetValue<double>(ref _value); }
            set
            {
                if (_value == value)
                    return;
                var oldValue = Value;
                SetValue(ref _value, value);
                OnPropertyChanged(nameof(Value), oldValue, Value);
            }
        }

        private string _unitSize;
        /// <summary>
        /// UnitSize is hidden and not editable in the editor.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        [EditorSequence(8)]
        [Caption("Size", IncludePath = false)]
        public override string UnitSize
        {
            get { return GetValue<string>(ref _unitSize); }
            set
            {
                // The comparison is ordinal, so a case change such as "10x20" to "10X20" counts as
                // a new value and raises the event.
                if (String.Equals(_unitSize, value, StringComparison.Ordinal))
                    return;
                var oldValue = UnitSize;
                SetValue(ref _unitSize, value);
                OnPropertyChanged(nameof(UnitSize), oldValue, UnitSize);
            }
        }
    }
}
