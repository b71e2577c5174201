/*
 * A modal dialog that edits a System.Drawing.Color with a WPF colour picker. Execute builds the
 * dialog and shows it. Only when OK closes it does Execute copy the chosen colour back through the
 * ref parameter and return true.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Wpf;

namespace ObmeLor.WPF;
/// <summary>
/// Interaction logic for ColorEdit.xaml
/// </summary>
public partial class ColorEdit : ThemableWindow
{

    public ColorEdit(string title, System.Drawing.Color value)
    {
        InitializeComponent();
        Title = title;
        Value = value;
    }

    public System.Drawing.Color Value
    {
        // Reads SelectedColor.Value, so a colour must be selected, or the nullable throws. Only
        // the four ARGB channels are copied.
        get => System.Drawing.Color.FromArgb(Editor.SelectedColor.Value.A, Editor.SelectedColor.Value.R,
            Editor.SelectedColor.Value.G, Editor.SelectedColor.Value.B);
        // Converts channel by channel, so a named colour arrives here as plain ARGB values.
        set => Editor.SelectedColor = System.Windows.Media.Color.FromArgb(value.A, value.R, value.G, value.B);
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public static bool Execute(string title, ref System.Drawing.Color value)
    {
        var view = new ColorEdit(title, value);
        // ShowDialog returns a nullable bool, and a null result counts as cancelled.
        if (view.ShowDialog() ?? false)
        {
            value = view.Value;
            return true;
        }

        return false;
    }
}
