/*
 * Describes one message dialog button: observable text, a position that defaults to Primary, and
 * an optional callback that runs with the dialog and the button.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;

namespace ObmeLor.Avalonia.Dialogs;

public partial class MessageDialogButton : ObservableObject
{
    /// <summary>
    /// The delegate receives the button itself, so one handler can tell which button invoked it.
    /// </summary>
    public delegate void MessageDialogButtonDelegate(MessageDialogViewModel window, MessageDialogButton button);
    
    [ObservableProperty] private string? _content = null;
    public MessageDialogButtonPosition Position { get; set; }

    public MessageDialogButtonDelegate? Action { get; set; }

    public MessageDialogButton(string content, MessageDialogButtonDelegate action, MessageDialogButtonPosition position = MessageDialogButtonPosition.Primary)
    {
        Content = content;
        Action = action;
        Position = position;
    }
}
