using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace ObmeLor.Wpf;

/// <summary>
/// The side of a MessageWindow on which a button is shown
/// </summary>
public enum MessageWindowButtonPosition
{
    Left,
    Right,
}
/// <summary>
/// Raised when a MessageWindow button is clicked. The window and the click details are passed in.
/// </summary>
public delegate void MessageWindowButtonDelegate(MessageWindow window, MessageWindowButtonDelegateArgs args);



/// <summary>
/// The Result object type for MessageWindow
/// </summary>
public enum MessageWindowResult
{
    None,
    OK,
    Cancel,
    Yes,
    No,
    /// <summary>
    /// Other covers results that none of the standard button outcomes describe.
    /// </summary>
    Other
}
