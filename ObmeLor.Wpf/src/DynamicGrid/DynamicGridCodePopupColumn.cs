/*
 * Shows and edits a link to another entity through that entity's code. The cell shows a code
 * column read from the row, and the edit template pairs an upper-case text box with a ".." button.
 * After a keypress, leaving the box looks up the typed text with a begins-with filter on the
 * linked type. A single match, or an empty text, is written back through UpdateData; otherwise a
 * lookup dialog opens. GetTemplates fixes the prefix and code column per Configure call, and the
 * lookup and write-back methods all share that prefix.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace ObmeLor.DynamicGrid;

public class DynamicGridCodePopupColumn<TEntity> : DynamicGridEditorColumn<CodePopupEditor, GridTemplateColumn, TreeGridTemplateColumn>, IDynamicGridEditorColumn<TEntity>
    where TEntity : BaseObject, new()
{
    public DynamicGridCodePopupColumn(DynamicGridColumn definition) : base(definition)
    {
    }

    /// <summary>
    /// PopupCodeList returns without opening the dialog when this is unset, returns null or returns
    /// something that is not a TEntity.
    /// </summary>
    public Func<BaseObject?> GetEntity { get; set; }
    
    /// <summary>
    /// Collects the TEntity properties whose names start with the prefix plus a dot, ignoring case,
    /// and strips that part. For example, prefix "Customer" and property "Customer.Code" give
    /// "Code", a column name on the linked type.
    /// </summary>
    private IColumns GetLinkColumns(Type type, string prefix)
    {
        
        var prefixwithstop = prefix + ".";

        IColumns result = Columns.None(type);
        foreach (var property in DatabaseSchema.Properties(typeof(TEntity))
                     .Where(x => x.Name.StartsWith(prefixwithstop, StringComparison.OrdinalIgnoreCase)))
        {
            result.Add(property.Name.Remove(0, prefixwithstop.Length));
        }

        return result;
    }

    private Tuple<DataTemplate, DataTemplate> GetTemplates(CodePopupEditor editor)
    {
        // Drops the last dot-separated segment of the column name, so "Customer.ID" gives
        // "Customer". A name without a dot gives an empty prefix.
        var prefix = string.Join(".", this.Definition.ColumnName.Split('.').SkipLast(1));

        // Uses editor.CodeColumn when it is set. Otherwise it takes the first linked-type property
        // whose editor is a UniqueCodeEditor, and falls back to an empty name.
        var colname = !string.IsNullOrWhiteSpace(editor.CodeColumn) ? editor.CodeColumn : 
            DatabaseSchema.Properties(editor.Type).FirstOrDefault(x => x.Editor is UniqueCodeEditor)?.Name ?? "";
        // With prefix "Customer" and colname "Code" this gives "Customer.Code".
        var codecolname = CoreUtils.IsNullOrWhiteSpace(prefix) ? colname : prefix + "." + colname;

        // Added before the dot replacement, so ExtraColumns receives the dotted name while the
        // bindings below use the underscored one. Each Configure call adds it again.
        ExtraColumns.Add(codecolname);

        // "Customer.Code" becomes "Customer_Code", because a dot in a WPF binding path would be
        // read as a nested property.
        codecolname = codecolname.Replace('.', '_');

        var celltemplate = TemplateGenerator.CreateDataTemplate(() =>
        {
            var label = new Label();
            label.SetBinding(Label.ContentProperty, new Binding(codecolname));
            label.VerticalContentAlignment = VerticalAlignment.Center;
            return label;
        });

        var edittemplate = TemplateGenerator.CreateDataTemplate(() =>
        {
            // The star column takes the text and the auto column takes the button.
            var grid = new Grid
                       {
                           ColumnDefinitions =
                           {
                               new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                               new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
                           }
                       };

            TextBox textbox;
            grid.Children.Add(textbox = new TextBox
            {
                CharacterCasing = CharacterCasing.Upper,
                Padding = new Thickness(2, 0, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            });

            textbox.SetBinding(TextBox.TextProperty, new Binding(codecolname));
            textbox.SetValue(Grid.ColumnProperty, 0);
            // The text box spans both columns. The button, added later and placed in column 1, is
            // drawn over its right end.
            textbox.SetValue(Grid.ColumnSpanProperty, 2);
            
            // Any key press marks the text as user-edited. LostFocus only runs a lookup when Tag
            // is true, so tabbing through the cell without typing queries nothing.
            textbox.PreviewKeyDown += (sender, args) =>
            {
                textbox.Tag = true;
            };
            
            // Lookup with partial match when tab away, when the text changes and enter the lookup dialog
                
            textbox.SetValue(FocusManagerHelper.FocusedElementProperty, true);
            // Tag starts false after the binding is set.
            textbox.Tag = false;

            // Unlike the plain code column, this handler never sets Tag back to true. The whole
            // text is reselected on every change until a key is pressed.
            textbox.TextChanged += (sender, args) =>
            {
                if (Object.Equals(textbox.Tag, false))
                {
                    textbox.SelectAll();
                }
            };

            // Runs when the user has typed in the box and leaves it, and only for rows whose
            // DataContext is a DataRowView.
            textbox.LostFocus += (sender, args) =>
            {
                var _textbox = sender as TextBox;
                if (_textbox != null)
                {
                    var tag = _textbox.Tag;
                    if (tag is bool && (bool)tag)
                    {
                        if ((sender as FrameworkElement)?.DataContext is System.Data.DataRowView)
                        {

                            // Empty text clears the link. A fresh row of a table holding only the
                            // link columns is written back, so every link field takes that new
                            // row's values.
                            if (string.IsNullOrWhiteSpace(_textbox.Text))
                            {
                                var table = new CoreTable();
                                var columns = GetLinkColumns(editor.Type, prefix);
                                table.LoadColumns(columns);
                                var row = table.NewRow(true);
                                UpdateCodePopupColumnValue(row, prefix);
                            }
                            else
                            {
                                // The filter uses the unqualified code name, because it runs
                                // against the linked type itself.
                                var filter = Filter.Create(editor.Type, colname, Operator.BeginsWith, _textbox.Text);
                                var columns = GetLinkColumns(editor.Type, prefix);
                                var table = ClientFactory.CreateClient(editor.Type)
                                    .Query(filter,
                                        columns, null);
                                // Exactly one match is written straight back. No match, or several
                                // matches, opens the lookup dialog seeded with the typed text.
                                if (table.Rows.Count == 1)
                                {
                                    UpdateCodePopupColumnValue(table.Rows[0], prefix);
                                }
                                else
                                {
                                    // Use the Lookup Dialog
                                    PopupCodeList(editor.Type, prefix, codecolname, _textbox.Text,
                                        GetLinkColumns(editor.Type, prefix));
                                }
                            }
                        }
                    }
                }
            };

            Button button;
            grid.Children.Add(button = new Button
            {
                Content = "..",
                Width = 25,
                Margin = new Thickness(1),
                BorderThickness = new Thickness(0.75, 0, 0, 0),
                Tag = textbox,
            });
            button.SetValue(Grid.ColumnProperty, 1);

            // The button opens the dialog with the current text whether or not anything was typed.
            // The text box is reached through the button's Tag.
            button.Click += (sender, args) =>
            {
                PopupCodeList(editor.Type, prefix, codecolname, (button.Tag as TextBox).Text, GetLinkColumns(editor.Type, prefix));
            };
            
            return grid;
        });
        
        return new Tuple<DataTemplate, DataTemplate>(celltemplate, edittemplate);
    }
    
    /// <summary>
    /// SetCellBoundValue is turned off for both grid kinds, after the templates from GetTemplates
    /// are assigned.
    /// </summary>
    protected override void Configure(TreeGridTemplateColumn column, CodePopupEditor editor)
    {

        var (cellTemplate, editTemplate) = GetTemplates(editor);
        column.CellTemplate = cellTemplate;
        column.EditTemplate = editTemplate;
        ((GridColumnBase)column).SetCellBoundValue = false;
    }
    
    protected override void Configure(GridTemplateColumn column, CodePopupEditor editor)
    {
        
        var (cellTemplate, editTemplate) = GetTemplates(editor);
        column.CellTemplate = cellTemplate;
        column.EditTemplate = editTemplate;
        ((GridColumnBase)column).SetCellBoundValue = false;
    }
    
    /// <summary>
    /// Creates MultiSelectDialog for the linked type by reflection. It passes a lookup filter built
    /// from TEntity, the linked type, the prefix and the current entity, together with
    /// lookup-flagged columns and false.
    /// </summary>
    private void PopupCodeList(Type type, string prefix, string codecolname, string value, IColumns columns)
    {
        var Entity = GetEntity?.Invoke() as TEntity;

        if (Entity is not null)
        {
            // Use the Lookup Dialog
            
            var dialog_type = typeof(MultiSelectDialog<>).MakeGenericType(type);
            var lookup_columns = Activator.CreateInstance(typeof(Columns<>).MakeGenericType(type), new object[]{ColumnTypeFlags.Lookup}) as IColumns;
            var dialog = Activator.CreateInstance(dialog_type, new object[]{LookupFactory.DefineLookupFilter(typeof(TEntity), type, prefix, new[] { Entity }), lookup_columns, false}) as IMultiSelectDialog;
            // Search text is matched as a starts-with filter on codecolname, and nothing is
            // written unless ShowDialog returns true.
            if (dialog.ShowDialog(codecolname, value, FilterType.StartsWith))
            {
                var row = dialog.Data().Rows.FirstOrDefault();
                if (row is not null)
                {
                    // Only the chosen row's ID is used. The link columns are fetched by a new
                    // query on that ID, and nothing is written when that query finds no row.
                    row = ClientFactory.CreateClient(type)
                        .Query(Filter.Create(type, "ID", Operator.Equal, row.Get<Guid>("ID")), columns,
                            null).Rows.FirstOrDefault();
                    if (row is not null)
                    {
                        UpdateCodePopupColumnValue(row, prefix);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Turns each row value into a prefixed key, so "Code" becomes "Customer.Code", and hands the
    /// whole dictionary to UpdateData in one call.
    /// </summary>
    private void UpdateCodePopupColumnValue(CoreRow row, string prefix)
    {
        var dict = ((Dictionary<string, object?>)row.ToDictionary()).ToDictionary(x => prefix + "." + x.Key, x => x.Value);
        this.UpdateData(dict);
    }

}
