/*
 * Makes Enter in a TextBox move focus to the next control, as Tab does.
 */
using Microsoft.Xaml.Behaviors;

using System.Windows.Controls;
using System.Windows.Input;

namespace ObmeLor.WPF;

public class TextBoxEnterAsTabBehavior : Behavior<TextBox>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.PreviewKeyDown += AssociatedObjectOnPreviewKeyDown;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.PreviewKeyDown -= AssociatedObjectOnPreviewKeyDown;
        base.OnDetaching();
    }

    private void AssociatedObjectOnPreviewKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key != Key.Enter)
            return;

        // Marking the key handled at the preview stage keeps Enter from reaching the TextBox
        // itself, so it never inserts a line break.
        args.Handled = true;
        AssociatedObject.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }
}
