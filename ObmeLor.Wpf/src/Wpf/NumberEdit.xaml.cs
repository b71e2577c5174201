/*
 * A modal dialog for entering an integer between a minimum and a maximum. OK closes it only when
 * the value is in range. Execute writes the value back through the ref parameter only after such a
 * close.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Wpf;

namespace ObmeLor.WPF;
/// <summary>
/// Interaction logic for NumberEdit.xaml
/// </summary>
public partial class NumberEdit : ThemableWindow
{

    public NumberEdit(string title, int min, int max, int value)
    {
        InitializeComponent();
        Title = title;
        Value = value;
        Editor.Minimum = min;
        Editor.Maximum = max;
    }

    public int Value
    {
        // An empty editor reads as 0.
        get => Editor.Value ?? 0;
        set => Editor.Value = value;
    }

    private void OK_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A null editor value fails both comparisons. With min 1 and max 5, a value of 7 shows the
        // message, and the dialog stays open.
        if (Editor.Value >= Editor.Minimum && Editor.Value <= Editor.Maximum)
        {
            DialogResult = true;
            Close();
        }
        else
        {
            MessageBox.Show($"Value must be in range [{Editor.Minimum}, {Editor.Maximum}]");
        }
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public static bool Execute(string title, int min, int max, ref int value)
    {
        var edit = new NumberEdit(title, min, max, value);
        if (edit.ShowDialog() ?? false)
        {
            value = edit.Value;
            return true;
        }

        return false;
    }
}
