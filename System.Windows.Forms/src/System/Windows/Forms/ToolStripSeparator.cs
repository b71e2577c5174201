/*
 * Builds a WPF Separator that fills its slot with a 4-unit margin on every side and takes its
 * color from the renderer's dark separator brush.
 */
using System.Windows.Controls;
using WPF = System.Windows;

namespace System.Windows.Forms
{
    /// <summary>
    /// ToolStripSeparator
    /// </summary>
    public class ToolStripSeparator : ToolStripItem
    {
        private Separator separator;

        /// <inheritdoc/>
        public override void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            separator.Background = r.SeparatorDark;
        }

        public ToolStripSeparator(bool vertical = false)
        {
            separator = new Separator();
            SetControl(separator);
            separator.HorizontalAlignment = WPF.HorizontalAlignment.Stretch;
            separator.VerticalAlignment = VerticalAlignment.Stretch;
            separator.Margin = new Thickness(4);

            // A vertical separator takes the toolbar separator style from application resources,
            // so Application.Current must exist.
            if (vertical)
                separator.Style = WPF.Application.Current.FindResource(WPF.Controls.ToolBar.SeparatorStyleKey) as Style;
        }
    }
}
