using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObmeLor.WPF;
using Weave.AI.OAuth;

namespace PrivaTor.DockPanels.Chat;

/// <summary>
/// Opens the provider's sign-in page in the browser and asks the user, on the UI thread, for the
/// code the page shows.
/// </summary>
public class WpfCodePromptHandler(Window? owner) : ICodePromptHandler
{
    public Task<string?> PromptForCodeAsync(string authorizationUrl, CancellationToken cancellationToken)
    {
        Process.Start(new ProcessStartInfo(authorizationUrl) { UseShellExecute = true });
        var dispatcher = owner?.Dispatcher ?? Application.Current.Dispatcher;
        return dispatcher.Invoke(() =>
        {
            var code = "";
            return Task.FromResult(TextBoxDialog.Execute("Paste the sign-in code", ref code, false) ? code : null);
        });
    }
}
