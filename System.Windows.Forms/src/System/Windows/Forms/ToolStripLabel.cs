/*
 * Adapts a custom WPF label to the ToolStripItem model: Text and the image pass through to the
 * wrapped label, and styling copies the renderer's foreground color onto it.
 */
using FastReport.Utils;
using CCControls = FastReport.CustomControls;

namespace System.Windows.Forms
{
    /// <summary>
    /// ToolStripLabel for contextmenu
    /// </summary>
    public class ToolStripLabel : ToolStripItem
    {
        internal CCControls.ToolStripLabel label { get; }

        public override string Text
        {
            get
            {
                return label.Text;
            }
            set
            {
                label.Text = value;
            }
        }

        public override void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            label.Foreground = r.Foreground;
        }

        internal override void ResetImage()
        {
            base.ResetImage();
            // Runs after the base reset so the label receives the freshly computed ImageSource.
            label.Image = ImageSource;
        }

        /// <summary>
        /// Create new instance
        /// </summary>
        public ToolStripLabel()
        {
            label = new CCControls.ToolStripLabel();
            SetControl(label);
            label.VerticalAlignment = VerticalAlignment.Center;

            // Text defaults to the middle of the left edge, while the label itself is centered
            // vertically.
            TextAlign = Drawing.ContentAlignment.MiddleLeft;
        }
    }
}
