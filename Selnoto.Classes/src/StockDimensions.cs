/*
 * Defines a stock dimension record made of a unit link, pack quantity, length, width, height,
 * weight, a value and a size text, each held in a private backing field and exposed through an
 * overriding property. Every getter reads through the base GetValue call with its field passed by
 * ref. Every setter keeps one order: return early if the field already equals the new value, read
 * the old value through the getter, store with SetValue, then raise OnPropertyChanged with the old
 * and new values. Attributes supply captions, editor order 2 to 8 and required-column marks.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing uses the CanView rule, while both editing and deleting are tied to the CanEdit type
    /// for ProductDimensionUnit.
    /// </summary>
    [EntitySecurity(CanEdit = typeof(CanEdit<ProductDimensionUnit>),
                    CanView = typeof(CanView<ProductDimensionUnit>),
                    CanDelete = typeof(CanEdit<ProductDimensionUnit>))]
    public class StockDimensions: Dimensions<ProductDimensionUnitLink, ProductDimensionUnit>
    {
        /// <summary>
        /// These backing fields are passed by ref to GetValue and SetValue. The setters compare
        /// against the fields directly, not through the getters.
        /// </summary>
        private ProductDimensionUnitLink fUnit;
        private double fQuantity;
        private double fLength;
        private double fWidth;
        private double fHeight;
        private double fWeight;
        private double fValue;
        private string fUnitSize;

        #region Properties
        [RequiredColumn]
        public override ProductDimensionUnitLink Unit
        {
            get { return GetValue<ProductDimensionUnitLink>(typeof(ProductDimensionUnitLink), ref fUnit, "Unit"); }
            set
            {
                // Object.Equals returns true when both sides are null, so assigning null to an
                // empty unit stores nothing and raises no notification.
                if (Object.Equals(fUnit, value)) return;
                // The old value is read before SetValue runs, so the notification carries the
                // value as it stood before the assignment.
                Object x = Unit;
                SetValue<ProductDimensionUnitLink>(typeof(ProductDimensionUnitLink), ref fUnit, "Unit", value);
                OnPropertyChanged("Unit", x, Unit);
            }
        }

        [DoubleEditor, Caption("Pack Qty", IncludePath = false), EditorSequence(2), RequiredColumn]
        public override double Quantity
        {
            get { return GetValue<double>(typeof(double), ref fQuantity, "Quantity"); }
            set
            {
                // The double comparison is exact, so changing 2.0 to 2.0000001 counts as a change.
                // A NaN field never equals anything, so assigning NaN always stores and notifies
                // again.
                if (fQuantity == value) return;
                Object x = Quantity;
                SetValue<double>(typeof(double), ref fQuantity, "Quantity", value);
                OnPropertyChanged("Quantity", x, Quantity);
            }
        }

        [DoubleEditor, Caption("Length", IncludePath = false), EditorSequence(3), RequiredColumn]
        public override double Length
        {
            get { return GetValue<double>(typeof(double), ref fLength, "Length"); }
            set
            {
                if (fLength == value) return;
                Object x = Length;
                SetValue<double>(typeof(double), ref fLength, "Length", value);
                OnPropertyChanged("Length", x, Length);
            }
        }

        [DoubleEditor, Caption("Width", IncludePath = false), EditorSequence(4), RequiredColumn]
        public override double Width
        {
            get { return GetValue<double>(typeof(double), ref fWidth, "Width"); }
            set
            {
                if (fWidth == value) return;
                Object x = Width;
                SetValue<double>(typeof(double), ref fWidth, "Width", value);
                OnPropertyChanged("Width", x, Width);
            }
        }

        [DoubleEditor, Caption("Height", IncludePath = false), EditorSequence(5), RequiredColumn]
        public override double Height
        {
            get { return GetValue<double>(typeof(double), ref fHeight, "Height"); }
            set
            {
                if (fHeight == value) return;
                Object x = Height;
                SetValue<double>(typeof(double), ref fHeight, "Height", value);
                OnPropertyChanged("Height", x, Height);
            }
        }

        [DoubleEditor, Caption("Weight", IncludePath = false), EditorSequence(6), RequiredColumn]
        public override double Weight
        {
            get { return GetValue<double>(typeof(double), ref fWeight, "Weight"); }
            set
            {
                if (fWeight == value) return;
                Object x = Weight;
                SetValue<double>(typeof(double), ref fWeight, "Weight", value);
                OnPropertyChanged("Weight", x, Weight);
            }
        }

        /// <summary>
        /// Value is shown but read-only in both the editor and the summary, yet the public setter
        /// still lets code assign it.
        /// </summary>
        [DoubleEditor(
            Visible = Visible.Normal,
            Editable = Editable.ReadOnly,
            Summary = Summary.ReadOnly),
        Caption("Value", IncludePath = false), EditorSequence(7), RequiredColumn]
        public override double Value
        {
            get { return GetValue<double>(typeof(double), ref fValue, "Value"); }
            set
            {
                if (fValue == value) return;
                Object x = Value;
                SetValue<double>(typeof(double), ref fValue, "Value", value);
                OnPropertyChanged("Value", x, Value);
            }
        }

        /// <summary>
        /// The size text is always visible and read-only in the editor.
        /// </summary>
        [TextBoxEditor(
            Visible = Visible.Always,
            Editable = Editable.ReadOnly),
        EditorSequence(8), Caption("Size", IncludePath = false), RequiredColumn]
        public override string UnitSize
        {
            get { return GetValue<string>(typeof(string), ref fUnitSize, "UnitSize"); }
            set
            {
                // String.Equals is ordinal and case-sensitive, so changing "Box" to "box" raises a
                // notification, while assigning null over null does not.
                if (String.Equals(fUnitSize, value)) return;
                Object x = UnitSize;
                SetValue<string>(typeof(string), ref fUnitSize, "UnitSize", value);
                OnPropertyChanged("UnitSize", x, UnitSize);
            }
        }
        #endregion
    }
}
