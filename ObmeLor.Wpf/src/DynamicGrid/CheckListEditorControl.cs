/*
 * Edits a string-to-bool dictionary as a list of check boxes, with one box per lookup row and a
 * checked box meaning true. Configure asks the host for lookup rows, which arrive through
 * LoadLookups, and the current value arrives through UpdateValue. SetupCheckListBox builds the
 * list only once both are present, so whichever call comes second fills it. The bLoading flag
 * keeps the events raised while filling from being reported as changes. RetrieveValue builds a new
 * dictionary of the same runtime type as the last value, with an entry for every listed item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.WPF;

using Syncfusion.Windows.Tools.Controls;

namespace ObmeLor.DynamicGrid
{
    public class CheckListEditorControl : DynamicEditorControl<Dictionary<string,bool>, CheckListEditor>, ILookupEditorControl
    {
        /// <summary>
        /// Subtracts 10 from the bound width, so a list box 400 wide gives a wrap panel 390 wide.
        /// </summary>
        private class WidthConverter : AbstractConverter<double,double>
        { 
            public CheckListEditorControl Parent { get; set; }
            public override double Convert(double value)
            {
                return value  - 10;
            }
        }

        public ILookupEditor LookupEditorDefinition => EditorDefinition;

        public Dictionary<string, string> OtherColumns { get; set; }
        /// <summary>
        /// Holds a colour asked for while the list box was disabled; SetupCheckListBox applies it
        /// when it enables the box.
        /// </summary>
        private SolidColorBrush? _color;

        /// <summary>
        /// Maps each lookup key to its display text; it stays null until LoadLookups runs.
        /// </summary>
        private Dictionary<object, string> _lookups;

        /// <summary>
        /// Runtime type of the last value given to UpdateValue; RetrieveValue creates a new
        /// instance of it, so UpdateValue must have run before RetrieveValue.
        /// </summary>
        private Type _realtype;

        private Dictionary<string, bool> _value;

        /// <summary>
        /// True while SetupCheckListBox fills the list, so the selection and check events that
        /// filling raises are not reported, and nested calls to SetupCheckListBox return at once.
        /// </summary>
        private bool bLoading;
        private CheckListBox Editor;

        public override void Configure()
        {
            CheckListEditor? definition = EditorDefinition;

            if (definition is null)
                return;

            // Items wrap in a panel that follows the list box's width, and each item gets the
            // fixed ColumnWidth, so wrapped items line up in columns.
            Editor.ItemsPanel = GetItemsPanelTemplate(definition.Width);
            Editor.ItemContainerStyle = GetItemsContainerStyle(definition.ColumnWidth);
            
            Host.LoadLookups(this);
        }

        public override int DesiredHeight()
        {
            CheckListEditor? definition = EditorDefinition;
            return definition is null ? 300 : (int)definition.Height;
        }

        public override void SetFocus()
        {
            Editor.Focus();
        }

        public void LoadLookups(CoreTable otherfields)
        {
            // The map is replaced on each call rather than merged; rows are keyed by their value
            // in this editor's ColumnName column, so a repeated key keeps the last row's Display
            // text.
            _lookups = new Dictionary<object, string>();

            foreach (CoreRow lookup in otherfields.Rows)
                _lookups[lookup[ColumnName]] = lookup["Display"].ToString() ?? string.Empty;

            SetupCheckListBox();
        }

        private ItemsPanelTemplate GetItemsPanelTemplate(double width)
        {

            FrameworkElementFactory factory = new(typeof(WrapPanel));

            // Binds the panel's width to the ActualWidth of the nearest enclosing CheckListBox
            // through WidthConverter, so items rewrap when the list box is resized.
            var binding = new Binding
            {
                RelativeSource = new(RelativeSourceMode.FindAncestor,
                    typeof(CheckListBox), 1),
                Path = new("ActualWidth"),
                Converter = new WidthConverter() { Parent = this }
            };
            factory.SetBinding(FrameworkElement.WidthProperty, binding);

            ItemsPanelTemplate template = new(factory);
            
            return template;
        }

        private Style GetItemsContainerStyle(double width)
        {
            // Gives every item the same width so that items in the wrap panel form even columns.
            Style style = new(typeof(CheckListBoxItem));
            style.Setters.Add(new Setter()
            {
                Property = FrameworkElement.WidthProperty,
                Value = width
            });
            return style;
        }

        protected override FrameworkElement CreateEditor()
        {
            // Items are KeyValuePair<object,string> entries from SetupCheckListBox, so the display
            // text is shown and the key serves as the selected value.
            CheckListBox editor = new CheckListBox
            {
                DisplayMemberPath = "Value", SelectedValuePath = "Key", HorizontalAlignment = HorizontalAlignment.Left,
                IsCheckOnFirstClick = true
            };

            Editor = editor;

            // Selection and check events both report a change unless bLoading is set.
            Editor.SelectionChanged += (o, e) =>
                                       {
                                           if (!bLoading)
                                               CheckChanged();
                                       };

            Editor.ItemChecked += (o, e) =>
                                  {
                                      if (!bLoading)
                                          CheckChanged();
                                  };

            return Editor;
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        protected override Dictionary<string, bool> RetrieveValue()
        {
            // A fresh dictionary is created on each call, so the caller never gets back the
            // instance that was passed to UpdateValue.
            _value = Activator.CreateInstance(_realtype) as Dictionary<string, bool>;

            // Every listed item gets an entry keyed by its key's string form: true if selected,
            // false otherwise. Keys in the old value that are not among the lookups are dropped.
            foreach (KeyValuePair<object, string> pair in Editor.Items)
                _value[pair.Key.ToString()] = Editor.SelectedItems.Contains(pair);

            return _value;
        }

        protected override void UpdateValue(Dictionary<string, bool> value)
        {
            _realtype = value.GetType();

            _value = value;
            // Builds the list now if the lookups have already loaded; otherwise LoadLookups builds
            // it later.
            SetupCheckListBox();
        }

        public override void SetColor(Color color)
        {
            // A disabled list box keeps the colour in _color instead of showing it.
            if (Editor.IsEnabled)
                Editor.Background = new SolidColorBrush(color);
            else
                _color = new SolidColorBrush(color);
        }

        private void SetupCheckListBox()
        {
            if (_lookups is null || _value is null)
                return;

            // Returns early when called again while the list is being filled.
            if (bLoading)
                return;

            bLoading = true;

            // Items are sorted by display text, not by key.
            List<KeyValuePair<object, string>>? lookups = _lookups.ToList();
            lookups.Sort((pair1,pair2) => pair1.Value.ToString().CompareTo(pair2.Value.ToString()));
            Editor.ItemsSource = lookups;

            if (_value != null)
            {
                // A key missing from the value is checked; only a key present with false stays
                // unchecked. For example, value {A:false} with lookups A and B checks only B.
                foreach (KeyValuePair<object, string> pair in lookups)
                {
                    string? key = pair.Key.ToString();
                    if (_value.ContainsKey(key))
                    {
                        if (_value[key])
                            Editor.SelectedItems.Add(pair);
                    }
                    else
                        Editor.SelectedItems.Add(pair);
                }
                // The box is enabled only once both value and lookups are loaded, and any colour
                // SetColor saved while it was disabled is applied here.
                Editor.IsEnabled = true;
                if (_color is not null)
                    Editor.Background = _color;                
            }
            bLoading = false;
        }
    }
}
