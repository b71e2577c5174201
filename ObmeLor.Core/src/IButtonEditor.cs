/*
 * Marks editors that can show extra buttons, and defines the button itself. A button has a
 * caption, a width and an item passed back to its click handler, plus enabled and visible flags
 * that raise events when set.
 */
namespace ObmeLor.Core;

public interface IButtonEditor : IBaseEditor
{
    EditorButton[]? Buttons { get; set; }
}

public class EditorButton
{
    /// <summary>
    /// Every button starts enabled and visible.
    /// </summary>
    public EditorButton(object item, string caption, int width, EditorButtonClick onclick, bool disableeditor = false)
    {
        Width = width;
        Caption = caption;
        OnClick = onclick;
        Item = item;
        DisableEditor = disableeditor;
        IsEnabled = true;
        IsVisible = true;
    }

    public int Width { get; }
    public string Caption { get; }
    public object Item { get; }
    public bool DisableEditor { get; }
    
    public bool IsEnabled { get; private set; }
    public bool IsVisible { get; private set; }

    public event EditorButtonClick OnClick;
    public event EditorButtonEnabled OnEnabled;
    public event EditorButtonEnabled OnVisible;

    public void Click(object editor)
    {
        // A disabled button ignores clicks; visibility is not checked here.
        if (IsEnabled)
        {
            OnClick?.Invoke(editor, Item);
        }
    }

    public void SetEnabled(bool enabled)
    {
        // The event is raised even when the value is unchanged.
        IsEnabled = enabled;
        OnEnabled?.Invoke(enabled);
    }

    public void SetVisible(bool visible)
    {
        IsVisible = visible;
        OnVisible?.Invoke(visible);
    }
}
