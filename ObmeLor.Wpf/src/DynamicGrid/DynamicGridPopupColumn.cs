/*
 * Lookup column for dynamic grids: a cell shows a linked record formatted from several of the
 * row's flattened lookup properties, and its edit template adds a button that opens a multi-select
 * dialog over the linked type. The chosen record's values are prefixed with the link path and
 * written to the row entity through UpdateData, which raises the column's entity-changed event.
 * PopupConverter turns the positional values of a MultiBinding into a column-name dictionary for
 * LookupFactory.FormatLookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;

namespace ObmeLor.DynamicGrid;

public delegate bool PopupLookupIsValid(Type type, string prop);



public class PopupConverter : IMultiValueConverter
{
    
    /// <summary>
    /// One dictionary per converter instance, keyed in the order of the columns given to the
    /// constructor and overwritten on every Convert call.
    /// </summary>
    private Dictionary<string, object?> _dictionary = new ();
    private Type _type;
    
    public PopupConverter(IColumns columns, Type type)
    {
        foreach (var colname in columns.ColumnNames())
        {
            _dictionary[colname] = null;
        }

        _type = type;
    }
    
    public object Convert(object?[] values, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture)
    {
        
        // If the binding count differs from the column count, nothing is formatted and an empty
        // string is shown.
        if (values.Length != _dictionary.Keys.Count)
        {
            return "";
        }
        
        for (var i = 0; i < values.Length; ++i)
        {
            
            // Values are matched to keys by position, so the bindings must be added in the same
            // order as the columns; an unresolved binding yields DependencyProperty.UnsetValue,
            // which is stored as null.
            _dictionary[_dictionary.Keys.ElementAt(i)] = values[i] == DependencyProperty.UnsetValue ? null : values[i];
        }
        
        return LookupFactory.FormatLookup(_type, _dictionary);
        
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
        System.Globalization.CultureInfo culture)
    {
        // The converter is display-only; values never flow back from the label to the row.
        throw new NotSupportedException();
    }
}


public class DynamicGridPopupColumn<TEntity> : DynamicGridEditorColumn<PopupEditor, GridTemplateColumn, TreeGridTemplateColumn>, IDynamicGridEditorColumn<TEntity>
    where TEntity : BaseObject, new()
{
    /// <summary>
    /// Delegate function to retrieve the current row
    /// </summary>
    public Func<BaseObject?>? GetEntity { get; set; }
    
    /// <summary>
    /// Returns the columns of the linked entity, being every property of the row entity
    /// that starts with the given prefix, with that prefix removed.
    /// </summary>
    private IColumns GetLinkColumns(Type type, string prefix)
    {
        // Matching is case-insensitive and includes the dot: for prefix "Customer", the property
        // "Customer.Code" yields the column "Code", while "CustomerCode" is not matched.
        var prefixwithstop = prefix.ToUpper() + ".";
        
        IColumns result = Columns.None(type);
        foreach (var linkcol in DatabaseSchema.Properties(typeof(TEntity)).Where(x => x.Name.ToUpper().StartsWith(prefixwithstop)))
        {
            result.Add(linkcol.Name.Remove(0, prefixwithstop.Length));
        }

        return result;
    }
    
    /// <summary>
    /// Show the popup list and update row values after selection.
    /// </summary>
    private void PopupList(Type type, string prefix, IColumns columns)
    {
        // Only acts when the current row is a TEntity; the dialog type is built at runtime as
        // MultiSelectDialog of the linked type, filtered by LookupFactory for this entity.
        if (GetEntity?.Invoke() is TEntity entity)
        {
            var dialogType = typeof(MultiSelectDialog<>).MakeGenericType([type]);
            if (Activator.CreateInstance(dialogType, 
                                             [LookupFactory.DefineLookupFilter(typeof(TEntity), type, prefix, [entity]), columns, false])
                    is IMultiSelectDialog dlg && dlg.ShowDialog(null, null, FilterType.Contains))
            {
                
                // Only the first selected row is used; a confirmed dialog with no selection
                // changes nothing.
                if (dlg.Data().Rows.FirstOrDefault() is { } row)
                {
                    UpdateColumnValue(row, prefix);
                }
            }
        }
    }
    
    /// <summary>
    /// Update the value of the column after the popup list has been closed.
    /// </summary>
    private void UpdateColumnValue(CoreRow row, string prefix)
    {
        // Each column of the chosen row becomes a row property path: with prefix "Customer", the
        // key "Code" becomes "Customer.Code".
        var updates = row.ToDictionary()
            .ToDictionary(x => prefix + "." + x.Key, x => x.Value);

        this.UpdateData(updates);
    }
    
    private (DataTemplate? editTemplate, DataTemplate? displayTemplate) GetTemplates(GridColumnBase column, PopupEditor editor)
    {

        // Drops the last segment of the column name: "Customer.ID" gives "Customer", while a
        // single-segment name such as "ID" gives an empty prefix.
        var prefix = string.Join(".", Definition.ColumnName.Split('.').Reverse().Skip(1).Reverse());
        
        var displaycols = new List<string>();
        
        var lookupcolumns = LookupFactory.DefineLookupColumns(typeof(TEntity), editor.Type, prefix);
        
        foreach (var lookupColumn in lookupcolumns)
        {
            // Each lookup column is registered in ExtraColumns under its full dotted path, while
            // the bindings use the same path with dots replaced by underscores, e.g.
            // "Customer_Code".
            var name = string.IsNullOrWhiteSpace(prefix) ? lookupColumn.Property : prefix + "." + lookupColumn.Property;
            ExtraColumns.Add(name);
            displaycols.Add(name.Replace('.', '_'));
        }
        
        var displayTemplate = TemplateGenerator.CreateDataTemplate(() =>
        {

            var content = new Label();
            var MultiBinding = new MultiBinding();
            
            foreach (var col in displaycols)
            {
                MultiBinding.Bindings.Add( new System.Windows.Data.Binding(col));
            }

            // The converter gets lookupcolumns, whose order matches displaycols; the positional
            // matching in Convert depends on that.
            MultiBinding.Converter = new PopupConverter(lookupcolumns, editor.Type);
            content.SetBinding(ContentControl.ContentProperty, MultiBinding);
            return content;
        });

        
        
        var editTemplate = TemplateGenerator.CreateDataTemplate(() =>
            {
                
                DockPanel panel = new DockPanel();

                Button button = new Button();
                button.Content = "..";
                button.Width = 25;
                    
                button.SetValue(DockPanel.DockProperty, Dock.Right);
                button.Tag = column;
                button.BorderThickness = new Thickness(0.75, 0, 0, 0);
                button.Margin = new Thickness(0);
                // Link columns are worked out when the button is clicked, and the selection is
                // then written back through PopupList.
                button.Click += (_, _) => PopupList(editor.Type, prefix, GetLinkColumns(editor.Type, prefix));

                panel.Children.Add(button);
                
                Label content = new Label();
                
                MultiBinding MultiBinding = new MultiBinding();
            
                foreach (var col in displaycols)
                {
                    MultiBinding.Bindings.Add( new System.Windows.Data.Binding(col));
                }

                MultiBinding.Converter = new PopupConverter(lookupcolumns, editor.Type);
                content.SetBinding(ContentControl.ContentProperty, MultiBinding);
                content.SetValue(DockPanel.DockProperty, Dock.Left);

                panel.Children.Add(content);
                
                return panel;
                
            }
        );
        
        // The first element is the display template and the second the edit template; both
        // Configure overloads deconstruct in that order.
        return (displayTemplate, editTemplate);
        
    }
    protected override void Configure(TreeGridTemplateColumn column, PopupEditor editor)
    {
        var (cell, edit) = this.GetTemplates(column, editor);
        column.CellTemplate = cell;
        column.EditTemplate = edit;
        // With SetCellBoundValue off, Syncfusion gives the templates the row record as data
        // context, so the bindings built in GetTemplates resolve against the row's properties.
        column.SetCellBoundValue = false;
    }

    protected override void Configure(GridTemplateColumn column, PopupEditor editor)
    {
        var (cell, edit) = this.GetTemplates(column, editor);
        column.CellTemplate = cell;
        column.EditTemplate = edit;
        column.SetCellBoundValue = false;
    }

    public DynamicGridPopupColumn(DynamicGridColumn definition) : base(definition)
    {
    }
}
