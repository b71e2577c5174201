/*
 * A modal prompt for one piece of text. Its OK button stays disabled while the text is blank
 * unless blank input is allowed. Execute builds the dialog, sets line handling and returns the
 * entered text through its ref argument.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Wpf;

namespace ObmeLor.WPF;

public partial class TextBoxDialog : ThemableWindow
{
    private readonly bool _allowblank;
    
    public TextBoxDialog(string caption, string text, bool allowblank)
    {
        // The flag is set before Memo.Text is assigned, because that assignment can raise
        // TextChanged, and the handler reads this flag.
        _allowblank = allowblank;
        InitializeComponent();
        Title = caption;
        Memo.Text = text;
        // This check is repeated here because assigning text equal to the current text, such as an
        // empty string, raises no TextChanged.
        OK.IsEnabled = _allowblank || !string.IsNullOrWhiteSpace(Memo.Text);
    }

    public string Text
    {
        get => Memo.Text;
        set => Memo.Text = value;
    }

    private void Memo_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        OK.IsEnabled = _allowblank || !string.IsNullOrWhiteSpace(Memo.Text);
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

    /// <summary>
    /// Blank text is accepted by default; on cancel the text argument is left untouched.
    /// </summary>
    /// <summary>A multiline dialog takes Enter as a new line and wraps the text.</summary>
    public static bool Execute(string caption, ref string text, bool allowblank = true, bool multiline = false)
    {
        TextBoxDialog dlg = new TextBoxDialog(caption, text, allowblank);
        dlg.Memo.AcceptsReturn = multiline;
        dlg.Memo.TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap;
        if (dlg.ShowDialog() == true)
        {
            text = dlg.Memo.Text;
            return true;
        }
        return false;
    }
}
