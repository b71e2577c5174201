/*
 * Edits a filter that is stored as a serialized string in the dynamic grid. The string is the
 * serialization of a Filter<T>, where T is FilterType, which is taken from the editor definition
 * when the editor is built. The Edit button opens FilterEditorWindow through reflection, because T
 * is only known at run time. An accepted dialog replaces Filter, refreshes the read-only summary
 * text and calls CheckChanged. RetrieveValue and UpdateValue convert between Filter and the
 * string, so Filter is the state that the dialog and both conversions share.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{
    public class FilterEditorControl : DynamicEditorControl<string, FilterEditor>
    {
        private TextBox TextBox { get; set; }

        private Button Edit { get; set; }

        /// <summary>
        /// Null until UpdateValue loads a filter or the dialog accepts one; its ToString is the
        /// text shown in the TextBox.
        /// </summary>
        private IFilter Filter { get; set; }


        private Type _filterType { get; set; }

        public Type FilterType
        {
            get => _filterType;
            // A new type discards the current filter and its text, because a Filter<T> built for
            // the old type no longer matches. The null checks are needed because CreateEditor
            // assigns this before TextBox and Edit exist. CheckChanged runs on every assignment,
            // even when the type is unchanged.
            set
            {
                if (_filterType != value)
                {
                    if(TextBox != null) TextBox.Text = "";
                    Filter = null;
                }
                _filterType = value;
                if(Edit != null) Edit.IsEnabled = value != null;
                CheckChanged();
            }
        }
        
        public FilterEditorConfiguration Configuration { get; set; }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        public override void SetColor(System.Windows.Media.Color color)
        {
            TextBox.Background = new System.Windows.Media.SolidColorBrush(color);
        }

        public override void SetFocus()
        {
            TextBox.Focus();
        }
        
        public override void Configure() 
        {
        }

        protected override FrameworkElement CreateEditor()
        {
            // Assigned before the controls exist, so the setter skips its TextBox and Edit updates
            // here; Edit gets its enabled state from its own initializer instead.
            FilterType = EditorDefinition.Type;

            Grid Container = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ColumnDefinitions =
                {
                    new ColumnDefinition()
                    {
                        // The star column gives the TextBox all the width left over after the
                        // auto-sized button column.
                        Width = new GridLength(1.0, GridUnitType.Star)
                    },
                    new ColumnDefinition()
                    {
                        Width = GridLength.Auto
                    }                    
                }
            };
            
            // Disabled, so the summary can change only through the dialog or through UpdateValue.
            TextBox = new TextBox()
            {
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0,0,0,0),
                IsEnabled = false
            };
            TextBox.SetValue(Grid.ColumnProperty, 0);
            TextBox.SetValue(Grid.RowProperty, 0);
            
            Edit = new Button()
            {
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5,1,0,1),
                Width = 45,
                Content = "Edit",
                Focusable = false,
                IsEnabled = FilterType != null
            };
            Edit.SetValue(Grid.ColumnProperty, 1);
            Edit.SetValue(Grid.RowProperty, 0);

            Edit.Click += EditButton_Click;

            Container.Children.Add(TextBox);
            Container.Children.Add(Edit);

            return Container;
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            FilterEditorWindow window = new FilterEditorWindow(Configuration);
            
            // SetFilter and GetFilter are generic, so they are closed over FilterType at run time.
            // For example, with FilterType typeof(X) the calls become SetFilter<X> and
            // GetFilter<X>.
            MethodInfo getFilter = typeof(FilterEditorWindow).GetMethod(nameof(FilterEditorWindow.GetFilter)).MakeGenericMethod(FilterType); 
            MethodInfo setFilter = typeof(FilterEditorWindow).GetMethod(nameof(FilterEditorWindow.SetFilter)).MakeGenericMethod(FilterType); 
            
            // With no current filter, an empty Filter<FilterType> is created so the dialog always
            // has a root to edit.
            IFilter filter = Filter ?? Activator.CreateInstance(typeof(Filter<>).MakeGenericType(FilterType)) as IFilter;
            setFilter.Invoke(window, new object[] { filter });
            // A null or false result counts as cancel and leaves Filter and the text unchanged.
            if (window.ShowDialog() ?? false)
            {
                Filter = getFilter.Invoke(window, Array.Empty<object>()) as IFilter;
                TextBox.Text = Filter?.ToString();
                
                CheckChanged();
            }
        }
        
        protected override string RetrieveValue()
        {
            // A missing filter is stored as an empty string.
            if (Filter == null) return "";
            return Serialization.Serialize(Filter, false);
        }

        protected override void UpdateValue(string value)
        {
            // The value is deserialized as the concrete Filter<FilterType>. With no type set, any
            // incoming value is dropped. TextBox must already exist, so this runs only after
            // CreateEditor.
            if (FilterType != null)
            {
                Filter = Serialization.Deserialize(typeof(Filter<>).MakeGenericType(FilterType), value, false) as IFilter;
            }
            else
            {
                Filter = null;
            }

            TextBox.Text = Filter?.ToString();
        }
        
    }    
}
