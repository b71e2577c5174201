/*
 * Declares task management security descriptors, all empty subclasses with TaskManagementLicense
 * and the Kanban entity, even though the captions speak of tasks. Configuring the panel, hiding
 * the completed column, and viewing, closing or changing other employees' tasks use the enabled
 * base. Setting the completed date and sharing details use the disabled base.
 */
using System.Threading.Tasks;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Configure Task Panel")]
    public class CanConfigureTasksPanel : EnabledSecurityDescriptor<TaskManagementLicense, Kanban>
    {
        public CanConfigureTasksPanel() : base()
        {
        }
    }

    /// <summary>
    /// Viewing, closing and changing other employees' tasks are three separate types whose
    /// declarations match apart from name and Caption.
    /// </summary>
    [Caption("View Tasks for Other Employees")]
    public class CanViewOthersTasks : EnabledSecurityDescriptor<TaskManagementLicense, Kanban>
    {
        public CanViewOthersTasks() : base()
        {
        }
    }

    [Caption("Close Tasks for Other Employees")]
    public class CanCloseOthersTasks : EnabledSecurityDescriptor<TaskManagementLicense, Kanban>
    {
        public CanCloseOthersTasks() : base()
        {
        }
    }

    [Caption("Change all Task Information for Other Employees")]
    public class CanChangeOthersTasks : EnabledSecurityDescriptor<TaskManagementLicense, Kanban>
    {
        public CanChangeOthersTasks() : base()
        {
        }
    }

    [Caption("Allow Task Completed Column to be Hidden")]
    public class CanHideTaskCompletedColumn : EnabledSecurityDescriptor<TaskManagementLicense, Kanban>
    {
        public CanHideTaskCompletedColumn() : base()
        {
        }
    }

    [Caption("Can Set Task Completed Date")]
    public class CanSetKanbanCompletedDate : DisabledSecurityDescriptor<TaskManagementLicense, Kanban>
    {
        public CanSetKanbanCompletedDate() : base()
        {
        }
    }

    [Caption("Can Share Task Details With Others")]
    public class CanShareTaskDetails : DisabledSecurityDescriptor<TaskManagementLicense, Kanban>
    {
        public CanShareTaskDetails() : base()
        {
        }
    }
}
