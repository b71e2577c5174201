/*
 * Shows a popup that lists the given options under a title and returns the chosen string, or null
 * if the user cancels.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Dialogs;

public static class OptionDialog
{
    public static async Task<string?> Execute(string title, params string[] options)
    {
        return await Navigation.Popup<OptionDialogViewModel, string?>(model =>
        {
            model.Title = title;
            model.Options = new(options);
        }, true);
    }
}
