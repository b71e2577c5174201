/*
 * A message dialog with left and right groups of buttons. Pressing a button stores that button as
 * the dialog result through the view model's command. The control's TapCommand forwards to
 * ButtonClickCommand, so DataContext must be a MessageDialogViewModel whenever it is read. The
 * constructor removes from TextPanel the child controls held in members whose type has a shorter
 * full name than the longest one.
 */
using System.Collections;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Dialogs;

public partial class MessageDialog: UserControl, IAvaloniaDialog
{
    public IRelayCommand<MessageDialogButton> TapCommand => ((MessageDialogViewModel)DataContext!).ButtonClickCommand;

    public MessageDialog()
    {
        InitializeComponent();
        var children = TextPanel.GetPropertyAndFieldMembers();
        // Max throws on an empty sequence, so TextPanel must have at least one property or field
        // member.
        var length = children.Select(x => x.GetPropertyOrFieldType().FullName?.Length ?? 0).Max();
        foreach (var child in children)
        {
            var childLength = child.GetPropertyOrFieldType().FullName?.Length ?? 0;
            // For example, with member types whose full names are 20 and 30 characters long, the
            // control in the 20-character member is removed; only members tied at the longest
            // length stay.
            if (childLength < length && child.GetPropertyOrFieldValue(TextPanel) is Control control)
                TextPanel.Children.Remove(control);
        }
    }
}

public class MessageDialogButton
{
    public string? Content { get; set; }
}

public partial class MessageDialogViewModel
{
    public string? Message { get; set; }

    public IEnumerable<MessageDialogButton>? LeftButtons { get; set;  }
    public IEnumerable<MessageDialogButton>? RightButtons { get; set;  }
    
    public IRelayCommand<MessageDialogButton> ButtonClickCommand { get; set; }

    public MessageDialogViewModel()
    {
        ButtonClickCommand = new RelayCommand<MessageDialogButton>(button =>
        {
            MessageDialogResult = button;
        });
    }
}
