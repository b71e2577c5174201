/*
 * Lists the roster items of one employee, who is set by Load, and saves every edit or delete
 * straight to the database. After any such change, UpdateRoster clears the employee's roster
 * template link, so the list counts as custom. Two toolbar buttons act on the employee held in
 * Item. One replaces all items with copies of a chosen template's items. The other saves the
 * roster start date. Load must run before saving or deleting, because those paths read Item
 * without a null check.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;

namespace PrivaTor;

public class EmployeeRosterItemGrid : DynamicItemsListGrid<EmployeeRosterItem>
{
    private EmployeeRosterItemGridImplementation<Employee, EmployeeRosterItem> Implementation;
    public EmployeeRosterItemGrid()
    {
        // The helper gets a delegate instead of the list, so it still sees the current Items after
        // Load replaces the list.
        Implementation = new EmployeeRosterItemGridImplementation<Employee, EmployeeRosterItem>(this, () => Items);
        Implementation.Init();

        _select = AddEditButton("Select", PRS.Shared.Lucide.clock, SelectRoster);
        _start = AddEditButton("", PRS.Shared.Lucide.calendar, SelectStart);
        // Item is still null here, so both buttons start collapsed until Load supplies a saved
        // employee.
        UpdateButtons();
    }

    private Button _select;
    private Button _start;
    private Employee Item;
    protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
    {
        return Implementation.GetEditor(item, column) ?? base.GetEditor(item, column);
    }
    protected override DynamicGridColumns LoadColumns()
    {
        return Implementation.LoadColumns();
    }
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.ExportData = false;
        options.ImportData = false;
    }

    public void Load(Employee employee)
    {
        Item = employee;
        // Only items whose Employee.ID matches are fetched, and the result replaces Items
        // completely.
        Items = Client.Query<EmployeeRosterItem>(FilterBuilder.IsEqualTo<EmployeeRosterItem, Guid>(Filter<EmployeeRosterItem>.Where(x => x.Employee.ID), employee.ID),
                DataColumns())
            .ToList<EmployeeRosterItem>();
        Refresh(false, true);
        UpdateButtons();
    }

    public override void SaveItem(EmployeeRosterItem item)
    {
        base.SaveItem(item);
        // Each edit is saved as it happens, and the list is then treated as custom by unlinking
        // any template.
        Client.Save(item, "Updated by User");
        UpdateRoster(null);
    }

    public event Action EmployeeChanged;
    private void UpdateRoster(EmployeeRoster roster)
    {
        // The employee is saved and EmployeeChanged raised only when the link really changes. For
        // example, an employee already at Guid.Empty who gets null causes no save.
        if (Item.RosterTemplate.ID != (roster?.ID ?? Guid.Empty))
        {
            Item.RosterTemplate.ID = roster?.ID ?? Guid.Empty;
            Item.RosterTemplate.Code = roster?.Code ?? "";
            Item.RosterTemplate.Description = roster?.Description ?? "";
            Client.Save(Item, "Roster Template Updated");
            UpdateButtons();
            EmployeeChanged?.Invoke();
        }
    }

    public override void DeleteItems(params CoreRow[] rows)
    {
        base.DeleteItems(rows);
        // The base call updates the grid, and this call removes the rows from the database.
        Client.Delete(rows.ToObjects<EmployeeRosterItem>(), "Deleted by User");
        UpdateRoster(null);
    }

    private bool SelectRoster(Button arg1, CoreRow[] arg2)
    {
        var select = new MultiSelectDialog<EmployeeRoster>(null,
            Columns.None<EmployeeRoster>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description), false);
        if (select.ShowDialog())
        {
            var selected = select.Items().FirstOrDefault();
            if (selected is not null)
            {
                // All current items are deleted first. If the chosen roster has an empty ID,
                // nothing is copied and the list ends up empty.
                Client.Delete(Items, "");
                if (selected.ID != Guid.Empty)
                {
                    // Each template item of the chosen roster is turned into an item bound to this
                    // employee, and all of them are saved in one call.
                    Client.Save<EmployeeRosterItem>(
                        Client
                            .Query<EmployeeRosterTemplateItem>(
                                FilterBuilder.IsEqualTo<EmployeeRosterTemplateItem, Guid>(Filter<EmployeeRosterTemplateItem>.Where(x => x.Roster.ID), selected.ID))
                            .Rows.ToArray(x => x.ToObject<EmployeeRosterTemplateItem>().ToEmployeeRosterItem(Item)), "");
                }

                UpdateRoster(selected);
                // Reloading reads the newly saved copies back, so the grid shows their database
                // state.
                Load(Item);
                this.DoChanged();
                return true;
            }
        }

        return false;
    }

    private bool SelectStart(Button arg1, CoreRow[] arg2)
    {
        // Today is offered as the default when no start date is set.
        var date = Item.RosterStart.IsEmpty() ? DateTime.Today : Item.RosterStart;
        if (DateEdit.Execute("Select Start Date", ref date))
        {
            Item.RosterStart = date;
            Client.Save(Item, "Updated Roster Start Date");
            EmployeeChanged?.Invoke();
            this.DoChanged();
            return true;
        }

        return false;
    }

    private void UpdateButtons()
    {
        _select.Visibility = Item is null || Item.ID == Guid.Empty ? Visibility.Collapsed : Visibility.Visible;
        _start.Visibility = Item is null || Item.ID == Guid.Empty ? Visibility.Collapsed : Visibility.Visible;

        // The button shows "(Custom)" when there is no employee, an unsaved employee or no
        // template link.
        var code = Item is null || Item.ID == Guid.Empty || Item.RosterTemplate.ID == Guid.Empty
            ? "(Custom)"
            : Item.RosterTemplate.Code;
        
        var start = Item is null || Item.ID == Guid.Empty || Item.RosterStart.IsEmpty()
            ? "(Select Start)"
            : $"Start: {Item.RosterStart:dd MMM yy}";
        
        UpdateButton(_select, PRS.Shared.Lucide.clock, code);
        UpdateButton(_start, PRS.Shared.Lucide.calendar, start);
    }
}
