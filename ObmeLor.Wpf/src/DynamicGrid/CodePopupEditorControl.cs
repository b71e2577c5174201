/*
 * Edits a Guid that refers to a row of another entity by its code. The user either types a code or
 * picks a row from a popup list, and the control stores that row's ID, shows the code in the text
 * box and a formatted description beside it. Configure must run first, because it sets the entity
 * type and the code column that LookupValue and DoSearch query. LookupValue is the shared step
 * that queries one row and then refreshes _value, the text box, origvalue, the description and
 * OtherValues together. origvalue holds the text as last loaded or focused, so focus loss and Tab
 * or Enter act only when the user has changed the text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    public class CodePopupEditorControl : DynamicEditorControl<Guid, CodePopupEditor>
    {
        private Guid _value = Guid.Empty;
        public string CodeColumn { get; set; }
        private string origvalue = "";
        private Type _type;
        private TextBox Description;
        private TextBox Editor;

        public event Action<IDynamicGrid> OnCustomisePopupGrid;
        protected override FrameworkElement CreateEditor()
        {
            Grid panel = new Grid()
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Three columns: the code box at 131 and the select button at 19 make 150 together,
            // and the description fills the rest.
            panel.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(150 - 19, GridUnitType.Pixel) });
            panel.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(19, GridUnitType.Pixel) });
            panel.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            Editor = new TextBox() { CharacterCasing = CharacterCasing.Upper, VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            // The missing right border joins the text box visually to the select button.
            Editor.BorderThickness = new Thickness(1, 1, 0, 1);
            Editor.BorderBrush = new SolidColorBrush(Colors.Silver);
            Editor.SetValue(Grid.ColumnProperty, 0);
            Editor.SetValue(Grid.RowProperty, 0);
            // Tab and Enter are handled in Editor_PreviewKeyDown, which resolves the code and then
            // moves focus itself.
            Editor.PreviewKeyDown += Editor_PreviewKeyDown;
            Editor.GotFocus += Editor_GotFocus;
            Editor.AcceptsTab = true;
            Editor.LostFocus += Editor_LostFocus;
            panel.Children.Add(Editor);

            // Not focusable, so keyboard focus moves from the text box past it.
            Button selectButton = new Button() { VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Content = "..", Focusable = false };
            selectButton.BorderThickness = new Thickness(1);
            selectButton.BorderBrush = new SolidColorBrush(Colors.DimGray);
            selectButton.SetValue(Grid.ColumnProperty, 1);
            selectButton.SetValue(Grid.RowProperty, 0);
            selectButton.Click += Select_Click;
            panel.Children.Add(selectButton);

            Description = new TextBox() { VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(5, 0, 0, 0), IsReadOnly = true, Focusable = false, Background = new SolidColorBrush(Colors.WhiteSmoke), BorderBrush = new SolidColorBrush(Colors.Silver) };
            Description.SetValue(Grid.ColumnProperty, 2);
            Description.SetValue(Grid.RowProperty, 0);
            panel.Children.Add(Description);

            return panel;
        }

        private void Editor_GotFocus(object sender, RoutedEventArgs e)
        {
            // Snapshot used on focus loss and on Tab or Enter to tell whether the user edited the
            // text.
            origvalue = Editor.Text;
        }

        private void Editor_LostFocus(object sender, RoutedEventArgs e)
        {
            
            if (Editor.Text.Equals(origvalue))
                return;
            
            // Cleared text resets the fields through a lookup on Guid.Empty and always reports a
            // change.
            if (string.IsNullOrEmpty(Editor.Text))
            {
                LookupValue("ID", Guid.Empty);
                CheckChanged();
            }
            else
            {
                var oldValue = _value;
                LookupValue(CodeColumn, Editor.Text);
                // A change is reported whenever the value differs from the old one; an unmatched
                // code sets the value to empty.
                if (oldValue != _value)
                    CheckChanged();
            }
        }

        private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Tab and Enter are always marked handled here; focus moves backwards when either
            // Shift key is held.
            if (e.Key.Equals(Key.Tab) || e.Key.Equals(Key.Enter))
            {
                if (string.IsNullOrEmpty(Editor.Text))
                {
                    if (!Editor.Text.Equals(origvalue))
                    {
                        LookupValue("ID", Guid.Empty);
                        CheckChanged();
                    }
                    Editor.MoveFocus(new TraversalRequest(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next));
                }
                else if (Editor.Text.Equals(origvalue))
                    Editor.MoveFocus(new TraversalRequest(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next));
                else
                {
                    // An edited code is first matched exactly; if there is no match, the popup
                    // opens with that code. Focus moves only on a match or a confirmed pick. If
                    // the popup is cancelled the field keeps focus, and a change is reported only
                    // if the failed match cleared an earlier value.
                    string name = Editor.Text;
                    var oldValue = _value;
                    LookupValue(CodeColumn, name);
                    if (_value != Guid.Empty)
                    {
                        CheckChanged();                    
                        Editor.MoveFocus(new TraversalRequest(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next));
                    }
                    else if (DoSearch(name))
                        Editor.MoveFocus(new TraversalRequest(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next));
                    else if (oldValue != _value)
                        CheckChanged();
                }
                e.Handled = true;
            }
        }

        private void Editor_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            
        }

        private void Editor_KeyUp(object sender, KeyEventArgs e)
        {

        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            DoSearch(Editor.Text);
        }

        /// <summary>
        /// Returns true only when the popup is confirmed; a cancelled popup, or a null _type,
        /// leaves the value and fields unchanged.
        /// </summary>
        private bool DoSearch(string code)
        {
            bool result = false;
            if (_type != null)
            {

                // The popup gets the lookup columns plus the code column, and the typed code keyed
                // by the code column.
                IColumns columns = LookupFactory.DefineLookupColumns(Host.GetEditorType(), _type, ColumnName);
                PopupList popupList = new (_type, _value,
                                                        columns.ColumnNames().Concat(CoreUtils.One(CodeColumn)).ToArray(),
                                                        new() { { CodeColumn, code } }, null);

                // The popup's filter comes from LookupFactory, given the editor type, this column
                // and the host's items.
                popupList.OnDefineFilter += (t) => LookupFactory.DefineLookupFilter(
                                                        Host.GetEditorType(),
                                                        t,
                                                        ColumnName,
                                                        Host.GetItems());

                popupList.OnCustomiseGrid += (grid) => { 
                    // With CanAdd, the grid may add, edit and delete rows as Security allows for
                    // the type, double-click is swallowed, and new items are seeded first by
                    // LookupFactory and then by the definition's OnCreateItem. Without CanAdd the
                    // grid is read-only and ViewRows is off.
                    if (EditorDefinition.CanAdd)
                    {
                        grid.OnDoubleClick += (_, args) => { args.Handled = true; };
                        grid.OnReconfigure += (options) =>
                                               {
                                                   options.AddRows = Security.CanEdit(_type);
                                                   options.EditRows = Security.CanEdit(_type);
                                                   options.DeleteRows = Security.CanDelete(_type);
                                                   options.ReadOnly = false;
                                               };

                        grid.OnCreateItem += (_,item) => 
                        {
                            LookupFactory.OnCreateItem(Host.GetEditorType(), ColumnName, Host.GetItems(), item);
                            EditorDefinition.OnCreateItem?.Invoke(item);
                        };

                        grid.Reconfigure();
                    }
                    else
                    {
                        grid.Reconfigure((options) =>
                                          {
                                              options.ReadOnly = true;
                                              options.ViewRows = false;
                                          });
                    }

                    // Subscribers customise the grid last, after the settings above.
                    OnCustomisePopupGrid?.Invoke(grid);
                };
                if (popupList.ShowDialog().GetValueOrDefault())
                {
                    result = true;

                    // The picked ID and the lookup columns go into the value and OtherValues, and
                    // the change is reported before the text box and description are refreshed.
                    _value = popupList.ID;

                    foreach (var col in columns)
                    {
                        OtherValues[col.Property] = popupList.OtherValues[col.Property];
                    }

                    CheckChanged();

                    Editor.Text = $"{popupList.OtherValues[CodeColumn]}";
                    // Matching origvalue to the new text means the next focus loss does not query
                    // again.
                    origvalue = Editor.Text ?? "";

                    Dictionary<string, object> other = new();
                    foreach (string key in popupList.OtherValues.Keys.Where(x => !string.Equals(x, CodeColumn)))
                        other[key] = popupList.OtherValues[key];

                    // The description is built from every returned value except the code.
                    Description.Text = LookupFactory.FormatLookup(_type, other, new string[] { CodeColumn });
                }
            }
            return result;
        }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        protected override Guid RetrieveValue()
        {
            return _value;
        }

        /// <summary>
        /// Only a value that differs from the current one reloads the fields and reports a change,
        /// so setting the same Guid twice does nothing.
        /// </summary>
        protected override void UpdateValue(Guid value)
        {
            var oldValue = _value;
            _value = value;
            if (oldValue != value)
            {
                // Guid.Empty clears the text fields without a query; any other Guid is looked up
                // by ID.
                if (Equals(value, Guid.Empty))
                {
                    SetEmptyValue();
                }
                else
                    LookupValue("ID", value);

                CheckChanged();
            }
        }

        private void SetEmptyValue()
        {
            Editor.Text = "";
            origvalue = "";
            Description.Text = "";
        }

        private void LookupValue(string column, object value)
        {
            // Queries the lookup columns plus the code column where column equals value, sorted by
            // the type's lookup sort; only the first row is used.
            IClient client = ClientFactory.CreateClient(_type);

            IColumns columns = LookupFactory.DefineLookupColumns(Host.GetEditorType(), _type, ColumnName);
            columns.Add(CodeColumn);

            ISortOrder sortorder = LookupFactory.DefineSort(_type);

            IFilter filter = Filter.Create(_type, column).IsEqualTo(value);

            CoreTable table = client.Query(filter, columns, sortorder);

            Dictionary<string, object> other = new();
            string code = "";
            Guid id = Guid.Empty;

            IEnumerable<string> OtherMap = LookupFactory.DefineLookupColumns(Host.GetEditorType(), _type, ColumnName).ColumnNames();

            CoreRow? row = table.Rows.FirstOrDefault();
            // When nothing matches, a new blank row from the table stands in, so an unknown code
            // or Guid.Empty still resets every field from that row instead of leaving old values.
            if (row is null)
                row = table.NewRow(true);


            code = row[CodeColumn]?.ToString();
            id = row.Get<Guid>("ID");
            
            // The description leaves out ID and the code, because the code already shows in the
            // text box.
            foreach (string key in OtherMap.Where(x => !x.Equals("ID") && !x.Equals(CodeColumn)))
                other[key] = row[key];
            
            // OtherValues receives every queried column, including the code column.
            foreach (IColumn col in columns)
            {
                OtherValues[col.Property] = row[col.Property];
            }
            _value = id;
            Editor.Text = code;
            origvalue = Editor.Text ?? "";
            Description.Text = LookupFactory.FormatLookup(_type, other, new string[] { CodeColumn });
        }

        private string GetCodeColumn(Type type)
        {
            // Uses the first property with a UniqueCodeEditor that is not a parent entity link; a
            // type without one throws.
            return DatabaseSchema.Properties(type)
                                 .Where(x => x.Editor is UniqueCodeEditor)
                                 .Where(x => !x.HasParentEntityLink())
                                 .FirstOrDefault()?.Name ?? throw new Exception("No code property for " + CoreUtils.EntityName(type));
        }

        public override void Configure()
        {
            // Must run before any lookup: it sets _type and takes the definition's CodeColumn when
            // it is given, or else the type's unique code property.
            _type = EditorDefinition.Type;

            CodeColumn = !string.IsNullOrEmpty(EditorDefinition.CodeColumn) ? EditorDefinition.CodeColumn : GetCodeColumn(_type);
        }

        public override void SetFocus()
        {
            Editor.Focus();
        }

        public override void SetColor(Color color)
        {
            // A disabled control is always shown WhiteSmoke, whatever colour is asked for.
            Editor.Background = IsEnabled ? new SolidColorBrush(color) : new SolidColorBrush(Colors.WhiteSmoke);
        }
    }
}
