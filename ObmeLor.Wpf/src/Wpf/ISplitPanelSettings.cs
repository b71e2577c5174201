/*
 * Holds a split panel's view type and anchor width setting.
 */
using ObmeLor.DynamicGrid;

namespace ObmeLor.Wpf;

public interface ISplitPanelSettings
{
    DynamicSplitPanelView ViewType { get; set; }

    double AnchorWidth { get; set; }
}
