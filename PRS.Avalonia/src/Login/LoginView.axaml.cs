/*
 * Login view code-behind that, once in the visual tree, has a LoginViewModel data context request
 * camera permission.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Login;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();

        AttachedToVisualTree += async (_, _) =>
        {
            if (DataContext is LoginViewModel lvm)
            {
                await lvm.RequestPermissions();
            }
        };
    }
}
