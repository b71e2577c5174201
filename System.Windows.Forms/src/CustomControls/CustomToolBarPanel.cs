/*
 * Lays out a toolbar's children. When the toolbar's Tag is a StatusStrip, status labels marked
 * Spring take whatever width the other children leave unused. Any other toolbar gets the standard
 * ToolBarPanel measure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

namespace CustomControls
{
  /// <summary>
  /// Represents the ToolbarPanel consistent with StatusStrip object.
  /// </summary>
  [DesignTimeVisible(false)]
  public class CustomToolBarPanel : ToolBarPanel
  {
    /// <summary>
    /// Custom logic for Panel.
    /// </summary>
    /// <param name="constraint"></param>
    /// <returns></returns>
    protected override Size MeasureOverride(Size constraint)
    {
      if (TemplatedParent is ToolBar toolbar && toolbar.Tag is System.Windows.Forms.StatusStrip)
      {
        double width = 0.0;
        foreach (FrameworkElement child in InternalChildren)
        {
          child.Measure(constraint);
          var wfsLabel = child.Tag as System.Windows.Forms.ToolStripStatusLabel;
          // Only non-spring children count toward the fixed width. For example, a constraint width
          // of 300 with fixed children of 80 and 120 leaves a spring width of 100.
          if (wfsLabel == null || !wfsLabel.Spring)
            width += child.DesiredSize.Width;
        }

        // Clamped at zero so that an overfull bar never yields a negative width.
        var springWidth = System.Math.Max(constraint.Width - width, 0);
        foreach (FrameworkElement child in InternalChildren)
        {
          var wfsLabel = child.Tag as System.Windows.Forms.ToolStripStatusLabel;
          if (wfsLabel != null && wfsLabel.Spring)
          {
            // Each spring label gets the whole remaining width rather than a share of it.
            child.Width = springWidth;
            child.Height = constraint.Height;
            child.Measure(new Size(child.Width, child.Height));
          }
        }

        // Returns the full constraint, so the panel claims all the space it was offered.
        return constraint;
      }

      return base.MeasureOverride(constraint);
    }
  }
}
