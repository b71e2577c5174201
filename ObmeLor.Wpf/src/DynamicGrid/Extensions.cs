/*
 * Helpers for entity editing grids. Extension methods make an in-memory grid's items carry the
 * requested columns by querying the missing ones, then load their foreign properties. An editor
 * host interface supplies items, editors and lookups, with default document lookup and saving. A
 * default host wraps an item array. A tab-based layout orders the editor pages, sizes itself to
 * the largest page minimum, and raises OnSelectPage when the user switches tabs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Controls;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public static class DynamicMemoryEntityGridExtensions
{
    /// <summary>
    /// Columns are fetched first so that foreign properties load against complete items.
    /// </summary>
    public static void EnsureColumns<T>(this IDynamicMemoryEntityGrid<T> grid, Columns<T> columns) where T: Entity, IRemotable, IPersistent, new()
    {
        grid.RequireColumns(columns);
        grid.LoadForeignProperties(columns);
    }
    
    public static void LoadForeignProperties<T>(this IDynamicMemoryEntityGrid<T> grid, Columns<T> columns) where T : Entity, IRemotable, IPersistent, new()
    {
        grid.Items.LoadForeignProperties(columns);
    }
    
    public static void RequireColumns<T>(this IDynamicMemoryEntityGrid<T> grid, Columns<T> columns) where T : Entity, IRemotable, IPersistent, new()
    {
        // A null LoadedColumns means loaded columns are not tracked, so nothing is fetched.
        if (grid.LoadedColumns == null)
            return;
        
        // Example: loaded {ID, Name} and requested {Name, Code} gives extras {Code}.
        var extras = columns.Where(x => !grid.LoadedColumns.Contains(x.Property)).ToColumns<T>();
        if (extras.Count > 0)
        {
            // If the class is an AutoEntity, we don't need to reload it from the backend (ever)
            if (typeof(T).GetCustomAttribute<AutoEntity>() != null) return;

            // Only items with a non-empty ID are queried, because items with Guid.Empty cannot be
            // matched to stored records.
            var filter = FilterBuilder.InList<T, Guid>(Filter<T>.Where(x => x.ID),
                                                       grid.Items.Select(x => x.ID).Where(x => x != Guid.Empty).ToArray());

            // ID is added to the queried columns so that each returned row can be matched back to
            // its in-memory item.
            var data = Client.Query<T>(filter, extras.Add(x => x.ID), null);
            foreach (var row in data.Rows)
            {
                var item = grid.Items.FirstOrDefault(x => x.ID == row.Get<T, Guid>(x => x.ID, true));
                if (item != null)
                {
                    row.FillObject<T>(item, false);
                }
            }

            foreach (var column in extras)
            {
                // Columns are marked as loaded even when some items found no matching row, so
                // later calls do not query them again.
                grid.LoadedColumns.Add(column.Property);
            }
        }
    }
}

/// <summary>
/// The document members have default implementations that go through Client&lt;Document&gt;, so
/// implementers only need to supply the four abstract members.
/// </summary>
public interface IDynamicEditorHost
{
    public BaseObject[] GetItems();
    
    public Type GetEditorType();
    
    public BaseEditor GetEditor(DynamicGridColumn column);

    public void LoadLookups(ILookupEditorControl editor);
    
    public Document FindDocument(string filename)
    {
        // Returns the first document whose FileName equals filename, or null when none matches.
        return new Client<Document>().Load(FilterBuilder.IsEqualTo<Document, string>(Filter<Document>.Where(x => x.FileName), filename)).FirstOrDefault();
    }

    public Document GetDocument(Guid id)
    {
        return new Client<Document>().Load(FilterBuilder.IsEqualTo<Document, Guid>(Filter<Document>.Where(x => x.ID), id)).FirstOrDefault();
    }

    public void SaveDocument(Document document)
    {
        new Client<Document>().Save(document, "Updated by Editor");
    }
}

public class DefaultDynamicEditorHost<T> : IDynamicEditorHost where T : BaseObject
{
    public virtual T[] Items { get; set; }

    public BaseEditor GetEditor(DynamicGridColumn column)
    {
        return column.Editor.CloneEditor();
    }

    public BaseObject[] GetItems()
    {
        // A null Items array is reported as an empty array.
        return Items ?? Array.Empty<BaseObject>();
    }

    public Type GetEditorType()
    {
        return typeof(T);
    }

    public void LoadLookups(ILookupEditorControl sender)
    {
        // Requires EditorDefinition to implement ILookupEditor; otherwise the cast yields null and
        // the Values call throws.
        sender.LoadLookups((sender.EditorDefinition as ILookupEditor)!.Values(sender.ColumnName, Items));
    }
}

public class DefaultDynamicEditorGridLayout : DynamicEditorGridLayout
{

    private DynamicTabControl Details;
    
    /// <summary>
    /// Hold the largest minimum width and height seen across the loaded pages; they are not reset
    /// by LoadPages, so across repeated calls they only grow.
    /// </summary>
    private double PageWidth;
    private double PageHeight;

    public override bool TabStripVisible
    {
        get
        {
            return Details.TabStripVisible;
        }
        set
        {
            Details.TabStripVisible = value;
        }
    }

    public override double TotalWidth => PageWidth;

    public override double TotalHeight => PageHeight;

    public DefaultDynamicEditorGridLayout()
    {
        Details = new DynamicTabControl();
        Details.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        Details.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        Details.Name = "Details";
        Details.SelectionChanged += Details_SelectionChanged;
        Content = Details;
    }

    public override void LoadPages(IEnumerable<IDynamicEditorPage> pages)
    {
        Details.Items.Clear();
        // Pages are ordered by PageType, then Order, then caption text.
        foreach (var page in pages.OrderBy(x => x.PageType).ThenBy(x => x.Order).ThenBy(x => x.Caption()))
        {
            DynamicTabItem item = new DynamicTabItem();
            item.Header = page.Caption();
            item.Content = page;
            Details.Items.Add(item);
            
            var size = page.MinimumSize();
            PageWidth = Math.Max(PageWidth, size.Width);
            PageHeight = Math.Max(PageHeight, size.Height);
        }
        // Selects the first tab, or nothing when there are no pages.
        Details.SelectedItem = Details.Items.Count > 0 ? Details.Items[0] : null;
    }
    
    /// <summary>
    /// Guards against re-entry while OnSelectPage handlers run.
    /// </summary>
    bool bChanging = false;
    private void Details_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (bChanging) return;
        if (Details?.SelectedItem == null) return;
        // SelectionChanged bubbles up from selectors nested inside pages, so only changes raised
        // by the tab control itself are handled.
        if (e.OriginalSource != Details) return;

        bChanging = true;
        try
        {
            if (Details.SelectedItem is DynamicTabItem item)
            {
                if (item.Content is IDynamicEditorPage page)
                {
                    SelectPage(page);
                }
            }
        }
        finally
        {
            bChanging = false;
        }
    }
}

/// <summary>
/// Subclasses call SelectPage to raise OnSelectPage when the user moves to another page.
/// </summary>
public abstract class DynamicEditorGridLayout : ContentControl
{
    public delegate void SelectPageHandler(IDynamicEditorPage page);
    public event SelectPageHandler OnSelectPage;

    protected void SelectPage(IDynamicEditorPage page)
    {
        OnSelectPage?.Invoke(page);
    }
    
    public abstract bool TabStripVisible { get; set; }
    public abstract double TotalWidth { get; }
    public abstract double TotalHeight { get; }
    
    public abstract void LoadPages(IEnumerable<IDynamicEditorPage> pages);
}
