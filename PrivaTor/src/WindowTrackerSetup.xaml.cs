using System;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public partial class WindowTrackerSetup : ThemableWindow
    {
        public WindowTrackerSetup(Guid employeeid)
        {
            InitializeComponent();
            // EmployeeID must be set before Refresh so that the filter applies on the first load.
            this.trackergrid.EmployeeID = employeeid;
            this.trackergrid.Refresh(true, true);
        }
    }
}
