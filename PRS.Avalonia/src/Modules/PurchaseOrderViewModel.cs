/*
 * Drives a purchase order editing screen. The view model holds one PurchaseOrderShell and three
 * child models (items, documents, forms) whose filters read the order's ID each time they refresh.
 * Toolbar buttons are created hidden, and Changed() recomputes their visibility from the order's
 * ID, its unsaved edits, IsNew and the selected tab; most edits end by calling it. Save() stores
 * the order and then reloads all three child models. Leaving the page goes through a
 * confirm-changes prompt and then a check for forms whose Completed time is still unset.
 */
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using PRS.Avalonia.DigitalForms;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Clients;
using ObmeLor.Core;
using PRS.Avalonia.Components;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules;

public partial class PurchaseOrderViewModel : ModuleViewModel
{
    [ObservableProperty]
    private PurchaseOrderShell _purchaseOrder;

    [ObservableProperty]
    private PurchaseOrderItemModel _purchaseOrderItems;

    [ObservableProperty]
    private PurchaseOrderDocumentModel _documents;

    [ObservableProperty]
    private Func<Task> _takePhotoAction;

    [ObservableProperty]
    private Func<Task> _browseLibraryAction;

    /// <summary>
    /// Tab index read by Changed(): 1 shows the add-item button, 2 the image menu and 3 the
    /// add-form button, each only once the order has an ID.
    /// </summary>
    [ObservableProperty]
    private int _selectedTab;

    /// <summary>
    /// Keeps the Save button visible even with no pending edits, until Save() clears it.
    /// </summary>
    [ObservableProperty]
    private bool _isNew;

    public override string Title => "Purchase order";

    private AvaloniaMenuItem SaveButton;
    private AvaloniaMenuItem AddItemButton;
    private AvaloniaMenuItem ImageMenuButton;

    private AvaloniaMenuItem AddFormMenuButton;

    /// <summary>
    /// Set to true when an item is deleted from this page.
    /// </summary>
    [ObservableProperty]
    private bool _purchaseOrderItemsChanged;

    public SupplierShell SelectedSupplier { get; set; }

    [ObservableProperty]
    private PurchaseOrderFormModel _forms;
    [ObservableProperty]
    private DigitalFormModel _digitalForms;

    public PurchaseOrderViewModel() : base()
    {
        // All four buttons start hidden; Changed() decides when each one appears.
        SaveButton = new AvaloniaMenuItem(Images.save, Save)
        {
            IsVisible = false
        };
        AddItemButton = new AvaloniaMenuItem(Images.plus, AddPurchaseOrderItem)
        {
            IsVisible = false
        };
        // This button opens a two-entry menu instead of acting directly.
        ImageMenuButton = new AvaloniaMenuItem(Images.plus, () =>
        {
            var menu = new CoreMenu<IImage>();
            menu.AddItem("Take Photo", TakePhoto, null);
            menu.AddItem("Browse Library", BrowseLibrary, null);
            return menu;
        }, null)
        {
            IsVisible = false
        };
        AddFormMenuButton = new AvaloniaMenuItem(Images.plus, AddForm)
        {
            IsVisible = false
        };

        PrimaryMenu.Add(SaveButton);
        PrimaryMenu.Add(AddItemButton);
        PrimaryMenu.Add(ImageMenuButton);
        PrimaryMenu.Add(AddFormMenuButton);

        // The filter lambda runs at refresh time and reads PurchaseOrder.ID without a null check,
        // so PurchaseOrder must be assigned before items are refreshed.
        PurchaseOrderItems = new PurchaseOrderItemModel(DataAccess,
            () =>
                FilterBuilder.IsEqualTo(Filter<PurchaseOrderItem>.Where(x => x.PurchaseOrder.ID), PurchaseOrder.ID)
            );

        // Unlike the items and forms filters, this one falls back to CoreUtils.FullGuid when no
        // order is assigned yet.
        Documents = new PurchaseOrderDocumentModel(DataAccess,
            () =>
                FilterBuilder.IsEqualTo(Filter<PurchaseOrderDocument>.Where(x => x.Entity.ID), PurchaseOrder?.ID ?? CoreUtils.FullGuid)
            );

        Forms = new PurchaseOrderFormModel(DataAccess,
            () =>
                FilterBuilder.IsEqualTo(Filter<PurchaseOrderForm>.Where(x => x.Parent.ID), PurchaseOrder.ID)
        );
        
        DigitalForms = Repositories.DigitalForms();
    }


    public override bool OnBackButtonPressed()
    {
        // Returning false stops the default back behaviour; the async handler calls
        // Navigation.Back itself when leaving is allowed.
        _ = HandleBackButtonPressedAsync();
        return false;
    }

    private async Task HandleBackButtonPressedAsync()
    {
        // With pending edits the user is prompted. Without them, an order with an empty ID leaves
        // at once without saving, and a saved order must pass CheckForms, which also saves.
        if (PurchaseOrder.IsChanged())
            ConfirmChanges(PurchaseOrder.IsChanged(), result => _ = HandleConfirmChangesResultAsync(result));
        else
        {
            if (PurchaseOrder.ID == Guid.Empty)
                Navigation.Back();
            else if (await CheckForms())
                Navigation.Back();
        }
    }

    /// <summary>
    /// Returns true only when it navigated back: Cancel reverts the edits and leaves, Save leaves
    /// only if CheckForms succeeds, and KeepEditing stays on the page.
    /// </summary>
    private async Task<bool> HandleConfirmChangesResultAsync(ConfirmChangesResult result)
    {
        switch (result)
        {
            case ConfirmChangesResult.Cancel:
                PurchaseOrder.Cancel();
                break;
            case ConfirmChangesResult.Save:
                if (!await CheckForms())
                    return false;
                break;
            case ConfirmChangesResult.KeepEditing:
                return false;
        }
        Navigation.Back();
        return true;
    }

    private async Task<bool> CheckForms()
    {
        // Checks any forms which the user hasn't completed.
        await Save();

        // A form counts as open while Completed equals DateTime.MinValue. With 2 open forms the
        // message reads "You have not completed 2 forms"; with 1 it reads "1 form".
        int openFormsCount = Forms.Count(x => x.Completed == DateTime.MinValue);
        bool dialogResult = false;
        if (openFormsCount > 0)
        {
            // The dialog runs on the UI thread, and its result is captured into dialogResult for
            // the check below.
            await Dispatcher.UIThread.Invoke(async () =>
            {
                dialogResult = await MessageDialog.ShowOkCancel($"You have not completed {openFormsCount} form{(openFormsCount > 1 ? "s" : "")}");
            });
            // A true result from ShowOkCancel makes this return false, so the caller stays on the
            // page; any other result allows navigation.
            if (dialogResult)
                return false;
        }
        return true;
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        // The three reloads start together and are awaited as a group. The returned TimeSpan.Zero
        // is the value handed back to the base class.
        var tasks = new[]
        {
            Documents.RefreshAsync(true),
            PurchaseOrderItems.RefreshAsync(true),
            Forms.RefreshAsync(true)
        };
        await Task.WhenAll(tasks);
        return TimeSpan.Zero;
    }

    [RelayCommand]
    public async Task SelectSupplier()
    {
        var supplier = await SelectionViewModel.SelectSupplier(null);
        // A null result means nothing was chosen, and the order is left untouched.
        if (supplier == null)
            return;
        PurchaseOrder.SupplierName = supplier.Name;
        PurchaseOrder.SupplierID = supplier.ID;
        Changed();
    }

    [RelayCommand]
    public async Task SelectCategory()
    {
        var category = await SelectionViewModel.SelectPOCategory(null);
        if (category == null)
            return;
        PurchaseOrder.CategoryCode = category.Code;
        PurchaseOrder.CategoryID = category.ID;
        Changed();
    }

    private async Task<bool> Save()
    {
        // The save and the three reloads run inside the connection-error wrapper. The reloads run
        // one after another after the save, so the item and form filters read the saved order's
        // ID.
        await ConnectionErrorPopupViewModel.ConnectionErrorScreenIfFail(this,
            async () =>
            {
                await PurchaseOrder.SaveAsync("Saved on Mobile Device");
                await Documents.RefreshAsync(true);
                await PurchaseOrderItems.RefreshAsync(true);
                await Forms.RefreshAsync(true);
            });
        // IsNew is cleared and the buttons are recomputed once the wrapped call returns. The
        // method returns true on every path.
        IsNew = false;
        Changed();

        return true;
    }

    private void Changed()
    {
        // For example, a saved order with no edits on tab 2 shows only the image menu; a new order
        // with an empty ID shows only Save.
        bool visible = (PurchaseOrder.ID == Guid.Empty || PurchaseOrder.IsChanged() || IsNew);
        SaveButton.IsVisible = visible;
        AddItemButton.IsVisible = SelectedTab == 1 && PurchaseOrder.ID != Guid.Empty;
        ImageMenuButton.IsVisible = SelectedTab == 2 && PurchaseOrder.ID != Guid.Empty;
        AddFormMenuButton.IsVisible = SelectedTab == 3 && PurchaseOrder.ID != Guid.Empty;
    }

    private void OnPurchaseOrderItemChanged()
    {
        PurchaseOrderItemsChanged = true;
        Changed();
    }

    [RelayCommand]
    private void AddNote()
    {
        Navigation.Navigate<NotesPageViewModel>(model =>
        {
            model.Confirm = (note) =>
            {
                // Notes is replaced by a new array with the note appended.
                PurchaseOrder.Notes = PurchaseOrder.Notes.Append(note).ToArray();
                Changed();
            };
        });
    }

    [RelayCommand]
    private void Hold(PurchaseOrderItemShell item)
    {
        // Shows a delete confirmation. Only "Yes, Delete" removes the item, and both buttons close
        // the dialog.
        MessageDialogBuilder.Display(
            new MessageDialogViewModel().Message("Confirm Delete")
            .AddButton(new MessageDialogButton("Yes, Delete", (window, button) =>
            {
                DeletePurchaseOrderItem(item);
                window.Close(MessageDialogResult.OK);
            }))
            .AddButton(new MessageDialogButton("Cancel", (window, button) =>
            {
                window.Close(MessageDialogResult.OK);
            }))
        );
    }

    private void DeletePurchaseOrderItem(PurchaseOrderItemShell item)
    {
        // The item is removed from the local list and deleted through the client, then the
        // items-changed flag is set.
        PurchaseOrderItems.DeleteItem(item);
        Client.Delete(item.Entity, "Deleted Purchase Order Item");
        OnPurchaseOrderItemChanged();
    }

    [RelayCommand]
    private void Click(PurchaseOrderItemShell item)
    {
        Navigation.Navigate<PurchaseOrderItemViewModel>(x =>
        {
            x.Item = item;
            // The description is editable only when the item has no product code.
            x.DescriptionIsEditable = string.IsNullOrEmpty(item.ProductCode);
        });
    }

    private void AddPurchaseOrderItem()
    {
        // The new item is linked to this order and its supplier, and it takes the job number of
        // the first existing item when there is one.
        var item = PurchaseOrderItems.CreateItem();
        item.PurchaseOrderLinkID = PurchaseOrder.ID;
        item.SupplierID = PurchaseOrder.SupplierID;
        if (PurchaseOrderItems.Items.Any())
            item.JobNumber = PurchaseOrderItems.Items.First().JobNumber;

        Navigation.Navigate<PurchaseOrderItemViewModel>(x =>
        {
            x.Item = item;
            x.IsNew = true;
        });
    }

    private async Task<bool> TakePhoto()
    {
        await AddImage<MobileDocumentCameraSource, MobileDocumentCameraOptions, KanbanDocumentShell>(PhotoUtils.CreateCameraOptions());
        return true;
    }

    private async Task<bool> BrowseLibrary()
    {
        await AddImage<MobileDocumentPhotoLibrarySource, MobileDocumentPhotoLibraryOptions, KanbanDocumentShell>(PhotoUtils.CreatePhotoLibraryOptions());
        return true;
    }


    /// <summary>
    /// Works in two phases, each with its own try/catch: getting the picture, then storing it.
    /// Errors are logged and shown, and the method still returns true.
    /// </summary>
    private async Task<bool> AddImage<T, TOptions, TShell>(TOptions options)
        where T : MobileDocumentSource
        where TOptions : MobileImageOptions<T>
    {
        MobileDocument mobiledocument = null;
        try
        {
            mobiledocument = await MobileDocument.From(App.TopLevel, options);
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e, "");
            await MessageDialog.ShowError(e);
        }

        try
        {
            // Nothing is stored when getting the picture failed or returned no data.
            if (mobiledocument?.Data is { Length: > 0 })
            {
                var extension = System.IO.Path.GetExtension(mobiledocument.FileName);
                // The file is renamed to the current local time in yyyy-MM-dd HH:mm:ss form,
                // keeping the original extension; a ".jpg" source, for instance, stays ".jpg".
                mobiledocument.FileName = System.IO.Path.ChangeExtension(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), extension);
                // The Document record is saved first so that its ID can be written into the link
                // record below.
                var doc = new DocumentModel(DataAccess, () => Filter.None<Document>()).CreateItem();
                doc.FileName = mobiledocument.FileName;
                doc.Data = mobiledocument.Data!;
                doc.CRC = CoreUtils.CalculateCRC(mobiledocument.Data);
                doc.TimeStamp = DateTime.Now;
                doc.Save("Created on Mobile Device");

                // The link record ties the new document to this order and carries a 256 by 256
                // thumbnail.
                PurchaseOrderDocumentShell vm = Documents.CreateItem();
                vm.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(mobiledocument.Data, 256, 256);
                vm.DocumentID = doc.ID;
                vm.Entity.Entity.ID = PurchaseOrder.ID;
                vm.FileName = mobiledocument.FileName;
                vm.Save("Created On Mobile Device");
            }
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e, "");
            await MessageDialog.ShowError(e);
        }

        return true;
    }

    [RelayCommand]
    private void RemoveImage(PurchaseOrderDocumentShell image)
    {
        // The image is removed from the list and its link record is deleted through the client.
        Documents.DeleteItem(image);
        Client.Delete(image.Entity, "Deleted Purchase Order Item");
    }

    [RelayCommand]
    private void FormClicked(PurchaseOrderFormShell shell)
    {
        DigitalFormsHostViewModel<PurchaseOrderFormModel, PurchaseOrderFormShell, PurchaseOrder, PurchaseOrderLink, PurchaseOrderForm>
            .EditForm(Forms, shell, PurchaseOrder);
    }

    private async Task<bool> AddForm()
    {
        var form = await FormsList.SelectForm<PurchaseOrderForm, PurchaseOrder, PurchaseOrderLink>(DigitalForms);
        // A cancelled selection returns true without creating anything.
        if (form == null)
            return true;

        // A new form shell is filled from the chosen form's ID, code, description and description
        // expression, then opened in the form editor.
        var item = Forms.CreateItem();
        item.ParentID = PurchaseOrder.ID;
        item.FormID = form.ID;
        item.FormCode = form.Code;
        item.FormDescription = form.Description;
        item.FormDescriptionExpression = form.DescriptionExpression;

        DigitalFormsHostViewModel<PurchaseOrderFormModel, PurchaseOrderFormShell, PurchaseOrder, PurchaseOrderLink, PurchaseOrderForm>
            .EditForm(Forms, item, PurchaseOrder);
        return true;
    }

    partial void OnPurchaseOrderChanged(PurchaseOrderShell value)
    {
        // Each time a different order is assigned, the title and button visibility are refreshed.
        UpdateTitle("Purchase Order: " + PurchaseOrder.PONumber);
        Changed();
    }

    partial void OnSelectedTabChanged(int value)
    {
        // Switching tabs only changes which add button is visible.
        Changed();
    }
}
