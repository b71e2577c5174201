/*
 * Button sides; Primary shares Right's value, so the two compare equal.
 */
namespace ObmeLor.Avalonia.Dialogs;

public enum MessageDialogButtonPosition
{
    Left,
    Right,
    Primary = Right
}
