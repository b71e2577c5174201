/*
 * Edits a Guid reference to a record of the type named by the editor definition, showing a
 * read-only summary with ".." and Clear buttons. Configure must run first to set _type, which
 * every other path checks or uses. Select opens a PopupList over the lookup columns, stores the
 * chosen ID, copies each lookup column into OtherValues and formats the display text from them.
 * Clear resets the ID to Guid.Empty and nulls the same columns. UpdateValue queries the record by
 * ID to rebuild the text.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid;

public class PopupEditorControl : DynamicEditorControl<Guid, PopupEditor>
{
    /// <summary>
    /// Record type taken from the definition in Configure. While it is null, both buttons do
    /// nothing and UpdateValue logs an error.
    /// </summary>
    private Type _type;
    private TextBox Editor;

    /// <summary>
    /// Guid.Empty is the value Clear writes for no selection.
    /// </summary>
    private Guid _value = Guid.Empty;

    public event OnDefineLookupFilter OnDefineFilter;


    public override void Configure()
    {
        _type = EditorDefinition.Type;
    }

    protected override FrameworkElement CreateEditor()
    {
        var panel = new Grid()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // The text box takes the remaining width, the select button gets 30 units and Clear gets
        // 50.
        panel.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(30, GridUnitType.Pixel) });
        panel.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(50, GridUnitType.Pixel) });

        Editor = new TextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsReadOnly = true
        };
        Editor.SetValue(Grid.ColumnProperty, 0);
        Editor.SetValue(Grid.RowProperty, 0);

        panel.Children.Add(Editor);

        // Neither button can take focus, so keyboard focus stays with the text box.
        var Select = new Button()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = "..",
            Margin = new Thickness(5, 0, 0, 0),
            Focusable = false
        };
        Select.SetValue(Grid.ColumnProperty, 1);
        Select.SetValue(Grid.RowProperty, 0);
        Select.Click += Select_Click;
        panel.Children.Add(Select);

        var Clear = new Button()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = "Clear",
            Margin = new Thickness(5, 0, 0, 0),
            Focusable = false
        };
        Clear.SetValue(Grid.ColumnProperty, 2);
        Clear.SetValue(Grid.RowProperty, 0);
        Clear.Click += Clear_Click;
        panel.Children.Add(Clear);



        return panel;
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        if (_type is not null)
        {
            // The lookup columns depend on the host's editor type, the target type and this
            // column's name. They decide both what the popup shows and which OtherValues entries
            // are filled.
            var columns = LookupFactory.DefineLookupColumns(Host.GetEditorType(), _type, ColumnName);

            var list = new PopupList(_type, _value, columns.ColumnNames().ToArray());

            // The filter is built when the popup asks for it, from the host's items at that
            // moment.
            list.OnDefineFilter += delegate (Type t)
            {
                return LookupFactory.DefineLookupFilter(Host.GetEditorType(), t, ColumnName, Host.GetItems());
            };

            list.OnCustomiseGrid += delegate (IDynamicGrid grid)
            {
                // Only when the definition allows adding does the popup's grid become editable,
                // with add, edit and delete rights taken from the user's security for _type. Its
                // double-click events are marked handled.
                if (EditorDefinition.CanAdd)
                {
                    grid.OnDoubleClick += (o, args) =>
                    {
                        args.Handled = true;
                    };
                    grid.OnReconfigure += (options) =>
                    {
                        options.AddRows = Security.CanEdit(_type);
                        options.EditRows = Security.CanEdit(_type);
                        options.DeleteRows = Security.CanDelete(_type);
                        options.ReadOnly = false;
                    };
                    // Rows created in the popup are passed to LookupFactory.OnCreateItem together
                    // with the host's items.
                    grid.OnCreateItem += (_, item) =>
                    {
                        LookupFactory.OnCreateItem(Host.GetEditorType(), ColumnName, Host.GetItems(), item);
                    };
                    grid.Reconfigure();
                }
            };

            // Only an explicit true from ShowDialog applies the selection.
            if (list.ShowDialog() is true)
            {
                _value = list.ID;

                foreach (var col in columns)
                {
                    // Each lookup column's value is copied from the popup into OtherValues under
                    // the same property name, so the host receives those fields along with the ID.
                    OtherValues[col.Property] = list.OtherValues[col.Property];
                }

                CheckChanged();

                // Fetch the Text here (Since we have access to the class)

                var _values = new List<string>();

                foreach (var col in columns)
                {
                    if (list.OtherValues.ContainsKey(col.Property))
                    {
                        _values.Add(list.OtherValues[col.Property]?.ToString());
                    }
                }

                // The display text is formatted from OtherValues, which now hold the chosen
                // record's columns.
                Editor.Text = LookupFactory.FormatLookup(_type, OtherValues);
            }
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_type is not null)
        {
            // Clearing resets the ID and nulls every lookup column, the same set that Select
            // fills, then blanks the text.
            _value = Guid.Empty;

            foreach (var col in LookupFactory.DefineLookupColumns(Host.GetEditorType(), _type, ColumnName))
            {
                OtherValues[col.Property] = null;
            }

            CheckChanged();
            Editor.Text = "";
        }
    }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        return System.Int32.MaxValue;
    }

    protected override Guid RetrieveValue()
    {
        return _value;
    }

    protected override void UpdateValue(Guid value)
    {
        // The ID is stored before the type check, so RetrieveValue returns it even when no text
        // can be built.
        _value = value;

        if (_type is null)
        {
            Logger.Send(LogType.Error, "", "PopupEditorControl.UpdateValue(): _type is null!");
            return;
        }

        // A query for the single record with this ID fetches only the lookup columns, in the
        // type's lookup sort order.
        var client = ClientFactory.CreateClient(_type);

        var columns = LookupFactory.DefineLookupColumns(Host.GetEditorType(), _type, ColumnName);
        var sortorder = LookupFactory.DefineSort(_type);
        var filter = Filter.Create(_type);
        filter.Property = "ID";
        filter.Operator = Operator.Equals;
        filter.Value = value;

        var data = client.Query(filter, columns, sortorder, null);

        var _values = new List<object>();

        // The first matching row is formatted, and no matching row leaves the text empty.
        if (data.Rows.Any())
        {
            Editor.Text = LookupFactory.FormatLookup(Host.GetEditorType(), _type, data.Rows.First(), ColumnName);
        }
        else
        {
            Editor.Text = "";
        }
    }

    public override void SetFocus()
    {
        Editor.Focus();
    }

    public override void SetColor(Color color)
    {
        Editor.Background = new SolidColorBrush(color);
    }

}
