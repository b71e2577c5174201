using System.Windows.Controls;
using Thickness = System.Windows.Thickness;

namespace System.Windows.Forms
{
    /// <summary>
    /// Status strip.
    /// </summary>
    public class StatusStrip : ToolStrip
    {
        /// <summary>
        /// Sizing grip (false by default).
        /// </summary>
        public bool SizingGrip
        {
            get;
            set;
        }

        internal protected override void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            // Only the toolbar background resource is replaced, so the status bar takes the
            // renderer's status colour.
            this.control.Resources["ToolBarHorizontalBackground"] = r.StatusBarBackground;
        }
        /// <summary>
        /// Creates an instance of the <see cref="StatusStrip"/>
        /// </summary>
        public StatusStrip()
        {
            // Status bars dock to the bottom and show no grip, and their size is not computed from
            // their content.
            GripStyle = ToolStripGripStyle.Hidden;
            Dock = DockStyle.Bottom;
            Padding = new(6, 0, 6, 0);
            AutoSize = false;
            control.BorderThickness = new Thickness(0);
        }
    }
}
