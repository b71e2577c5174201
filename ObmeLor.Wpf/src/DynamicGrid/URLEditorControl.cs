/*
 * Edits a URL as plain text beside a "Go" button that hands the text to the operating system shell
 * to open. Every text change calls CheckChanged, and the value is read and written as the raw text
 * with no checking. If starting the process fails, the message is shown in a message box rather
 * than leaving the click handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.Wpf;
using DockPanel = System.Windows.Controls.DockPanel;

namespace ObmeLor.DynamicGrid
{
    public class URLEditorControl : DynamicEditorControl<string, URLEditor>
    {
        private TextBox Editor;

        public override void Configure()
        {
        }

        protected override FrameworkElement CreateEditor()
        {
            var result = new DockPanel()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var GoButton = new Button()
            {
                Content = "Go",
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(5,0,5,0)
            };
            // With UseShellExecute the shell chooses how to open the text, such as the default
            // browser for a web address; any exception Process.Start throws is caught and only its
            // message shown.
            GoButton.Click += (o, e) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Editor.Text) { UseShellExecute = true });
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            };
            GoButton.SetValue(DockPanel.DockProperty, Dock.Right);
            // Added before the text box so it docks right, and the text box, added last, fills the
            // remaining width.
            result.Children.Add(GoButton);

            Editor = new TextBox()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 5, 0)
            };

            Editor.SetValue(DockPanel.DockProperty, Dock.Left);

            // Fires on every keystroke and also when UpdateValue assigns text that differs, so
            // loading a value reports a change too.
            Editor.TextChanged += (o, e) => { CheckChanged(); };

            result.Children.Add(Editor);

            return result;
        }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            // The largest int, so this editor asks for as much width as its host can give.
            return int.MaxValue;
        }

        protected override string RetrieveValue()
        {
            return Editor.Text;
        }

        protected override void UpdateValue(string value)
        {
            Editor.Text = value;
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
