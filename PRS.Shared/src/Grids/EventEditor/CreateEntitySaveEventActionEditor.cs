/*
 * Builds a modal dialog for configuring an action that creates an entity on save. The user picks
 * an entity type, can edit a C# script, and fills a grid of property initializers whose values are
 * expressions over the event's data-model variables. CreateEntitySaveEventActionEditor owns the
 * dialog and binds the type box, the Script button and the dialog's save state to its own
 * SelectedType and Changed properties. PropertyInitializerGrid holds one row per initializer and
 * rebuilds its list of choosable properties whenever its entity type changes. Grid edits come back
 * through OnChanged, which sets Changed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using PRS.Shared.Events;

namespace PRS.Shared.Grids.EventEditor
{
    /// <summary>
    /// Edit stores the action and grid in fields that SelectedType and the click handlers read, so
    /// Edit must run before any of those are used.
    /// </summary>
    public class CreateEntitySaveEventActionEditor<T> : IEventActionEditor<CreateEntitySaveEventAction<T>>, INotifyPropertyChanged where T : Entity, new()
    {
        /// <summary>
        /// Set by the type combo box binding. It writes the type into both the action and the grid,
        /// and the grid clears its rows when the type differs. It then raises PropertyChanged so
        /// the Script button's enabled state follows, and marks the editor changed.
        /// </summary>
        public Type SelectedType
        {
            get => Action.EntityType;
            set
            {
                Action.EntityType = value;
                Grid.EntityType = value;
                OnPropertyChanged();
                DoChanged();
            }
        }

        /// <summary>
        /// Bound to the dialog's CanSaveProperty. Within this class it is only ever set to true,
        /// through DoChanged.
        /// </summary>
        public bool Changed
        {
            get => _changed;
            set
            {
                _changed = value;
                OnPropertyChanged();
            }
        }

        void DoChanged()
        {
            Changed = true;
        }

        /// <summary>
        /// Both stay null until Edit assigns them.
        /// </summary>
        private CreateEntitySaveEventAction<T> Action = null!;
        private PropertyInitializerGrid Grid = null!;

        private Button ScriptButton = null!;
        private bool _changed = false;
        
        public bool Edit(CreateEntitySaveEventAction<T> action, Events.IEventDataModelDefinition dataModelDefinition)
        {
            Action = action;
            var grid = new System.Windows.Controls.Grid();
            grid.AddColumn();
            grid.AddColumn();
            grid.AddColumn(GridUnitType.Star);
            grid.AddColumn();
            grid.AddRow();
            grid.AddRow(GridUnitType.Star);
            
            grid.AddChild(new Label
                {
                    Content = "Entity Type:",
                    VerticalAlignment = VerticalAlignment.Center
                }, 0, 0);

            var typeBox = new ComboBox
            {
                Margin = new Thickness(5, 0, 0, 0),
                Padding = new Thickness(5),
                MinWidth = 100,
                DisplayMemberPath = nameof(Type.Name)
            };
            // Offers only non-generic Entity subclasses, sorted by type name.
            var entityTypes = CoreUtils.Entities
                .Where(typ => !typ.IsGenericType && typ.IsSubclassOf(typeof(Entity))).ToArray();
            CoreUtils.SortBy(entityTypes, typ => typ.Name);
            typeBox.ItemsSource = entityTypes;
            typeBox.Bind(Selector.SelectedValueProperty, this, x => x.SelectedType);

            ScriptButton = new Button
            {
                Padding = new Thickness(5),
                Content = "Script",
            };
            // Script is enabled only while a type is selected; the converter maps null to false.
            ScriptButton.Bind(UIElement.IsEnabledProperty, this, x => x.SelectedType, new FuncConverter(value => value != null));
            ScriptButton.Click += ScriptButton_Click;

            // EntityType is set in the initializer before Items is assigned, because changing
            // EntityType clears Items. The reverse order would drop the loaded initializers.
            Grid = new PropertyInitializerGrid
            {
                EntityType = SelectedType,
                DataModelDefinition = dataModelDefinition,
                Margin = new Thickness(0, 5, 0, 0)
            };

            // Each existing initializer is wrapped in an edit item that refers to the action's own
            // initializer object, so in-place edits of Value or Property change that object.
            Grid.Items = action.Initializers.Select(x =>
                           new PropertyInitializerEditItem
                           {
                               PropertyInitializer = x
                           }).ToList();
            Grid.Refresh(true, true);
            
            // Grid edits mark the editor changed, which enables saving.
            Grid.OnChanged += Grid_OnChanged;

            grid.AddChild(typeBox, 0, 1);
            grid.AddChild(ScriptButton, 0, 3);
            // The grid spans row 1 across all four columns. Row 0 holds the label, the type box, a
            // star-width empty column and the Script button, so the button sits at the right edge.
            grid.AddChild(Grid, 1, 0, 1, 4);
            
            var editor = new DynamicContentDialog(grid, true)
            {
                Title = "Edit Create Entity Action",
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            editor.Bind(DynamicContentDialog.CanSaveProperty, this, v => v.Changed);
            // On confirm, the initializer list is rebuilt from the grid rows, so added and deleted
            // rows are captured. On cancel the list itself is not reassigned.
            if (editor.ShowDialog() == true)
            {
                action.Initializers = Grid.Items.Select(x => x.PropertyInitializer).ToList();
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Opens the script editor on the action's script, or on its default script when none is
        /// set. A confirmed edit is stored on the action at once and marks the editor changed.
        /// </summary>
        private void ScriptButton_Click(object sender, RoutedEventArgs e)
        {
            var editor = new ScriptEditorWindow(Action.Script ?? Action.DefaultScript(), SyntaxLanguage.CSharp, "Edit Create Entity Action");
            if (editor.ShowDialog() == true)
            {
                Action.Script = editor.Script;
                DoChanged();
            }
        }
        
        private void Grid_OnChanged(object? sender, EventArgs e)
        {
            DoChanged();
        }

        #region PropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, e.g. "Changed" when called from
        /// that setter.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
        
    }
    
    /// <summary>
    /// Wraps a PropertyInitializer so it can be a row in a DynamicItemsListGrid.
    /// </summary>
    public class PropertyInitializerEditItem: BaseObject
    {
        public PropertyInitializer PropertyInitializer { get; set; } = null!;
    }
    
    /// <summary>
    /// Grid of initializers for one entity type. Its choosable properties and its read-only state
    /// depend on EntityType.
    /// </summary>
    public class PropertyInitializerGrid: DynamicItemsListGrid<PropertyInitializerEditItem>
    {
        private ImageSource _delete = Lucide.circle_x;

        /// <summary>
        /// Sorted names of the serializable properties of EntityType. These are the choices when
        /// adding a row or changing a row's property.
        /// </summary>
        private string[] ColumnNames;

        private Type _entityType;

        public Type EntityType
        {
            get => _entityType;
            set
            {
                // Setting the same type does nothing. Any other value clears the rows before the
                // column list is rebuilt.
                if (value != _entityType)
                {
                    Items.Clear();
                    _entityType = value;
                    if (value == null)
                        ColumnNames = Array.Empty<string>();
                    else
                    {
                        // For example, a type whose serializable properties are Name, Code and ID
                        // gives ColumnNames = [Code, ID, Name].
                        var columns = DatabaseSchema.Properties(value).Where(x => x.IsSerializable).Select(x => x.Name)
                            .ToArray();
                        Array.Sort(columns);
                        ColumnNames = columns;
                    }

                    // Reconfigure re-runs DoReconfigure, so ReadOnly follows whether a type is
                    // set.
                    Reconfigure();
                    Refresh(true, true);

                }
            }
        }
        
        public Events.IEventDataModelDefinition DataModelDefinition { get; set; } = null!;

        protected override void Init()
        {
            base.Init();
            
            // Property column: a button labelled with the property name. Its Tag carries the row
            // so PropertyNode_Click can load the item.
            ActionColumns.Add(
                new DynamicTemplateColumn(row =>
                {
                    var item = LoadItem(row);
                    Button result = new Button
                    {
                        Content = item.PropertyInitializer.Property.Name,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        MinWidth = 100,
                        Padding = new Thickness(5, 0, 5, 0),
                        Background = new LinearGradientBrush(
                            new GradientStopCollection
                            {
                                new GradientStop(Color.FromRgb(240, 240, 240), 0),
                                new GradientStop(Color.FromRgb(229, 229, 229), 1),
                            }) { StartPoint = new Point(0, 0), EndPoint = new Point(0,1) },
                        BorderBrush = Color.FromRgb(172, 172, 172).ToBrush(1),
                        BorderThickness = new Thickness(0),
                        Tag = row
                    };
                    result.Click += PropertyNode_Click;

                    return result;
                })
                {
                    HeaderText = "Property"
                });
            
            // Value column: a disabled text box shows the expression, and an Edit button opens the
            // expression editor through Value_Click.
            ActionColumns.Add(
                new DynamicTemplateColumn(row =>
                {
                    var item = LoadItem(row);
                    var dock = new DockPanel();

                    var text = new TextBox
                    {
                        Background = Colors.LightYellow.ToBrush(1),
                        IsEnabled = false,
                        BorderThickness = new Thickness(0),
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(2,0,0,0),
                        Text = item.PropertyInitializer.Value
                    };
                    var editor = new Button
                    {
                        Content = "Edit",
                        Padding = new Thickness(5),
                        MinWidth = 30,
                        Tag = row
                    };
                    editor.BorderBrush = Colors.Silver.ToBrush(1);
                    editor.BorderThickness = new Thickness(0.75,  0,0,0);
                    editor.Click += Value_Click;
                    DockPanel.SetDock(editor, Dock.Right);
                    
                    // The button is added first and docked right. The text box is the last child,
                    // so it fills the remaining width.
                    dock.Children.Add(editor);
                    DockPanel.SetDock(text, Dock.Left);
                    dock.Children.Add(text);
                    return dock;
                })
                {
                    HeaderText = "Value"
                });
            
            // Delete column, handled by DeleteButton_Click.
            ActionColumns.Add(new DynamicImageColumn(_delete, DeleteButton_Click));

        }
        
        /// <summary>
        /// Returns true only when the row was deleted after the user confirmed. A null row, a
        /// refusal or a row that cannot be deleted returns false. Selection is cleared after a
        /// deletion.
        /// </summary>
        private bool DeleteButton_Click(CoreRow row)
        {
            if (row == null)
                return false;
            var items = new[] { row };
            if (CanDeleteItems(items)
                && MessageWindow.ShowYesNo("Are you sure you wish to delete the selected records?",
                    "Confirm Delete"))
            {
                DeleteItems(items);
                SelectedRows = Array.Empty<CoreRow>();
                DoChanged();
                return true;
            }

            return false;
        }

        protected override IDynamicGridUIComponent<PropertyInitializerEditItem> CreateUIComponent()
        {
            return new UIComponent
            {
                Parent = this
            };
        }
        
        /// <summary>
        /// Discards the base options, then allows only adding rows, and makes the grid read-only
        /// when no entity type is set.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.Clear();

            options.ReadOnly = EntityType == null;
            options.AddRows = true;
        }

        /// <summary>
        /// Adds nothing when there is no entity type or the user cancels the picker. Otherwise it
        /// creates one row for the chosen property with an empty expression.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            if (EntityType == null)
                return;
            if (DynamicGridColumnNameSelectorGrid.SelectColumnName(EntityType, ColumnNames, out var columnName))
            {
                var column = DatabaseSchema.PropertyStrict(EntityType, columnName);
                CreateItems(() => new[]
                {
                    new PropertyInitializerEditItem
                    {
                        PropertyInitializer = new PropertyInitializer(column, "")
                    }
                });
            }
        }

        /// <summary>
        /// Opens the expression editor with the data model's variable names. The row is updated and
        /// a change raised only when the expression actually differs, so confirming without an edit
        /// leaves Changed as it was.
        /// </summary>
        private void Value_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.Tag is not CoreRow row)
                return;

            if (EntityType == null)
                return;
            
            // Edit the data model assignment
            var item = LoadItem(row);
            var editor = new ExpressionEditorWindow(DataModelDefinition.GetVariables().Select(x => x.Name).ToArray())
            {
                Expression = item.PropertyInitializer.Value
            };
            if (editor.ShowDialog() == true)
            {
                if (item.PropertyInitializer.Value != editor.Expression)
                {
                    item.PropertyInitializer.Value = editor.Expression;
                    UpdateRow(row, item, true);
                    DoChanged();
                }
            }
        }

        /// <summary>
        /// Lets the user pick a different property for an existing row while keeping its value
        /// expression. Choosing the same property changes nothing.
        /// </summary>
        private void PropertyNode_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.Tag is not CoreRow row)
                return;

            if (EntityType == null)
                return;
            
            // Edit the property node
            var item = LoadItem(row);
            if (DynamicGridColumnNameSelectorGrid.SelectColumnName(EntityType, ColumnNames, out var node))
            {
                if (item.PropertyInitializer.Property.Name != node)
                {
                    item.PropertyInitializer.Property = DatabaseSchema.PropertyStrict(EntityType, node);
                    UpdateRow(row, item, true);
                    DoChanged();
                }
            }
        }

        /// <summary>
        /// Supplies no cell selection background brush in place of the base component's.
        /// </summary>
        private class UIComponent: DynamicGridGridUIComponent<PropertyInitializerEditItem>
        {
            protected override Brush? GetCellSelectionBackgroundBrush() => null;
        }


    }
}
