using System.Collections.Generic;
using System.Windows;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// An editor control for one column holding a TValue. Subclasses read and write their control
/// through RetrieveValue and UpdateValue and call CheckChanged when the user edits it; values of
/// other columns that the control sets (a lookup's code or description) go in OtherValues.
/// </summary>
public abstract class DynamicEditorControl<TValue, TEditor> : BaseDynamicEditorControl<TEditor>, IDynamicEditorControl<TValue>
    where TEditor : IBaseEditor
{
    public override bool Changed { get; set; }

    /// <summary>
    /// Values for other columns, keyed by their column names.
    /// </summary>
    protected Dictionary<string, object?> OtherValues { get; } = new();

    public TValue Value
    {
        get => RetrieveValue();
        set
        {
            UpdateValue(value);
            UpdateInformation();
        }
    }

    protected abstract TValue RetrieveValue();

    protected abstract void UpdateValue(TValue value);

    /// <summary>
    /// Reports the current values as an edit, unless the host is still loading them.
    /// </summary>
    protected void CheckChanged()
    {
        if (!Loaded)
            return;
        Changed = true;
        UpdateInformation();
        OnEditorValueChanged?.Invoke(this, GetValues());
    }

    public override event EditorControlValueChangedHandler? OnEditorValueChanged;

    public override object? GetValue(string property)
    {
        if (string.Equals(property, ColumnName))
            return Value;
        return OtherValues.TryGetValue(property, out var value) ? value : null;
    }

    public override Dictionary<string, object?> GetValues()
    {
        var values = new Dictionary<string, object?> { { ColumnName, Value } };
        foreach (var (key, value) in OtherValues)
            values[key] = value;
        return values;
    }

    public override void SetValue(string property, object? value)
    {
        if (string.Equals(property, ColumnName))
            Value = value is TValue typed ? typed : value.ChangeType<TValue>()!;
        else
            OtherValues[property] = value;
        base.SetValue(property, value);
    }

    public override void SetEnabled(bool enabled)
    {
        if (Content is UIElement element)
            element.IsEnabled = enabled;
    }

    public override void SetVisible(bool visible)
    {
        Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }
}
