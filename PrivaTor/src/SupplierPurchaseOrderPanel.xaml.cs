/*
 * Shows purchase orders in a split list/editor panel, where rows selected in the Orders grid are
 * loaded into the PurchaseOrder editor form. Setup reads the per-user PurchaseScreenSettings to
 * pick the view and anchor width, and SplitPanel_OnChanged writes them back. While the editor
 * holds edits, SetChanged disables the grid so the selection cannot move. OK saves and copies the
 * saved orders back into the grid rows, and Cancel reloads them. Refresh and Shutdown first go
 * through CheckSaved, which can veto the action through a CancelEventArgs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor;

/// <summary>
/// Interaction logic for SupplierPurchaseOrderPanel.xaml
/// </summary>
public partial class SupplierPurchaseOrderPanel : UserControl, IPanel<PurchaseOrder>
{
    /// <summary>
    /// Assigned in Setup. SplitPanel_OnChanged writes into it, so Setup must run before the split
    /// panel reports a change.
    /// </summary>
    private PurchaseScreenSettings settings = null!;
    
    /// <summary>
    /// Orders currently loaded into the editor form, or null when no rows are selected.
    /// </summary>
    private PurchaseOrder[]? _orders;
    
    /// <summary>
    /// Holds the last value passed to SetChanged.
    /// </summary>
    private bool bChanged = false;
    
    public SupplierPurchaseOrderPanel()
    {
        InitializeComponent();
    
        Orders.HiddenColumns.Add(x => x.Supplier.ID);
        Orders.HiddenColumns.Add(x => x.PONumber);
        Orders.HiddenColumns.Add(x => x.Supplier.Code);
        Orders.HiddenColumns.Add(x => x.Supplier.Name);
        Orders.HiddenColumns.Add(x => x.Description);
        Orders.HiddenColumns.Add(x => x.IssuedDate);
        Orders.HiddenColumns.Add(x => x.DueDate);
        Orders.HiddenColumns.Add(x => x.ClosedDate);
        
        Orders.OnSelectItem += (object o, DynamicGridSelectionEventArgs e) =>
        {
            // In editor-only view, changing the selection does not reload the form.
            if (SplitPanel.View != DynamicSplitPanelView.Editor)
            {
                // Reloads only when some loaded order is missing from the new selection. For
                // example, with A and B loaded, selecting only A reloads. With A loaded, selecting
                // A and B does not.
                if (_orders == null || !_orders.All(x => e.Rows.Any(y => y.ToObject<PurchaseOrder>().ID == x.ID)))
                {
                    ReloadOrders();
                }
            }
        };
    }

    public bool IsReady { get; set; }

    public event DataModelUpdateEvent? OnUpdateDataModel;

    public Dictionary<string, object[]> Selected()
    {
        return new Dictionary<string, object[]>()
        {
            {CoreUtils.EntityName(typeof(PurchaseOrder)), Orders.SelectedRows }
        };
    }
    
    public void CreateToolbarButtons(IPanelHost host)
    {
        AccountsSetupActions.Standard(host);
        AccountsSetupActions.PurchaseOrderCategories(host);
        // The data model is built lazily from the selection at click time. The grid is refreshed
        // afterwards so that posted values appear.
        PostUtils.CreateToolbarButtons<PurchaseOrder>(host, () => DataModel(Selection.Selected) as IDataModel<PurchaseOrder>, () => Orders.Refresh(false, true), true);
    }

    string IDataModelSource.SectionName => SectionName;

    public static string SectionName => "Purchase Orders";

    /// <summary>
    /// Collects the ID of each row in the given selection and filters purchase orders to that list.
    /// </summary>
    public DataModel DataModel(Selection selection) => DataModel(Orders.ExtractValues<Guid>(x => x.ID, selection).ToArray());

    public static DataModel DataModel(Guid[] poIDs)
    {
        return new BaseDataModel<PurchaseOrder>(
            Filter<PurchaseOrder>.Where(x => x.ID).InList(poIDs)
        );
    }

    public void Refresh()
    {
        // Skips the refresh if the user cancels at the unsaved-changes prompt.
        if (CheckSaved())
        {
            Orders.Refresh(false, true);
            SetChanged(false);
        }
    }
    
    public void Setup()
    {
        settings = new UserConfiguration<PurchaseScreenSettings>().Load();
        
        SplitPanel.View = settings.ViewType switch
        {
            ScreenViewType.Editor => DynamicSplitPanelView.Editor,
            ScreenViewType.Split => DynamicSplitPanelView.Split,
            ScreenViewType.List => DynamicSplitPanelView.List,
            _ => DynamicSplitPanelView.List
        };
        
        // Keeps the anchor width at least 20, so a saved 0 becomes 20.
        SplitPanel.AnchorWidth = Math.Max(20, settings.AnchorWidth);
        // Editor-only view uses its own column layout tag ("Editor"), and the other views share
        // the empty tag. This must match the tag computed in SplitPanel_OnChanged.
        Orders.ColumnsTag = settings.ViewType == ScreenViewType.Editor ? settings.ViewType.ToString() : "";
        Orders.Refresh(true, false);
        PurchaseOrder.SetLayoutType<VerticalDynamicEditorGridLayout>();
    }

    /// <summary>
    /// Prompts only if a loaded order reports changes. Yes saves through the editor, No discards
    /// without vetoing, and Cancel vetoes by setting Cancel.
    /// </summary>
    private void CheckSaved(CancelEventArgs? cancel)
    {
        if(_orders == null || !_orders.Any(x => x.IsChanged()))
            return;

        var result = MessageWindow.ShowYesNoCancel("You have an unsaved Purchase Order; do you wish to save these changes?", "Save Changes?");
        if (result == MessageWindowResult.Yes)
        {
            PurchaseOrder.SaveItem(cancel);
            // Confirms only when a CancelEventArgs was supplied and the save did not cancel it.
            // With a null argument, no message is shown.
            if (cancel is { Cancel: false })
            {
                System.Windows.MessageBox.Show("Purchase Order saved.");
            }
        }
        else if (result == MessageWindowResult.Cancel)
        {
            if(cancel != null) 
                cancel.Cancel = true;
        }
    }

    /// <summary>
    /// Returns true when the caller may go ahead.
    /// </summary>
    private bool CheckSaved()
    {
        var cancel = new CancelEventArgs();
        CheckSaved(cancel);
        return !cancel.Cancel;
    }

    public void Shutdown(CancelEventArgs? cancel)
    {
        // With a null argument, shutdown proceeds without any unsaved-changes prompt.
        if (cancel != null)
            CheckSaved(cancel);
    }

    public void Heartbeat(TimeSpan time)
    {
    }

    private void SplitPanel_OnChanged(object? sender, DynamicSplitPanelSettings e)
    {
        settings.ViewType = SplitPanel.View switch
        {
            DynamicSplitPanelView.Editor => ScreenViewType.Editor,
            DynamicSplitPanelView.Split => ScreenViewType.Split,
            DynamicSplitPanelView.List => ScreenViewType.List,
            _ => ScreenViewType.List
        };

        settings.AnchorWidth = SplitPanel.AnchorWidth;
        var tag = settings.ViewType == ScreenViewType.Editor ? settings.ViewType.ToString() : "";

        // Reloads the columns only when the layout tag actually changes, for example when
        // switching between Split and Editor.
        if (Orders.ColumnsTag != tag)
        {
            Orders.ColumnsTag = tag;
            Orders.Refresh(true, true);
        }
        
        new UserConfiguration<PurchaseScreenSettings>().Save(settings);
    }

    private void ReloadOrders()
    {
        // A null or empty selection hides the editor and clears the loaded orders.
        if (Orders.SelectedRows?.Any() ?? false)
        {
            _orders = Orders.LoadOrders(Orders.SelectedRows);
            Orders.InitialiseEditorForm(PurchaseOrder, _orders);
            PurchaseOrder.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            _orders = null;
            PurchaseOrder.Visibility = System.Windows.Visibility.Hidden;
        }
    }
    
    private void SetChanged(bool changed)
    {
        bChanged = changed;
        // Locks the grid while edits are pending so the selection cannot change under them. The
        // OK/Cancel buttons are shown only in that state.
        Orders.IsEnabled = !changed;
        PurchaseOrder.HideButtons = !changed;
    }

    private void PurchaseOrder_OnOK()
    {
        using var cursor = new ObmeLor.WPF.WaitCursor();
        // Captures the rows before saving so UpdateRows writes back into the same rows that were
        // edited.
        var rows = Orders.SelectedRows;
        var args = new CancelEventArgs();
        PurchaseOrder.SaveItem(args);
        if (!args.Cancel)
        {
            if (_orders != null)
            {
                Orders.UpdateRows(rows, _orders);
            }
            
            ReloadOrders();
            SetChanged(false);
        }
    }

    private void PurchaseOrder_OnCancel()
    {
        // Discards edits by reloading the orders from the still-selected rows.
        ReloadOrders();
        SetChanged(false);
    }

    private void PurchaseOrder_OnOnChanged(object? sender, EventArgs e)
    {
        SetChanged(true);
    }
}
