/*
 * Edits a timestamp the user can't type: a read-only, non-focusable picker shows the date and
 * time, and a single button either stamps the current moment ("Set") or clears it ("Clear"). The
 * button's caption doubles as the state: ButtonClick reads it to choose the action, and both
 * ButtonClick and UpdateValue reset it according to whether a value is present. An empty value is
 * carried as DateTime.MinValue in both directions. The other members use the picker and button
 * without null checks, so CreateEditor must run first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.Wpf;
using Xceed.Wpf.Toolkit;
using DockPanel = System.Windows.Controls.DockPanel;

namespace ObmeLor.DynamicGrid
{
    public class TimestampEditorControl : DynamicEditorControl<System.DateTime, TimestampEditor>
    {
        private Button Button;

        private DateTimePicker Editor;

        public override void Configure()
        {
        }

        protected override FrameworkElement CreateEditor()
        {
            var result = new DockPanel()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Read-only, unfocusable and grey, so the value changes only through the button; its
            // fixed width of 150 is also what DesiredWidth counts.
            Editor = new DateTimePicker()
            {
                Format = DateTimeFormat.Custom,
                FormatString = "dd MMM yyyy HH:mm:ss",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                ShowButtonSpinner = false,
                Focusable = false,
                IsReadOnly = true,
                Background = new SolidColorBrush(Colors.Gainsboro),
                Width = 150
            };
            Editor.SetValue(DockPanel.DockProperty, Dock.Left);

            Button = new Button()
            {
                Content = "Set",
                Width = 45,
                Margin = new Thickness(5, 0, 0, 0),
                Focusable = true
            };
            Button.SetValue(DockPanel.DockProperty, Dock.Right);
            Button.Click += ButtonClick;

            // The button is added first, so it docks right; the picker, added last, fills the
            // rest.
            result.Children.Add(Button);
            result.Children.Add(Editor);

            return result;
        }

        /// <summary>
        /// The caption picks the action: "Set" stamps the current time, and any other caption
        /// clears. The caption is then recomputed from the resulting value, so it matches the value
        /// afterwards.
        /// </summary>
        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            if (((string)Button.Content).Equals("Set"))
            {
                Editor.Value = System.DateTime.Now;
            }
            else
            {
                Editor.Value = null;
            }

            Button.Content = Editor.Value.HasValue ? "Clear" : "Set";

            CheckChanged();
        }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            // The picker's 150 plus the button width and its left margin of 5: 150 + 45 + 5 = 200.
            // This reads Button, so it needs CreateEditor first.
            return 150 + (int)Button.Width + 5;
        }

        protected override System.DateTime RetrieveValue()
        {
            if (Editor.Value.HasValue)
            {
                return Editor.Value.Value;
            }

            // An empty picker is reported as MinValue, which UpdateValue treats as empty, so a
            // round trip keeps it empty.
            return System.DateTime.MinValue;
        }

        /// <summary>
        /// MinValue means no timestamp, which clears the picker and offers "Set"; any other value
        /// is shown and offers "Clear".
        /// </summary>
        protected override void UpdateValue(System.DateTime value)
        {
            if (value != System.DateTime.MinValue)
            {
                Editor.Value = value;
                Button.Content = "Clear";
            }
            else
            {
                Editor.Value = null;
                Button.Content = "Set";
            }
        }

        public override void SetFocus()
        {
            // Focus goes to the button because the picker is not focusable.
            Button.Focus();
        }

        /// <summary>
        /// Left empty, so the picker keeps its fixed grey background.
        /// </summary>
        public override void SetColor(Color color)
        {
        }
    }
}
