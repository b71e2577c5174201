/*
 * Edits a string folder path as a disabled text box with Select and Clear buttons beside it.
 * Configure copies the starting folder from the FolderEditor definition. Select opens a Windows
 * Forms folder browser and writes the chosen path back. Both buttons report the change through
 * CheckChanged. RetrieveValue and UpdateValue move the value straight to and from the text box, so
 * the path it shows is the value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;


namespace ObmeLor.DynamicGrid;

public class FolderEditorControl : DynamicEditorControl<string, FolderEditor>
{
    /// <summary>
    /// Assigned only in CreateEditor. SetColor, SetFocus, the click handlers and the value methods
    /// all dereference it, so they rely on CreateEditor having run first.
    /// </summary>
    private TextBox Editor;

    public Environment.SpecialFolder InitialFolder { get; set; }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        // Asks for the largest width an int can express, while the height stays fixed at 25.
        return int.MaxValue;
    }

    public override void SetColor(Color color)
    {
        Editor.Background = new SolidColorBrush(color);
    }

    public override void SetFocus()
    {
        Editor.Focus();
    }

    public override void Configure()
    {
        // EditorDefinition comes from the base class. Only its InitialFolder is used here, and
        // only when the text box is blank at the moment Select is clicked.
        InitialFolder = EditorDefinition.InitialFolder;
    }

    protected override FrameworkElement CreateEditor()
    {
        var panel = new Grid()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // Three columns: the text box takes the remaining star width, and each button gets a fixed
        // 50 pixels.
        panel.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1, GridUnitType.Star)
        });

        panel.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(50, GridUnitType.Pixel)
        });

        panel.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(50, GridUnitType.Pixel)
        });

        // The text box is created disabled, so the path can change only through the Select and
        // Clear buttons or UpdateValue.
        Editor = new TextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 0),
            IsEnabled = false
        };

        Editor.SetValue(Grid.ColumnProperty, 0);
        Editor.SetValue(Grid.RowProperty, 0);
        panel.Children.Add(Editor);

        // The buttons are not focusable, so keyboard focus goes to the text box, which SetFocus
        // also targets.
        var select = new Button()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(5, 1, 0, 1),
            Content = "Select",
            Focusable = false,
        };
        select.SetValue(Grid.ColumnProperty, 1);
        select.SetValue(Grid.RowProperty, 0);
        select.Click += Select_Click;
        panel.Children.Add(select);

        var clear = new Button()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(5, 1, 0, 1),
            Content = "Clear",
            Focusable = false,
        };
        clear.SetValue(Grid.ColumnProperty, 2);
        clear.SetValue(Grid.RowProperty, 0);
        clear.Click += Clear_Click;
        panel.Children.Add(clear);

        return panel;
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog();

        // Blank or whitespace text starts the browser at the configured special folder's path.
        // Otherwise it reopens at the folder already shown.
        dialog.SelectedPath = string.IsNullOrWhiteSpace(Editor.Text) ? Environment.GetFolderPath(InitialFolder) : Editor.Text;

        // CheckChanged runs only when the dialog returns OK, so cancelling leaves both the text
        // and change tracking untouched.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            Editor.Text = dialog.SelectedPath;
            CheckChanged();
        }

    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Clearing stores an empty string rather than null, so RetrieveValue then returns "".
        Editor.Text = "";
        CheckChanged();
    }

    protected override string RetrieveValue()
    {
        return Editor.Text;
    }

    protected override void UpdateValue(string value)
    {
        // Unlike the button handlers, this does not call CheckChanged.
        Editor.Text = value;
    }
}
