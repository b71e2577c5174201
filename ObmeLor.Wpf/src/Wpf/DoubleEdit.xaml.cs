/*
 * A modal dialog for entering a double within a minimum, a maximum and a number of decimal places.
 * The OK button and the Enter key both go through Confirm. Confirm closes the dialog only when the
 * value lies in range; otherwise it shows a message and the dialog stays open. Execute copies the
 * value back only after a confirmed close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObmeLor.Wpf;

namespace ObmeLor.WPF;
/// <summary>
/// Interaction logic for DoubleEdit.xaml
/// </summary>
public partial class DoubleEdit : ThemableWindow
{

    public DoubleEdit(string title, double min, double max, int decimals, double value)
    {
        InitializeComponent();
        Title = title;
        Value = value;
        Editor.NumberDecimalDigits = decimals;
        Editor.MinValue = min;
        Editor.MaxValue = max;
    }

    public int DecimalPlaces
    {
        get => Editor.NumberDecimalDigits;
        set => Editor.NumberDecimalDigits = value;
    }

    public double Value
    {
        // An empty editor reads as 0.
        get => Editor.Value ?? 0;
        set => Editor.Value = value;
    }

    private void Confirm()
    {
        // Comparing a null editor value is false, so an empty editor fails this check. With min 0,
        // max 10 and value 12.5, the message is shown and the dialog stays open.
        if (Editor.Value >= Editor.MinValue && Editor.Value <= Editor.MaxValue)
        {
            DialogResult = true;
            Close();
        }
        else
        {
            MessageBox.Show($"Value must be in range [{Editor.MinValue}, {Editor.MaxValue}]");
        }
    }
    
    private void OK_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Confirm();
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public static bool Execute(string title, double min, double max, int decimals, ref double value)
    {
        var edit = new DoubleEdit(title, min, max, decimals, value);
        if (edit.ShowDialog() ?? false)
        {
            value = edit.Value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Focuses the editor on load so the user can type right away.
    /// </summary>
    private void ThemableWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        Editor.Focus();
    }

    /// <summary>
    /// Enter on key-up runs the same range-checked confirmation as the OK button.
    /// </summary>
    private void Editor_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            Confirm();
        }
    }
}
