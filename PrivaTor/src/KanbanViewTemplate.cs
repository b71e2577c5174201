/*
 * Defines which card fields can be switched on for each Kanban view mode. Three lookup generators
 * each supply fixed key and caption pairs, and KanbanViewTemplate names a generator in a
 * check-list editor attribute on each of its three dictionaries. So the keys stored in a
 * dictionary, mapped to a shown or hidden flag, are the keys its generator lists. Caption maps a
 * view mode to its display name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using ObmeLor.Core;
using ObmeLor.Configuration;
using System.ComponentModel;

using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace PrivaTor
{
    /// <summary>
    /// Supplies the key and caption pairs listed in the check-list editor for full cards. The first
    /// argument of each AddValue call is the stored key, and the second is the caption shown.
    /// </summary>
    public class KanbanFullCardFieldGenerator : LookupGenerator<object>
    {
        public KanbanFullCardFieldGenerator(object[] items) : base(items)
        {
            AddValue("EmployeeImage", "Employee Photo");
            AddValue("TaskType", "Task Type");
            AddValue("Attachments", "Attachment Icon");
            AddValue("DueDate", "Due Date");
            AddValue("Description", "Description");
            AddValue("AssignedTo", "Assigned To");
            AddValue("Project", "Project");
            AddValue("Locked", "Lock Icon");
            AddValue("EstimatedTime", "Estimated Time");
        }
    }

    /// <summary>
    /// Lists the smaller set of fields offered for compact cards. It includes a Manager entry that
    /// the full card list does not have.
    /// </summary>
    public class KanbanCompactCardFieldGenerator : LookupGenerator<object>
    {
        public KanbanCompactCardFieldGenerator(object[] items) : base(items)
        {
            AddValue("DueDate", "Due Date");
            AddValue("Project", "Project");
            AddValue("AssignedTo", "Assigned To");
            AddValue("Manager", "Manager");
            AddValue("EstimatedTime", "Estimated Time");
        }
    }

    /// <summary>
    /// Lists the project-level fields for cards in the By Project view: hours, ticket count and a
    /// due-date bar.
    /// </summary>
    public class KanbanByProjectCardFieldGenerator : LookupGenerator<object>
    {
        public KanbanByProjectCardFieldGenerator(object[] items) : base(items)
        {
            AddValue("ProjectHours", "Hours");
            AddValue("ProjectTaskCount", "Ticket Count");
            AddValue("ProjectDueDateBar", "Due Date Bar");
        }
    }

    public class KanbanViewTemplate : BaseObject, IGlobalConfigurationSettings
    {
        /// <summary>
        /// Maps each full-card field key to whether it is shown. The EditorSequence value puts this
        /// editor first among the three.
        /// </summary>
        [EditorSequence(1)]
        [Caption("Full Card Fields")]
        [CheckListEditor(typeof(KanbanFullCardFieldGenerator), ColumnWidth = 150, Width = 500, Height = 110)]
        public Dictionary<string, bool> FullCardFields { get; set; }

        [EditorSequence(2)]
        [Caption("Compact Card Fields")]
        [CheckListEditor(typeof(KanbanCompactCardFieldGenerator), ColumnWidth = 150, Width = 500, Height = 80)]
        public Dictionary<string, bool> CompactCardFields { get; set; }

        [EditorSequence(3)]
        [Caption("By Project Card Fields")]
        [CheckListEditor(typeof(KanbanByProjectCardFieldGenerator), ColumnWidth = 150, Width = 500, Height = 55)]
        public Dictionary<string, bool> ByProjectCardFields { get; set; }

        /// <summary>
        /// Starts every dictionary empty rather than null, so a new template can be read or filled
        /// in without null checks.
        /// </summary>
        public KanbanViewTemplate()
        {
            FullCardFields = new Dictionary<string, bool>();
            CompactCardFields = new Dictionary<string, bool>();
            ByProjectCardFields = new Dictionary<string, bool>();
        }

        public static string Caption(KanbanViewMode mode)
        {
            // Any mode other than Compact or ByProject, including values added to the enum later,
            // falls through to "Full".
            switch (mode)
            {
                case KanbanViewMode.Compact:
                    return "Compact";
                case KanbanViewMode.ByProject:
                    return "By Project";
                default:
                    return "Full";
            }
        }

    }
}
