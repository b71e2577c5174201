/*
 * Shows Problems rows in a grid and lets the user act on the records behind them. Each row's Type
 * names one of the entity classes keyed in IMAGES, which sets the row icon, the type filter and
 * which rows the actions can reach. Add note, assign, resolve and edit each reload the underlying
 * entity by class and row ID and change its problem part. Changed objects are grouped by runtime
 * type and each group is saved under a modal progress window before the grid refreshes. Toolbar
 * and menu handlers only adapt their arguments onto the shared array-based methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

using PRS.Shared;

using Inflector;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public class ProblemsDockGrid : DynamicDataGrid<Selnoto.Classes.Problems>
{
    protected override void Init()
    {
        base.Init();
        
        // Notes and the assignee code are loaded but hidden; the Issues and Assigned To action
        // columns read them from each row.
        HiddenColumns.Add(x => x.Problem.Notes);
        HiddenColumns.Add(x => x.Problem.AssignedTo.Code);
        
        // Left icon column; its filter offers one choice per IMAGES key and matches rows through
        // GetType by simple class name.
        ActionColumns.Add(new DynamicImageColumn(TypeImage)
        {
            Position = DynamicActionColumnPosition.Left,
            GetFilter = () =>
                new StaticColumnFilter<Type>(GetType,
                    IMAGES.Keys.Select(x => new Tuple<string, Type>(x.Name, x)).ToArray())
        });
        // Shows only the newest note, the last element of the row's Notes array, or blank when
        // there are none.
        ActionColumns.Add(new DynamicTextColumn(GetLastNote)
        {
            Position = DynamicActionColumnPosition.Right, 
            Width = 0,
            HeaderText = "Issues"
        });
        ActionColumns.Add(new DynamicTextColumn(GetAssignedTo)
        {
            Position = DynamicActionColumnPosition.Right,
            Width = 100,
            HeaderText = "Assigned To",
            Alignment = Alignment.Left
        });
        ActionColumns.Add(new DynamicMenuColumn(ProblemMenu)
        {
            Position = DynamicActionColumnPosition.Right
        });
        
        // Toolbar buttons act on the selected rows, which MultiSelect in DoReconfigure allows to
        // be several.
        AddEditButton("Add Note", Lucide.package_plus, AddNote, DynamicGridButtonPosition.Left);
        AddEditButton("Assign To", Lucide.user, AssignTo, DynamicGridButtonPosition.Left);
        AddEditButton("Mark Resolved", Lucide.circle_x, MarkResolved, DynamicGridButtonPosition.Right);

    }

    /// <summary>
    /// Maps each supported entity class to its icon; a Problems row whose Type is not a key here
    /// gets no icon and is ignored by every action.
    /// </summary>
    private static readonly Dictionary<Type, ImageSource?> IMAGES = new()
    { { typeof(Bill), Lucide.receipt },
        { typeof(Activity), Lucide.calendar_days },
        { typeof(ProductStyle), Lucide.palette },
        { typeof(Product), Lucide.shopping_bag },
        { typeof(CostSheet), Lucide.file_bar_chart },
        { typeof(Kit), Lucide.blocks },
        { typeof(JobBillOfMaterialsItem), Lucide.package },
        { typeof(JobRequisitionItem), Lucide.boxes },
        { typeof(ManufacturingPacket), Lucide.factory}
    };


    /// <summary>
    /// Resolves the row's Type text by comparing it with each key's simple class name, e.g. "Kit"
    /// matches typeof(Kit); unknown names give null.
    /// </summary>
    private Type? GetType(CoreRow row)
    {
        string? typeName = row.Get<Problems, string>(x => x.Type);
        return IMAGES.Keys.FirstOrDefault(x => x.Name == typeName);
    }

    private object? GetAssignedTo(CoreRow? row)
    {
        return row?.Get<Problems, string>(x => x.Problem.AssignedTo.Code);
    }

    private object? GetLastNote(CoreRow? row)
    {
        return row?.Get<Problems, string[]>(x => x.Problem.Notes)
            ?.LastOrDefault();
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);

        // MultiSelect lets the toolbar actions receive several rows at once; FilterRows enables
        // per-column filtering, including the type filter on the icon column.
        options.FilterRows = true;
        options.MultiSelect = true;
    }

    protected override DynamicGridColumns LoadColumns()
    {
        DynamicGridColumns cols = new DynamicGridColumns();
        
        cols.Add<Problems>(x => x.Code, 150, "Code", "", Alignment.Centre);
        cols.Add<Problems>(x => x.Description, 0, "Description", "", Alignment.Centre);
        
        return cols;
    }
    
    private ImageSource? TypeImage(CoreRow? row)
    {
        string _type = row?.Get<Problems, string>(x => x.Type) ?? "";
        // Type.Name carries no namespace, so the split keeps the name whole; a missing row or an
        // unmatched Type falls through to a null image.
        Type? image = IMAGES.Keys.FirstOrDefault(x => string.Equals(x.Name.Split('.').Last(), _type));
        if (image is null) return null;
        return IMAGES[image];
    }

    private void ProblemMenu(DynamicMenuColumn menu, CoreRow? row)
    {
        
        menu.AddItem("Add Note", null, AddNote);
        
        menu.AddItem("Assign To...", null, AssignTo);
        menu.AddSeparator();
        menu.AddItem("Edit Item", null, EditItem);
        menu.AddSeparator();

        menu.AddItem("Mark as Resolved", null, MarkResolved);
    }

    /// <summary>
    /// Loads the full entity a row stands for: the row's ID is queried as the ID of an entity of
    /// the row's Type, with that type's local columns.
    /// </summary>
    private IProblems<ManagedProblem>? GetItem(CoreRow? row)
    {
        if (row is null) return null;
        Type? type = GetType(row);
        if (type is null) return null;
        
        Guid id = row.Get<Problems, Guid>(x => x.ID);

        // Returns null when no record has that ID or when the loaded object does not implement
        // IProblems<ManagedProblem>.
        return ClientFactory.CreateClient(type).Query(Filter.Create(type, "ID", Operator.Equal, id), Columns.Local(type), null, null)
            .Rows
            .FirstOrDefault()
            ?.ToObject(type)
            as IProblems<ManagedProblem>;
    }
    
    private void AddNote(CoreRow[] rows)
    {
        IProblems<ManagedProblem>?[] items = rows
            .Select(GetItem)
            .Where(x => x is not null)
            .ToArray();
            
        // Rows that cannot be loaded are dropped, so if none of the selected rows resolve to an
        // entity nothing happens, not even the prompt.
        if (!items.Any()) return;
        
        string note = "";
        if (TextBoxDialog.Execute("Add Problem Note", ref note))
        {

            // Groups edited objects by runtime type because each save goes through a client
            // created for that one type.
            var _updates = new Dictionary<Type, List<IProblems<ManagedProblem>>>();

            foreach (var item in items)
            {
                if (item is null) continue;
                // Copies the existing notes, or starts empty when Notes is null, appends the new
                // note and assigns a fresh array back to the problem.
                List<string> notes = item.Problem.Notes?.ToList() ?? [];
                notes.Add(note);
                item.Problem.Notes = notes.ToArray();
                Type type = item.GetType();
                if (!_updates.ContainsKey(type)) _updates[type] = [];
                _updates[type].Add(item);
            }
            
            Progress.ShowModal("Adding Notes", progress =>
            {
                foreach (var item in _updates)
                {
                    Type type = item.Key;
                    var objects = item.Value;
                    
                    // Reports the count and a pluralised class name, e.g. three Kit objects give
                    // "Adding note to 3 Kits".
                    progress.Report($"Adding note to {objects.Count} {new Inflector.Inflector(new CultureInfo("en")).Pluralize(item.Key.Name.Split('.').Last()).SplitCamelCase()}");
                    ClientFactory.CreateClient(type).Save(objects, "Added Isse note");
                }
            });
            Refresh();
        }
    }
    
    /// <summary>
    /// Toolbar adapter; returns false in every case, since AddNote refreshes the grid itself after
    /// saving.
    /// </summary>
    private bool AddNote(Button button, CoreRow[] rows)
    {
        AddNote(rows);
        return false;
    }
    
    /// <summary>
    /// Menu adapter for a single row; a null row does nothing.
    /// </summary>
    private void AddNote(CoreRow? row)
    {
        if (row is null) return;
        AddNote(new [] { row });
    }

    private void MarkResolved(CoreRow[] rows)
    {
        IProblems<ManagedProblem>?[] items = rows
            .Select(GetItem)
            .Where(x => x is not null)
            .ToArray();
            
        if (!items.Any()) return;

        var _updates = new Dictionary<Type, List<IProblems<ManagedProblem>>>();

        foreach (var item in items)
        {
            if (item is null) continue;

            // Stamps every loaded problem with the current local time, replacing any earlier
            // Resolved value.
            item.Problem.Resolved = DateTime.Now;
            
            Type type = item.GetType();
            if (!_updates.ContainsKey(type)) _updates[type] = [];
            _updates[type].Add(item);
        }
        
        Progress.ShowModal("Resolving items", progress =>
        {
            foreach (var item in _updates)
            {
                Type type = item.Key;
                var objects = item.Value;
                
                progress.Report($"Resolving {objects.Count} {new Inflector.Inflector(new CultureInfo("en")).Pluralize(item.Key.Name.Split('.').Last()).SplitCamelCase()}");
                ClientFactory.CreateClient(type).Save(objects, "Issue marked as resolved");
            }
        });
        Refresh();
    }
    
    private void MarkResolved(CoreRow? row)
    {
        if (row is null) return;
        MarkResolved(new [] { row });
    }
    
    /// <summary>
    /// Only the toolbar path asks for confirmation; the menu item resolves its row at once.
    /// </summary>
    private bool MarkResolved(Button button, CoreRow[] rows)
    {
        if (MessageWindow.ShowYesNo("Mark Selected Issues as resolved?", "Confirm"))
        {
            MarkResolved(rows);
        }

        return false;
    }

    private void AssignTo(CoreRow[] rows)
    {
        IProblems<ManagedProblem>?[] items = rows
            .Select(GetItem)
            .ToArray();
            
        // Unlike the other actions, unloadable rows are kept here as nulls and skipped inside the
        // loop, so the dialog opens whenever any row was selected.
        if (!items.Any()) return;
        
        var select = new MultiSelectDialog<Employee>(LookupFactory.DefineFilter<Employee>(), null);
        
        if (select.ShowDialog() is true)
        {
            var _updates = new Dictionary<Type, List<IProblems<ManagedProblem>>>();
            foreach (var item in items)
            {
                if (item is null) continue;
                // Only the first chosen employee is used; every selected problem gets that same
                // assignee.
                item.Problem.AssignedTo.ID = select.IDs().FirstOrDefault();
                
                Type type = item.GetType();
                if (!_updates.ContainsKey(type)) _updates[type] = [];
                _updates[type].Add(item);
            }
            
            Progress.ShowModal("Reassigning items", progress =>
            {
                foreach (var item in _updates)
                {
                    Type type = item.Key;
                    var objects = item.Value;
                    
                    progress.Report($"Reassigning {objects.Count} {new Inflector.Inflector(new CultureInfo("en")).Pluralize(item.Key.Name.Split('.').Last()).SplitCamelCase()}");
                    ClientFactory.CreateClient(type).Save(objects, "Reassigning Problem");
                }
            });
            Refresh();
        }
    }
    
    private bool AssignTo(Button button, CoreRow[] rows)
    {
        AssignTo(rows);
        return false;
    }
    
    private void AssignTo(CoreRow? row)
    {
        if (row is null) return;
        AssignTo(new [] { row });
    }

    /// <summary>
    /// After the base handling, a double-click on a row opens the entity behind it for editing.
    /// </summary>
    protected override void DoDoubleClick(object sender, DynamicGridCellClickEventArgs args)
    {
        base.DoDoubleClick(sender, args);
        if (args.Row is null) return;
        
        EditItem(args.Row);
    }

    private void EditItem(CoreRow? row)
    {
        if (row is null) return;
        
        Type? type = GetType(row);
        if (type is null) return;
        
        IProblems<ManagedProblem>? resolution = GetItem(row);
        if (resolution is null) return;
        
        // Builds a DynamicDataGrid for the row's concrete entity type so the item is edited with
        // that type's own editor.
        var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), type);
        
        if (grid.EditItems([resolution]))
        {
            Refresh();
        }
    }
}
