/*
 * Presents a WinForms-style text box backed by two WPF inputs, a TextBox and a PasswordBox. Only
 * one of them is the content of an outer ContentControl at a time. PasswordChar decides which one
 * is shown, and Text reads and writes whichever is current. Most other properties and methods go
 * straight to the inner TextBox, while padding and border settings are written to both inputs.
 * Single-line text keeps its line breaks by swapping each "\r\n" for the character with code 1 on
 * the way in and back again on the way out.
 */
using System;
using System.Drawing;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Forms.Design;
using System.Windows.Input;
using System.Windows.Threading;
using TextAlignment = System.Windows.TextAlignment;
using TextBox = System.Windows.Controls.TextBox;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a text input.
    /// </summary>
    [ToolboxItemFilter("System.Windows.Forms", ToolboxItemFilterType.Allow)]
    [Designer(DesignerConsts.TextBoxDesignerAssemblyName)]
    [DefaultEvent("TextChanged")]
    [DefaultProperty("Text")]
    public class TextBox : Control
    {
        #region Private Fields

        private System.Windows.Controls.TextBox textBox;
        private PasswordBox passwordBox;
        /// <summary>
        /// wordWrap keeps the requested wrapping even while the box is single-line, where it is not
        /// applied to the inner TextBox.
        /// </summary>
        private bool multiline, wordWrap;

        /// <summary>
        /// Kept so the getter returns the enum value last set rather than reading back the WPF
        /// scrollbar visibility.
        /// </summary>
        private ScrollBars scrollBars;

        private char passwordChar;
        private HorizontalAlignment textAlign;
        private CharacterCasing characterCasing;

        #endregion

        #region Protected Properties

        /// <summary>
        /// Gets the control representing the text input.
        /// </summary>
        protected new ContentControl control { get; }

        #endregion

        /// <summary>
        /// True when the PasswordBox is the displayed content, that is, when PasswordChar is not
        /// '\0'.
        /// </summary>
        private bool IsPassword => control.Content == passwordBox;

        internal bool IsFocused => InnerControl.IsFocused;
        internal bool IsMouseOver => InnerControl.IsMouseOver;

        /// <summary>
        /// Whichever input is currently displayed, as a WPF Control. IsFocused, IsMouseOver and
        /// Focus act on it.
        /// </summary>
        private System.Windows.Controls.Control InnerControl => control.Content as System.Windows.Controls.Control;

        #region Public Properties

        /// <inheritdoc/>
        public override string Text
        {
            get
            {
                // In single-line mode each code-1 character is turned back into "\r\n". Multiline
                // and password text are returned as stored.
                if (IsPassword)
                    return passwordBox.Password;
                else if (Multiline)
                    return textBox.Text;
                else
                    return textBox.Text.Replace($"{(char)1}", "\r\n");
            }
            set
            {
                // Example: "a\r\nb" written to a single-line box is stored as a, the code-1
                // character, b, and reads back as "a\r\nb". Null or empty values are assigned
                // unchanged.
                if (IsPassword)
                    passwordBox.Password = value;
                else if (Multiline)
                    textBox.Text = value;
                else
                    textBox.Text = string.IsNullOrEmpty(value) ? value : value.Replace("\r\n", $"{(char)1}");
            }
        }

        /// <summary>
        /// Get or sets maximum length.
        /// </summary>
        public int MaxLength
        {
            get => textBox.MaxLength;
            set => textBox.MaxLength = value;
        }

        /// <summary>
        /// Gets or sets whether the control is multiline.
        /// </summary>
        public bool Multiline
        {
            get => multiline;
            set
            {
                // The field is set first because the WordWrap setter checks Multiline. Turning
                // multiline on applies the stored wrap flag again, and turning it off clears the
                // flag.
                multiline = value;
                WordWrap = value ? WordWrap : false;
                // Multiline forces AcceptsReturn on. Switching multiline off keeps whatever
                // AcceptsReturn already was.
                textBox.AcceptsReturn = value || AcceptsReturn;
            }
        }

        /// <summary>
        /// AcceptsReturn.
        /// </summary>
        public bool AcceptsReturn
        {
            get => textBox.AcceptsReturn;
            set => textBox.AcceptsReturn = value;
        }

        /// <summary>
        /// AcceptsTab.
        /// </summary>
        public bool AcceptsTab
        {
            get => textBox.AcceptsTab;
            set => textBox.AcceptsTab = value;
        }

        /// <summary>
        /// Gets or sets whether the control is readonly.
        /// </summary>
        public bool ReadOnly
        {
            get => textBox.IsReadOnly;
            set => textBox.IsReadOnly = value;
        }

        /// <summary>
        /// Gets or sets Modified.
        /// </summary>
        public bool Modified { get; set; }

        /// <summary>
        /// Gets or sets selection start.
        /// </summary>
        public int SelectionStart
        {
            get => textBox.SelectionStart;
            set => textBox.SelectionStart = value;
        }

        /// <summary>
        /// Gets or sets selection length.
        /// </summary>
        public int SelectionLength
        {
            get => textBox.SelectionLength;
            set => textBox.SelectionLength = value;
        }

        /// <summary>
        /// Gets or sets selected text.
        /// </summary>
        public string SelectedText
        {
            get => textBox.SelectedText;
            set => textBox.SelectedText = value;
        }

        /// <summary>
        /// Gets or sets whether the lines are wrapped.
        /// </summary>
        public bool WordWrap
        {
            get => wordWrap;
            set
            {
                wordWrap = value;
                // Wrapping reaches the WPF TextBox only in multiline mode. The constructor's
                // WordWrap = true is only stored, and takes effect once Multiline is set to true.
                if (Multiline)
                    textBox.TextWrapping = value ? System.Windows.TextWrapping.Wrap : System.Windows.TextWrapping.NoWrap;
            }
        }

        /// <summary>
        /// Gets or sets ScrollBars.
        /// </summary>
        public ScrollBars ScrollBars
        {
            get => scrollBars;
            set
            {
                scrollBars = value;
                // None maps to Hidden, not Disabled. Values other than the four listed leave the
                // visibility unchanged.
                if(value == System.Windows.Forms.ScrollBars.None)
                {
                    textBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                    textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                }
                else if(value == System.Windows.Forms.ScrollBars.Horizontal)
                {
                    textBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                    textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                }
                else if(value == System.Windows.Forms.ScrollBars.Vertical)
                {
                    textBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                    textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                }
                else if(value == System.Windows.Forms.ScrollBars.Both)
                {
                    textBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                    textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                }
            }
        }

        /// <summary>
        /// Gets or sets password char.
        /// </summary>
        public char PasswordChar
        {
            get => passwordChar;
            set
            {
                passwordChar = value;
                // '\0' shows the TextBox. Any other character swaps in the PasswordBox, which Text
                // then reads and writes.
                control.Content = value == '\0' ? textBox : passwordBox;
            }
        }

        /// <summary>
        /// Gets or sets whether to use system password char.
        /// </summary>
        public bool UseSystemPasswordChar
        {
            // True only when PasswordChar is exactly '*', so any other password character reads as
            // false.
            get => PasswordChar == '*';
            set => PasswordChar = value ? '*' : '\0';
        }

        /// <summary>
        /// Gets or sets text align.
        /// </summary>
        public HorizontalAlignment TextAlign
        {
            get => textAlign;
            set
            {
                textAlign = value;
                // Center and Right map directly, and every other value becomes Left.
                textBox.HorizontalContentAlignment = value == HorizontalAlignment.Center ? System.Windows.HorizontalAlignment.Center :
                    value == HorizontalAlignment.Right ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
            }
        }


        /// <inheritdoc/>
        public override BorderStyle BorderStyle
        {
            // Read from the TextBox's left border width: zero is None and any other width is
            // FixedSingle, so Fixed3D also reads back as FixedSingle.
            get => textBox.BorderThickness.Left == 0 ? BorderStyle.None : BorderStyle.FixedSingle;

            set
            {
                // Both inputs get the same border, so switching PasswordChar keeps the look. None
                // also zeroes their padding, while other styles leave the padding as it was.
                textBox.BorderThickness = passwordBox.BorderThickness = new Thickness(value == BorderStyle.None ? 0 : 1);
                if(value == BorderStyle.None)
                {
                    textBox.Padding = passwordBox.Padding = new Thickness(0);
                }
            }
        }

        /// <summary>
        /// Gets or sets HideSelection.
        /// </summary>
        public bool HideSelection
        {
            // Inverted: hiding the selection means turning off the highlight the box shows while
            // it lacks focus.
            get => !(textBox.IsInactiveSelectionHighlightEnabled);
            set => textBox.IsInactiveSelectionHighlightEnabled = !value;
        }

        /// <summary>
        /// Gets or sets CharacterCasing.
        /// </summary>
        public CharacterCasing CharacterCasing
        {
            get => characterCasing;
            set
            {
                characterCasing = value;
                textBox.CharacterCasing = value == System.Windows.Forms.CharacterCasing.Lower ? System.Windows.Controls.CharacterCasing.Lower :
                    value == System.Windows.Forms.CharacterCasing.Upper ? System.Windows.Controls.CharacterCasing.Upper : System.Windows.Controls.CharacterCasing.Normal;
            }
        }

        /// <summary>
        /// Gets whether control can undo text change.
        /// </summary>
        public bool CanUndo => textBox.CanUndo;

        /// <summary>
        /// Gets or sets all the lines of text.
        /// </summary>
        public string[] Lines
        {
            // Splits the converted Text on Environment.NewLine. An empty Text gives one empty
            // line.
            get => Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            set => Text = string.Join(Environment.NewLine, value);
        }

        /// <inheritdoc/>
        public override Padding Padding
        {
            get => Helper.ThicknessToPadding(textBox.Padding);
            // Written to both inputs but read from the TextBox only.
            set => textBox.Padding = passwordBox.Padding = Helper.PaddingToThickness(value);
        }

        /// <inheritdoc/>
        public override System.Drawing.Size PreferredSize
        {
            get
            {
                // Width is unchanged. Height is 16 without a border or 20 with one, scaled to
                // pixels and truncated: 20 at DpiScale 1.25 gives 25, and 16 at 1.5 gives 24.
                return new System.Drawing.Size(Width, (int)((BorderStyle == BorderStyle.None ? 16 : 20) * DpiScale));
            }
        }
        #endregion

        #region Protected Methods

        /// <inheritdoc/>
        protected override void SetControlHeight(int value)
        {
            // The height is passed on to the base only for a multiline box; a single-line box does
            // not forward it.
            if (multiline)
                base.SetControlHeight(value);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets character index at the position.
        /// </summary>
        /// <param name="pos">Position.</param>
        /// <returns>Character index.</returns>
        public int GetCharIndexFromPosition(System.Drawing.Point pos)
        {
            // Pixel coordinates are divided by DpiScale into WPF units, so (150, 30) at scale 1.5
            // becomes (100, 20). Passing true for snapToText returns the nearest character instead
            // of -1 when the point misses the text.
            return textBox.GetCharacterIndexFromPoint(new System.Windows.Point(pos.X / DpiScale, pos.Y / DpiScale), true);
        }

        /// <summary>
        /// Select at the start position and length.
        /// </summary>
        /// <param name="start">Start.</param>
        /// <param name="length">Lenegth.</param>
        public void Select(int start, int length)
        {
            textBox.Select(start, length);
        }

        /// <summary>
        /// Selects all text in text box.
        /// </summary>
        public void SelectAll()
        {
            textBox.SelectAll();
        }

        /// <summary>
        /// Place selected text into the clipboard.
        /// </summary>
        public void Copy()
        {
            textBox.Copy();
        }

        /// <summary>
        /// Removes and copies selected text.
        /// </summary>
        public void Cut()
        {
            textBox.Cut();
        }

        /// <summary>
        /// Pastes clipboard text.
        /// </summary>
        public void Paste()
        {
            textBox.Paste();
        }

        /// <summary>
        /// Undo text change.
        /// </summary>
        public void Undo()
        {
            textBox.Undo();
        }

        /// <inheritdoc/>
        public void Focus()
        {
            // Before the ContentControl is loaded, the focus call is queued at Loaded dispatcher
            // priority so it runs after loading.
            if (control.IsLoaded) 
                InnerControl.Focus();
            else
                control.Dispatcher.InvokeAsync(() => InnerControl.Focus(), DispatcherPriority.Loaded);
        }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Creates an instance of the <see cref="TextBox"/> control.
        /// </summary>
        public TextBox()
        {
            // Both inputs carry this wrapper in their Tag.
            this.textBox = new System.Windows.Controls.TextBox { Tag = this };
            this.passwordBox = new PasswordBox { Tag = this };
            // The initial padding is shared by both inputs.
            textBox.Padding = passwordBox.Padding = new Thickness(0, 1, 0, 2);

            control = new ContentControl();
            SetControl(control);

            // The TextBox is shown first, matching PasswordChar's default of '\0'.
            control.Content = textBox;

            Width = 100;
            Height = 22;
            WordWrap = true;

            // Any text change, including one made through Text, sets Modified. Only the TextBox
            // raises this event; the PasswordBox does not.
            this.textBox.TextChanged += (sender, e) => { this.Modified = true; OnTextChanged(e); };

            // Drag-over and drop are taken at the preview stage and marked handled, so the
            // WinForms-style handlers run in place of the inner input's own drag handling.
            control.PreviewDragOver += (sender, e) => { OnDragOver(Helper.GetDragEventArgs(control, e)); e.Handled = true; };
            control.PreviewDrop += (sender, e) => { OnDragDrop(Helper.GetDragEventArgs(control, e)); e.Handled = true; };
            control.MouseDoubleClick += (sender, e) => { OnDoubleClick(e); };
            control.PreviewKeyDown += (sender, e) =>
            {
                if(e.Key == Key.Enter || e.Key == Key.Escape)
                {
                    // Only Enter and Escape become KeyPress events, as '\r' and the code-27
                    // character. A handler that sets Handled stops the key from reaching the inner
                    // input.
                    var args = new KeyPressEventArgs(e.Key == Key.Enter ? '\r' : (char)27);
                    OnKeyPress(args);
                    e.Handled = args.Handled;
                }
            };
        }

        #endregion

    }
}
