/*
 * Lookup field for a digital form. A button opens a selection popup over rows of the entity type
 * named by LookupType, and the chosen row is kept in _value as its ID, display text and column
 * values. The button caption shows that text, and each change is reported through ChangeField.
 * SetValue and SetSerializedValue take only an ID and re-query the row through DoLookup. GetData
 * reads single columns from the values stored when the row was selected or looked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Clients;
using ObmeLor.Core;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.DigitalForms;

internal partial class DFLookupFieldControl : DigitalFormFieldControl<
    DFLayoutLookupField, 
    DFLayoutLookupFieldProperties, 
    Guid, 
    DFLayoutLookupValue>
{
    private Button Button;
    /// <summary>
    /// Null until a row is chosen or found. Choosing the (None) entry leaves it set, with ID
    /// Guid.Empty.
    /// </summary>
    private DFLayoutLookupValue? _value;

    protected override Control Create()
    {
        Button = new();
        Button.Classes.Add("Standard");
        Button.Content = "Select Value";
        Button.Command = ClickedCommand;

        return Button;
    }

    [RelayCommand]
    private async Task Clicked()
    {
        if (!CoreUtils.TryGetEntity(Field.Properties.LookupType, out var valueType))
            return;

        var filter = GetLookupFilter();

        // Both sets are queried. Besides the editor-visible columns, ID, the additional properties
        // and Property are fetched, so their values end up in _value.Values for GetData.
        var visibleColumns = Columns.None(valueType);
        var hiddenColumns = Columns.None(valueType) 
            .Add("ID");

        foreach (var column in LookupFactory.DefineColumns(valueType))
        {
            if (column.PropertyDefinition.Editor.Visible != Visible.None)            
                visibleColumns.Add(column);            
            else
                hiddenColumns.Add(column);
        }
        
        foreach (var column in Field.Properties.AdditionalPropertiesList)
            hiddenColumns.Add(column);
        
        hiddenColumns.Add(Field.Properties.Property);
        
        var sort = LookupFactory.DefineSort(valueType);

        // Rebuilds the column list and re-queries on each refresh. Results are keyed by ID, with a
        // leading (None) entry under Guid.Empty built from a blank new row. A later row with the
        // same key replaces the earlier entry.
        var datasource = (SelectionViewRefreshArgs _) =>
        {
            var columns = Columns.None(valueType);
            foreach (var col in visibleColumns)
                columns.Add(col);
            foreach (var col in hiddenColumns)
                columns.Add(col);
            
            var table = Client.Create(valueType).Query(filter, columns, sort);

            var data = new Dictionary<Guid, Tuple<string, Dictionary<string, object>>>
            {
                { Guid.Empty, new Tuple<string, Dictionary<string, object>>(
                    "(None)", 
                    table
                        .NewRow()
                        .ToDictionary(new[] { "ID" })) }
            };

            foreach (var row in table.Rows)
            {
                var key = row.Get<Guid>("ID", true);
                var value = row.ToDictionary(new[] { "ID" });
                var id = LookupFactory.FormatLookup(valueType, value);

                data[key] = new Tuple<string, Dictionary<string, object>>(id, value);
            }

            return data;
        };

        var selection = await SelectionViewModel.ExecutePopup<KeyValuePair<Guid, Tuple<string, Dictionary<string, object>>>>(model =>
        {
            model.Columns.BeginUpdate();
            model.Columns.Clear();

            // The single grid column binds to Item1 of the tuple, the formatted lookup text, and
            // is captioned with the entity type name.
            var col = new AvaloniaDataGridTextColumn<KeyValuePair<Guid, Tuple<string, Dictionary<string, object>>>>
            {
                ColumnName = "Value.Item1",
                Caption = valueType.Name,
                Width = GridLength.Star
            };
            model.Columns.Add(col);
            model.Columns.EndUpdate();
        }, datasource, true);

        // Picking (None) stores ID Guid.Empty and text (None), so IsEmpty is true yet the button
        // shows (None). A null or empty selection clears any held value; with none held, the
        // method returns without raising ChangeField.
        if (selection?.FirstOrDefault() is { } value)
        {
            if (_value is null)
                _value = new DFLayoutLookupValue();
            
            _value.ID = value.Key;
            _value.Text = value.Value.Item1;
            _value.Values = value.Value.Item2;
        }
        else if (_value is not null)
            _value = null;
        else
            return;
        
        Button.Content = _value?.Text ?? "Select Value";
        ChangeField();
    }

    private IFilter? GetLookupFilter()
    {
        if (!CoreUtils.TryGetEntity(Field.Properties.LookupType, out var valueType))
            return null;
        
        IFilter? filter;
        if (!Field.Properties.Filter.IsNullOrWhiteSpace())
        {
            // The stored filter text is deserialized as a Filter of the lookup type. Each custom
            // value is replaced by the form entity's property named by the value's UTF-8 data, or
            // by null when reading that property throws. With no stored text, the type's default
            // lookup filter is used.
            filter = Serialization.Deserialize(typeof(Filter<>).MakeGenericType(valueType),
                Field.Properties.Filter) as IFilter;

            filter?.ConvertCustomValues((_, value) =>
            {
                var propName = Encoding.UTF8.GetString(value.Data);
                try
                {
                    return CoreUtils.GetPropertyValue(FormViewer.Entity!, propName);
                }
                catch
                {
                    return null;
                }
            });
        }
        else
            filter = LookupFactory.DefineFilter(valueType);

        return filter;
    }
    
    /// <summary>
    /// Queries the row with this ID. When found, it fills _value and raises ChangeField even if the
    /// ID is unchanged. When missing, it clears a held value; with nothing held, it does nothing.
    /// </summary>
    private void DoLookup(Guid id)
    {
        if (!CoreUtils.TryGetEntity(Field.Properties.LookupType, out var valueType))
            return;

        var client = ClientFactory.CreateClient(valueType);
        var filter = Filter.Create(valueType, "ID").IsEqualTo(id);
        
        var columns = LookupFactory.DefineColumns(valueType);
        foreach (var additional in Field.Properties.AdditionalPropertiesList)
            columns.Add(additional);
        columns.Add(Field.Properties.Property);
        
        var row = client.Query(filter, columns)
            .Rows.FirstOrDefault();
        
        if (row is not null)
        {
            if (_value == null)
                _value = new DFLayoutLookupValue();
            _value.ID = id;
            _value.Text = LookupFactory.FormatLookup(valueType, row.ToDictionary(), new[] { "ID" });
            _value.Values = row.ToDictionary();
        }
        else if (_value != null)
            _value = null;
        else
            return;

        Button.Content = _value?.Text ?? "Select Value";
        ChangeField();
    }
    
    public override void SetSerializedValue(DFLayoutLookupValue value)
    {
        DoLookup(value.ID);
    }

    /// <summary>
    /// Never returns null; with no value held, a new empty DFLayoutLookupValue is returned.
    /// </summary>
    public override DFLayoutLookupValue GetSerializedValue()
    {
        return _value ?? new DFLayoutLookupValue();
    }

    public override object? GetData(string dataField)
    {
        // Null when no value is held or the column is absent from the stored values.
        return _value?.Values.GetValueOrDefault(dataField);
    }

    public override Guid GetValue()
    {
        return _value?.ID ?? Guid.Empty;
    }

    public override void SetValue(Guid value)
    {
        DoLookup(value);
    }

    protected override bool IsEmpty()
    {
        return _value == null || _value.ID == Guid.Empty;
    }

    public override void SetBackground(IBrush? brush, bool defaultColour)
    {
        Button.Background = brush;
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
