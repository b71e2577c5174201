/*
 * Shows form data in a window: assigning FormData puts the string into the Text control, and the
 * Close button closes the window.
 */
using System.Windows;

using ObmeLor.Wpf;

namespace PrivaTor;

/// <summary>
/// Interaction logic for DeletedFormWindow.xaml
/// </summary>
public partial class DeletedFormWindow : ThemableWindow
{
    public DeletedFormWindow()
    {
        InitializeComponent();
    }

    public string FormData
    {
        set
        {
            Text.Text = value;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
