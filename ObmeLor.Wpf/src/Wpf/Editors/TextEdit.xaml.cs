/*
 * Modal prompt for a single text value, with an optional prompt label. The Execute overloads seed
 * the editor, show the dialog and write the edited text back through the ref argument only when it
 * closes with a true result; otherwise they return false. When the window loads, the text is
 * focused and selected, so typing replaces it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObmeLor.Wpf.Editors;

public partial class TextEdit : ThemableWindow
{

    public TextEdit()
    {
        InitializeComponent();
    }

    public TextEdit(string caption, string text = "")
    {
        InitializeComponent();
        Title = caption;
        TextEditor.Text = text;
    }

    /// <summary>
    /// A null prompt leaves the label without content.
    /// </summary>
    public TextEdit(string caption, string? prompt, string text = "")
    {
        InitializeComponent();
        Title = caption;
        Prompt.Content = prompt;
        TextEditor.Text = text;
    }

    public string Text
    {
        get => TextEditor.Text;
        set => TextEditor.Text = value;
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

    public static bool Execute(string caption, ref string text)
    {
        TextEdit dialog = new TextEdit(caption, text);
        if ( dialog.ShowDialog() is true )
        {
            text = dialog.Text;
            return true;
        }
        return false;
    }

    public static bool Execute(string caption, string prompt, ref string text)
    {
        TextEdit dialog = new TextEdit(caption, prompt, text);
        if ( dialog.ShowDialog() is true )
        {
            text = dialog.Text;
            return true;
        }
        return false;
    }

    private void ThemableWindow_Loaded(object sender, RoutedEventArgs e)
    {
        TextEditor.Focus();
        TextEditor.SelectAll();
    }

    /// <summary>
    /// Enter accepts and Escape cancels straight from the editor, the same as the OK and Cancel
    /// buttons; other keys pass through to the text box.
    /// </summary>
    private void TextEditor_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
        case Key.Return:
            this.DialogResult = true;
            Close();
            break;
        case Key.Escape:
            this.DialogResult = false;
            Close();
            break;
        }
    }
} 
