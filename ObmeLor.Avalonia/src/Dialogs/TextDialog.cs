/*
 * Shows a popup for text entry, fills its view model with the given title, starting text and
 * multiline flag, and returns the popup's string result.
 */
using Avalonia.Layout;
using ObmeLor.Avalonia.Converters;

namespace ObmeLor.Avalonia.Dialogs;

public static class TextDialog
{
    public static async Task<string?> Execute(string title, string text = "", bool multiline = false)
    {
        return await Navigation.Popup<TextDialogViewModel, string?>(model =>
            {
                model.Title = title;
                model.Text = text;
                model.Multiline = multiline;
            }, true
        );
    }
}

