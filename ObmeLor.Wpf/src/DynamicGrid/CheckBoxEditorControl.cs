/*
 * Edits a boolean as a check box, reporting each change through the inherited CheckChanged and
 * reading an indeterminate state as false.
 */
using ObmeLor.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid
{
    public class CheckBoxEditorControl : DynamicEditorControl<bool, CheckBoxEditor>
    {

        private CheckBox Editor;
        public override void Configure()
        {   
        }
        protected override FrameworkElement CreateEditor()
        {
            Editor = new CheckBox()
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Both Checked and Unchecked report a change, and WPF raises them also when
            // UpdateValue changes IsChecked from code, so loading a different value calls
            // CheckChanged too.
            Editor.Checked += (o, e) =>
            {
                CheckChanged();    
            };
            Editor.Unchecked += (o, e) =>
            {
                CheckChanged();
            };
            return Editor;
        }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            return 25;
        }
        protected override bool RetrieveValue()
        {
            return Editor.IsChecked ?? false;
        }
        protected override void UpdateValue(bool value)
        {
            Editor.IsChecked = value;
        }

        public override void SetFocus()
        {
            Editor.Focus();
        }

        /// <summary>
        /// Paints only the check box background.
        /// </summary>
        public override void SetColor( Color color)
        {
            Editor.Background = new SolidColorBrush(color);
        }
    }

   

}
