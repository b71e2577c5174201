using Avalonia.Threading;
using AvaloniaDialogs.Views;

namespace ObmeLor.Avalonia;

public static class MobileDialog
{
    /// <summary>
    /// Blocks the calling thread until the dialog is closed, except on the UI thread,
    /// which must stay free to run the dialog and so returns at once.
    /// </summary>
    public static void ShowMessage(string message)
    {
        var task = new SingleActionDialog
        {
            Message = message, ButtonText = "OK"
        }
        .ShowAsync();
        if (!Dispatcher.UIThread.CheckAccess())
            task.Wait();
    }
}
