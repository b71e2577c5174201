/*
 * Shows a dialog for choosing which export columns of an entity type and of its exportable related
 * types are included. The constructor fills the main mapping grid from the entity's export
 * mappings, preselecting key columns and the properties the caller names. When the entity has a
 * property edited by a UniqueCodeEditor, it also adds one tab per exportable many-to-many or
 * one-to-many type, with nothing preselected. The toolbar buttons act on whichever tab's grid is
 * showing. After OK, callers read Fields for the main grid and GetChildFields for each child tab's
 * selection, keyed by related type.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interaction logic for DynamicExportForm.xaml
    /// </summary>
    public partial class DynamicExportForm : ThemableWindow
    {
        private readonly Type _entitytype;
        /// <summary>
        /// Maps each related type to the grid on its tab; AddOtherTab fills it and GetChildFields
        /// reads it.
        /// </summary>
        private Dictionary<Type, DynamicExportMappingGrid> ChildMappings;
        public DynamicExportForm(Type entitytype, IEnumerable<string> Selected)
        {
            InitializeComponent();

            // Stays empty unless the dialog is confirmed with OK.
            Fields = new string[] {};

            ChildMappings = new Dictionary<Type, DynamicExportMappingGrid>();

            // Child tabs are offered only for entities that have a unique-code property, as found
            // by EntityCode.
            if (EntityCode(entitytype) != null)
            {

                var ManyToManyTypes = DynamicGridUtils.GetManyToManyTypes(entitytype)
                    .Where(
                        x => x.GetInterfaces().Contains(typeof(ObmeLor.Core.IExportable))
                    );

                var OneToManyTypes = DynamicGridUtils.GetOneToManyTypes(entitytype)
                    .Where(
                        x => x.GetInterfaces().Contains(typeof(ObmeLor.Core.IExportable))
                    );

                // Create tabs for kid/associate entity export columns        
                foreach (Type ManyToManyType in ManyToManyTypes)
                {
                    // For a link type, the tab is named after the entity on the other side of the
                    // link, pluralised, rather than after the link type itself.
                    var OtherType = CoreUtils.GetManyToManyOtherType(ManyToManyType, entitytype);
                    var EntityName = new Inflector.Inflector(new CultureInfo("en")).Pluralize(OtherType.Name);

                    AddOtherTab(ManyToManyType, EntityName);
                }

                foreach (Type OneToManyType in OneToManyTypes)
                {
                    // A Caption attribute on the one-to-many type replaces the pluralised type
                    // name as the tab header.
                    var caption = OneToManyType.GetCustomAttribute(typeof(Caption)) as Caption;
                    var EntityName = caption != null ? caption.Text : 
                    new Inflector.Inflector(new CultureInfo("en")).Pluralize(OneToManyType.Name);

                    AddOtherTab(OneToManyType, EntityName);
                }
            }

            _entitytype = entitytype;
            ShowHelpImage.Source = Lucide.circle_help;

            var mappings = ImportFactory.ExtractMappings(_entitytype, ImportMappingType.Export);
            Mappings.HideBlank = true;
            Mappings.Items.AddRange(mappings);
            // Key mappings are preselected whatever the caller passes; any other mapping is
            // preselected only if its Property is in Selected.
            Mappings.Selected.AddRange(mappings.Where(x => x.Key || Selected.Contains(x.Property)));
            Mappings.Refresh(true, true);
        }

        private DynamicExportMappingGrid CreateOtherTab(Type tabType)
        {
            var otherMappings = new DynamicExportMappingGrid();

            var mappings = ImportFactory.ExtractMappings(tabType, ImportMappingType.Export);
            otherMappings.HideBlank = true;
            otherMappings.Items.AddRange(mappings);
            // Child grids start with no selection, so a related type contributes no columns until
            // the user picks some.
            otherMappings.Selected.Clear();
            otherMappings.Refresh(true, true);

            return otherMappings;
        }
        private void AddOtherTab(Type tabType, string caption)
        {
            var Tab = new System.Windows.Controls.TabItem()
            {
                Header = caption
            };

            var otherMappings = CreateOtherTab(tabType);

            // Indexer assignment means a type reached both as many-to-many and as one-to-many
            // keeps only the grid of the last tab added here, while both tabs are shown.
            ChildMappings[tabType] = otherMappings;

            Tab.Content = otherMappings;

            TabControl.Items.Add(Tab);
        }

        /// <summary>
        /// Null when the selected tab's content is not a DynamicExportMappingGrid; the button
        /// handlers below dereference it without a check.
        /// </summary>
        private DynamicExportMappingGrid? CurrentMappings => TabControl.SelectedContent as DynamicExportMappingGrid;

        public string[] Fields { get; private set; }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            CurrentMappings!.ClearAll();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            CurrentMappings!.SelectAll();
        }

        private void HideBlank_Click(object sender, RoutedEventArgs e)
        {
            CurrentMappings!.HideBlank = !CurrentMappings!.HideBlank;
            // The label reflects the HideBlank state of the grid on the current tab.
            HideBlank.Content = CurrentMappings!.HideBlank ? "Show All" : "Hide Blank";
            CurrentMappings!.Refresh(false, true);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Only the main grid's selection goes into Fields; child tab selections are read
            // through GetChildFields.
            Fields = Mappings.Selected.Select(x => x.Property).ToArray();
            DialogResult = true;
        }

        private void ShowHelp_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://docs.example/wiki/index.php/Export_Data") { UseShellExecute = true });
        }

        /// <summary>
        /// Returns the first property, in the order DatabaseSchema lists them, whose editor is a
        /// UniqueCodeEditor, or null if there is none.
        /// </summary>
        private IProperty? EntityCode(Type entityType)
        {
            foreach (var p in DatabaseSchema.Properties(entityType))
            {
                if (p.Editor is UniqueCodeEditor)
                {
                    return p;
                }
            }

            return null;

        }        

        /// <summary>
        /// Select is deferred, so each sequence reflects the grid's Selected list at the time it is
        /// enumerated, not at the time of this call.
        /// </summary>
        public Dictionary<Type, IEnumerable<string>> GetChildFields()
        {
            return ChildMappings.ToDictionary(
                x => x.Key,
                x => x.Value.Selected.Select(a => a.Property));
        }
    }


    /// <summary>
    /// Grid over in-memory mappings: Items holds every candidate and Selected holds the chosen
    /// subset. Rows are matched back to mappings by their Property name.
    /// </summary>
    public class DynamicExportMappingGrid : DynamicGrid<ImportMapping>
    {
        private readonly ImageSource selected = Lucide.check_circle;

        public DynamicExportMappingGrid() : base()
        {
            // In this grid HideBlank means Reload lists only the selected mappings.
            HideBlank = false;
            Items = new();
            Selected = new();
            // The image column shows a check mark on selected rows, and clicking it toggles
            // selection through SelectedAction.
            ActionColumns.Add(new DynamicImageColumn(SelectedImage, SelectedAction));
            HiddenColumns.Add(x => x.Key);
        }

        public List<ImportMapping> Items { get; }
        public List<ImportMapping> Selected { get; }

        public bool HideBlank { get; set; }

        /// <summary>
        /// First throws if a row's property has no mapping in Items. Deleted mappings are dropped
        /// from both lists, so Selected keeps no item that is missing from Items.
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
            Selected.RemoveAll(x => deletes.Contains(x));
        }

        public override ImportMapping LoadItem(CoreRow row)
        {
            var property = row.Get<ImportMapping, string>(x => x.Property);
            return Items.First(x => x.Property.Equals(property));
        }

        protected override void Reload(Filters<ImportMapping> criteria, Columns<ImportMapping> columns, ref SortOrder<ImportMapping> sort, CancellationToken token, Action<CoreTable, Exception?> action)
        {
            var table = new CoreTable();
            table.LoadColumns(typeof(ImportMapping));
            // Rows are loaded in Items order; LoadItem and DeleteItems find each row's mapping
            // in Items by its property name.
            if (HideBlank)
            {                
                table.LoadRows(Items.Where(x => Selected.Contains(x)));
            }
            else
            {
                table.LoadRows(Items);
            }
            // Rows are built synchronously and handed back at once with no exception.
            action(table, null);
        }

        public override void SaveItem(ImportMapping item)
        {
            // An item already in Items is not added a second time.
            if (!Items.Contains(item))
            {
                Items.Add(item);
            }
        }

        protected override DynamicGridColumns LoadColumns()
        {
            return new DynamicGridColumns()
                .AddFluent<ImportMapping>(x => x.Property, 0);
        }

        public void ClearAll()
        {
            Selected.Clear();
            // Key mappings survive a clear. For example, with Code as a key and Name and Notes
            // not, ClearAll leaves only Code selected.
            Selected.AddRange(Items.Where(x => x.Key));
            Refresh(false, true);
        }

        public void SelectAll()
        {
            Selected.Clear();
            Selected.AddRange(Items);
            Refresh(false, true);
        }

        private ImageSource? SelectedImage(CoreRow? arg)
        {
            if (arg is null)
            {
                // A null row is the header cell, which always shows the check mark.
                return selected;
            }

            var property = arg.Get<ImportMapping, string>(x => x.Property);
            if (Selected.Any(x => x.Property.Equals(property)))
            {
                return selected;
            }

            // A null image leaves the cell blank for unselected rows.
            return default;
        }

        private bool SelectedAction(CoreRow? arg)
        {
            var property = arg?.Get<ImportMapping, string>(x => x.Property);

            // With a null row (header click) every item is toggled individually, so a mixed
            // selection inverts rather than becoming all-on or all-off; key items are never
            // removed. An already-selected key item stays selected and is not added again.
            foreach (var item in arg is null ? Items.ToArray() : new ImportMapping[] { Items.Where(x => x.Property.Equals(property)).First() })
            {
                if (Selected.Contains(item) && !item.Key)
                {
                    Selected.Remove(item);
                }
                else if (!Selected.Contains(item))
                {
                    Selected.Add(item);
                }
            }
            // Returns true whatever the toggle changed.
            return true;
        }
    }
}
