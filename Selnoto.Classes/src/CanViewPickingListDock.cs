/*
 * Declares the 'View Picking Lists Dock' EnabledSecurityDescriptor under LogisticsLicense, over
 * PickingList.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View Picking Lists Dock")]
    public class CanViewPickingListDock : EnabledSecurityDescriptor<LogisticsLicense, PickingList>
    {
        public CanViewPickingListDock()
            : base()
        {
        }

    }
}
