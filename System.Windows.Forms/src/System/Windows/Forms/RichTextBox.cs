using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a Windows rich text box control.
    /// </summary>
    public class RichTextBox : Control
    {
        #region Private Fields

        private RichTextBoxScrollBars scrollBars;

        #endregion Private Fields

        #region Protected Properties

        /// <summary>
        /// The WPF Control.
        /// </summary>
        protected new Wpf.Controls.RichTextBox control { get; }

        #endregion Protected Properties

        #region Public Properties

        /// <inheritdoc/>
        public string Rtf
        {
            get
            {
                using var stream = new MemoryStream();
                SaveFile(stream, RichTextBoxStreamType.RichText);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
            set
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(value));
                stream.Position = 0;
                LoadFile(stream, RichTextBoxStreamType.RichText);
            }
        }

        /// <summary>
        /// Gets or sets the type of scroll bars to display in the <see cref="RichTextBox"/> control.
        /// </summary>
        [DefaultValue(RichTextBoxScrollBars.Both)]
        public RichTextBoxScrollBars ScrollBars
        {
            get => scrollBars;
            set
            {
                scrollBars = value;
                control.HorizontalScrollBarVisibility = value == RichTextBoxScrollBars.Horizontal || value == RichTextBoxScrollBars.Both
                    ? Wpf.Controls.ScrollBarVisibility.Visible
                    : Wpf.Controls.ScrollBarVisibility.Hidden;
                control.VerticalScrollBarVisibility = value == RichTextBoxScrollBars.Vertical || value == RichTextBoxScrollBars.Both
                    ? Wpf.Controls.ScrollBarVisibility.Visible
                    : Wpf.Controls.ScrollBarVisibility.Hidden;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the text in the <see cref="RichTextBox"/> is read-only.
        /// </summary>
        [DefaultValue(false)]
        public bool ReadOnly
        {
            get => control.IsReadOnly;
            set => control.IsReadOnly = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether pressing Tab in the <see cref="RichTextBox"/> control
        /// inserts a tab character into the control's text or moves the focus to the next control in the tab order.
        /// </summary>
        [DefaultValue(false)]
        public bool AcceptsTab
        {
            get => control.AcceptsTab;
            set => control.AcceptsTab = value;
        }

        /// <summary>
        /// This property is not implemented.
        /// </summary>
        public int BulletIndent { get; set; }

        /// <summary>
        /// This property is not implemented.
        /// </summary>
        public bool DetectUrls { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the selected text in the editor control
        /// remains highlighted when the control loses focus.
        /// </summary>
        [DefaultValue(false)]
        public bool HideSelection
        {
            get => !control.IsInactiveSelectionHighlightEnabled;
            set => control.IsInactiveSelectionHighlightEnabled = !value;
        }

        /// <summary>
        /// Gets or sets the font of the current text selection in the <see cref="RichTextBox"/> control.
        /// </summary>
        public Font SelectionFont
        {
            get
            {
                var fontFamily = control.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
                var fSize = control.Selection.GetPropertyValue(TextElement.FontSizeProperty);
                var fontStyle = control.Selection.GetPropertyValue(TextElement.FontStyleProperty);
                var fontWeight = control.Selection.GetPropertyValue(TextElement.FontWeightProperty);
                var textDecorations = control.Selection.GetPropertyValue(Inline.TextDecorationsProperty);

                var family = fontFamily == Wpf.DependencyProperty.UnsetValue ? control.FontFamily : (Wpf.Media.FontFamily)fontFamily;
                var size = fSize == Wpf.DependencyProperty.UnsetValue ? control.FontSize : (double)fSize;
                var style = fontStyle == Wpf.DependencyProperty.UnsetValue ? control.FontStyle : (Wpf.FontStyle)fontStyle;
                var weight = fontWeight == Wpf.DependencyProperty.UnsetValue ? control.FontWeight : (Wpf.FontWeight)fontWeight;
                bool bUnderline = false, bStrikeout = false;

                if (textDecorations is Wpf.TextDecorationCollection t)
                {
                    bUnderline = t.Where(c => c.Location == Wpf.TextDecorationLocation.Underline).Any();
                    bStrikeout = t.Where(c => c.Location == Wpf.TextDecorationLocation.Strikethrough).Any();
                }

                return Helper.GetFont(DpiScale, family, size, style, weight, bUnderline, bStrikeout);
            }
            set
            {
                Helper.SetFont(value, DpiScale, out var family, out var size, out var style, out var weight, out var textDecorations);
                control.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, family);
                control.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
                control.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, style);
                control.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, weight);
                control.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, textDecorations);
            }
        }

        /// <summary>
        /// Gets or sets the text color of the current text selection or insertion point.
        /// </summary>
        public Color SelectionColor
        {
            get
            {
                var foreground = control.Selection.GetPropertyValue(TextElement.ForegroundProperty);
                return Helper.GetColor(foreground == Wpf.DependencyProperty.UnsetValue ? control.Foreground : (Wpf.Media.Brush)foreground);
            }
            set => control.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, Helper.GetBrush(value));
        }

        /// <summary>
        /// Gets or sets the vertical character offset for the selected text in the <see cref="RichTextBox"/> control.
        /// </summary>
        public int SelectionCharOffset
        {
            get
            {
                var baseline = control.Selection.GetPropertyValue(Inline.BaselineAlignmentProperty);
                var alignment = baseline == Wpf.DependencyProperty.UnsetValue ? BaselineAlignment.Baseline : (BaselineAlignment)baseline;
                return alignment switch
                {
                    BaselineAlignment.Subscript => -4,
                    BaselineAlignment.Superscript => 4,
                    _ => 0,
                };
            }
            set
            {
                BaselineAlignment alignment = BaselineAlignment.Baseline;
                if (value == -4)
                    alignment = BaselineAlignment.Subscript;
                else if (value == 4)
                    alignment = BaselineAlignment.Superscript;
                control.Selection.ApplyPropertyValue(Inline.BaselineAlignmentProperty, alignment);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current selection in a rich text box control has bullets.
        /// </summary>
        [DefaultValue(false)]
        public bool SelectionBullet
        {
            get
            {
                var list = control.Document.Blocks
                    .Where(x => !(x.ContentStart.CompareTo(control.Selection.End) == 1 || x.ContentEnd.CompareTo(control.Selection.Start) == -1))
                    .FirstOrDefault() as Wpf.Documents.List;
                return list != null && !list.MarkerStyle.Equals(Wpf.TextMarkerStyle.None);
            }
            set
            {
                if (value != SelectionBullet)
                    Wpf.Documents.EditingCommands.ToggleBullets.Execute(null, control);
            }
        }

        /// <summary>
        /// Gets the text alignment to apply to the current text selection or insertion point.
        /// </summary>
        public TextAlign SelectionAlignment
        {
            get
            {
                var property = control.Selection.GetPropertyValue(Block.TextAlignmentProperty);
                return property == Wpf.DependencyProperty.UnsetValue ? TextAlign.Left : (TextAlign)property;
            }
        }

        /// <summary>
        /// Gets or sets the currently selected text in the control.
        /// </summary>
        [Browsable(false)]
        public string SelectedText
        {
            get => control.Selection.Text;
            set => control.Selection.Text = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the content of the <see cref="RichTextBox"/> control has been modified.
        /// </summary>
        public bool Modified { get; set; }

        #endregion Public Properties

        #region Public Events

        /// <summary>
        /// Occurs when the selection of the rich text box control changes.
        /// </summary>
        public event EventHandler SelectionChanged;

        #endregion Public Events

        #region Private Methods

        private string GetFormat(RichTextBoxStreamType fileType)
        {
            return fileType switch
            {
                RichTextBoxStreamType.RichText => DataFormats.Rtf,
                RichTextBoxStreamType.RichNoOleObjs => DataFormats.Rtf,
                RichTextBoxStreamType.UnicodePlainText => DataFormats.UnicodeText,
                _ => DataFormats.Text
            };
        }

        #endregion Private Methods

        #region Protected Methods

        /// <summary>
        /// Raises the <see cref="SelectionChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnSelectionChanged(EventArgs e)
        {
            SelectionChanged?.Invoke(this, e);
        }

        #endregion Protected Methods

        #region Public Methods

        /// <summary>
        /// Loads the contents of a stream into a <see cref="RichTextBox"/> control.
        /// </summary>
        /// <param name="stream">A Stream that contains the text to be loaded into the current <see cref="RichTextBox"/> control.</param>
        /// <param name="fileType">One of the <see cref="RichTextBoxStreamType"/> values.</param>
        public void LoadFile(Stream stream, RichTextBoxStreamType fileType)
        {
            control.SelectAll();
            control.Selection.Load(stream, GetFormat(fileType));
            control.Selection.Select(control.Selection.End, control.Selection.End);
        }

        /// <summary>
        /// Loads an existing file into a <see cref="RichTextBox"/> control, specifying a file type.
        /// </summary>
        /// <param name="path">The path, including file name and extension, of the file you want to load into the <see cref="RichTextBox"/> control.</param>
        /// <param name="fileType">One of the <see cref="RichTextBoxStreamType"/> values.</param>
        public void LoadFile(string path, RichTextBoxStreamType fileType)
        {
            using var stream = File.OpenRead(path);
            LoadFile(stream, fileType);
        }

        /// <summary>
        /// Loads an existing file into a <see cref="RichTextBox"/> control, using RichText format.
        /// </summary>
        /// <param name="path"></param>
        public void LoadFile(string path)
        {
            LoadFile(path, RichTextBoxStreamType.RichText);
        }

        /// <summary>
        /// Saves the contents of a <see cref="RichTextBox"/> to a stream, specifying a file type.
        /// </summary>
        /// <param name="stream">A Stream to which you want to save the contents of the <see cref="RichTextBox"/> control.</param>
        /// <param name="fileType">One of the <see cref="RichTextBoxStreamType"/> values.</param>
        public void SaveFile(Stream stream, RichTextBoxStreamType fileType)
        {
            new Wpf.Documents.TextRange(control.Document.ContentStart, control.Document.ContentEnd).Save(stream, GetFormat(fileType));
        }

        /// <summary>
        /// Saves the contents of a <see cref="RichTextBox"/> control to a file, specifying a file type.
        /// </summary>
        /// <param name="path">The path, including file name and extension, of the file you want to load into the <see cref="RichTextBox"/> control.</param>
        /// <param name="fileType">One of the <see cref="RichTextBoxStreamType"/> values.</param>
        public void SaveFile(string path, RichTextBoxStreamType fileType)
        {
            using var stream = File.Create(path);
            SaveFile(stream, fileType);
        }

        /// <summary>
        /// Saves the contents of a <see cref="RichTextBox"/> control to a file, using RichText format.
        /// </summary>
        /// <param name="path"></param>
        public void SaveFile(string path)
        {
            SaveFile(path, RichTextBoxStreamType.RichText);
        }

        /// <summary>
        /// Undoes the last edit operation in the control.
        /// </summary>
        public void Undo()
        {
            control.Undo();
        }

        /// <summary>
        /// Redoes the next operation in the undo queue in the <see cref="RichTextBox"/> control.
        /// </summary>
        public void Redo()
        {
            control.Redo();
        }

        /// <summary>
        /// Sets the font name of the currently selected text.
        /// </summary>
        /// <param name="fontName">The new font name.</param>
        public void SetSelectionFont(string fontName)
        {
            control.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, fontName);
        }

        /// <summary>
        /// Sets the font size of the currently selected text.
        /// </summary>
        /// <param name="fontSize">The new font size.</param>
        public void SetSelectionSize(int fontSize)
        {
            control.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, fontSize * 96 / 72d);
        }

        /// <summary>
        /// Sets the bold mode of the currently selected text.
        /// </summary>
        /// <param name="value">A value that indicates whether the font for the current selection is bold.</param>
        public void SetSelectionBold(bool value)
        {
            control.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, value ? Wpf.FontWeights.Bold : Wpf.FontWeights.Normal);
        }

        /// <summary>
        /// Sets the italic mode of the currently selected text.
        /// </summary>
        /// <param name="value">A value that indicates whether the font for the current selection is italic.</param>
        public void SetSelectionItalic(bool value)
        {
            control.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, value ? Wpf.FontStyles.Italic : Wpf.FontStyles.Normal);
        }

        /// <summary>
        /// Sets the underline mode of the currently selected text.
        /// </summary>
        /// <param name="value">A value that indicates whether the font for the current selection is underlined.</param>
        public void SetSelectionUnderline(bool value)
        {
            control.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, value ? Wpf.TextDecorations.Underline : []);
        }

        /// <summary>
        /// Selects all text;
        /// </summary>
        public void SelectAll()
        {
            control.SelectAll();
        }

        #endregion Public Methods

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RichTextBox"/> class.
        /// </summary>
        public RichTextBox()
            : base()
        {
            control = new Wpf.Controls.RichTextBox();
            SetControl(control);
            ScrollBars = RichTextBoxScrollBars.Both;

            control.SelectionChanged += (s, e) => OnSelectionChanged(e);
            control.TextChanged += (s, e) => { OnTextChanged(e); Modified = true; };
            control.PreviewDragEnter += (s, e) => OnDragEnter(Helper.GetDragEventArgs(control, e));
            control.PreviewDragLeave += (s, e) => OnDragLeave(Helper.GetDragEventArgs(control, e));
            control.PreviewDragOver += (s, e) => {
                var args = Helper.GetDragEventArgs(control, e);
                args.Effect = DragDropEffects.None;
                OnDragOver(args);
                e.Effects = args.Effect;
                e.Handled = true;
            };
        }

        #endregion Public Constructors
    }
}
