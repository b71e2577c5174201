/*
 * Edits a Guid as plain text in a yellow text box. Reads parse the text, and writes format a Guid
 * or accept parsable text. Guid.Empty is shown as a blank box in both directions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid;

public class GuidValueNode : ValueNode
{
    private TextBox Editor;
    
    public GuidValueNode()
    {
        Editor = new TextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.LightYellow)
        };

        Content = Editor;
    }
    
    public override object Value
    {
        get
        {
            // Blank or unparsable text reads as Guid.Empty, never null, so a typo is
            // indistinguishable from an empty value.
            if (Guid.TryParse(Editor.Text, out var result)) return result;
            return Guid.Empty;
        }
        set
        {
            // The pattern variable guid is definitely assigned in either branch of the ||, so one
            // block handles both a Guid and text that parses to one.
            if (value is Guid guid || (value is string text &&  Guid.TryParse(text, out guid)))
            {
                // Guid.Empty writes as blank, so blank reads as Empty and writes back as blank,
                // keeping the round trip stable.
                Editor.Text = guid == Guid.Empty ? "" : guid.ToString();
            }
            else
            {
                Editor.Text = "";
            }
        }
    }
    
    public override bool IsEnabled
    {
        get => Editor.IsEnabled;
        set
        {
            Editor.IsEnabled = value;
            Editor.IsReadOnly = !value;
        }
    }
}
