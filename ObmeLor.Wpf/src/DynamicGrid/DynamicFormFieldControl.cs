/*
 * Base for form field controls that hold a typed value; subclasses supply the element and the
 * value accessors. Serialize and Deserialize pass the serialized form to and from the field's
 * properties, Validate rejects a required field that IsEmpty reports empty, and subclasses call
 * ChangeField to raise FieldChangedEvent. The untyped interface members forward to the typed
 * GetValue and SetValue.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using ObmeLor.Core;
using Syncfusion.Windows.Shared;

namespace ObmeLor.DynamicGrid;

public abstract class DynamicFormFieldControl<TField, TProperties, TValue, TSerialized> : DynamicFormControl<TField>,
    IDynamicFormFieldControl
    where TField : DFLayoutField<TProperties> where TProperties : DFLayoutFieldProperties<TValue, TSerialized>, new()
{
    protected abstract bool IsEmpty();

    public abstract TSerialized GetSerializedValue();

    public abstract void SetSerializedValue(TSerialized value);

    public abstract TValue GetValue();
    public abstract void SetValue(TValue value);

    public event FieldChangedEvent? FieldChangedEvent;

    public TField Field
    {
        get => Control;
        set => Control = value;
    }

    public void Serialize(DFSaveStorageEntry storage)
    {
        Field.Properties.SerializeValue(storage, GetSerializedValue());
    }

    public void Deserialize(DFLoadStorageEntry storage)
    {
        SetSerializedValue(Field.Properties.DeserializeValue(storage));
    }

    protected void ChangeField()
    {
        FieldChangedEvent?.Invoke();
    }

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
        // && binds tighter than ||, so the control is disabled when an expression is set, or when
        // it is bound to a property marked read-only.
        if (!string.IsNullOrWhiteSpace(control.Properties.Expression)
            || !control.Properties.Property.IsNullOrWhiteSpace() && control.Properties.ReadOnlyProperty)
        {
            IsEnabled = false;
        }
    }

    public virtual object? GetEntityValue()
    {
        return GetValue();
    }

    public virtual object? GetData(string dataField)
    {
        return null;
    }

    object? IDynamicFormFieldControl.GetValue()
    {
        return GetValue();
    }

    void IDynamicFormFieldControl.SetValue(object? value)
    {
        // Null becomes default(TValue), for example 0 for double or MinValue for DateTime. A value
        // of any other type makes the cast throw.
        SetValue(value is null ? default! : (TValue)value);
    }
}
