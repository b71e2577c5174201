/*
 * Possible dialog outcomes; Primary is an alias with the same value as OK.
 */
namespace ObmeLor.Avalonia.Dialogs;

public enum MessageDialogResult
{
    None,
    OK,
    Cancel,
    Yes,
    No,
    Other,
    Primary = OK
}
