/*
 * Defines the purchase-order grid and the user settings that persist its filter. Issued and
 * received status icons are chosen per row, and a Digital Forms menu is keyed by order ID. Once
 * ClosedDate is set, the editor pages become read-only. ClosedDate itself is editable only with
 * edit rights plus the open/close permission. New orders take the default category, and closing
 * stamps the current time on the selected orders. LoadOrders exposes LoadItems so the panel can
 * fill its editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor
{
    public class SupplierPurchaseOrdersSettings : IUserConfigurationSettings
    {
        public DynamicGridSelectedFilterSettings? Filters { get; set; } = new();
        
        [Obsolete("Use Filters instead")]
        private CoreFilterDefinition? _currentFilter;
        [Obsolete("Use Filters instead")]
        public CoreFilterDefinition? CurrentFilter
        {
            get => _currentFilter;
            // The setter stores nothing in _currentFilter. A non-null value replaces Filters with
            // a list holding only that definition, and null leaves Filters unchanged.
            set
            {
                if (value != null)
                {
                    Filters = new DynamicGridSelectedFilterSettings(new List<ICoreFilterDefinition>()
                    {
                        value
                    }, false, "");
                }
            }
        }
    }

    public class SupplierPurchaseOrders : DynamicDataGrid<PurchaseOrder>
    {
        /// <summary>
        /// With no row, the tick is returned. For a row, an empty IssuedDate gives no image and any
        /// set date gives the tick.
        /// </summary>
        private ImageSource? IssuedStatus(CoreRow? row)
        {
            if (row is null)
                return _tick;
            var issuedDate = row.Get<PurchaseOrder, DateTime>(x => x.IssuedDate);
            return issuedDate.IsEmpty() ? null : _tick;
        }

        /// <summary>
        /// With no row, the truck is returned. Otherwise, Unreceived effectively 0 gives a tick.
        /// Unreceived 5 with Received 0 gives no image, and Unreceived 5 with Received 3 gives the
        /// warning.
        /// </summary>
        private ImageSource? ReceivedStatus(CoreRow? row)
        {
            if (row is null)
                return _truck;

            var unreceived = row.Get<PurchaseOrder, double>(x => x.Unreceived);
            if (CoreUtils.IsEffectivelyEqual(unreceived, 0.0))
                return _tick;

            return CoreUtils.IsEffectivelyEqual(row.Get<PurchaseOrder, double>(x => x.Received), 0.0) ? null : _warning;
        }
        
        private void BuildMenu(DynamicMenuColumn column, CoreRow? row)
        {
            // Rows that are null get no menu.
            if (row is null)
            {
                return;
            }
            
            // The forms menu is keyed by the row's ID. The order object is built only when the
            // delegate is called.
            DynamicGridUtils.PopulateFormMenu<PurchaseOrderForm, PurchaseOrder, PurchaseOrderLink>(column.AddItem("Digital Forms", Lucide.clipboard_list),
                row.Get<PurchaseOrder, Guid>(x => x.ID),
                () => row.ToObject<PurchaseOrder>()
            );
        }
        
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.FilterRows = true;
            options.SelectColumns = true;
        }

        private void SupplierPurchaseOrders_OnCustomiseEditor(IDynamicEditorForm sender, PurchaseOrder[] items,
            DynamicGridColumn column, BaseEditor editor)
        {
            // ClosedDate is editable only when the user can edit purchase orders and also holds
            // CanOpenAndClosePurchaseOrders. Otherwise it is read-only.
            if (column.ColumnName == "ClosedDate")
            {
                editor.Editable = Security.CanEdit<PurchaseOrder>() &&
                                  Security.IsAllowed<CanOpenAndClosePurchaseOrders>()
                    ? Editable.Editable
                    : Editable.ReadOnly;
            }
        }

        private void SupplierPurchaseOrders_OnCreateItem(object? sender, BaseObject item)
        {
            if (item is not PurchaseOrder order) return;
            // Fetches only the ID of a category flagged IsDefault, taking the first if several
            // match. If none exists, the new order's category is left as it was.
            var row = Client.Query<PurchaseOrderCategory>(Filter<PurchaseOrderCategory>.Where(x => x.IsDefault).IsEqualTo(true),
                Columns.None<PurchaseOrderCategory>().Add(x => x.ID)).Rows.FirstOrDefault();
            if (row == null) return;
            var category = row.ToObject<PurchaseOrderCategory>();
            order.Category.ID = category.ID;
        }

        protected override void DoReconfigureEditors(DynamicEditorGrid grid, PurchaseOrder[] items)
        {
            base.DoReconfigureEditors(grid, items);

            // Applies the same permission rule to the ClosedDate editor control as the editor
            // customisation does.
            var closedEditor = grid.FindEditor("ClosedDate");
            if (closedEditor != null)
            {
                closedEditor.IsEnabled =
                    Security.CanEdit<PurchaseOrder>() && Security.IsAllowed<CanOpenAndClosePurchaseOrders>();
            }
        }

        protected override void BeforeLoad(IDynamicEditorForm form, PurchaseOrder[] items)
        {
            base.BeforeLoad(form, items);
            
            // If the closed date is not empty, disable editing.
            foreach (var page in form.Pages ?? Enumerable.Empty<IDynamicEditorPage>())
            {
                // Each page becomes read-only if any order in the batch has a closed date. Editing
                // several orders where one is closed therefore locks them all.
                page.ReadOnly = items.Any(x => !x.ClosedDate.IsEmpty());
            }
        }

        private Dictionary<string, object>? SupplierPurchaseOrders_OnEditorValueChanged(IDynamicEditorForm sender, string name, object value)
        {
            var result = new Dictionary<string, object>();
            // Entering a ClosedDate locks the pages immediately, and clearing it unlocks them. The
            // returned dictionary is always empty.
            if (name == "ClosedDate" && value is DateTime datetime)
            {
                foreach (var page in sender.Pages ?? Enumerable.Empty<IDynamicEditorPage>())
                {
                    page.ReadOnly = !datetime.IsEmpty();
                }
            }
            return result;
        }
        
        private SupplierPurchaseOrdersSettings _settings;

        public ImageSource
            _truck = PRS.Shared.Lucide.Get("truck", "#FF7FFF");

        public ImageSource
            _tick = PRS.Shared.Lucide.Get("circle-check", "#008000");

        public ImageSource _warning =
            PRS.Shared.Lucide.Get("triangle-alert", "#FFA500");

        /// <summary>
        /// Close is enabled when at least one selected row has no ClosedDate and a Balance exactly
        /// equal to 0.0. This uses Equals, not the tolerance used for the status icons.
        /// </summary>
        protected override void SelectItems(CoreRow[]? rows)
        {
            close.IsEnabled = rows != null && rows.Any(r =>
                r.Get<PurchaseOrder, DateTime>(c => c.ClosedDate).IsEmpty() &&
                r.Get<PurchaseOrder, double>(x => x.Balance).Equals(0.0));

            base.SelectItems(rows);
        }

        private readonly Button close;

        /// <summary>
        /// Sets ClosedDate to DateTime.Now on every passed row, whether or not it is already
        /// closed. The orders are saved in one batch with an audit note, and the method returns
        /// true.
        /// </summary>
        private bool CloseOrder(Button arg1, CoreRow[] arg2)
        {
            List<PurchaseOrder> list = new List<PurchaseOrder>();
            foreach (var line in arg2)
            {
                PurchaseOrder order = line.ToObject<PurchaseOrder>();
                order.ClosedDate = DateTime.Now;
                list.Add(order);
            }
            new Client<PurchaseOrder>().Save(list, "Marking Order as Closed");
            return true;
        }

        public PurchaseOrder[] LoadOrders(CoreRow[]? rows)
        {
            return LoadItems(rows);
        }

        /// <summary>
        /// Persists the chosen filter into the user settings each time a filter is selected.
        /// </summary>
        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            _settings.Filters = settings;
            new UserConfiguration<SupplierPurchaseOrdersSettings>().Save(_settings);
        }
    }
}
