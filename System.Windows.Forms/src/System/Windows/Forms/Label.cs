using System.Windows.Controls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a lihgtweight Windows label control.
    /// </summary>
    public class Label : Control
    {
        private TextBlock textBlock;
        private Drawing.ContentAlignment textAlign;

        /// <summary>
        /// Gets the underlying WPF Label.
        /// </summary>
        protected new System.Windows.Controls.Label control { get; }
        
        /// <summary>
        /// Get or sets whether to autosize the label.
        /// </summary>
        public override bool AutoSize 
        {
            get => base.AutoSize;
            set
            { 
                if (base.AutoSize != value)
                {
                    base.AutoSize = value;
                    if (!value)
                    {
                        // Turning auto-size off pins the current size onto the platform control,
                        // so the label stops following its text.
                        SetControlWidth(Width);
                        SetControlHeight(Height);
                    }
                }
                // An auto-sized label stays on one line; a fixed-size label wraps its text inside
                // its bounds.
                textBlock.TextWrapping = value ? TextWrapping.NoWrap : TextWrapping.Wrap;
            }
        }

        /// <summary>
        /// Gets or sets the text displayed in a label.
        /// </summary>
        public override string Text 
        {
            get => textBlock.Text; 
            set
            {
                // An auto-sized right-to-left label keeps its right edge where it is and grows to
                // the left.
                bool growToLeft = AutoSize && control.FlowDirection == FlowDirection.RightToLeft;
                int oldWidth = growToLeft ? Width : 0;
                
                // Tab characters are removed, and null text stays null.
                textBlock.Text = value?.Replace("\t", "");
                base.Text = textBlock.Text;

                if (growToLeft)
                {
                    // The control is measured with a very large size, so Width reflects the new
                    // text before Left is moved.
                    control.Measure(new Size(10000, 10000));
                    // Moving Left by the change in width keeps the right edge fixed; if the width
                    // grows from 50 to 80, Left moves 30 to the left.
                    Left = Left + (oldWidth - Width); 
                }
            }
        }
        
        /// <summary>
        /// Gets or sets the alignment of text in the label.
        /// </summary>
        public Drawing.ContentAlignment TextAlign 
        {
            get => textAlign;
            set 
            {
                textAlign = value;
                System.Windows.HorizontalAlignment h;
                System.Windows.VerticalAlignment v;
                Helper.GetContentAlignment(value, out h, out v);
                control.HorizontalContentAlignment = h;
                control.VerticalContentAlignment = v;
            }
        }
        
        /// <summary>
        /// Gets or sets the flat style appearance of the label.
        /// </summary>
        public FlatStyle FlatStyle { get; set; }

        /// <summary>
        /// Determines whether the text using the compatible GDI+ text rendering routine.
        /// </summary>        
        public bool UseCompatibleTextRendering { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Label"/> class.
        /// </summary>
        public Label()
        {
            control = new System.Windows.Controls.Label();
            SetControl(control);
            textBlock = new TextBlock();
            control.Content = textBlock;
            Padding = new Padding(2, 0, 0, 0);
            textBlock.Margin = new Thickness(0);
            // This runs after textBlock exists, because the AutoSize setter uses it.
            AutoSize = false;
        }
    }
}
