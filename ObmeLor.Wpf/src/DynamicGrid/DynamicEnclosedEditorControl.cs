using System.Collections.Generic;
using System.Linq;
using System.Windows;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// An editor control for a column that holds an enclosed TEntity (such as an Address): each
/// property of it is a child value, reported under "Column.Property".
/// </summary>
public abstract class DynamicEnclosedEditorControl<TEntity, TEditor> : BaseDynamicEditorControl<TEditor>
    where TEditor : IBaseEditor
{
    public override bool Changed { get; set; }

    /// <summary>
    /// Values for other columns that the control sets, keyed by their column names.
    /// </summary>
    protected Dictionary<string, object?> OtherValues { get; } = new();

    protected abstract IEnumerable<KeyValuePair<string, object?>> GetChildValues();

    protected abstract object? GetChildValue(string property);

    protected abstract void SetChildValue(string property, object? value);

    public override event EditorControlValueChangedHandler? OnEditorValueChanged;

    /// <summary>
    /// Reports one child value as an edit, unless the host is still loading values.
    /// </summary>
    protected void CheckChanged(string property)
    {
        if (!Loaded)
            return;
        Changed = true;
        OnEditorValueChanged?.Invoke(this, new Dictionary<string, object?>(OtherValues) { [$"{ColumnName}.{property}"] = GetChildValue(property) });
    }

    /// <summary>
    /// Reports every child value as an edit.
    /// </summary>
    protected void CheckChanged()
    {
        if (!Loaded)
            return;
        Changed = true;
        OnEditorValueChanged?.Invoke(this, GetValues());
    }

    public override object? GetValue(string property)
    {
        return property.StartsWith(ColumnName + ".") ? GetChildValue(property[(ColumnName.Length + 1)..]) : null;
    }

    public override Dictionary<string, object?> GetValues()
    {
        var values = GetChildValues().ToDictionary(x => $"{ColumnName}.{x.Key}", x => x.Value);
        foreach (var (key, value) in OtherValues)
            values[key] = value;
        return values;
    }

    /// <summary>
    /// The column itself takes the whole TEntity, each child from its property; "Column.Property"
    /// takes one child.
    /// </summary>
    public override void SetValue(string property, object? value)
    {
        if (string.Equals(property, ColumnName))
        {
            if (value is TEntity entity)
                foreach (var key in GetChildValues().Select(x => x.Key).ToArray())
                    SetChildValue(key, CoreUtils.GetPropertyValue(entity, key));
        }
        else if (property.StartsWith(ColumnName + "."))
            SetChildValue(property[(ColumnName.Length + 1)..], value);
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
