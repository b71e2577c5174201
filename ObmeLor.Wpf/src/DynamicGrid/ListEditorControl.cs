/*
 * Shows a list value as a labelled button that opens the list in an editable items grid inside a
 * modal window. Configure copies the window size and direct-edit setting from the definition. The
 * click handler builds a grid for the list's element type, enables adding, editing and deleting
 * rows with a record count, and sizes the window from those settings. RetrieveValue and
 * UpdateValue hold the list reference itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.WPF;
using System.Collections;
using System.ComponentModel;

namespace ObmeLor.DynamicGrid
{
    public class ListEditorControl : DynamicEditorControl<IList, ListEditor>
    {

        public ListEditorControl()
        {

        }

        public int ListWidth { get; set; }

        public int ListHeight { get; set; }
        
        public bool DirectEdit { get; set; }

        private Button Editor;

        private IList _data;

        protected override FrameworkElement CreateEditor()
        {
            Editor = new Button()
            {
                Content = EditorDefinition.Label,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Editor.Click += (sender, args) =>
            {
                // A null list gives the grid nothing to show, so the click is ignored.
                if (_data == null)
                    return;
                // The element type is the first generic argument of the list's runtime type, e.g.
                // string for a List<string>; a non-generic list has none, and First then throws.
                Type type = _data.GetType().GetGenericArguments().First();
                if (Activator.CreateInstance(DynamicGridUtils.FindDynamicGrid(typeof(DynamicItemsListGrid<>), type)) is IDynamicItemsListGrid grid)
                {
                    grid.Items = _data;

                    // Subscribed before Reconfigure is called so these options apply to the first
                    // configuration; DirectEdit is only turned on here, never off.
                    grid.OnReconfigure += (DynamicGridOptions options) =>
                    {
                        options.AddRows = true;
                        options.EditRows = true;
                        options.DeleteRows = true;
                        options.RecordCount = true;
                        if( DirectEdit)
                        {
                            options.DirectEdit = true;
                        }
                        
                    };
                    grid.Reconfigure();
                    Window window = DynamicGridUtils.CreateGridWindow("Edit Items", grid, false);
                    // A setting of 0 or less keeps the window's own width or height.
                    if (ListWidth > 0)
                        window.Width = ListWidth;
                    if (ListHeight > 0)
                        window.Height = ListHeight;
                    window.ShowDialog();
                }
            };
            return Editor;
        }

        public override void Configure()
        {
            var editor = EditorDefinition;
            if (editor == null)
                return;
            
            // The click handler reads these properties, so a value set on them after Configure
            // also applies to the next window.
            ListWidth = editor.ListWidth;
            ListHeight = editor.ListHeight;
            DirectEdit = editor.DirectEdit;
            
        }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            return 100;
        }

        protected override IList RetrieveValue()
        {
            return _data;
        }

        protected override void UpdateValue(IList value)
        {
            _data = value;
        }

        public override void SetFocus()
        {
            Editor.Focus();
        }

        public override void SetColor(Color color)
        {
        }
    }

}
