/*
 * Edits an in-memory list of ImportMapping objects, held in Items, instead of records from a data
 * source. Reload clears any Field not among ImportFieldGenerator.Fields and copies Items into a
 * table, optionally leaving out unmapped rows. Table rows are matched back to Items by Property,
 * taking the first match, so Property values are expected to be unique. Two icon columns toggle
 * the Key flag and the Lookup mode of mapped rows. Reset and MatchFields change every mapping at
 * once and then refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class DynamicImportMappingGrid : DynamicGrid<ImportMapping>
{
    private readonly ImageSource create = Lucide.check_circle;
    private readonly ImageSource key = Lucide.key_round;
    private readonly ImageSource restrict = Lucide.circle_alert;

    public DynamicImportMappingGrid()
    {
        UniqueCode = "";
        HideBlank = false;

        // Items has no setter, so callers fill this list rather than replacing it.
        Items = new List<ImportMapping>();
    }

    protected override void Init()
    {
        base.Init();

        ActionColumns.Add(new DynamicImageColumn(KeyImage, KeyAction)
        { Position = DynamicActionColumnPosition.Start, ToolTip = KeyToolTip });
        // Key and Lookup appear only as the icon columns, not as plain columns.
        HiddenColumns.Add(x => x.Key);

        ActionColumns.Add(new DynamicImageColumn(LookupImage, LookupAction) {ToolTip = LookupToolTip });
        HiddenColumns.Add(x => x.Lookup);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.RecordCount = true;
        options.DirectEdit = true;
    }

    public List<ImportMapping> Items { get; }
    
    public string UniqueCode { get; set; }

    public bool HideBlank { get; set; }

    /// <summary>
    /// Each row is first resolved to its mapping by Property; First throws
    /// InvalidOperationException when no mapping matches. The removal happens afterwards, in one
    /// RemoveAll.
    /// </summary>
    public override void DeleteItems(params CoreRow[] rows)
    {
        var deletes = new List<ImportMapping>();
        foreach (var row in rows)
        {
            var property = row.Get<ImportMapping, string>(x => x.Property);
            deletes.Add(Items.First(x => x.Property.Equals(property)));
        }
        
        Items.RemoveAll(x => deletes.Contains(x));
    }

    public override ImportMapping LoadItem(CoreRow row)
    {
        var property = row.Get<ImportMapping, string>(x => x.Property);
        return Items.First(x => x.Property.Equals(property));
    }

    protected override void Reload(Filters<ImportMapping> criteria, Columns<ImportMapping> columns, ref SortOrder<ImportMapping> sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        // The clear is written into the mapping itself, not just the display. A Field naming a
        // column absent from the current file becomes "" and drops out of the HideBlank view.
        foreach (var item in Items)
        {
            if (!CoreUtils.IsNullOrWhiteSpace(item.Field) &&
                !CoreUtils.Contains(ImportFieldGenerator.Fields, item.Field))
            {
                item.Field = "";
            }
        }

        var table = new CoreTable();
        table.LoadColumns(typeof(ImportMapping));

        // With HideBlank, table row indexes no longer line up with Items, so rows are matched to
        // mappings by Property.
        if (HideBlank)
        {
            // A row is kept if it has either a Field or a Constant.
            table.LoadRows(Items.Where(x =>
                !string.IsNullOrWhiteSpace(x.Field) || !string.IsNullOrWhiteSpace(x.Constant)));
        }
        else
        {
            table.LoadRows(Items);
        }

        action(table, null);
    }

    /// <summary>
    /// Items is compared by reference, so an edited existing mapping is left in place and only new
    /// objects are appended.
    /// </summary>
    public override void SaveItem(ImportMapping item)
    {
        if (!Items.Contains(item))
        {
            Items.Add(item);
        }
    }
        
    /// <summary>
    /// A null row is the column header and gets the general explanation; rows that are not keys get
    /// empty text.
    /// </summary>
    private FrameworkElement KeyToolTip(DynamicActionColumn column, CoreRow? row)
    {
        var text = "";
        if (row == null)
        {
            text = "This column is used to indicate which fields form the unique key imported records";
        }
        else
        {
            text = row.Get<ImportMapping, bool>(x => x.Key)
                ? "This field forms part (or all) of the unique key for imported records"
                : "";
        }

        return column.TextToolTip(text);
    }

    private FrameworkElement LookupToolTip(DynamicActionColumn column, CoreRow? row)
    {
        var text = "";
        if (row == null)
        {
            text = "This column determines whether or not lookup values are automatically created as required, or cause the import to fail.";
        }
        else
        {
            // None gives empty text, Create gives the create text, and any other value gives the
            // restrict text.
            text = row.Get<ImportMapping, ImportLookupType>(x => x.Lookup) switch
            {
                ImportLookupType.Create => "Create Lookup Values as required",
                ImportLookupType.None => "",
                _ => "Restrict Importing for invalid / non-existent Lookup Values",
            };
        }

        return column.TextToolTip(text);
    }


    /// <summary>
    /// Clears every mapping. A Create lookup falls back to Restrict, while Restrict and None stay
    /// as they are.
    /// </summary>
    public void Reset()
    {
        foreach (var item in Items)
        {
            item.Key = false;
            item.Field = "";
            item.Constant = "";

            item.Lookup = item.Lookup == ImportLookupType.Create ? ImportLookupType.Restrict : item.Lookup;
        }

        Refresh(false, true);
    }
    
    /// <summary>
    /// Matches Property to a file field by comparing both in upper case, so "Code" picks up "CODE".
    /// Key is set only when Property equals UniqueCode exactly, case included, and an existing Key
    /// on other matched items stays. Unmatched mappings are cleared the same way as in Reset.
    /// </summary>
    public void MatchFields()
    {
        foreach (var item in Items)
        {
            var field = ImportFieldGenerator.Fields.FirstOrDefault(x =>
                string.Equals(item.Property.ToUpper(), x.ToUpper()));
            if (!string.IsNullOrWhiteSpace(field))
            {
                item.Field = field;
                if (item.Property.Equals(UniqueCode))
                {
                    item.Key = true;
                }
            }
            else
            {
                item.Key = false;
                item.Field = "";
                item.Constant = "";
                item.Lookup = item.Lookup == ImportLookupType.Create ? ImportLookupType.Restrict : item.Lookup;
            }
        }

        Refresh(false, true);
    }

    /// <summary>
    /// The header always shows the key icon; a row shows it only when Key is set.
    /// </summary>
    private ImageSource? KeyImage(CoreRow arg)
    {
        if (arg is null) return key;
        if (!arg.Get<ImportMapping, bool>(x => x.Key)) return null;

        return key;
    }

    /// <summary>
    /// Returns whether Key changed. A mapping with neither Field nor Constant can be un-keyed but
    /// not keyed.
    /// </summary>
    private bool KeyAction(CoreRow arg)
    {
        if (arg is null) return false;

        var property = arg.Get<ImportMapping, string>(c => c.Property);
        var item = Items.First(x => x.Property.Equals(property));

        if (string.IsNullOrWhiteSpace(item.Field) && string.IsNullOrWhiteSpace(item.Constant))
        {
            if (item.Key)
            {
                item.Key = false;
                return true;
            }

            return false;
        }

        item.Key = !item.Key;

        return true;
    }

    /// <summary>
    /// The header shows the restrict icon. Unmapped rows, unknown properties and None show nothing.
    /// </summary>
    private ImageSource? LookupImage(CoreRow arg)
    {
        if (arg is null) return restrict;

        var property = arg.Get<ImportMapping, string>(c => c.Property);

        var item = Items.FirstOrDefault(x => x.Property.Equals(property));
        if (item == null) return null;

        if (string.IsNullOrWhiteSpace(item.Field) && string.IsNullOrWhiteSpace(item.Constant)) return null;

        return item.Lookup switch
        {
            ImportLookupType.Create => create,
            ImportLookupType.Restrict => restrict,
            _ => null,
        };
    }

    /// <summary>
    /// Flips between Restrict and Create for mapped rows. None, unmapped rows and unknown
    /// properties return false and stay unchanged.
    /// </summary>
    private bool LookupAction(CoreRow arg)
    {
        if (arg is null) return false;

        var property = arg.Get<ImportMapping, string>(c => c.Property);

        var item = Items.FirstOrDefault(x => x.Property.Equals(property));
        if (item == null || string.IsNullOrWhiteSpace(item.Field) && string.IsNullOrWhiteSpace(item.Constant)) return false;

        if (item.Lookup == ImportLookupType.Restrict)
            item.Lookup = ImportLookupType.Create;
        else if (item.Lookup == ImportLookupType.Create)
            item.Lookup = ImportLookupType.Restrict;
        else
            return false;

        return true;
    }
}
