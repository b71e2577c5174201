namespace ObmeLor.WPF;

/// <summary>
/// Helpers for text boxes made in code.
/// </summary>
public static class TextBoxUtils
{
    /// <summary>
    /// Shows text in the box while it is empty.
    /// </summary>
    public static void SetPlaceholder(System.Windows.Controls.TextBox box, string text)
    {
        Microsoft.Xaml.Behaviors.Interaction.GetBehaviors(box).Add(new TextBoxPlaceholderBehaviour { Text = text });
    }
}
