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

/// <summary>
/// Converts the multiline flag into a top alignment for multiline entry, and center alignment
/// otherwise.
/// </summary>
internal class TextDialogVerticalAlignmentConverter : AbstractConverter<bool, VerticalAlignment>
{
    protected override VerticalAlignment Convert(bool value, object? parameter = null)
    {
        return value ? VerticalAlignment.Top : VerticalAlignment.Center;
    }
}
