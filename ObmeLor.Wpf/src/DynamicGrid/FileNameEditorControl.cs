/*
 * An editor for a file path, made of a disabled text box with Select and Clear buttons and, when
 * AllowView is set, a View button. Configure copies the file mask and the view and existence
 * options from EditorDefinition. CreateEditor reads AllowView, so the View button appears only if
 * that flag is true when the editor is built. Select and Clear change the text and then call
 * CheckChanged, while RetrieveValue and UpdateValue pass the path string to and from the base
 * control.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using Microsoft.Win32;

namespace ObmeLor.DynamicGrid
{
    public class FileNameEditorControl : DynamicEditorControl<string, FileNameEditor>
    {
        /// <summary>
        /// Passed unchanged as the Filter of the open or save dialog.
        /// </summary>
        public string Filter { get; set; }
        public bool AllowView { get; set; }
        /// <summary>
        /// Chooses the dialog: true uses OpenFileDialog to pick an existing file, and false uses a
        /// SaveFileDialog that also accepts a new name.
        /// </summary>
        public bool RequireExisting { get; set; }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        public override void SetFocus()
        {
            Editor.Focus();
        }

        public override void SetColor(Color color)
        {
            Editor.Background = new SolidColorBrush(color);
        }

        public override void Configure()
        {
            Filter = EditorDefinition.FileMask;
            AllowView = EditorDefinition.AllowView;
            RequireExisting = EditorDefinition.RequireExisting;
        }

        /// <summary>
        /// Holds the path. It is created disabled in CreateEditor, so the user changes it only
        /// through the buttons.
        /// </summary>
        private TextBox Editor;

        /// <summary>
        /// Lays out a single row: a star column lets the text box take the remaining width, and
        /// three auto columns hold the 45-pixel buttons. Column 3 stays empty when View is not
        /// added.
        /// </summary>
        protected override FrameworkElement CreateEditor()
        {
            var result = new Grid
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            result.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            result.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            result.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            result.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

            Editor = new TextBox
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 0),
                IsEnabled = false
            };
            Editor.SetValue(Grid.ColumnProperty, 0);
            Editor.SetValue(Grid.RowProperty, 0);
            result.Children.Add(Editor);

            // The buttons are not focusable, so clicking one leaves keyboard focus where it was.
            var button = new Button
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(5, 1, 0, 1),
                Width = 45,
                Content = "Select",
                Focusable = false
            };
            button.SetValue(Grid.ColumnProperty, 1);
            button.SetValue(Grid.RowProperty, 0);

            button.Click += Select_Click;
            result.Children.Add(button);

            button = new Button
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(5, 1, 0, 1),
                Width = 45,
                Content = "Clear",
                Focusable = false,
            };
            button.SetValue(Grid.ColumnProperty, 2);
            button.SetValue(Grid.RowProperty, 0);

            button.Click += Clear_Click;
            result.Children.Add(button);

            if (AllowView)
            {
                button = new Button
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(5, 1, 0, 1),
                    Width = 45,
                    Content = "View",
                    Focusable = false
                };
                button.SetValue(Grid.ColumnProperty, 3);
                button.SetValue(Grid.RowProperty, 0);
                button.Click += View_Click;
                result.Children.Add(button);
            }

            return result;
        }

        /// <summary>
        /// ShowDialog returns a nullable bool, and GetValueOrDefault turns cancel or null into
        /// false. The text and CheckChanged are therefore touched only when a file was actually
        /// chosen.
        /// </summary>
        private void Select_Click(object sender, RoutedEventArgs e)
        {
            if (RequireExisting)
            {
                var selector = new OpenFileDialog
                {
                    Filter = Filter,
                    Title = "Open File"
                };
                if (selector.ShowDialog().GetValueOrDefault())
                {
                    Editor.Text = selector.FileName;
                    CheckChanged();
                }
            }
            else
            {
                // AddExtension appends the filter's extension to a name typed without one.
                // OverwritePrompt is off, so choosing an existing file asks for no confirmation.
                var selector = new SaveFileDialog
                {
                    Filter = Filter,
                    Title = "Open File",
                    AddExtension = true,
                    OverwritePrompt = false
                };
                if (selector.ShowDialog().GetValueOrDefault())
                {
                    Editor.Text = selector.FileName;
                    CheckChanged();
                }
            }
        }

        /// <summary>
        /// Opens the path through the shell with UseShellExecute, so the file opens in its
        /// associated program; an empty path shows a prompt instead. Errors the shell raises as
        /// Win32Exception, such as a missing file or no associated program, appear in a message
        /// box.
        /// </summary>
        private void View_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Editor.Text))
            {
                MessageBox.Show("Please select a document first!");
                return;
            }

            try
            {
                var returns = Process.Start(new ProcessStartInfo
                {
                    Verb = "open",
                    WindowStyle = ProcessWindowStyle.Normal,
                    FileName = Editor.Text,
                    UseShellExecute = true
                });
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                MessageBox.Show("Unable to open the document: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the path to an empty string rather than null and reports the change.
        /// </summary>
        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            Editor.Text = "";
            CheckChanged();
        }
        protected override string RetrieveValue()
        {
            return Editor.Text;
        }

        /// <summary>
        /// Sets the text without calling CheckChanged, unlike the Select and Clear buttons.
        /// </summary>
        protected override void UpdateValue(string value)
        {
            Editor.Text = value;
        }
    }

}
