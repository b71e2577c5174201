/*
 * User-saved layout for the customer panel's split view, defaulting to the Combined view with an
 * anchor width of 500.
 */
using ObmeLor.Configuration;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class CustomerPanelSettings : IUserConfigurationSettings
    {
        public CustomerPanelSettings()
        {
            AnchorWidth = 500;
            View = DynamicSplitPanelView.Combined;
        }

        public DynamicSplitPanelView View { get; set; }

        public double AnchorWidth { get; set; }
    }
}
