/*
 * Modal password prompt built around a password box. Execute seeds the box with the given password
 * and copies the edited value back through the ref argument only when OK closes the dialog.
 * Cancel, or closing the window, leaves the argument unchanged and returns false.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.Wpf.Editors;

public partial class PasswordDialog : ThemableWindow
{

    public PasswordDialog(string caption, string password = "")
    {
        InitializeComponent();
        Title = caption;
        PasswordEditor.Password = password;
    }

    public string Password
    {
        get => PasswordEditor.Password;
        set => PasswordEditor.Password = value;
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

    public static bool Execute(string caption, ref string password)
    {
        PasswordDialog dialog = new PasswordDialog(caption, password);
        if (dialog.ShowDialog() is true)
        {
            password = dialog.Password;
            return true;
        }
        else
        {
            return false;
        }
    }
}
