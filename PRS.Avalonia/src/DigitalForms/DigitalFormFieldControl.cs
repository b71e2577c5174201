/*
 * Base class for form field controls. It ties a layout field definition to a typed value TValue
 * and a stored form TSerialized. Subclasses build the control and provide the typed and serialized
 * getters and setters, emptiness, background and enabled state. From these, the base builds the
 * storage round trip through the field's properties, required-field validation, change
 * notification and the untyped IDigitalFormField members. Field is simply an alias for the
 * inherited Control property.
 */
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Core;
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Media;

namespace PRS.Avalonia.DigitalForms
{
    internal abstract class DigitalFormFieldControl<TField, TProperties, TValue, TSerialized> : DigitalFormControl<TField>, IDigitalFormField
        where TField : DFLayoutField<TProperties>
        where TProperties : DFLayoutFieldProperties<TValue, TSerialized>, new()
    {
        protected abstract bool IsEmpty();

        public abstract TSerialized GetSerializedValue();

        public abstract void SetSerializedValue(TSerialized value);

        public event FieldChangedEvent FieldChangedEvent;

        public TField Field { get => Control; set => Control = value; }

        public virtual void Serialize( DFSaveStorageEntry storage )
        {
            // The field's properties object writes the subclass's serialized value to storage;
            // Deserialize does the reverse through the same properties object.
            Field.Properties.SerializeValue(storage, GetSerializedValue());
        }

        public void Deserialize( DFLoadStorageEntry storage )
        {
            SetSerializedValue(Field.Properties.DeserializeValue(storage));
        }

        protected void ChangeField()
        {
            FieldChangedEvent?.Invoke();
        }

        /// <summary>
        /// Fails only when the field is required and empty; message is non-null exactly when this
        /// returns false.
        /// </summary>
        public virtual bool Validate([NotNullWhen(false)] out string? message)
        {
            if (Field.Properties.Required && IsEmpty())
            {
                message = $"Field [{Field.Name}] is required!";
                return false;
            }
            message = null;
            return true;
        }

        protected override void AfterSetControl(TField control)
        {
            base.AfterSetControl(control);
            // The && binds tighter than the ||, so the control is disabled when an expression is
            // set, or when a property is bound and ReadOnlyProperty is true. For example, no
            // expression, Property "X" and ReadOnlyProperty false leave it enabled.
            if (!String.IsNullOrWhiteSpace(control.Properties.Expression) ||
                !String.IsNullOrWhiteSpace(control.Properties.Property) &&
                control.Properties.ReadOnlyProperty)
                SetEnabled(false);
        }

        public abstract TValue GetValue();
        
        public abstract void SetValue(TValue value);
        
        public virtual object GetEntityValue()
        {
            return GetValue();
        }

        public virtual object GetData(string dataField)
        {
            return null;
        }

        object IDigitalFormField.GetValue()
        {
            return GetValue();
        }

        void IDigitalFormField.SetValue(object value)
        {
            // Null becomes default(TValue), which is zero for TimeSpan and null for string; any
            // other value is cast directly, so a value of the wrong type throws
            // InvalidCastException.
            SetValue(value == null ? default : (TValue)value);
        }

        public abstract void SetBackground(IBrush brush, bool defaultColour);
        public abstract void SetEnabled(bool enabled);
        public abstract bool GetEnabled();
    }
}
