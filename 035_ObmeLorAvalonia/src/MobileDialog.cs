using AvaloniaDialogs.Views;

namespace ObmeLor.Avalonia;

public static class MobileDialog
{
    /// <summary>
    /// Blocks the calling thread until the dialog is closed.
    /// </summary>
    public static void ShowMessage(string message)
    {
        new SingleActionDialog
        {
            Message = message, ButtonText = "OK"
        }
        .ShowAsync().Wait();
    }
}
