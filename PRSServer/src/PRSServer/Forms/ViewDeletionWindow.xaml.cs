/*
 * Shows what one deletion removed: the Deletion's serialized Data becomes DeletionData, and each
 * cascade entry in it becomes its own tab. Every tab holds a DeletedEntityGrid for the entity type
 * named in that entry, filled from the stored table. Entries whose type name does not resolve
 * produce no tab. Tabs are refreshed again the first time they are selected.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Inflector;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PRSServer.Forms
{
    public partial class ViewDeletionWindow
    {
        private Deletion Deletion { get; set; }
        private DeletionData DeletionData { get; set; }
        
        public ViewDeletionWindow(Deletion deletion)
        {
            InitializeComponent();
            Deletion = deletion;
            // When Data does not deserialize to a value, an empty DeletionData is used, which
            // gives a window with no tabs.
            DeletionData = Serialization.Deserialize<DeletionData>(deletion.Data) ?? new DeletionData();

            Pages.SelectionChanged += PagesSelectionChanged;
            LoadPages();
        }

        /// <summary>
        /// This records the tabs already refreshed on selection, so each one is refreshed only
        /// once, when it is first chosen.
        /// </summary>
        private readonly HashSet<DynamicTabItem> _loaded = new();
        
        private void PagesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Pages.SelectedItem is DynamicTabItem tab)
            {
                if (_loaded.Contains(tab) == false)
                {
                    if (tab.Content is IDynamicGrid grid)
                    {
                        grid.Refresh(true, true);
                        _loaded.Add(tab);
                    }
                }
            }
        }

        private void LoadPages()
        {
            // Each cascade pairs an entity type name with a table of that type's deleted rows.
            foreach (var (typename, table) in DeletionData.Cascades)
            {
                if (CoreUtils.TryGetEntity(typename, out var type))
                {
                    // Tab headers are the entity caption pluralised with English rules.
                    var pluralised = new Inflector.Inflector(new CultureInfo("en")).Pluralize(type.GetCaption(true));
                    var tabItem = new DynamicTabItem()
                    {
                        Header = pluralised
                    };
                    // The grid type is closed over the resolved entity type at runtime, and the
                    // stored table is passed to its constructor.
                    var grid = Activator.CreateInstance(typeof(DeletedEntityGrid<>).MakeGenericType(type), table) as IDynamicGrid;
                    grid.Refresh(true, true);
                    tabItem.Content = grid;
                    
                    Pages.Items.Add(tabItem);
                }
            }
        }
    }
}
