/*
 * Holds per-user layout for the invoicing split panel, which defaults to the anchored view 500
 * wide, and a global setting that chooses the invoicing strategy used when calculating lines.
 */
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;
using System.Windows.Controls;
using ObmeLor.Configuration;
using ObmeLor.Core;
using PRS.Shared;

namespace PrivaTor
{
    public class InvoicePanelUserSettings : BaseObject, IUserConfigurationSettings
    {
        public DynamicSplitPanelView View { get; set; } = DynamicSplitPanelView.Anchor;
        public double AnchorWidth { get; set; } = 500;
    }

    public class InvoicePanelSettings: BaseObject, IGlobalConfigurationSettings
    {
        [EditorSequence(1)]
        public InvoicingStrategy InvoicingStrategy { get; set; }
    }
}
