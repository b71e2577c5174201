/*
 * Adapts TagsControl to the dynamic editor framework, where the value is one string. UpdateValue
 * parses the string into a tag list with EditorDefinition.ReadTags, and RetrieveValue writes the
 * list back with WriteTags. Each TagsChanged from the inner control triggers the change check, and
 * changes to the recent-tag history are passed on to subscribers. RecentTags and the other members
 * that use Editor need CreateEditor to have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class TagsEditorControl : DynamicEditorControl<string, TagsEditor>
{
    public event Action<IEnumerable<string>>? OnRecentTagsChanged;
    
    public List<string> RecentTags
    {
        get => Editor.RecentTags;
        set => Editor.RecentTags = value;
    }
    
    private TagsControl Editor { get; set; }
    
    public TagsEditorControl() 
    {
    }

    protected override FrameworkElement CreateEditor()
    {
        Editor = new TagsControl(EditorDefinition)
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        Editor.OnRecentTagsChanged += Editor_OnRecentTagsChanged;
        // Tag edits inside the inner control reach the framework only through this handler.
        Editor.TagsChanged += Editor_TagsChanged;
        
        return Editor;
    }

    private void Editor_TagsChanged()
    {
        CheckChanged();
    }

    private void Editor_OnRecentTagsChanged(IEnumerable<string> obj)
    {
        OnRecentTagsChanged?.Invoke(obj);
    }

    public override void Configure()
    {
    }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        return int.MaxValue;
    }

    public override void SetColor(Color color)
    {
        Editor.Background = color.ToBrush();
    }

    public override void SetFocus()
    {
        Editor.Focus();
        // Puts the caret at the end so typing continues after the existing tags.
        Editor.CaretIndex = Editor.Text.Length;
    }

    protected override string RetrieveValue()
    {
        return EditorDefinition.WriteTags(Editor.Tags);
    }

    protected override void UpdateValue(string? value)
    {
        // A null value is read as an empty string, which gives whatever tag list ReadTags returns
        // for empty input.
        Editor.Tags = EditorDefinition.ReadTags(value ?? "").ToList();
    }
}
