/*
 * Shows Kanban tasks in an editable grid and applies task-editing rules on top of the generic data
 * grid. Validation can demand a task type, and editor fields are enabled or disabled from who owns
 * the task and what the user is allowed to do. Recently used tags are kept in per-user settings.
 * The employee picker marks employees who hold the qualifications for the task's type. Changing
 * the type clears employees who lack them, and ticking Private assigns the task to the current
 * employee. Subclasses supply the task panel properties that drive these rules.
 */
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using PRS.Shared;
using Selnoto.Classes;

namespace PrivaTor
{
    public abstract class BaseKanbanGrid : DynamicDataGrid<Kanban>
    {

        /// <summary>
        /// Built once on first use and shared by every grid instance; freezing the image lets WPF
        /// share it without allowing changes.
        /// </summary>
        readonly static Lazy<ImageSource> _qualifiedImage = new(() =>
        {
            var image = PRS.Shared.Lucide.award;
            image.Freeze();
            return image;
        });

        protected abstract TaskPanelProperties Properties { get; }

        protected KanbanGridSettings Settings { get; private set; }

        public BaseKanbanGrid()
        {
            // Loaded once per grid; the tags editor handler later overwrites RecentTags and saves
            // these same settings back.
            Settings = new UserConfiguration<KanbanGridSettings>().Load(true);
            // Each row gets a settings icon that opens a menu with form and subscriber actions.
            ActionColumns.Add(new DynamicImageColumn(PRS.Shared.Lucide.settings_2, FormMenuClick));
            HiddenColumns.Add(x => x.Employee.ID);
        }

        protected override void DoValidate(Kanban[] items, List<string> errors)
        {
            base.DoValidate(items, errors);
            if (Properties.RequireTaskTypes)
            {
                // Only one error is added, however many items lack a type.
                if (items.Any(x => x.Type.ID == Guid.Empty))
                {
                    errors.Add("[Task Type] may not be blank!");
                }
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
            options.FilterRows = true;
            options.RecordCount = true;
            options.PageSize = 1000;
        }

        private bool FormMenuClick(CoreRow row)
        {
            if (row is null)
                return false;
            // The Kanban object is built from the row only when the form menu asks for it, through
            // the lambda passed below.
            var id = row.Get<Kanban, Guid>(row => row.ID, true);
            var contextMenu = new ContextMenu();
            WPFUtils.AddItem(contextMenu, "Digital Forms").PopulateFormMenu<KanbanForm, Kanban, KanbanLink>(id, () => row.ToObject<Kanban>());
            WPFUtils.AddItem(contextMenu, "Manage Subscribers", null, row, Subscribers_Click);
            contextMenu.IsOpen = true;
            return false;
        }


        private void Subscribers_Click(CoreRow row)
        {
            TaskPanel.ManageSubscribers(row.ToObject<Kanban>());
        }

        protected override void CustomiseEditor(IDynamicEditorForm sender, Kanban[] items, DynamicGridColumn column, BaseEditor editor)
        {
            // Only the first item decides editability, even when several tasks are edited
            // together.
            var _item = items?.FirstOrDefault();
            if (_item is null)
                return;
            // True when the current employee is manager or assignee of the item, otherwise the
            // CanChangeOthersTasks permission decides.
            bool value = IsFullControl(new[] { _item });
            var name = column.ColumnName;
            // For example, Private is editable only when the current employee is both assignee and
            // manager, a new task (empty ID) always has an editable Description, and Closed also
            // opens for holders of CanCloseOthersTasks; any other column gives null and its editor
            // is left as it was.
            bool? result = name switch
            {
                "Private" => _item.Employee.ID == App.EmployeeID && _item.Manager.ID == App.EmployeeID,
                "Description" => _item.ID == Guid.Empty ? true : value && !_item.Private,
                "Employee.ID" => value && !_item.Private,
                "Manager.ID" => value && !_item.Private,
                "Category" => value && !_item.Private,
                "Closed" => value || Security.IsAllowed<CanCloseOthersTasks>(),
                _ => null
            };
            if (result.HasValue)
                editor.Editable = result.Value ? Editable.Enabled : Editable.Disabled;
        }

        protected override void OnCreateEditorControl(string column, BaseEditor editor, IDynamicEditorControl control)
        {
            base.OnCreateEditorControl(column, editor, control);

            if (column == "Tags")
                if (control is TagsEditorControl tagsEditorControl) {
                    // The editor gets its own copy of the saved tags, so it does not hold the
                    // settings array.
                    tagsEditorControl.RecentTags = [.. Settings.RecentTags];
                    tagsEditorControl.OnRecentTagsChanged += TagsEditor_OnRecentTagsChanged;
                }
            if (column == "Employee.ID")
            {
                if (control is CodePopupEditorControl popup)
                {
                    // Items are read from the host each time the popup grid is customised, so the
                    // current task type is used.
                    popup.OnCustomisePopupGrid += (grid) =>
                    {
                        var items = popup.Host.GetItems().OfType<Kanban>().ToArray();
                        AddQualifiedColumn(grid, items);
                    };
                }
            }
        }

        private void TagsEditor_OnRecentTagsChanged(IEnumerable<string> tags)
        {
            var _tags = tags.ToArray();
            // Only the newest 15 are kept, taken from the end: with 20 tags, indices 5 to 19 are
            // copied.
            if (_tags.Length > 15)
            {
                var result = new string[15];
                Array.Copy(_tags, _tags.Length - 15, result, 0, 15);
                Settings.RecentTags = result;
            }
            else
                Settings.RecentTags = _tags;
            // Saved on every change, not when the grid closes.
            new UserConfiguration<KanbanGridSettings>().Save(Settings);
        }

        /// <summary>
        /// Returns the permission check at the first task the current employee neither manages nor
        /// is assigned to; an empty array gives true.
        /// </summary>
        private bool IsFullControl(Kanban[] kanbans)
        {
            foreach (var kanban in kanbans)
            {
                if (!App.EmployeeID.Equals(kanban.Manager.ID) && !App.EmployeeID.Equals(kanban.Employee.ID))
                {
                    return Security.IsAllowed<CanChangeOthersTasks>();
                }
            }
            return true;
        }

        private static void AddQualifiedColumn(IDynamicGrid grid, Kanban[] items)
        {
            // Only a BaseDynamicGrid exposes ActionColumns, so other grids get no marker.
            if (grid is not BaseDynamicGrid baseGrid)
                return;

            var qualified = QualifiedEmployeeIDs(items);
            // With nobody qualified, no column is added and the grid is not refreshed.
            if (qualified.Count == 0)
                return;

            bool IsQualified(CoreRow row)
            {
                if (row is null)
                    return false;
                // Popup rows are employees, so the row ID is compared with the qualified employee
                // IDs.
                return qualified.Contains(row.Get<Guid>("ID"));
            }

            ImageSource? DDL(CoreRow row)
            {
                if (!IsQualified(row))
                    return null;
                return _qualifiedImage.Value;
            }

            FrameworkElement? ToolTip(DynamicActionColumn column, CoreRow row)
            {
                if (!IsQualified(row))
                    return null;
                return column.TextToolTip("Qualified");
            }

            baseGrid.ActionColumns.Add(new DynamicImageColumn(DDL, null)
            {
                Position = DynamicActionColumnPosition.Front,
                ToolTip = ToolTip
            });
            // Refresh so the added column appears.
            grid.Refresh(true, false);
        }

        private static HashSet<Guid> QualifiedEmployeeIDs(Kanban[] items)
        {
            var typeIDs = items.Select(x => x.Type.ID).Distinct().ToArray();
            // Markers appear only when every item shares one non-empty type; mixed or blank types
            // give an empty set.
            if (typeIDs.Length != 1 || typeIDs[0] == Guid.Empty)
                return new HashSet<Guid>();
            var employeeFilter = QualifiedEmployeeFilter(typeIDs[0]);
            // A null filter gives no markers here, whereas IsQualified treats a null filter as
            // qualified.
            if (employeeFilter is null)
                return new HashSet<Guid>();
            return Client.Query<Employee>(employeeFilter, Columns.None<Employee>().Add(x => x.ID))
                .ExtractValues<Employee, Guid>(x => x.ID, true)
                .ToHashSet();
        }

        private static Filter<Employee>? QualifiedEmployeeFilter(Guid typeID)
        {
            // Reads the qualification IDs linked to the task type and turns them into an employee
            // filter.
            return KanbanTypeQualification.QualifiedEmployeeFilter(
                Client.Query<KanbanTypeQualification>(
                    Filter<KanbanTypeQualification>.Where(x => x.Type.ID).IsEqualTo(typeID),
                    Columns.None<KanbanTypeQualification>().Add(x => x.Qualification.ID)
                ).ExtractValues<KanbanTypeQualification, Guid>(x => x.Qualification.ID, true)
            );
        }

        private static bool IsQualified(Guid employeeID, Guid typeID)
        {
            // A blank employee or type counts as qualified, so clearing either field never removes
            // anyone.
            if (employeeID == Guid.Empty || typeID == Guid.Empty)
                return true;
            var employeeFilter = QualifiedEmployeeFilter(typeID);
            if (employeeFilter is null)
                return true;
            // Combines the ID match with the qualification filter; a row comes back only if this
            // employee passes both.
            var rows = Client.Query<Employee>(
                Filter<Employee>.Where(x => x.ID).IsEqualTo(employeeID)
                    .And(employeeFilter),
                Columns.None<Employee>().Add(x => x.ID)
            ).Rows;
            return rows.Any();
        }

        protected override Dictionary<string, object?> EditorValueChanged(IDynamicEditorForm editor, Kanban[] items, string name, object? value)
        {
            var result = base.EditorValueChanged(editor, items, name, value);
            if (name == "Type.ID")
            {
                // A value that is not a Guid, such as null, becomes an empty type, which
                // IsQualified accepts.
                Guid typeID = value is Guid g ? g : Guid.Empty;
                // Each item costs up to two server queries, one for the filter and one for the
                // employee.
                var unqualified = items.Where(x => !IsQualified(x.Employee.ID, typeID)).ToArray();
                if (unqualified.Length > 0)
                {
                    foreach (var p in unqualified)
                        p.Employee.ID = Guid.Empty;
                    // The returned dictionary carries the cleared employee back to the editor
                    // form.
                    result["Employee.ID"] = Guid.Empty;
                    MessageWindow.ShowMessage("The assigned employee does not hold the qualification required for this task type, so they have been removed.", "Qualification Required");
                }
            }
            else if (name == "Employee.ID")
            {
                // Private stays enabled only when the current user is the manager's user and the
                // chosen employee is that same manager.
                bool privateIsEditable = items.FirstOrDefault()?.Manager.User.ID == ClientFactory.UserGuid &&
                                         (Guid)(value ?? Guid.Empty) == items.FirstOrDefault()?.Manager.ID;
                editor.FindEditor("Private").IsEnabled = privateIsEditable;
            }
            else if (name == "Manager.ID")
            {
                bool privateIsEditable = items.FirstOrDefault()?.Employee.User.ID == ClientFactory.UserGuid &&
                                         (Guid)(value ?? Guid.Empty) == items.FirstOrDefault()?.Employee.ID;
                editor.FindEditor("Private").IsEnabled = privateIsEditable;
            }
            else if (name == "Private")
            {
                // Anything other than a boxed true, null included, counts as not private.
                bool value_isFalse = !Equals(value, true);
                var employeeIdEditor = editor.FindEditor("Employee.ID");
                var managerIdEditor = editor.FindEditor("Manager.ID");

                employeeIdEditor.IsEnabled = value_isFalse;
                managerIdEditor.IsEnabled = value_isFalse;

                // Making a task private locks both fields and sets employee and manager to the
                // current employee, in the editors and on every item.
                if (!value_isFalse)
                {
                    employeeIdEditor.SetValue(employeeIdEditor.ColumnName, App.EmployeeID);
                    managerIdEditor.SetValue(managerIdEditor.ColumnName, App.EmployeeID);

                    foreach (var item in items)
                    {
                        item.Employee.ID = App.EmployeeID;
                        item.Manager.ID = App.EmployeeID;
                    }
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Concrete task grid whose panel properties come from global configuration.
    /// </summary>
    public class KanbanGrid : BaseKanbanGrid, IDefaultGrid
    {
        TaskPanelProperties _properties;
        
        protected override TaskPanelProperties Properties => _properties;

        public KanbanGrid() : base()
        {
            // Loaded once per grid instance after the base constructor has run.
            _properties = new GlobalConfiguration<TaskPanelProperties>().Load();
        }
    }
}
