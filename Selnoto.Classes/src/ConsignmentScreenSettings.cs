/*
 * User configuration settings for a consignment screen: a view type, an anchor width, a show-all
 * flag and two selected Guid identifiers, with no logic.
 */
using System;
using ObmeLor.Configuration;

namespace Selnoto.Classes
{
    public class ConsignmentScreenSettings: IUserConfigurationSettings
    {
        public ScreenViewType ViewType { get; set; }
        public double AnchorWidth { get; set; }

        public bool ShowAll { get; set; }
        public Guid SelectedType { get; set; }
        public Guid SelectedCategory { get; set; }
    }
}
