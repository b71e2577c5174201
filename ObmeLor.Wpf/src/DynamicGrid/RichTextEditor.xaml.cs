/*
 * Hosts a Syncfusion rich text box that exchanges its content as an HTML string, with a toolbar
 * for formatting, lists, zoom and links. Text reads through Save and writes through Load. Load
 * converts the incoming text with HTMLUtils.TextToHtml, while Save re-serializes the document only
 * when an edit has set the dirty flag and otherwise returns the cached HTML. Edits reach the
 * OnChanged callback at once when the editor lacks keyboard focus, or else on the next LostFocus.
 * Paste commands are intercepted to insert clipboard text as plain lines, and toolbar bindings are
 * refreshed at idle priority after loads and whenever the control becomes visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.Windows.Controls.RichTextBoxAdv;
using Syncfusion.Windows.Tools.Controls;
using Button = System.Windows.Controls.Button;

namespace ObmeLor.DynamicGrid;

public partial class RichTextEditor
{
    // The XAML names its view model as a resource, which gets no generated field.
    private RichTextEditorViewModel ViewModel => (RichTextEditorViewModel)Resources["ViewModel"];

    public RichTextEditorButtons VisibleButtons
    {
        get => ViewModel.VisibleButtons;
        set => ViewModel.VisibleButtons = value;
    }

    /// <summary>
    /// Set by any edit and cleared by Load and Save; while it is false, Save returns curvalue
    /// without touching the editor.
    /// </summary>
    private bool bdirty;

    /// <summary>
    /// Stays false until the first LostFocus, so that first loss of focus does not raise OnChanged.
    /// </summary>
    private bool bReady;

    /// <summary>
    /// Holds the last HTML loaded or saved; the constructor's Load replaces this initial empty
    /// string.
    /// </summary>
    private string curvalue = "";
    /// <summary>
    /// True only inside Load, so content changes raised by Editor.Load mark the editor dirty
    /// without calling OnChanged.
    /// </summary>
    private bool bloading;

    public RichTextEditor()
    {
        InitializeComponent();

        Bold.SmallIcon = Lucide.bold;
        Italic.SmallIcon = Lucide.italic;
        Underline.SmallIcon = Lucide.underline;
        Bullets.SmallIcon = Lucide.list_bullets;
        Numbering.SmallIcon = Lucide.list_ordered;
        AlignLeft.SmallIcon = Lucide.text_align_left;
        AlignCentre.SmallIcon = Lucide.text_align_center;
        AlignRight.SmallIcon = Lucide.text_align_right;
        AlignJustify.SmallIcon = Lucide.text_align_justify;
        Hyperlink.SmallIcon = Lucide.link;
        Picture.SmallIcon = Lucide.image;
        Table.SmallIcon = Lucide.grid;
        ZoomIn.SmallIcon = Lucide.zoom_in;
        ZoomOut.SmallIcon = Lucide.zoom_out;

        Editor.CaretBrush = new SolidColorBrush(Colors.Black);
        Editor.FontFamily = new FontFamily(DefaultFontFamily);
        // WPF sizes text in device-independent pixels at 96 per inch, and points are 72 per inch,
        // so dividing by 0.75 converts; the default 11 pt becomes about 14.67.
        Editor.FontSize = DefaultFontSize / 0.75;
        Editor.Foreground = new SolidColorBrush(Colors.Black);
        // Goes through the CLR setter, so both the dependency property and the editor start at
        // 100.
        ZoomFactor = 100;
        Editor.AcceptsTab = true;

        // Intercept paste commands and insert the clipboard text as plain text at the caret.
        CommandManager.AddPreviewExecutedHandler(Editor, Editor_PreviewExecuted);

        // Bind ctrl+shift+V to Syncfusion's own paste command.
        Editor.InputBindings.Add(new KeyBinding(SfRichTextBoxAdv.PasteCommand, Key.V, ModifierKeys.Control | ModifierKeys.Shift));

        Loaded += (_, _) =>
        {
            RefreshToolbarBindings();
        };
        IsVisibleChanged += (_, args) =>
        {
            if(args.NewValue is bool visible && visible)
                RefreshToolbarBindings();
        };

        // Runs the usual Load path, leaving curvalue holding the converted HTML and the dirty flag
        // clear.
        Text = "";
    }

    public double ZoomFactor
    {
        get => (double)GetValue(ZoomFactorProperty);
        set
        {
            SetValue(ZoomFactorProperty, value);
            Editor.ZoomFactor = value;
        }

    }

    public string Text
    {
        get => Save();
        set => Load(value);
    }

    public RichTextEditorChanged OnChanged { get; set; }

    /// <summary>
    /// No property metadata is given, so a value set through SetValue or a binding stays on the
    /// property; only the ZoomFactor setter pushes a value to the editor.
    /// </summary>
    public static readonly DependencyProperty ZoomFactorProperty =
        DependencyProperty.Register(nameof(ZoomFactor), typeof(double), typeof(RichTextEditor));

    public static readonly DependencyProperty ColorProperty =
        DependencyProperty.Register(nameof(Color), typeof(Color), typeof(RichTextEditor),
            new PropertyMetadata(default(Color), OnBackgroundPropertyChanged));

    /// <summary>
    /// Bindings and SetValue bypass this setter, so the change callback on ColorProperty also
    /// applies the background; either path ends in a new SolidColorBrush.
    /// </summary>
    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set
        {
            SetValue(ColorProperty, value);
            Editor.Background = new SolidColorBrush(value);
        }
    }

    /// <summary>
    /// Read only in the constructor, so a change affects only editors constructed afterwards.
    /// </summary>
    public static string DefaultFontFamily { get; set; } = "Arial";

    public static double DefaultFontSize { get; set; } = 11;

    public void Load(string content)
    {
        bloading = true;
        try
        {
            // Null is loaded as empty text.
            content = content ?? "";
            content = HTMLUtils.TextToHtml(content);
            // The HTML is encoded as UTF-8, the same encoding Save uses to decode the editor's
            // output.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(content)))
            {
                Editor.Load(stream, FormatType.Html);
            }
            // Switching the alignment away and back invalidates arrangement, so the control lays
            // itself out again around the newly loaded document.
            VerticalAlignment = VerticalAlignment.Top;
            VerticalAlignment = VerticalAlignment.Stretch;
            // Stores the converted HTML rather than the text passed in, so a Save with no edits in
            // between returns this string.
            curvalue = content;
            // Cleared after Editor.Load, which may raise ContentChanged and set the flag.
            bdirty = false;

            RefreshToolbarBindings();
        }
        finally
        {
            // Reset in finally, so after a failed load, later edits can still raise OnChanged.
            bloading = false;
        }
    }

    /// <summary>
    /// Re-evaluates the bindings of the toolbar items once the dispatcher is idle.
    /// </summary>
    private void RefreshToolbarBindings()
    {
        // ContextIdle runs after queued input, render and background work, so the bindings read
        // the editor's state once it has settled.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, UpdateToolbarBindings);
    }

    private void UpdateToolbarBindings()
    {
        // Only toolbar items that are DependencyObjects are visited.
        foreach (var dependencyObject in Toolbar.Items.OfType<DependencyObject>())
        {
            var properties = new List<DependencyProperty>();
            // The properties are copied into a list first, and the bindings are updated only
            // afterwards, so no update happens while the local-value enumerator is in use.
            var values = dependencyObject.GetLocalValueEnumerator();
            while (values.MoveNext())
                properties.Add(values.Current.Property);

            // Properties that hold a plain value have no binding expression and are skipped by the
            // null check.
            foreach (var property in properties)
                BindingOperations.GetBindingExpression(dependencyObject, property)?.UpdateTarget();
        }
    }

    public string Save()
    {
        if (bdirty)
        {
            using (var stream = new MemoryStream())
            {
                Editor.Save(stream, FormatType.Html);

                curvalue = Encoding.UTF8.GetString(stream.ToArray());

                // Removes background declarations whose value is NoColor, in any letter case, with
                // optional spacing and semicolon; for example color:red;background : NoColor;
                // becomes color:red;.
                curvalue = Regex.Replace(curvalue, @"background\s*:\s*NoColor\s*;?", "", RegexOptions.IgnoreCase);
            }

            bdirty = false;
        }

        return curvalue;
    }

    private void RichTextBoxAdv_ContentChanged(object obj, ContentChangedEventArgs args)
    {
        MarkChanged();
    }

    private void Editor_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        // Any other command keeps its normal handling.
        if (!IsPaste(e.Command))
            return;

        // ctrl+shift+V is left to Syncfusion's own paste handling.
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            return;

        var text = GetClipboardText();
        // When the clipboard has no text, for example when it holds only an image, the paste is
        // left to the editor.
        if (string.IsNullOrEmpty(text))
            return;

        // Marking the preview event handled stops the editor's own paste from running after the
        // plain-text insert.
        e.Handled = true;
        InsertPlainText(text);
    }

    private static bool IsPaste(ICommand command)
        => ReferenceEquals(command, SfRichTextBoxAdv.PasteCommand) || ReferenceEquals(command, ApplicationCommands.Paste);

    /// <summary>
    /// Clipboard access can fail with COMException when the clipboard is briefly
    /// locked by another process/application.
    /// </summary>
    private static string GetClipboardText()
    {
        // In the worst case there are three failed attempts, each followed by a 50 ms sleep, which
        // blocks the calling thread for about 150 ms before null is returned.
        const int maxAttempts = 3;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                // Returns null at once when the clipboard holds no text; only a COMException
                // causes a retry, and any other exception propagates.
                return Clipboard.ContainsText() ? Clipboard.GetText(TextDataFormat.UnicodeText) : null;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                System.Threading.Thread.Sleep(50);
            }
        }

        return null;
    }

    private void InsertPlainText(string text)
    {
        // CRLF and lone CR are both turned into LF before splitting; for example a\r\nb\r gives a,
        // b and an empty last line, which inserts a, a break, b and a break.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // Inserts line breaks rather than paragraph breaks, so the pasted lines stay inside
            // the caret's paragraph.
            if (i > 0)
                Editor.Selection.InsertBreak(BreakType.LineBreak);

            // Empty lines insert nothing, so blank lines in the clipboard become consecutive
            // breaks.
            if (!string.IsNullOrEmpty(lines[i]))
                Editor.Selection.InsertText(lines[i]);
        }
    }

    private void Bullets_Click(object sender, RoutedEventArgs e)
    {
        ToggleList(ListLevelPattern.Bullet);
    }

    private void Numbering_Click(object sender, RoutedEventArgs e)
    {
        ToggleList(ListLevelPattern.Arabic);
    }

    private void ToggleList(ListLevelPattern pattern)
    {
        // The whole selection follows the paragraph at the selection start: if it is in a list,
        // every selected paragraph leaves its list; otherwise all of them join one new list.
        if (IsList())
        {
            // Detach the selected paragraphs from their list formatting, so the
            // highlighted lines go back to being plain paragraphs.
            foreach (var paragraph in SelectedParagraphs())
            {
                paragraph.ParagraphFormat.ListFormat.List = null;
                // -1 is the value that IsList treats as no list.
                paragraph.ParagraphFormat.ListFormat.ListId = -1;
            }
        }
        else
        {
            // A fresh list is created each time a list is switched on, so it numbers from 1 apart
            // from any earlier list.
            var list = CreateList(pattern);
            foreach (var paragraph in SelectedParagraphs())
            {
                paragraph.ParagraphFormat.ListFormat.List = list;
                paragraph.ParagraphFormat.ListFormat.ListId = list.ListId;
                // All paragraphs go to the top level, whatever level they had before.
                paragraph.ParagraphFormat.ListFormat.ListLevelNumber = 0;
            }
        }

        // Lets Save re-serialize the changed list formatting.
        MarkChanged();
    }

    private bool IsList()
    {
        var listFormat = Editor.Selection?.Start?.Paragraph?.ParagraphFormat?.ListFormat;
        // A paragraph counts as a list item only when it has both a List and a non-negative
        // ListId; a missing selection or paragraph gives false.
        return listFormat?.List != null && listFormat.ListId >= 0;
    }

    /// <summary>
    /// The paragraphs covered by the current selection, from the paragraph of its
    /// start to the paragraph of its end.
    /// </summary>
    private IEnumerable<ParagraphAdv> SelectedParagraphs()
    {
        var current = Editor.Selection?.Start?.Paragraph;
        var last = Editor.Selection?.End?.Paragraph;
        while (current != null)
        {
            yield return current;
            // The end paragraph is compared by reference, so the walk stops exactly there; if it
            // is never reached, the walk continues until there is no next node.
            if (ReferenceEquals(current, last))
                yield break;
            // A next node that is not a ParagraphAdv, such as a table, ends the sequence.
            current = current.NextNode as ParagraphAdv;
        }
    }

    /// <summary>
    /// Builds and registers a new AbstractList/List pair so the selected paragraphs
    /// can point at a concrete list.
    /// </summary>
    private ListAdv CreateList(ListLevelPattern pattern)
    {
        var document = Editor.Document;

        // Ids are one more than the current count, so the first list in a document gets 1.
        var abstractList = new AbstractListAdv { AbstractListId = document.AbstractLists.Count + 1 };
        // Builds nine levels, with indices 0 to 8, all using the same pattern.
        for (var i = 0; i < 9; i++)
        {
            var level = new ListLevelAdv
            {
                ListLevelPattern = pattern,
                NumberFormat = pattern == ListLevelPattern.Bullet ? "\uf0b7" : $"%{i + 1}.",
                FollowCharacter = FollowCharacterType.Tab,
                StartAt = 1
            };
            // Each level is indented 36 more than the one above it, so level 0 sits at 36 and
            // level 2 at 108; the -18 first-line indent hangs the marker 18 to the left of the
            // text.
            level.ParagraphFormat.LeftIndent = 36 * (i + 1);
            level.ParagraphFormat.FirstLineIndent = -18;
            if (pattern == ListLevelPattern.Bullet)
                level.CharacterFormat.FontFamily = new FontFamily("Symbol");

            abstractList.Levels.Add(level);
        }
        document.AbstractLists.Add(abstractList);

        var list = new ListAdv { ListId = document.Lists.Count + 1, AbstractListId = abstractList.AbstractListId };
        document.Lists.Add(list);
        return list;
    }

    private void MarkChanged()
    {
        bdirty = true;

        // While focus is inside the editor, the callback waits for RichTextBoxAdv_LostFocus;
        // during Load it is suppressed entirely.
        if(!bloading && !Editor.IsKeyboardFocusWithin)
            OnChanged?.Invoke(this);
    }

    public void SetColor(Color color)
    {
        Editor.Background = new SolidColorBrush(color);
    }

    private static void OnBackgroundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RichTextEditor editor) return;
        // Runs for every change of ColorProperty, including changes that come from bindings.
        editor.SetColor((Color)e.NewValue);
    }

    private void RichTextBoxAdv_LostFocus(object sender, RoutedEventArgs e)
    {
        // Every focus loss after the first raises OnChanged, even when nothing was edited.
        if (bReady) OnChanged?.Invoke(this);
        bReady = true;
    }

    #region Zoom

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Multiplies the editor's zoom by 1.5 on each click, for example 100, then 150, then 225;
        // the ZoomFactor property keeps its last set value.
        Editor.ZoomFactor *= 1.5;
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        // The inverse of ZoomIn, so one click each way returns to the same zoom.
        Editor.ZoomFactor /= 1.5;
    }

    #endregion

    private void Editor_RequestNavigate(object obj, RequestNavigateEventArgs args)
    {
        // Links that are not absolute http, https or mailto URIs are ignored.
        if (!TryGetWebLink(args.Hyperlink?.NavigationLink, out var uri))
            return;

        // Shell execution hands the URI to the system's default handler for its scheme.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
        {
            FileName = uri.AbsoluteUri,
            UseShellExecute = true
        });
    }

    private static bool TryGetWebLink(string link, out Uri uri)
    {
        if (!Uri.TryCreate(link?.Trim(), UriKind.Absolute, out uri))
            return false;

        // Uri.Scheme is always lower case, so comparing it with the scheme constants works for any
        // casing in the link.
        return uri.Scheme == Uri.UriSchemeHttp
            || uri.Scheme == Uri.UriSchemeHttps
            || uri.Scheme == Uri.UriSchemeMailto;
    }

    private void HtmlImportExportSettings_OnImageNodeVisited(object obj, ImageNodeVisitedEventArgs args)
    {
        // Applies only when saving: image sources are emptied so the saved HTML carries no image
        // data, and loading is unaffected.
        if (args.IsSaving)
            args.Source = string.Empty;
    }
}
