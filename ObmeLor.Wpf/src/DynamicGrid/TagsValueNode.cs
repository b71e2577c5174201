/*
 * Edits a tag list through a TagsControl while exposing it as one string. The TagsEditor
 * definition converts between the string and the list with ReadTags and WriteTags in both
 * directions. Any value that is not a string clears the tags.
 */
using System.Windows;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class TagsValueNode : ValueNode
{
    private TagsControl Editor;
    private TagsEditor EditorDefinition;

    public TagsValueNode(TagsEditor editor)
    {
        EditorDefinition = editor;
        Editor = new TagsControl(editor)
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Colors.LightYellow.ToBrush()
        };

        Content = Editor;
    }
    
    public override object Value
    {
        // Each read serializes the control's current tags, so the result reflects edits made since
        // the last assignment.
        get => EditorDefinition.WriteTags(Editor.Tags);
        set
        {
            if (value is string text)
            {
                // ReadTags parses the text, and AsList turns the result into the list the control
                // holds.
                Editor.Tags = EditorDefinition.ReadTags(text).AsList();
            }
            else
            {
                // Null and non-string values both leave the control with an empty tag list rather
                // than keeping the previous tags.
                Editor.Tags = new List<string>();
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
