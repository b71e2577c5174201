/*
 * Shows a DoubleDialogViewModel popup seeded with a title and starting value, and returns the
 * value it closes with.
 */
using System;
using System.Threading.Tasks;

namespace ObmeLor.Avalonia.Dialogs;

public static class DoubleDialog
{
    public static async Task<double?> Execute(string title, double? value)
        => await Navigation.Popup<DoubleDialogViewModel, double?>(
            model =>
            {
                model.Title = title;
                model.Value = value;
            });
}
