using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DialogHostAvalonia;
using ObmeLor.Avalonia.Dialogs;
using Xunit;

namespace ObmeLor.Avalonia.Tests;

public class DialogTests
{
    /// <summary>
    /// The dialogs open in a DialogHost, so each test needs a shown window that holds one.
    /// </summary>
    private static Window Show()
    {
        var window = new Window { Content = new DialogHost { Content = new TextBlock() } };
        window.Show();
        return window;
    }

    /// <summary>
    /// Runs the button's command with its parameter as a click would, then runs the UI jobs so the
    /// dialog reacts.
    /// </summary>
    private static void Press(Window window, string content)
    {
        var button = window.GetVisualDescendants().OfType<Button>().First(x => x.Content as string == content);
        button.Command!.Execute(button.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task TextDialogGivesTheTextOnOkAndNullOnCancel()
    {
        var window = Show();
        var ok = TextDialog.Execute("Name", "old");
        // The jobs must run before the dialog's text box is in the visual tree.
        Dispatcher.UIThread.RunJobs();
        window.GetVisualDescendants().OfType<TextBox>().Single().Text = "new";
        Press(window, "OK");
        Assert.Equal("new", await ok);

        var cancel = TextDialog.Execute("Name", "old");
        Dispatcher.UIThread.RunJobs();
        Press(window, "Cancel");
        Assert.Null(await cancel);
        // Both dialogs are closed once their answers arrive.
        Assert.False(DialogHost.IsDialogOpen());
    }

    [AvaloniaFact]
    public async Task MessageDialogAnswersWithThePressedButton()
    {
        var window = Show();
        var answer = MessageDialog.ShowYesNo("Sure?");
        Dispatcher.UIThread.RunJobs();
        Press(window, "No");
        Assert.False(await answer);
    }

    [AvaloniaFact]
    public async Task DoubleDialogKeypadBuildsTheNumber()
    {
        var window = Show();
        // The keys add to the starting 2: "5" makes 25, "." and "5" make 25.5, and "+/-" makes
        // -25.5.
        var value = DoubleDialog.Execute("Quantity", 2);
        Dispatcher.UIThread.RunJobs();
        Press(window, "5");
        Press(window, ".");
        Press(window, "5");
        Press(window, "+/-");
        Press(window, "OK");
        Assert.Equal(-25.5, await value);
    }

    [AvaloniaFact]
    public async Task DoubleDialogKeypadPointIsTheDecimalPointWhereTheCultureUsesAComma()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma for decimals; the "." key must still give 2.5, not 25. The culture is
        // restored in finally so other tests keep theirs.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var window = Show();
            var value = DoubleDialog.Execute("Quantity", 2);
            Dispatcher.UIThread.RunJobs();
            Press(window, ".");
            Press(window, "5");
            Press(window, "OK");
            Assert.Equal(2.5, await value);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [AvaloniaFact]
    public async Task ProgressDialogPassesOnTheFaultOfItsWork()
    {
        Show();
        // The work throws; the returned task faults with the same exception type and the dialog is
        // closed.
        var progress = ProgressDialog.Execute("Saving", () => throw new InvalidOperationException("disk full"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => progress);
        Assert.False(DialogHost.IsDialogOpen());
    }
}
