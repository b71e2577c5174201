/*
 * Per-user layout for the picking list panel: view type defaulting to List and two widths
 * defaulting to 450.
 */
using ObmeLor.Configuration;
using Selnoto.Classes;

namespace PrivaTor{
    public class PickingListPanelSettings : IUserConfigurationSettings
    {
        public ScreenViewType ViewType { get; set; } = ScreenViewType.List;
        public double PickingListsWidth { get; set; } = 450;
        public double DetailsWidth { get; set; } = 450;

    }
}
