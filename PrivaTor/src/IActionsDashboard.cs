/*
 * Contract for dashboards that add their own entries to a supplied context menu.
 */
using System.Windows.Controls;

namespace PrivaTor
{
    public interface IActionsDashboard
    {
        void BuildActionsMenu(ContextMenu menu);
    }
}
