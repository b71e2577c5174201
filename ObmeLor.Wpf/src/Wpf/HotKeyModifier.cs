/*
 * Lists the Ctrl, Shift and Alt modifiers a hot key can use.
 */
namespace ObmeLor.WPF;

public enum HotKeyModifier
{
    Ctrl,
    Shift,
    Alt
}
