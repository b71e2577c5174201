/*
 * Chains setup of a message dialog view model. Message sets its text and returns the same
 * instance, and Display shows it as a popup and awaits its result.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Dialogs;

public static class MessageDialogBuilder
{
    public static MessageDialogViewModel Message(this MessageDialogViewModel window, string message)
    {
        window.Message = message;
        return window;
    }
    
    public static async Task<MessageDialogResult> Display(this MessageDialogViewModel window)
    {
        return await Navigation.Popup<MessageDialogViewModel, MessageDialogResult>(window, false);
    }
}
