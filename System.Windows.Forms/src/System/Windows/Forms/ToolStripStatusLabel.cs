/*
 * Specializes the tool strip label for status bars. It uses the renderer's status-bar foreground
 * instead of the general one and adds a Spring flag.
 */
using FastReport.Utils;

namespace System.Windows.Forms
 {
    /// <summary>
    /// ToolStripStatusLabel
    /// </summary>
    public class ToolStripStatusLabel : ToolStripLabel
    {
        private bool spring;

        public bool Spring
        {
            get { return spring; }
            set
            {
                spring = value;
                // Turning Spring on forces AutoSize off; turning it off leaves AutoSize as it was.
                if (value)
                    AutoSize = false;
            }
        }

        /// <inheritdoc/>
        public override void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            label.Foreground = r.StatusBarForeground;
        }

        /// <summary>
        /// Create new instance
        /// </summary>
        public ToolStripStatusLabel()
        {
        }

        /// <summary>
        /// Create new instance
        /// </summary>
        public ToolStripStatusLabel(Drawing.Image image) : this()
        {
            Image = image;
        }
    }
}
