/*
 * Three grid controls for product-related data. The customer and document grids show records
 * linked to the Product assigned from outside. Each Reload filters on that product's ID, or
 * matches nothing while the ID is empty, and CreateItem ties new records to the same product. The
 * group grid draws product groups as a tree from ID and Parent.ID, and on every reload it adds a
 * made-up "All Groups" row whose ID is CoreUtils.FullGuid. Most of its other overrides stop that
 * row from being edited, saved or deleted, and SelectedID supplies the parent for new groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor;

/// <summary>
/// Product must be assigned before Reload or CreateItem runs, because both read Product.ID with no
/// null check.
/// </summary>
internal class ProductCustomersControl : DynamicDataGrid<CustomerProduct>, IProductControl
{
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);

        options.RecordCount = true;
        options.AddRows = true;
        options.DeleteRows = true;
        options.EditRows = true;
        options.SelectColumns = true;
    }

    public Product Product { get; set; }

    protected override void Reload(Filters<CustomerProduct> criteria, Columns<CustomerProduct> columns,
        ref SortOrder<CustomerProduct> sort, CancellationToken token,
        Action<CoreTable, Exception> action)
    {
        // A product with no ID yet gets a None filter, so the grid shows no customer links for it.
        if (Product.ID == Guid.Empty)
        {
            criteria.Add(new Filter<CustomerProduct>().None());
        }
        else
        {
            criteria.Add(FilterBuilder.IsEqualTo(Filter<CustomerProduct>.Where(x => x.Product.ID),Product.ID));
        }
        base.Reload(criteria, columns, ref sort, token, action);
    }

    public override CustomerProduct CreateItem()
    {
        var item = base.CreateItem();
        // New records are tied to the product this grid is showing, and Synchronise is called with
        // that same Product.
        item.Product.ID = Product.ID;
        item.Product.Synchronise(Product);
        return item;
    }

    protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
    {
        // CreateItem already fixes the product link, so its column gets a NullEditor instead of
        // the default editor.
        if (column.ColumnName.Equals("Product.ID"))
        {
            return new NullEditor();
        }

        return base.GetEditor(item, column);
    }
}

public class ProductDocumentControl : DynamicDataGrid<ProductDocument>, IProductControl
{
    public ProductDocumentControl()
    {
        HiddenColumns.Add(x => x.Document.ID);
        HiddenColumns.Add(x => x.Entity.ID);
        HiddenColumns.Add(x => x.Superceded);
        HiddenColumns.Add(x => x.Document.FileName);
        // The columns DocumentEditor needs are added as hidden columns, so they load with each row
        // while staying out of view.
        foreach (var column in DocumentEditor.RequiredColumns<ProductDocument>())
        {
            HiddenColumns.Add(column);
        }

        // The image column at the start opens the document, and the tick column toggles the
        // Superceded date through SupercedeDocument.
        ActionColumns.Add(new DynamicImageColumn(DocumentImage, ViewDocument)
            { Position = DynamicActionColumnPosition.Start });
        ActionColumns.Add(new DynamicTickColumn<ProductDocument, DateTime>(
            x => x.Superceded, Lucide.check_circle, Lucide.circle_alert, Lucide.check_circle, SupercedeDocument));
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);

        options.RecordCount = true;
        options.SelectColumns = true;
    }

    public Product Product { get; set; }

    public override ProductDocument CreateItem()
    {
        var result = base.CreateItem();
        result.Entity.ID = Product.ID;
        result.Entity.Synchronise(Product);
        return result;
    }

    protected override void Reload(Filters<ProductDocument> criteria, Columns<ProductDocument> columns,
        ref SortOrder<ProductDocument> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        if (Product.ID == Guid.Empty)
        {
            criteria.Add(new Filter<ProductDocument>().None());
        }
        else
        {
            // Documents are matched on Entity.ID, which CreateItem sets to the product's ID.
            criteria.Add(FilterBuilder.IsEqualTo(Filter<ProductDocument>.Where(x => x.Entity.ID), Product.ID));
        }

        base.Reload(criteria, columns, ref sort, token, action);
    }

    private ImageSource DocumentImage(CoreRow arg)
    {
        return Lucide.file_text;
    }

    /// <summary>
    /// Returns false because viewing changes no rows. SupercedeDocument returns true after it
    /// saves.
    /// </summary>
    private bool ViewDocument(CoreRow row)
    {
        if (row is not null)
        {
            var document = row.ToObject<ProductDocument>();
            var editor = new DocumentEditor(new IEntityDocument[] { document })
            {
                // The editor can save only when the user holds the CanSaveFactoryFloorDrawings
                // permission.
                SaveAllowed = Security.IsAllowed<CanSaveFactoryFloorDrawings>()
            };
            editor.ShowDialog();
        }

        return false;
    }

    private bool SupercedeDocument(CoreRow row)
    {
        if (row is not null)
        {
            var document = row.ToObject<ProductDocument>();
            // An empty Superceded date becomes the current time. Any other date is reset to
            // DateTime.MinValue.
            document.Superceded = document.Superceded.IsEmpty() ? DateTime.Now : DateTime.MinValue;
            var client = new Client<ProductDocument>();
            // The save note says "Set" or "Cleared" depending on the new value just assigned.
            client.Save(document,
                $"{(document.Superceded.IsEmpty() ? "Cleared" : "Set")} Superceded Flag");
            return true;
        }

        return false;
    }
}

public class ProductGroupTree : DynamicDataGrid<ProductGroup>
{
    /// <summary>
    /// Holds the ID of the first selected row, or Guid.Empty when nothing is selected. It is
    /// CoreUtils.FullGuid when "All Groups" is selected.
    /// </summary>
    public Guid SelectedID { get; private set; }

    private Button _expandorcollapseAll;

    public ProductGroupTree()
    {
        // The label starts as "Collapse All", and ExpandOrCollapseAll swaps it each time it runs.
        _expandorcollapseAll = AddButton("Collapse All", null, ExpandOrCollapseAll);
        // If the base grid added a problems column, it is moved to the end of the row.
        var problems = ActionColumns.OfType<DynamicProblemsColumn<ProductGroup>>().FirstOrDefault();
        if (problems is not null)
        {
            problems.Position = DynamicActionColumnPosition.End;
        }
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.FilterRows = true;
        options.HideDatabaseFilters = true;
        options.SelectColumns = false;
        options.ImportData = false;
        options.ExportData = false;
    }

    protected override DynamicGridColumns LoadColumns()
    {
        var result = new DynamicGridColumns();
        result.Add<ProductGroup>(x => x.Description, 0, "Description");
        return result;
    }

    private bool ExpandOrCollapseAll(Button button, CoreRow[]? rows)
    {
        // The field stays null until UIComponent is first read, which CreateUIComponent or
        // GridLines can trigger.
        if (_uiComponent is null)
            return false;

        // The component's current collapsed state decides the action, and the label is set to the
        // opposite action.
        if (_uiComponent.Collapsed())
        {
            _uiComponent.ExpandAll();
            UpdateButton(_expandorcollapseAll, null, "Collapse All");
        }
        else
        {
            _uiComponent.CollapseAll();
            UpdateButton(_expandorcollapseAll, null, "Expand All");
        }

        return false;
    }

    private DynamicGridTreeUIComponent<ProductGroup, Guid>? _uiComponent;

    /// <summary>
    /// Built once on first read. Rows are linked by ID and Parent.ID, and Guid.Empty stands for
    /// having no parent.
    /// </summary>
    private DynamicGridTreeUIComponent<ProductGroup, Guid> UIComponent
    {
        get
        {
            return _uiComponent ??= new DynamicGridTreeUIComponent<ProductGroup, Guid>(x => x.ID, x => x.Parent.ID,
                Guid.Empty)
            {
                Parent = this,
                MaxRowHeight = 30,
                ExpandMode = DynamicTreeGridExpandMode.None,
                AutoSizeExpander = true
            };
        }
    }

    public DynamicTreeGridLines GridLines
    {
        get => UIComponent.GridLines;
        set => UIComponent.GridLines = value;
    }

    protected override IDynamicGridUIComponent<ProductGroup> CreateUIComponent()
    {
        return UIComponent;
    }

    public IEnumerable<CoreRow> GetChildren(Guid groupID)
    {
        return UIComponent.GetChildren(groupID);
    }

    protected override void SelectItems(CoreRow[]? rows)
    {
        base.SelectItems(rows);

        // With no rows or a null array, this falls back to Guid.Empty.
        SelectedID = rows?.FirstOrDefault()?.Get((ProductGroup p) => p.ID) ?? Guid.Empty;
    }

    public override ProductGroup CreateItem()
    {
        var result = base.CreateItem();

        var selectedID = SelectedID;
        // If "All Groups" is selected, SelectedID is FullGuid and the new group gets Parent.ID
        // Guid.Empty, which makes it a top-level group.
        result.Parent.ID = selectedID == CoreUtils.FullGuid ? Guid.Empty : SelectedID;

        return result;
    }

    public override ProductGroup LoadItem(CoreRow row)
    {
        // The "All Groups" row exists only in the loaded table, so it is turned into an object
        // from its own row values instead of going through base.LoadItem.
        if (row.Get((ProductGroup x) => x.ID) == CoreUtils.FullGuid)
        {
            return row.ToObject<ProductGroup>();
        }

        return base.LoadItem(row);
    }

    public override ProductGroup[] LoadItems(IList<CoreRow> rows)
    {
        // If the selection includes the root row, only the root is returned and the other rows are
        // dropped.
        var folder = rows.FirstOrDefault(x => x.Get((ProductGroup p) => p.ID) == CoreUtils.FullGuid);
        if (folder is not null)
        {
            return new[] { folder.ToObject<ProductGroup>() };
        }

        return base.LoadItems(rows);
    }

    public override bool EditItems(ProductGroup[] items, Func<Type, CoreTable>? PageDataHandler = null,
        bool PreloadPages = false)
    {
        // One root item in the batch blocks editing of the whole batch.
        if (items.Any(x => x.ID == CoreUtils.FullGuid))
        {
            MessageWindow.ShowMessage("This item cannot be edited.", "Cannot edit");
            return false;
        }

        return base.EditItems(items, PageDataHandler, PreloadPages);
    }

    public override void SaveItem(ProductGroup folder)
    {
        // The root is skipped without any message. Every other group is saved with the note
        // "Edited by User".
        if (folder.ID != CoreUtils.FullGuid)
        {
            Client.Save(folder, "Edited by User");
        }
    }

    protected override bool CanDeleteItems(params CoreRow[] rows)
    {
        // Deleting is refused for the whole selection if it includes the root row.
        if (rows.Any(x => x.Get((ProductGroup p) => p.ID) == CoreUtils.FullGuid))
        {
            MessageWindow.ShowMessage("This folder cannot be deleted.", "Cannot delete");
            return false;
        }

        return base.CanDeleteItems();
    }

    protected override void Reload(Filters<ProductGroup> criteria, Columns<ProductGroup> columns,
        ref SortOrder<ProductGroup> sort, CancellationToken token,
        Action<CoreTable, Exception> action)
    {
        // The filter from LookupFactory.DefineFilter is added to any criteria already given.
        criteria.Add(LookupFactory.DefineFilter<ProductGroup>());

        base.Reload(criteria, columns, ref sort, token, (table, exception) =>
        {
            // The table is null when loading fails, so no root row is added and the error goes
            // straight to action. For example, five loaded groups become six rows, with "All
            // Groups" first.
            if (table is not null)
            {
                var root = table.NewRow();
                root.Set<ProductGroup, Guid>(x => x.ID, CoreUtils.FullGuid);
                // The root gets Parent.ID Guid.Empty, the same parent value that real top-level
                // groups have.
                root.Set<ProductGroup, Guid>(x => x.Parent.ID, Guid.Empty);
                root.Set<ProductGroup, string>(x => x.Description, "All Groups");
                table.Rows.Insert(0, root);
            }

            action(table, exception);
        });
    }
}
