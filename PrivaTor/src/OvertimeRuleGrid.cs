/*
 * Provides WPF grids for overtime rules and employee rosters. OvertimeRuleGrid edits a rule's
 * items and has a button that replaces them with a fixed weekly pattern.
 * EmployeeRosterItemGridImplementation is a helper that a roster-item grid hands its grid and item
 * list to. It turns on direct editing, blocks split-shift editors without permission, builds the
 * columns and renumbers Day whenever rows are added or deleted. EmployeeRosterItemDisplayGrid
 * shows one employee's roster items read-only. Its toolbar buttons edit them in a dialog, copy
 * them from a template, set the start date or clear them, writing each change through the client.
 */
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;
using Selnoto.Classes;
using System;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    /// <summary>
    /// One-to-many grid of OvertimeRuleItem rows under an OvertimeRule, with a "Default" button
    /// that fills in a standard week.
    /// </summary>
    public class OvertimeRuleGrid : DynamicOneToManyGrid<OvertimeRule, OvertimeRuleItem>
    {
        public OvertimeRuleGrid()
        {
            // The Default button calls LoadDefaults with the clicked button and the selected rows,
            // both of which it ignores.
            AddEditButton("Default", Lucide.clock_alert , LoadDefaults);
        }

        /// <summary>
        /// Replaces every item with seven fixed ones, one per day. Each weekday gets a 30 minute
        /// lunch break against a 4 hour threshold and three bands: 8h at 1.0, 2h at 1.5 and 14h at
        /// 2.0, so 8+2+14 = 24 hours.
        /// </summary>
        private bool LoadDefaults(System.Windows.Controls.Button arg1, CoreRow[] arg2)
        {
            // Clearing first means pressing the button twice still leaves exactly seven items, and
            // any rows the user had are discarded.
            Items.Clear();
            Items.Add(new OvertimeRuleItem { DayOfWeek = System.DayOfWeek.Monday,
                LunchThreshold = TimeSpan.FromHours(4), LunchBreak = TimeSpan.FromMinutes(30), 
                 Hours01 = TimeSpan.FromHours(8), Multiplier01 = 1.0, 
                 Hours02 = TimeSpan.FromHours(2), Multiplier02 = 1.5, 
                 Hours03 = TimeSpan.FromHours(14), Multiplier03 = 2.0, 
            });
            Items.Add(new OvertimeRuleItem { DayOfWeek = System.DayOfWeek.Tuesday,
                LunchThreshold = TimeSpan.FromHours(4), LunchBreak = TimeSpan.FromMinutes(30), 
                 Hours01 = TimeSpan.FromHours(8), Multiplier01 = 1.0, 
                 Hours02 = TimeSpan.FromHours(2), Multiplier02 = 1.5, 
                 Hours03 = TimeSpan.FromHours(14), Multiplier03 = 2.0, 
            });
            Items.Add(new OvertimeRuleItem { DayOfWeek = System.DayOfWeek.Wednesday ,
                LunchThreshold = TimeSpan.FromHours(4), LunchBreak = TimeSpan.FromMinutes(30), 
                 Hours01 = TimeSpan.FromHours(8), Multiplier01 = 1.0, 
                 Hours02 = TimeSpan.FromHours(2), Multiplier02 = 1.5, 
                 Hours03 = TimeSpan.FromHours(14), Multiplier03 = 2.0, 
            });
            Items.Add(new OvertimeRuleItem { DayOfWeek = System.DayOfWeek.Thursday,
                LunchThreshold = TimeSpan.FromHours(4), LunchBreak = TimeSpan.FromMinutes(30), 
                 Hours01 = TimeSpan.FromHours(8), Multiplier01 = 1.0, 
                 Hours02 = TimeSpan.FromHours(2), Multiplier02 = 1.5, 
                 Hours03 = TimeSpan.FromHours(14), Multiplier03 = 2.0, 
            });
            Items.Add(new OvertimeRuleItem { DayOfWeek = System.DayOfWeek.Friday,
                LunchThreshold = TimeSpan.FromHours(4), LunchBreak = TimeSpan.FromMinutes(30), 
                 Hours01 = TimeSpan.FromHours(8), Multiplier01 = 1.0, 
                 Hours02 = TimeSpan.FromHours(2), Multiplier02 = 1.5, 
                 Hours03 = TimeSpan.FromHours(14), Multiplier03 = 2.0, 
            });
            // Saturday leaves the lunch fields and the first band at their defaults, so its bands
            // are 2h at 1.5 then 22h at 2.0, again adding to 24 hours.
            Items.Add(new OvertimeRuleItem { 
                DayOfWeek = System.DayOfWeek.Saturday ,
                Hours02 = TimeSpan.FromHours(2), Multiplier02 = 1.5, 
                 Hours03 = TimeSpan.FromHours(22), Multiplier03 = 2.0, 
            });
            // Sunday has a single band of 23:59:59 at double rate.
            Items.Add(new OvertimeRuleItem { DayOfWeek = System.DayOfWeek.Sunday, Hours03 = new TimeSpan(23, 59, 59), Multiplier03 = 2.0 });
            return true;
        }


    }

    /// <summary>
    /// Holds behaviour shared by roster-item grids but is not a grid itself. The owning grid passes
    /// itself and a delegate for its current items, calls Init once, and forwards GetEditor,
    /// LoadColumns, CreateItem and DeleteItems here.
    /// </summary>
    public class EmployeeRosterItemGridImplementation<TParent, TItem>
        where TParent : ObmeLor.Core.Entity, ObmeLor.Core.IRemotable, ObmeLor.Core.IPersistent, new()
        where TItem : ObmeLor.Core.Entity, ObmeLor.Core.IRemotable, ObmeLor.Core.IPersistent, IEmployeeRosterItem, new()
    {
        
        DynamicGrid<TItem> _grid;
        /// <summary>
        /// Supplies the owner's current item list; it is called again on every read of Items.
        /// </summary>
        Func<List<TItem>> _getItems;
        
        public EmployeeRosterItemGridImplementation(DynamicGrid<TItem> grid, System.Func<List<TItem>> getItems)
        {
            this._grid = grid;
            this._getItems = getItems;
        }

        /// <summary>
        /// Re-invokes the delegate on each access, so every read sees the owner's list as it is at
        /// that moment.
        /// </summary>
        List<TItem> Items => this._getItems.Invoke();
        
        public void Init()
        {
            // Init must be called for the option overrides below to apply, because they only run
            // from this event.
            this._grid.OnReconfigure += Grid_OnReconfigure;
        }

        private void Grid_OnReconfigure(DynamicGridOptions options)
        {
            // Cells are edited in place, and column selection is turned off so users keep the
            // fixed set built by LoadColumns.
            options.DirectEdit = true;
            options.SelectColumns = false;
        }

        public BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            // Without the split-shift permission, the four split-shift columns get a NullEditor so
            // they cannot be edited. Every other column, and every column when the permission is
            // held, returns null here.
            if (!Security.IsAllowed<AllowEmployeeRosterSplitShifts>() && new string[] {"SplitShift", "Start2","Finish2","Break2"}.Contains(column.ColumnName))
            {
                return new NullEditor();
            }
            return null;
        }
        
        public DynamicGridColumns LoadColumns()
        {
            var columns = new DynamicGridColumns<TItem>();
            columns.Add(x => x.Description, 0, "Description", null, ObmeLor.Core.Alignment.MiddleLeft);
            columns.Add(x => x.Enabled, 50, "On?", "", ObmeLor.Core.Alignment.MiddleLeft);
            columns.Add(x => x.Start, 80, "Start", "hh:mm", ObmeLor.Core.Alignment.MiddleLeft);
            columns.Add(x => x.Finish, 80, "Finish", "hh:mm", ObmeLor.Core.Alignment.MiddleLeft);
            columns.Add(x => x.Break, 100, "Break", "hh:mm", ObmeLor.Core.Alignment.MiddleLeft);
            
            // The second-shift columns are only added when the user holds the split-shift
            // permission, matching the editor check in GetEditor.
            if (Security.IsAllowed<AllowEmployeeRosterSplitShifts>())
            {
                columns.Add(x => x.SplitShift, 50, "2nd?", "", ObmeLor.Core.Alignment.MiddleLeft);
                columns.Add(x => x.Start2, 80, "Start", "hh:mm", ObmeLor.Core.Alignment.MiddleLeft);
                columns.Add(x => x.Finish2, 80, "Finish", "hh:mm", ObmeLor.Core.Alignment.MiddleLeft);
                columns.Add(x => x.Break2, 100, " Break", "hh:mm", ObmeLor.Core.Alignment.MiddleLeft);
            }
            
            columns.Add(x => x.Duration, 60, "Total", "F2", ObmeLor.Core.Alignment.MiddleLeft);
            // The overtime column shows the linked overtime record's ID.
            columns.Add(x => x.Overtime.ID, 150, "Overtime", "", ObmeLor.Core.Alignment.MiddleRight);
            
            return columns;
        }

        /// <summary>
        /// Renumbers the existing items 1..n in list order, saves them, then gives the new item
        /// n+1. For example, items with days 1, 4 and 5 become 1, 2 and 3, and the new item gets 4.
        /// The new item itself is not saved here.
        /// </summary>
        public TItem CreateItem(System.Func<TItem> baseFunc)
        {
            var item = baseFunc.Invoke();

            int day = 0;
            foreach (var i in Items)
            {
                i.Day = ++day;
            }
            this._grid.SaveItems(Items.ToArray());
            item.Day = ++day;
            return item;
        }
        
        /// <summary>
        /// Runs the base deletion first, then renumbers whatever Items returns so the days stay
        /// consecutive. For example, deleting day 2 from days 1 to 4 leaves 1, 3, 4, which become
        /// 1, 2, 3 and are saved.
        /// </summary>
        public void DeleteItems(CoreRow[] rows, System.Action<CoreRow[]> baseFunc)
        {
            baseFunc.Invoke(rows);

            int day = 0;
            foreach (var i in Items)
            {
                i.Day = ++day;
            }
            this._grid.SaveItems(Items.ToArray());
        }
    
    }

    /// <summary>
    /// Read-only list of the roster items for Employee. All changes go through the toolbar buttons,
    /// which read and save Employee directly.
    /// </summary>
    public class EmployeeRosterItemDisplayGrid : DynamicDataGrid<EmployeeRosterItem>
    {

        public Employee Employee { get; set; }

        public EmployeeRosterItemDisplayGrid() : base() { }

        /// <summary>
        /// The buttons are kept in fields so UpdateButtons can relabel and enable them.
        /// </summary>
        System.Windows.Controls.Button _edit, _select, _start, _delete;
        
        protected override void Init()
        {
            base.Init();
            _edit = AddButton(null, Lucide.pencil, EditRoster);
            _select = AddButton("Select", Lucide.clock, SelectRoster);
            _start = AddButton("", Lucide.calendar_days, SelectStart);
            _delete = AddButton(null, Lucide.circle_x, ClearRoster, DynamicGridButtonPosition.Right);
        }
        
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            // Clears the options, then switches on only the record count and column selection, so
            // the grid itself offers no add, edit or delete.
            options.Clear();
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        protected override void Reload(Filters<EmployeeRosterItem> criteria, Columns<EmployeeRosterItem> columns, ref SortOrder<EmployeeRosterItem> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Runs on every reload, so the button captions and enabled state follow the current
            // Employee.
            UpdateButtons();
            if (Employee == null)
            {
                // With no employee, the None filter makes the grid load no rows.
                criteria.Add(new Filter<EmployeeRosterItem>().None());
            }
            else
            {
                criteria.Add(Filter<EmployeeRosterItem>.Where((p) => ((EmployeeRosterItem)p).Employee.ID).IsEqualTo(Employee.ID));
            }

            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// Opens the loaded rows in an editable list dialog. When the user presses OK, it saves new
        /// or changed items, deletes removed ones, and clears the employee's template link if
        /// anything changed. Cancelling returns false and saves nothing.
        /// </summary>
        private bool EditRoster(System.Windows.Controls.Button arg1, CoreRow[] arg2)
        {
            var rosterTemplate = LoadItems(Data.Rows.ToArray());

            // The dialog edits this copy of the list while rosterTemplate keeps the originals.
            // Removed or added entries therefore show up as differences between the two lists.
            var items = rosterTemplate.ToList();
            
            var grid = new DynamicItemsListGrid<EmployeeRosterItem> { Items = items };
            grid.Reconfigure(options =>
            {
                options.AddRows = true;
                options.DeleteRows = true;
                options.DirectEdit = true;
                options.RecordCount = true;
            });
            grid.Refresh(true, true);
            
            var dialog = new DynamicContentDialog(grid, true);
            if (dialog.ShowDialog() == true)
            {
                bool changed = false;
                var modified = new List<EmployeeRosterItem>();
                foreach (var item in items)
                {
                    // An original item is saved only if it reports changes. Items not in the
                    // original list are new rows from the dialog and are always saved.
                    if (rosterTemplate.Contains(item) && item.IsChanged())
                    {
                        modified.Add(item);
                        changed = true;
                    }
                    else if (!rosterTemplate.Contains(item))
                    {
                        modified.Add(item);
                        changed = true;
                    }
                }
                new ObmeLor.Clients.Client<EmployeeRosterItem>().Save(modified, "");
                
                // Originals no longer in the edited list were deleted in the dialog.
                var deleted = rosterTemplate.Where(x => !items.Contains(x)).ToList();
                changed = changed || deleted.Count > 0;

                new ObmeLor.Clients.Client<EmployeeRosterItem>().Delete(deleted, "");
                
                // The template link is reset only when something changed and a link exists, so the
                // employee is saved only in that case.
                if (changed && Employee.RosterTemplate.ID != Guid.Empty)
                {
                    Employee.RosterTemplate.ID = Guid.Empty;
                    new ObmeLor.Clients.Client<Employee>().Save(Employee, "");
                }
            
                DoChanged();
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Lets the user pick a roster template and uses only the first one selected. It rewrites
        /// the employee's roster items from that template and records the template on the employee.
        /// </summary>
        private bool SelectRoster(System.Windows.Controls.Button arg1, CoreRow[] arg2)
        {
            
            var selector = new MultiSelectDialog<EmployeeRoster>(null,
                Columns.None<EmployeeRoster>()
                    .Add(x => x.ID)
                    .Add(x => x.Code)
                    .Add(x => x.Description), false
            );
            
            if (selector.ShowDialog())
            {
                var template = selector.Items().FirstOrDefault();
                if (template != null)
                {
                    Employee.RosterTemplate.ID = template.ID;
                    Employee.RosterTemplate.Synchronise(template);
                    // Template items are loaded in Day order before being converted to employee
                    // items.
                    var rosterItems = new ObmeLor.Clients.Client<EmployeeRosterTemplateItem>().Load(
                        Filter<EmployeeRosterTemplateItem>.Where(x => x.Roster.ID).IsEqualTo(template.ID), new SortOrder<EmployeeRosterTemplateItem>(x => x.Day), null);

                    var employeeItems = LoadItems(Data.Rows.ToArray());
                    
                    // The current items are deleted before the converted ones are saved, so the
                    // old and new rosters are never both stored.
                    new ObmeLor.Clients.Client<EmployeeRosterItem>().Delete(employeeItems, "Selected roster template");
                    
                    new ObmeLor.Clients.Client<EmployeeRosterItem>().Save(rosterItems.Select(x =>x.ToEmployeeRosterItem(Employee)), "Selected roster template");
                    
                    new ObmeLor.Clients.Client<Employee>().Save(Employee, "Selected Roster");
                    DoChanged();
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Captions the start button with the roster start date in dd MMM yy format, or a prompt
        /// when none is set. All four buttons are enabled only when there is an employee whose ID
        /// is not empty.
        /// </summary>
        private void UpdateButtons()
        {
            var startDescription = (Employee == null || CoreUtils.IsEmpty(Employee.RosterStart))
                    ? "Select Start Date" : $"Start: {Employee.RosterStart:dd MMM yy}";
            
            UpdateButton(_start, null, startDescription);
            _edit.IsEnabled = Employee != null && Employee.ID != Guid.Empty;
            _select.IsEnabled = Employee != null && Employee.ID != Guid.Empty;
            _start.IsEnabled = Employee != null && Employee.ID != Guid.Empty;
            _delete.IsEnabled = Employee != null && Employee.ID != Guid.Empty;
        }

        private bool SelectStart(System.Windows.Controls.Button arg1, CoreRow[] arg2)
        {
            // If no start date is set, the date picker opens on today.
            DateTime start = CoreUtils.IsEmpty(Employee.RosterStart) ? DateTime.Today : Employee.RosterStart;
            if (ObmeLor.WPF.DateEdit.Execute("Select Start Date", ref start))
            {
                Employee.RosterStart = start;
                new ObmeLor.Clients.Client<Employee>().Save(Employee, "Updated Roster Start Date");
                UpdateButtons();
                DoChanged();
            }
            return false;
        }
        
        /// <summary>
        /// Asks for confirmation, then deletes every loaded roster item and resets the start date
        /// and template link before saving the employee.
        /// </summary>
        private bool ClearRoster(System.Windows.Controls.Button arg1, CoreRow[] arg2)
        {
            if (System.Windows.MessageBox.Show("This will clear the selected employee's roster.\n\nAre you sure you wish to continue?", "Confim delete", System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes)
            {
                return false;
            }
            new ObmeLor.Clients.Client<EmployeeRosterItem>().Delete(LoadItems(Data.Rows.ToArray()), "");
            Employee.RosterStart = DateTime.MinValue;
            Employee.RosterTemplate.ID = Guid.Empty;

            new ObmeLor.Clients.Client<Employee>().Save(Employee, "Cleared Roster");
            DoChanged();
            return true;
        }

    }
}
