/*
 * Edits a nullable bool with a three-state check box, where the indeterminate state stands for
 * null. Each of the three state events reports a change through CheckChanged, whether the state
 * was changed by the user or set through UpdateValue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public class NullableCheckBoxEditorControl : DynamicEditorControl<bool?, CheckBoxEditor>
    {
        private CheckBox Editor;

        public override void Configure()
        {
            
        }

        protected override FrameworkElement CreateEditor()
        {
            // IsThreeState lets a user's click reach the null state as well as checked and
            // unchecked.
            Editor = new CheckBox()
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsThreeState = true
            };

            Editor.Checked += (o, e) => CheckChanged();
            Editor.Unchecked += (o, e) => CheckChanged();
            Editor.Indeterminate += (o, e) => CheckChanged();
            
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

        protected override bool? RetrieveValue()
        {
            // Returns null when the box is indeterminate.
            return Editor.IsChecked;
        }

        protected override void UpdateValue(bool? value)
        {
            Editor.IsChecked = value;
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
}
