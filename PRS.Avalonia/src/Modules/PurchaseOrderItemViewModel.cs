/*
 * Drives the editing screen for one purchase order item. Changed swaps the Save and menu toolbar
 * buttons after every property change on the bound item and after each edit made here. The menu
 * offers receiving only while ReceivedDate is DateTime.MinValue. Receiving may first take the user
 * through digital forms, then stamps the date, saves and navigates back. The product and job
 * pickers copy the chosen record's fields onto the item.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData.Binding;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Clients;
using ObmeLor.Core;
using PRS.Avalonia.Components;
using PRS.Avalonia.DigitalForms;

namespace PRS.Avalonia.Modules;

public partial class PurchaseOrderItemViewModel : ModuleViewModel
{

    /// <summary>
    /// Cleared once a product is chosen, because the description then comes from the product; set
    /// back to true when the product is cleared.
    /// </summary>
    [ObservableProperty] private bool _descriptionIsEditable = true;
    
    [ObservableProperty] private PurchaseOrderItemShell? _item;
    
    public override string Title => "Purchase Order Item";
    
    private AvaloniaMenuItem SaveButton;
    private AvaloniaMenuItem MenuButton;

    [ObservableProperty]
    private bool _isNew;

    public PurchaseOrderItemViewModel() : base()
    {
        
        SaveButton = new AvaloniaMenuItem(Images.save, Save) { IsVisible = true };
        
        // Builds the menu from the item's current ReceivedDate, where MinValue marks an item that
        // has not been received yet.
        MenuButton = new AvaloniaMenuItem(Images.lines, () =>
        {
            CoreMenu<IImage> contextMenu = new CoreMenu<IImage>();
            if (Item!.ReceivedDate == DateTime.MinValue)
            {
                contextMenu.AddItem("Receive Item", ReceiveItem);
            }
            else
            {
                contextMenu.AddItem("Already Received", () => Task.FromResult(true));
            }

            return contextMenu;
        });
        
        PrimaryMenu.Add(SaveButton);
        PrimaryMenu.Add(MenuButton);
    }

    /// <summary>
    /// Subscribing to the new item's property changes keeps the toolbar in step with edits made
    /// through bindings, and the direct call refreshes it for the swap itself.
    /// </summary>
    partial void OnItemChanged(PurchaseOrderItemShell? value)
    {
        if (value != null)
        {
            value.WhenAnyPropertyChanged().Subscribe(_ => Changed());
        }
        Changed();
    }

    /// <summary>
    /// Receiving ends with Save and Navigation.Back, so it leaves the screen. It returns false,
    /// without receiving, only when the product's digital form cannot be found.
    /// </summary>
    private async Task<bool> ReceiveItem()
    {
        var _ = Item.Qty;

        if (Item.ProductDigitalFormID != Guid.Empty)
        {
            // Works out how many forms to fill. EachItem with Qty 2.5 gives 3. FixedValue 5 with
            // the same Qty gives min(5, 3) = 3. ItemsPerForm 4 with Qty 10 gives 2.5, rounded up
            // to 3, and a value of 0 counts as 1. None still asks for one form.
            int nForms = Item.ProductPurchasingFormStrategy switch
            {
                ProductPurchasingFormStrategy.None => 1,
                ProductPurchasingFormStrategy.EachItem => (int)Math.Ceiling(Item.Qty),
                ProductPurchasingFormStrategy.FixedValue => Math.Min(Item.ProductPurchasingFormValue, (int)Math.Ceiling(Item.Qty)),
                ProductPurchasingFormStrategy.ItemsPerForm =>
                    (int)Math.Ceiling(Item.Qty / (Item.ProductPurchasingFormValue == 0
                        ? 1
                        : Item.ProductPurchasingFormValue)),
                _ => throw new InvalidEnumException<ProductPurchasingFormStrategy>(Item.ProductPurchasingFormStrategy)
            };

            if (nForms > 0)
            {
                // Loads the forms for the PurchaseOrderItem type fresh, then searches them for the
                // product's form by ID.
                DigitalFormModel forms = DigitalFormModel.CreateModel(DataAccess, nameof(PurchaseOrderItem));
                await forms.RefreshAsync(true);

                DigitalFormShell? form = forms.FirstOrDefault(x => x.ID == Item.ProductDigitalFormID);
                if (form == null)
                {
                    await MessageDialog.ShowMessage("Unable to find digital form; could not receive Purchase Order Item");
                    return false;
                }

                await MessageDialog.ShowMessage(
                    nForms == 1
                        ? $"You must fill in the following form to receive this item."
                        : $"You must fill in the following {nForms} forms to receive this item.");
                // The received date is stamped only after every form editor has closed.
                await FillForms(form, nForms);
            }
        }
        
        Item.ReceivedDate = System.DateTime.Now;
        Save();
        
        await MessageDialog.ShowMessage("Item received");
        Navigation.Back();

        return true;
    }
    
    /// <summary>
    /// Each pass adds one form record, copies the form's identity and description fields onto it
    /// and opens the editor. Awaiting the completion source, which the editor's close callback
    /// sets, presents the forms one after another.
    /// </summary>
    private async Task FillForms(DigitalFormShell form, int nForms)
    {
        var models = new PurchaseOrderItemFormModel(DataAccess, () => Filter.All<PurchaseOrderItemForm>(), null);
        
        
        for(int i = 0; i < nForms; i++)
        {
            var shell = models.AddItem();
            shell.FormID = form.ID;
            shell.FormCode = form.Code;
            shell.FormDescription = form.Description;
            shell.FormDescriptionExpression = form.DescriptionExpression;

            var tcs = new TaskCompletionSource();
            
            DigitalFormsHostViewModel<PurchaseOrderItemFormModel, PurchaseOrderItemFormShell, PurchaseOrderItem, PurchaseOrderItemLink, PurchaseOrderItemForm>.EditForm(models, shell, Item!, () =>
            {
                tcs.SetResult();
            });
            
            await tcs.Task;
        }
    }
    
    /// <summary>
    /// Cancel reverts the entity and leaves. Save persists the item through the connection error
    /// wrapper, commits it to the parent if the parent does not hold it yet, and then leaves. Any
    /// other result stays on the screen.
    /// </summary>
    public override bool OnBackButtonPressed()
    {
        return ConfirmChanges(Item!.IsChanged(), async (result) =>
        {
            switch (result)
            {
                case ConfirmChangesResult.Cancel:
                    Item!.Entity.CancelChanges();
                    Navigation.Back();
                    break;
                case ConfirmChangesResult.Save:
                    await ConnectionErrorPopupViewModel.ConnectionErrorScreenIfFail(this, async() =>
                        {
                            await Item!.SaveAsync("Saved On Mobile Device");
                        }, null
                    );
                    if (!Item.Parent.HasItem(Item))
                    {
                        Item.Parent.CommitItem(Item);   
                    }
                    Navigation.Back();
                    break;
            }
        });
    }

    /// <summary>
    /// Clearing IsNew means Changed shows the Save button again only once the item itself reports
    /// changes.
    /// </summary>
    public async Task<bool> Save()
    {
        await ConnectionErrorPopupViewModel.ConnectionErrorScreenIfFail(this, async() =>
            {
                await Item!.SaveAsync("Saved On Mobile Device");
            }, null
        );
        IsNew = false;
        Changed();
        return true;
    }

    public void Changed()
    {
        var changed = IsNew || Item.IsChanged();
        SaveButton.IsVisible = changed;
        MenuButton.IsVisible = !changed;
    }

    [RelayCommand]
    public async Task SelectProduct()
    {
        var product = await SelectionViewModel.SelectProduct(Item!.SupplierID, (model) =>
        {
            var button = new SelectionViewButton { Text = "No Product" };
            button.Command = new RelayCommand(() =>
            {
                model.Close();
            });
            model.Buttons.Add(button);
        });
        
        // With no product, every product-derived field is cleared and the description becomes free
        // text again.
        if (product == null)
        {
            Item!.ProductCode = "";
            Item!.ProductID = Guid.Empty;
            Item.Description = "";
            DescriptionIsEditable = true;
            Item.ImageID = Guid.Empty;
            Changed();
            return;
        }

        Item!.ProductCode = product.Code;
        Item.Description = product.Name;
        Item.ProductID = product.ID;
        // Caches the product's image in the parent's Images dictionary under its ImageID before
        // the item points at it.
        Item.Parent.Images[product.ImageID] = product.Image;
        Item.ImageID = product.ImageID;

        // Looks up this supplier's own code for the product, fetching only the SupplierCode
        // column; if no supplier record matches, the code is set to empty.
        var secondaryResults = await Client.QueryAsync<SupplierProduct>(
            Filter<SupplierProduct>.Where(x => 
                x.Supplier.ID)
                .IsEqualTo(Item.SupplierID)
                .And(x => x.Product.ID)
                .IsEqualTo(product.ID),
            Columns.None<SupplierProduct>().Add(x => x.SupplierCode)
        );
        var secondary = secondaryResults.ToObjects<SupplierProduct>().FirstOrDefault();
        Item.SupplierCode = secondary != null ? secondary.SupplierCode : string.Empty;
        DescriptionIsEditable = false;
        Changed();
    }
    
    [RelayCommand]
    public async Task SelectJob()
    {
        JobShell? job = await SelectionViewModel.SelectJob((model) =>
        {
            model.Buttons.Add(new SelectionViewButton { Text = "No Job", Command = new RelayCommand(() =>
            {
                model.Close();
            })});
        });
        
        // Choosing "No Job" clears both the job number and JobID.
        if (job == null)
        {
            Item!.JobNumber = "";
            Item!.JobID = Guid.Empty;
            Changed();
            return;
        }
        
        Item!.JobNumber = job.JobNumber;
        Item!.JobID = job.ID;
        Changed();
    }
    
    
}
