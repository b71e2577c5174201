/*
 * Per-user layout of the supplier split panel. It defaults to an anchored master list 800 wide.
 */
using ObmeLor.Configuration;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class SupplierPanelSettings : IUserConfigurationSettings
{
    public SupplierPanelSettings()
    {
        AnchorWidth = 800;
        View = DynamicSplitPanelView.Anchor;
        Anchor = DynamicSplitPanelAnchor.Master;
    }
    public DynamicSplitPanelView View { get; set; }
    public DynamicSplitPanelAnchor Anchor { get; set; }
    public double AnchorWidth { get; set; }
}
