/*
 * Turns a text box into a tag editor in which committed tags are shown first, each followed by a
 * separator and a space, and the uncommitted text is shown last. Every text change rebuilds the
 * whole text from the Tags list and CurrentTag, so the list, not the typed characters, is what
 * counts. Typing a separator commits tags; Tab or Enter commits the text or the popup choice. A
 * popup lists matching recent tags, and arrow and Backspace keys work on whole tags. The caret is
 * mapped to a tag by adding up the display length of each tag in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class TagsControl: TextBox
{
    /// <summary>
    /// History offered in the popup; it only grows through AddTag and shrinks through the popup's
    /// delete buttons, and each change raises OnRecentTagsChanged.
    /// </summary>
    public List<string> RecentTags { get; set; } = new();

    private string _editorText = "";
    /// <summary>
    /// Writes straight to the underlying Text so the displayed string can be replaced in one
    /// assignment.
    /// </summary>
    private string EditorText
    {
        get => _editorText;
        set
        {
            _editorText = value;
            base.Text = value;
        }
    }
    /// <summary>
    /// Index of the tag whose span is currently selected as a whole, or null while the caret is in
    /// the uncommitted text.
    /// </summary>
    private int? _selectedTagIdx;

    public TagsEditor EditorDefinition { get; set; }

    private List<string> _tags = new();
    /// <summary>
    /// Assigning a new list rebuilds the text, but adding to or removing from the list in place
    /// does not, so code that changes it in place calls UpdateEditorText itself.
    /// </summary>
    public List<string> Tags
    {
        get => _tags;
        set
        {
            _tags = value;
            UpdateEditorText();
        }
    }
    
    /// <summary>
    /// These display forms can differ from EditorDefinition.Prefix and Separator, which are the
    /// forms used when reading typed input.
    /// </summary>
    private string _displayPrefix = "";
    private string _displaySeparator = ";";

    /// <summary>
    /// Uncommitted text after the last committed tag.
    /// </summary>
    private string CurrentTag = "";

    public TagsControl(TagsEditor editorDefinition) 
    {
        EditorDefinition = editorDefinition;
        
        VerticalContentAlignment = VerticalAlignment.Center;
        
        // Tab is kept in the box so that PreviewKeyDown can use it to commit a tag.
        AcceptsTab = true;
        
        TextChanged += Editor_TextChanged;
        PreviewKeyDown += Editor_PreviewKeyDown;
        SelectionChanged += Editor_SelectionChanged;
    }

    private Popup Popup { get; set; }
    private ListBox TagList { get; set; }

    public event Action<IEnumerable<string>>? OnRecentTagsChanged;

    public event Action? TagsChanged;

    private void CreatePopup()
    {
        // A popup that has closed by itself, e.g. after a click elsewhere since StaysOpen is
        // false, is thrown away so that a fresh one is built and opened below.
        if (Popup != null && !Popup.IsOpen)
        {
            ClosePopup();
        }
        
        if (Popup == null)
        {
            Popup = new Popup
            {
                PlacementTarget = this,
                Placement = PlacementMode.Bottom,
                PopupAnimation = PopupAnimation.Slide
            };

            // The list is sized to the text box's width at the moment the popup is built.
            TagList = new ListBox()
            {
                Width = ActualWidth,
                Height = 100,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = TemplateGenerator.CreateDataTemplate(() =>
                {
                    var panel = new DockPanel();

                    var text = new TextBlock();
                    text.Bind(TextBlock.TextProperty, (string x) => x, null, BindingMode.Default, null, null, ".");
                    text.SetValue(DockPanel.DockProperty, Dock.Left);

                    var button = new Button
                    {
                        Content = "X",
                        Width = 15,
                        Height = 15,
                        Padding = new Thickness(),
                        FontSize = 10,
                        VerticalAlignment = VerticalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Background = Colors.Transparent.ToBrush(),
                        BorderBrush = Colors.Transparent.ToBrush()
                    };
                    // The row's tag string is copied into the button's Tag so DeleteTag_Click
                    // knows which recent tag to drop; the button shows only while the mouse is
                    // over its row.
                    button.Bind(TagProperty, (string x) => x, null, BindingMode.Default, null, null, ".");
                    button.Bind(VisibilityProperty, panel, (DockPanel x) => x.IsMouseOver,
                        new ObmeLor.WPF.BooleanToVisibilityConverter(Visibility.Visible, Visibility.Collapsed), BindingMode.Default, null, ".");
                    button.SetValue(DockPanel.DockProperty, Dock.Right);
                    button.Click += DeleteTag_Click;
                    panel.Children.Add(button);
                    panel.Children.Add(text);

                    return panel;
                }),
                ItemsSource = RecentTags
            };
            TagList.MouseUp += TagList_MouseUp;

            Popup.Child = TagList;
            Popup.StaysOpen = false;
            Popup.IsOpen = true;
        }
    }

    private void DeleteTag_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string s)
        {
            // This removes the tag only from the recent history, not from the committed Tags.
            if (RecentTags.Remove(s))
            {
                OnRecentTagsChanged?.Invoke(RecentTags);
                UpdateTagList();
            }
        }
    }

    private void TagList_MouseUp(object sender, MouseButtonEventArgs e)
    { 
        AddSelectedTag();
        Focus();
    }

    /// <summary>
    /// Clearing the fields makes UpdateTagList and the Up and Down keys do nothing until the next
    /// text change builds a popup again.
    /// </summary>
    private void ClosePopup()
    {
        if (Popup != null)
        {
            Popup.IsOpen = false;
            Popup = null;
            TagList = null;
        }
    }


    /// <summary>
    /// Returns the tag holding a text position and the offset inside it, or null and the offset
    /// past all tags. With tags "a" and "bc" the text is "a; bc; ", with spans of 3 and 4; position
    /// 5 gives (1, 2) and position 8 gives (null, 1). The trailing appended character makes each
    /// span one longer, which accounts for the space.
    /// </summary>
    private (int?, int) GetTagIdx(int idx)
    {
        for (var i = 0; i < Tags.Count; i++)
        {
            var test = _displayPrefix + Tags[i] + _displaySeparator + 1;
            if (idx < test.Length)
            {
                return (i, idx);
            }

            idx -= test.Length;
            if (idx < 0)
            {
                return (null, idx + test.Length);
            }
        }
        
        return (null, idx);
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        var (selectedIdx, idx) = GetTagIdx(CaretIndex);

        int? newCaretIdx = idx;

        // Only when the caret is past all tags is the typed tail taken as the new CurrentTag; a
        // change inside a tag's span is overwritten when the text is rebuilt below.
        if (selectedIdx == null)
        {
            var currentTagStart = 0;
            for (var i = 0; i < Tags.Count; i++)
            {
                currentTagStart += _displayPrefix.Length + Tags[i].Length + _displaySeparator.Length + 1;
            }

            CurrentTag = Text[currentTagStart..];
        }

        // After a commit the caret goes to the end, because the old offset no longer matches the
        // rebuilt text.
        if (AddCurrentTag())
        {
            newCaretIdx = null;
            TagsChanged?.Invoke();
        }
        
        CreatePopup();
        UpdateTagList();
        UpdateEditorText(newCaretIdx);
    }

    private bool AddCurrentTag()
    {
        // A typed display separator counts as a real separator, so either one commits.
        CurrentTag = CurrentTag.Replace(_displaySeparator, EditorDefinition.Separator).Replace(EditorDefinition.Prefix, "");
        if (CurrentTag.Contains(EditorDefinition.Separator))
        {
            var start = 0;
            int split;
            // Example with separator ",": "red, blue,gr" adds "red" and "blue", leaves "gr" as
            // CurrentTag and returns true; blank pieces such as those in ",," are skipped.
            while (start < CurrentTag.Length)
            {
                split = CurrentTag.IndexOf(EditorDefinition.Separator, start);
                if (split == -1) break;

                var tag = CurrentTag[start..split].Trim();
                while (tag.StartsWith(EditorDefinition.Prefix))
                {
                    tag = tag[EditorDefinition.Prefix.Length..].Trim();
                }
                
                if (!CoreUtils.IsNullOrWhiteSpace(tag))
                {
                    AddTag(tag);
                }
                start = split + 1;
            }

            CurrentTag = CurrentTag[start..].Trim();

            return true;
        }
        return false;
    }

    private void AddTag(string tag)
    {
        // Duplicates are ignored in both lists, and the event fires only when the history actually
        // grows.
        if(!Tags.Contains(tag))
            Tags.Add(tag);
        if (!RecentTags.Contains(tag))
        {
            RecentTags.Add(tag);
            OnRecentTagsChanged?.Invoke(RecentTags);
        }
    }

    private void UpdateTagList()
    {
        if (TagList == null)
            return;

        var lastTag = CurrentTag;
        var lastTagIdx = TagList.SelectedItem;
        // Tags starting with the typed text come first, then those containing it elsewhere; others
        // are hidden. With "re" typed, history "blue", "red", "fire" shows "red", "fire".
        TagList.ItemsSource = RecentTags.Where(x => x.StartsWith(lastTag)).Concat(RecentTags.Where(x => !x.StartsWith(lastTag) && x.Contains(lastTag)));
        // The earlier choice is kept if it is still listed, otherwise the first entry is chosen,
        // so Enter always has a target when the list has any entries.
        TagList.SelectedItem = lastTagIdx;
        if (TagList.SelectedIndex == -1)
        {
            TagList.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// cursorIdx is an offset from the start of the uncommitted text; null puts the caret at the
    /// end. Tags "a" and "bc" with CurrentTag "d" give "a; bc; d", and cursorIdx 1 puts the caret
    /// at 8.
    /// </summary>
    private void UpdateEditorText(int? cursorIdx = null)
    {
        EditorText =
            String.Join("", Tags.Select(x => _displayPrefix + x + _displaySeparator + " "))
            +
            CurrentTag;

        if (cursorIdx != null)
        {
            var caretIdx = 0;
            for (var i = 0; i < Tags.Count; i++)
            {
                caretIdx += _displayPrefix.Length + Tags[i].Length + _displaySeparator.Length + 1;
            }

            CaretIndex = caretIdx + cursorIdx.Value;
        }
        else
        {
            CaretIndex = Text.Length;
        }
    }

    private void AddSelectedTag()
    {
        // With nothing chosen in the list, a separator is appended so that AddCurrentTag commits
        // whatever was typed.
        if (TagList == null || TagList.SelectedIndex == -1)
        {
            CurrentTag += EditorDefinition.Separator;
            AddCurrentTag();
            TagsChanged?.Invoke();
            ClosePopup();
            UpdateEditorText();
        }
        else
        {
            // Choosing from the list discards the typed text and adds the chosen tag instead.
            var selectedTag = TagList.SelectedItem?.ToString() ?? "";

            if(!CoreUtils.IsNullOrWhiteSpace(selectedTag))
                AddTag(selectedTag);
            TagsChanged?.Invoke();
            CurrentTag = "";
            ClosePopup();
            UpdateEditorText();
        }
    }

    private bool _updatingSelection;
    
    private void SelectTag(int idx)
    {
        _selectedTagIdx = idx;
        var caretIdx = 0;
        for (var i = 0; i < idx; i++)
        {
            caretIdx += _displayPrefix.Length + Tags[i].Length + _displaySeparator.Length + 1;
        }

        try
        {
            // Select raises SelectionChanged; the flag stops Editor_SelectionChanged from reacting
            // to the selection made here.
            _updatingSelection = true;
            // The span covers prefix, tag and separator but not the trailing space; with tags "a"
            // and "bc", index 1 selects 3 characters from position 3.
            Select(caretIdx, _displayPrefix.Length + Tags[idx].Length + _displaySeparator.Length);
        }
        finally
        {
            _updatingSelection = false;
        }
    }
    
    private void Editor_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (_updatingSelection)
            return;
        
        var caretIdx = CaretIndex;
        
        // Putting the caret anywhere inside a tag selects the whole tag, so tags behave as single
        // units.
        var (selectedTagIdx, _) = GetTagIdx(caretIdx);
        if (selectedTagIdx != null)
        {
            SelectTag(selectedTagIdx.Value);
        }
        else
        {
            _selectedTagIdx = null;
        }
    }

    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            if (TagList == null)
                return;
            
            // Down and Up wrap around the popup list.
            if (TagList.SelectedIndex >= TagList.Items.Count - 1)
            {
                TagList.SelectedIndex = 0;
            }
            else
            {
                TagList.SelectedIndex++;
            }
            
            TagList.ScrollIntoView(TagList.SelectedItem);
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            if (TagList == null)
                return;
            
            if (TagList.SelectedIndex <= 0)
            {
                TagList.SelectedIndex = TagList.Items.Count - 1;
            }
            else
            {
                TagList.SelectedIndex--;
            }
            
            TagList.ScrollIntoView(TagList.SelectedItem);
            e.Handled = true;
        }
        else if (e.Key == Key.Left)
        {
            if (_selectedTagIdx != null)
            {
                if (_selectedTagIdx.Value > 0)
                {
                    SelectTag(_selectedTagIdx.Value - 1);
                    e.Handled = true;
                }
            }
        }
        else if (e.Key == Key.Right)
        {
            if (_selectedTagIdx != null)
            {
                if (_selectedTagIdx.Value < Tags.Count - 1)
                {
                    SelectTag(_selectedTagIdx.Value + 1);
                    e.Handled = true;
                }
                else
                {
                    // Moving right past the last tag leaves tag selection and puts the caret at
                    // the end of the text.
                    _selectedTagIdx = null;
                    CaretIndex = EditorText.Length;
                    e.Handled = true;
                }
            }
        }
        else if (e.Key == Key.Tab || e.Key == Key.Enter)
        {
            AddSelectedTag();
            e.Handled = true;
        }
        else if (e.Key == Key.Back)
        {
            if (_selectedTagIdx != null)
            {
                var idx = _selectedTagIdx.Value;
                // A selected tag is deleted whole, and the selection moves to the tag before it,
                // or to the new first tag when the first one was deleted.
                Tags.RemoveAt(idx);
                TagsChanged?.Invoke();
                UpdateEditorText();
                if (idx == 0)
                {
                    if (Tags.Count > 0)
                        SelectTag(0);
                }
                else
                {
                    SelectTag(idx - 1);
                }
                e.Handled = true;
            }
            else if (CoreUtils.IsNullOrWhiteSpace(CurrentTag) && Tags.Count > 0)
            {
                Tags.RemoveAt(Tags.Count - 1);
                TagsChanged?.Invoke();
                ClosePopup();
                UpdateEditorText();
                e.Handled = true;
            }
            else
            {
                var (idx, offset) = GetTagIdx(CaretIndex);
                if (idx == null)
                {
                    // At the start of the typed text, the key is swallowed so the space after the
                    // last tag is not deleted.
                    if (offset == 0)
                    {
                        e.Handled = true;
                    }
                    
                    return;
                }
                
                Tags.RemoveAt(idx.Value);
                TagsChanged?.Invoke();
                UpdateEditorText();
                e.Handled = true;
            }
        }
    }
}
