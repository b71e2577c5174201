/*
 * Blocks typed text that int.TryParse rejects, so only digit keystrokes reach the TextBox.
 */
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;
using System.Windows.Input;

namespace ObmeLor.WPF;

public class TextBoxIntegerMaskBehavior : Behavior<TextBox>
{
    protected override void OnAttached()
    {
        AssociatedObject.PreviewTextInput += PreviewTextInput;
        base.OnAttached();
    }

    protected override void OnDetaching()
    {
        AssociatedObject.PreviewTextInput -= PreviewTextInput;
        base.OnDetaching();
    }

    private void PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Each composition is tested alone, so "7" passes while "-" is rejected.
        if (!int.TryParse(e.Text, out _))
        {
            e.Handled = true;
        }
    }
}
