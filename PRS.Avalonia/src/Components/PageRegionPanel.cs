/*
 * Lays out each child in its own rectangle, set by the Region attached property in fractions of
 * the panel's size. The default region covers the whole panel. Measuring gives each child its
 * share of the available space, and arranging scales the region to the final size.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using PRSClasses;

namespace PRS.Avalonia.Components;

public class PageRegionPanel : Panel
{
    public static readonly AttachedProperty<Rect> RegionProperty = AvaloniaProperty.RegisterAttached<PageRegionPanel, Control, Rect>(
        "Region", new Rect(0, 0, 1.0, 1.0), false);

    public static Rect GetRegion(Control control) => control.GetValue(RegionProperty);
    public static void SetRegion(Control control, Rect value) => control.SetValue(RegionProperty, value);

    static PageRegionPanel()
    {
        // Changing a child's Region makes this panel arrange again.
        AffectsParentArrange<PageRegionPanel>(RegionProperty);
    }
    
    /// <summary>
    /// For example, a region of (0.5, 0, 0.5, 0.25) in an 800×400 panel becomes (400, 0, 400, 100).
    /// </summary>
    private static Rect Scale(Rect region, Size size) => 
        new (region.X * size.Width, region.Y * size.Height, region.Width * size.Width, region.Height * size.Height);

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children)
        {
            var region = GetRegion(child);
            // An infinite dimension is passed on as infinity, because a fraction of infinity is
            // meaningless.
            child.Measure(new Size(double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : region.Width * availableSize.Width, double.IsInfinity(availableSize.Height) ? double.PositiveInfinity : region.Height * availableSize.Height));
        }
        
        // The panel asks for zero size, so its size comes entirely from what its parent gives it.
        return new Size();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
        {
            child.Arrange(Scale(GetRegion(child), finalSize));
        }

        return finalSize;
    }
}
