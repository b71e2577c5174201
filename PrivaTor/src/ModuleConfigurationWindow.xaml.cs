/*
 * Lets the user choose which persistent entity types are ticked for one database. The window loads
 * a map from entity name to flag out of local configuration stored beside the database file. It
 * hands that same map to the grid and saves it back on OK, while Cancel saves nothing. The grid
 * builds its entity rows once, shows only their descriptions with a tick column, and writes every
 * tick change straight into the shared map.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for ModuleConfigurationWindow.xaml
    /// </summary>
    public partial class ModuleConfigurationWindow : ThemableWindow
    {
        /// <summary>
        /// Maps each entity name to its tick state.
        /// </summary>
        private class ModuleConfiguration : Dictionary<String, bool>, ILocalConfigurationSettings
        {
        }

        private ModuleConfiguration _config;

        private string _database = "";

        public ModuleConfigurationWindow(string database)
        {
            InitializeComponent();

            // The lower-cased path is split into directory and file name, which locate the
            // configuration both when loading and when saving.
            _database = database.ToLower();

            _config = new LocalConfiguration<ModuleConfiguration>(Path.GetDirectoryName(_database), Path.GetFileName(_database)).Load();
            // The grid receives this same dictionary instance, so its tick changes are exactly
            // what OK_Click saves.
            Modules.Configuration = _config;
            Modules.Refresh(true, true);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // A fresh accessor for the same location, used only to write out the edited
            // dictionary.
            var config = new LocalConfiguration<ModuleConfiguration>(Path.GetDirectoryName(_database), Path.GetFileName(_database));
            config.Save(_config);
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

    }

    public class ModuleItem : BaseObject
    {
        public string Description { get; set; }

        public bool Checked { get; set; }

    }

    public class ModuleGrid : DynamicGrid<ModuleItem>
    {
        public Dictionary<String, bool> Configuration { get; set; }

        public ModuleGrid() : base()
        {
            Configuration = new();
        }

        public List<Type> Modules { get; private set; }

        /// <summary>
        /// Built by the first Reload and reused afterwards, so the entity list is not rebuilt on
        /// later reloads.
        /// </summary>
        List<ModuleItem> Items;

        protected override void Init()
        {
            base.Init();

            var checkImage = Lucide.check_circle;
            var uncheckImage = Lucide.circle_x;

            // A header click calls CheckClick with a null row, which flips every row.
            ActionColumns.Add(new DynamicTickColumn<ModuleItem, bool>(x => x.Checked, checkImage, checkImage, uncheckImage, CheckClick) 
            { AllowHeaderClick = true });
        
            HiddenColumns.Add(x => x.Description);
            HiddenColumns.Add(x => x.Checked);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.FilterRows = true;
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
            // Do nothing...
        }

        public override void SaveItem(ModuleItem item)
        {
            // Do nothing...
        }

        public override ModuleItem LoadItem(CoreRow row)
        {
            // Row indexes match positions in Items because Reload loads the rows from Items in
            // list order.
            return Items[row.Index];
        }

        protected override void Reload(Filters<ModuleItem> criteria, Columns<ModuleItem> columns, ref SortOrder<ModuleItem> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            if (Items == null)
            {
                Items = new List<ModuleItem>();
                // Only entity types that implement IPersistent are listed, sorted by entity name.
                foreach (var type in CoreUtils.Entities.Where(x => CoreUtils.Contains(x.GetInterfaces(), typeof(IPersistent))).OrderBy(x=>CoreUtils.EntityName(x)))
                {
                    var module = new ModuleItem() { Description = CoreUtils.EntityName(type) };
                    if (Configuration.ContainsKey(CoreUtils.EntityName(type)))
                    {
                        module.Checked = Configuration[CoreUtils.EntityName(type)];
                    }
                    else
                    {
                        // An entity with no entry in the saved configuration starts ticked; for
                        // example, a newly added entity shows as checked.
                        module.Checked = true;
                    }
                    Items.Add(module);
                }
            }

            CoreTable result = new CoreTable();
            result.LoadColumns(columns);
            result.LoadRows(Items);
            // Passes a null exception to signal success.
            action(result, null);
        }

        private bool CheckClick(CoreRow row)
        {
            bool retval = false;
            // Each row is inverted on its own rather than all being set alike: rows ticked true
            // and false become false and true.
            foreach (var r in row == null ? Data.Rows.ToArray() : new CoreRow[] { row })
            {
                string desc = r.Get<ModuleItem, string>(x => x.Description);

                var m = Items.FirstOrDefault(x => x.Description.Equals(desc));
                m.Checked = !m.Checked;
                Configuration[desc] = m.Checked;
                retval = true;
            }
            // False only when no row was processed, such as after a header click on an empty grid.
            return retval;
        }


        protected override DynamicGridColumns LoadColumns()
        {
            var retval = new DynamicGridColumns<ModuleItem>();

            retval.Add(x => x.Description, 0);

            return retval;
        }

    }

}
