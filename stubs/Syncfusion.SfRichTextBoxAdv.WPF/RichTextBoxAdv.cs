// Stand-in for Syncfusion.Windows.Controls.RichTextBoxAdv (Syncfusion.SfRichTextBoxAdv.WPF, paid and not served): a document editor, so a plain stand-in on WPF's RichTextBox.
// It loads and saves plain text, RTF and simple HTML (paragraphs and line breaks); Word formats are not read. Lists set through ParagraphFormat are kept in the document model only.
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Controls.RichTextBoxAdv")]

namespace Syncfusion.Windows.Controls.RichTextBoxAdv
{
    public enum FormatType { Docx, Doc, Html, Rtf, Txt, Xaml }
    public enum BreakType { LineBreak, PageBreak }
    public enum ListLevelPattern { Arabic, UpRoman, LowRoman, UpLetter, LowLetter, Ordinal, Number, OrdinalText, LeadingZero, Bullet, None }
    public enum FollowCharacterType { Tab, Space, None }
    public enum HighlightColor { NoColor, Yellow, BrightGreen, Turquoise, Pink, Blue, Red, DarkBlue, Teal, Green, Violet, DarkRed, DarkYellow, Gray50, Gray25, Black }

    public class CharacterFormat { public FontFamily? FontFamily { get; set; } }

    public class ListFormat
    {
        public ListAdv? List { get; set; }
        public int ListId { get; set; } = -1;
        public int ListLevelNumber { get; set; }
    }

    public class ParagraphFormat
    {
        public double LeftIndent { get; set; }
        public double FirstLineIndent { get; set; }
        public ListFormat ListFormat { get; } = new();
    }

    public class ListLevelAdv
    {
        public ListLevelPattern ListLevelPattern { get; set; }
        public string NumberFormat { get; set; } = "";
        public FollowCharacterType FollowCharacter { get; set; }
        public int StartAt { get; set; }
        public ParagraphFormat ParagraphFormat { get; } = new();
        public CharacterFormat CharacterFormat { get; } = new();
    }

    public class AbstractListAdv
    {
        public int AbstractListId { get; set; }
        public List<ListLevelAdv> Levels { get; } = new();
    }

    public class ListAdv
    {
        public int ListId { get; set; }
        public int AbstractListId { get; set; }
    }

    public class DocumentAdv
    {
        public List<AbstractListAdv> AbstractLists { get; } = new();
        public List<ListAdv> Lists { get; } = new();
    }

    /// <summary>One paragraph of the editor, with its format kept beside the WPF paragraph.</summary>
    public class ParagraphAdv
    {
        private static readonly ConditionalWeakTable<Paragraph, ParagraphAdv> Wrappers = new();
        private readonly Paragraph _paragraph;
        private ParagraphAdv(Paragraph paragraph) { _paragraph = paragraph; }
        internal static ParagraphAdv? Of(Paragraph? paragraph) => paragraph == null ? null : Wrappers.GetValue(paragraph, p => new ParagraphAdv(p));
        public ParagraphFormat ParagraphFormat { get; } = new();
        public object? NextNode => Of(_paragraph.NextBlock as Paragraph);
    }

    public class TextPosition
    {
        private readonly TextPointer _pointer;
        internal TextPosition(TextPointer pointer) { _pointer = pointer; }
        public ParagraphAdv? Paragraph => ParagraphAdv.Of(_pointer.Paragraph);
    }

    public class SelectionAdv
    {
        private readonly RichTextBox _box;
        internal SelectionAdv(RichTextBox box) { _box = box; }
        public TextPosition Start => new(_box.Selection.Start);
        public TextPosition End => new(_box.Selection.End);
        public void InsertText(string text) { _box.Selection.Text = text; _box.Selection.Select(_box.Selection.End, _box.Selection.End); }
        /// <summary>
        /// The break type is ignored here, so a PageBreak becomes a line break, unlike
        /// SfRichTextBoxAdv, which inserts a page break.
        /// </summary>
        public void InsertBreak(BreakType type)
        {
            var position = _box.Selection.End.InsertLineBreak();
            _box.Selection.Select(position, position);
        }
    }

    public class ContentChangedEventArgs : EventArgs { }

    public class HyperlinkField { public string NavigationLink { get; set; } = ""; }

    public class RequestNavigateEventArgs : EventArgs { public HyperlinkField? Hyperlink { get; set; } }

    public class ImageNodeVisitedEventArgs : EventArgs
    {
        public bool IsSaving { get; set; }
        public string Source { get; set; } = "";
    }

    public class HtmlImportExportSettings
    {
        /// <summary>
        /// Nothing in this stub raises this event, so handlers never see image nodes.
        /// </summary>
        public event EventHandler<ImageNodeVisitedEventArgs>? ImageNodeVisited;
    }

    public class SfRichTextBoxAdv : RichTextBox
    {
        public static readonly RoutedUICommand PasteCommand = new("Paste", nameof(PasteCommand), typeof(SfRichTextBoxAdv));

        public SfRichTextBoxAdv()
        {
            _selection = new SelectionAdv(this);
            TextChanged += (_, _) => ContentChanged?.Invoke(this, new ContentChangedEventArgs());
            CommandBindings.Add(new CommandBinding(PasteCommand, (_, _) => Paste()));
        }

        private readonly SelectionAdv _selection;
        public new SelectionAdv Selection => _selection;
        public new DocumentAdv? Document { get; set; } = new();
        public double ZoomFactor { get; set; } = 100;
        public HtmlImportExportSettings HtmlImportExportSettings { get; set; } = new();

        public event EventHandler<ContentChangedEventArgs>? ContentChanged;
        public event EventHandler<RequestNavigateEventArgs>? RequestNavigate;

        public void Load(Stream stream, FormatType format)
        {
            Document = new DocumentAdv();
            var range = new TextRange(base.Document.ContentStart, base.Document.ContentEnd);
            switch (format)
            {
                case FormatType.Rtf: range.Load(stream, DataFormats.Rtf); break;
                case FormatType.Xaml: range.Load(stream, DataFormats.Xaml); break;
                case FormatType.Html: LoadHtml(new StreamReader(stream).ReadToEnd()); break;
                // Docx and Doc also reach this branch, so their raw bytes are read as text.
                default: range.Text = new StreamReader(stream).ReadToEnd(); break;
            }
        }

        public void Save(Stream stream, FormatType format)
        {
            var range = new TextRange(base.Document.ContentStart, base.Document.ContentEnd);
            switch (format)
            {
                case FormatType.Rtf: range.Save(stream, DataFormats.Rtf); break;
                case FormatType.Xaml: range.Save(stream, DataFormats.Xaml); break;
                case FormatType.Html:
                    var bytes = Encoding.UTF8.GetBytes(SaveHtml());
                    stream.Write(bytes, 0, bytes.Length);
                    break;
                // Docx and Doc are written here as UTF-8 plain text rather than as Word files.
                default:
                    var text = Encoding.UTF8.GetBytes(range.Text);
                    stream.Write(text, 0, text.Length);
                    break;
            }
        }

        /// <summary>Each p or div becomes a paragraph and each br a line break; other tags are dropped.</summary>
        private void LoadHtml(string html)
        {
            base.Document.Blocks.Clear();
            var body = Regex.Match(html, @"<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var content = body.Success ? body.Groups[1].Value : html;
            foreach (var block in Regex.Split(content, @"</?(?:p|div)[^>]*>", RegexOptions.IgnoreCase).Where(b => !string.IsNullOrWhiteSpace(b)))
            {
                var paragraph = new Paragraph();
                var lines = Regex.Split(block, @"<br\s*/?>", RegexOptions.IgnoreCase);
                for (var i = 0; i < lines.Length; i++)
                {
                    if (i > 0) paragraph.Inlines.Add(new LineBreak());
                    paragraph.Inlines.Add(new Run(WebUtility.HtmlDecode(Regex.Replace(lines[i], "<[^>]+>", ""))));
                }
                base.Document.Blocks.Add(paragraph);
            }
        }

        private string SaveHtml()
        {
            var html = new StringBuilder("<html><body>");
            foreach (var paragraph in base.Document.Blocks.OfType<Paragraph>())
            {
                html.Append("<p>");
                foreach (var inline in paragraph.Inlines)
                    html.Append(inline is LineBreak ? "<br/>" : WebUtility.HtmlEncode(new TextRange(inline.ContentStart, inline.ContentEnd).Text));
                html.Append("</p>");
            }
            return html.Append("</body></html>").ToString();
        }
    }
}
