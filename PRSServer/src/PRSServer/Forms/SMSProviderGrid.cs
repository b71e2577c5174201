/*
 * Edits the 2FA provider settings of a DatabaseServerProperties as one page of a dynamic editor,
 * with all changes held in WorkingList rather than the database. Load fills WorkingList, either
 * from the page data handler or from the server's SMSProviderProperties dictionary. Reload
 * rebuilds the grid table from WorkingList in list order, and adding, editing and deleting change
 * that list. AfterSave writes the list back into the server object as a dictionary keyed by
 * provider type, one entry for each type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.API;
using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;
using System.Windows;
using System.Threading;
using System.Windows.Input;
using ObmeLor.Configuration;
using System.Windows.Controls;

namespace PRSServer.Forms
{
    class SMSProviderGrid : DynamicGrid<SMSProviderProperties>, IDynamicEditorPage
    {
        public DynamicEditorGrid EditorGrid { get; set; }
        public List<SMSProviderProperties> WorkingList { get; set; }

        public bool Ready { get; set; }
        public int Order { get; set; } = int.MinValue;

        private bool _readOnly = false;
        public bool ReadOnly
        {
            get { return _readOnly; }
            set
            {
                // Reconfigure runs only on a real change, so setting the same value again does
                // nothing.
                if (_readOnly != value)
                {
                    _readOnly = value;
                    Reconfigure();
                }
            }
        }
        public bool Visible => true;

        public PageType PageType => PageType.Other;

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            if (ReadOnly)
            {
                // Even when read-only, rows can still be opened; EditProperties passes ReadOnly on
                // to the form so that values cannot be changed.
                options.EditRows = true;
            }
            else
            {
                options.AddRows = true;
                options.EditRows = true;
                options.DeleteRows = true;
            }
        }
        protected override DynamicGridColumns LoadColumns()
        {
            var result = new DynamicGridColumns();
            result.Add<SMSProviderProperties>(x => x.ProviderType, 100, "Type");
            return result;
        }

        public void AfterSave(object item)
        {
            (item as DatabaseServerProperties).SMSProviderProperties = WorkingList.ToDictionary(x => x.ProviderType, x => x.Properties);
        }

        public void BeforeSave(object item)
        {
        }

        public string Caption()
        {
            return "2FA Providers";
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Instead of a blank row, adding opens a popup menu with one entry for each
            // SMSProviderType not yet in WorkingList.
            ContextMenu menu = new ContextMenu();
            foreach (var item in Enum.GetValues(typeof(SMSProviderType)))
            {
                if (!WorkingList.Any(x => x.ProviderType == (SMSProviderType)item))
                {
                    var menuItem = new MenuItem();
                    menuItem.Header = item.ToString();
                    menuItem.Tag = item;
                    menuItem.Click += MenuItem_Click;
                    menu.Items.Add(menuItem);
                }
            }

            // When every type is already present, a disabled entry keeps the menu from opening
            // empty.
            if (menu.Items.Count == 0)
            {
                var label = new MenuItem();
                label.Header = "No more provider types";
                label.IsEnabled = false;
                menu.Items.Add(label);
            }

            menu.IsOpen = true;
        }

        private bool EditProperties(BaseSMSProviderProperties properties)
        {
            var form = new DynamicEditorForm(properties.GetType())
            {
                ReadOnly = ReadOnly,
                Items = new BaseObject[] { properties }
            };

            // A form closed without a result counts as cancelled.
            return form.ShowDialog() ?? false;
        }

        private void MenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var type = (SMSProviderType)(sender as MenuItem).Tag;
            // The new properties are built from an empty string and are only serialized and added
            // once the user confirms the editor.
            var properties = SMSProviderProperties.ToProperties(type, "");
            if (properties is not null && EditProperties(properties))
            {
                SaveItem(new() { ProviderType = type, Properties = Serialization.Serialize(properties) });
                Refresh(false, true);
            }
        }

        public void Load(object item, Func<Type, CoreTable> PageDataHandler = null)
        {
            // Table data from the handler takes priority, then the server's dictionary, and
            // otherwise the list starts empty.
            if (PageDataHandler?.Invoke(typeof(SMSProviderProperties)) is CoreTable source)
            {
                WorkingList = source.Rows.Select(x => x.ToObject<SMSProviderProperties>()).ToList();
            }
            else
            {
                if (item is DatabaseServerProperties server && server.SMSProviderProperties is not null)
                {
                    WorkingList = server.SMSProviderProperties.Select(x => new SMSProviderProperties { ProviderType = x.Key, Properties = x.Value }).ToList();
                }
                else
                {
                    WorkingList = new List<SMSProviderProperties>();
                }
            }

            Refresh(true, true);

            // Ready becomes true only after WorkingList is filled and the grid has refreshed.
            Ready = true;
        }

        public void Cancel()
        {
        }

        public Size MinimumSize()
        {
            return new Size(400, 400);
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
            foreach (var row in rows)
            {
                // Matching is by the ProviderType text in each row, so every entry of that type is
                // removed.
                WorkingList.RemoveAll(x => x.ProviderType.ToString() == row["ProviderType"].ToString());
            }
        }

        public override bool EditItems(SMSProviderProperties[] items, Func<Type, CoreTable> PageDataHandler = null, bool PreloadPages = false)
        {
            // Only the first item is edited; with an empty array nothing happens and false is
            // returned.
            var item = items.FirstOrDefault();
            if (item is null)
            {
                return false;
            }
            var properties = item.ToProperties();
            if (properties is not null && EditProperties(properties))
            {
                // The item is changed in place, and because LoadItem returns objects from
                // WorkingList, the list sees the change directly.
                item.Properties = Serialization.Serialize(properties);
                return true;
            }
            return false;
        }

        public override SMSProviderProperties LoadItem(CoreRow row)
        {
            // This depends on Reload adding one row per WorkingList entry in list order; for
            // example, row index 2 is WorkingList[2].
            return WorkingList[row.Index];
        }

        protected override void Reload(Filters<SMSProviderProperties> criteria, Columns<SMSProviderProperties> columns,
            ref SortOrder<SMSProviderProperties> sort, CancellationToken token, Action<CoreTable, Exception?> action)
        {
            // Criteria, columns and sort are ignored, and every WorkingList item becomes one row.
            var result = new CoreTable();
            result.LoadColumns(typeof(SMSProviderProperties));
            foreach (var item in WorkingList)
            {
                result.LoadRow(item);
            }
            action.Invoke(result, null);
        }

        public override void SaveItem(SMSProviderProperties item)
        {
            // Adding happens only when the item is not already in the list, so saving an edited
            // item does not add it twice.
            if (!WorkingList.Contains(item))
            {
                WorkingList.Add(item);
            }
        }
    }
}
