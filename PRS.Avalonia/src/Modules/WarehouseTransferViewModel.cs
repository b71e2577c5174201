/*
 * Drives a screen that moves stock from one location to another and records the move as a transfer
 * batch. Two holding models list the stock at the chosen source and destination locations, each
 * filtered by that location's ID when it loads. A transaction from the edit screen goes into
 * Transactions, which makes sure each side has a holding shell. It is then applied to those shells
 * by changing their Available quantity and allocations in memory, and whenever a holding model
 * raises Changed, every transaction is applied again. Saving writes the batch first, processes the
 * transactions against its ID, then stores each photo as a document linked to the batch.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;
using Mapsui.Utilities;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class WarehouseTransferViewModel : ModuleViewModel
{
    public override string Title => "Transfer Stock";
    
    /// <summary>
    /// Each holdings model reads its location's ID through its filter lambda, so it lists whichever
    /// location is current when it refreshes.
    /// </summary>
    [ObservableProperty] private StockLocationShell _sourceLocation;
    [ObservableProperty] private StockHoldingModel _sourceHoldings;
    
    [ObservableProperty] private StockLocationShell _destinationLocation;
    [ObservableProperty] private StockHoldingModel _destinationHoldings;

    /// <summary>
    /// Photos taken or picked on the images tab; each becomes a Document plus a batch attachment
    /// only when the batch is saved.
    /// </summary>
    [ObservableProperty] private ObservableRangeCollection<StockTransactionImage> _documents;
    
    /// <summary>
    /// Transfers entered in this session; nothing is written for them until SaveBatch calls
    /// ProcessTransactions with the saved batch ID.
    /// </summary>
    public StockTransactions Transactions { get; set; }

    /// <summary>
    /// Hidden at first and shown only while tab 1 is selected (see OnTabIndexChanged).
    /// </summary>
    private AvaloniaMenuItem ImageMenuButton;
    
    /// <summary>
    /// Hidden at first and shown only while tab 2 is selected.
    /// </summary>
    private AvaloniaMenuItem SaveBatchButton;

    [ObservableProperty] public string? _notes;
    
    /// <summary>
    /// Set at the start of SaveBatch and not cleared there, so a second tap while saving returns at
    /// once.
    /// </summary>
    private bool savingBatch = false;
    
    /// <summary>
    /// Becomes true only when the edit screen hands back a transaction; OnBackButtonPressed passes
    /// it to ConfirmChanges.
    /// </summary>
    private bool batchChanged;

    /// <summary>
    /// Filtered to nothing, so it loads no existing batches and serves only to create the one batch
    /// this screen saves.
    /// </summary>
    public StockMovementBatchModel batchModel;
    public StockMovementBatchShell batch;
    
    public WarehouseTransferViewModel()
    {
        Transactions = new();
        // Any change to the list makes sure each transaction's source and target have a holding
        // shell in the matching model.
        Transactions.CollectionChanged += (sender, args) =>
        {
            CheckTransactions(StockTransactionView.Source);
            CheckTransactions(StockTransactionView.Target);
        };
        
        SourceLocation = new StockLocationShell();
        DestinationLocation = new StockLocationShell();

        SourceHoldings = new StockHoldingModel(
            DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<StockHolding>.Where(x => x.Location.ID), SourceLocation.ID),
            null
        );
        // When the source model reports a change, missing holdings are recreated, each
        // transaction's source allocations are refetched from its parent model, and every
        // transaction is applied again to the source shells.
        SourceHoldings.Changed += (o, e) =>
        {
            CheckTransactions(StockTransactionView.Source);
            CheckTransactions(StockTransactionView.Target);
            foreach (var transaction in Transactions)
            {
                transaction.Source.Allocations = transaction.Source.Parent.GetAllocations(transaction.Source);
            }

            foreach (var transaction in Transactions)
            {
                UpdateShells(transaction, StockTransactionView.Source);
            }
        };

        DestinationHoldings = new StockHoldingModel(
            DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<StockHolding>.Where(x => x.Location.ID), DestinationLocation.ID),
            null
        );
        // Same steps as the source handler, but refetching each transaction's target allocations
        // and applying to the destination shells.
        DestinationHoldings.Changed += (o, e) =>
        {
            CheckTransactions(StockTransactionView.Source);
            CheckTransactions(StockTransactionView.Target);
            foreach (var transaction in Transactions)
            {
                transaction.Target.Allocations = transaction.Target.Parent.GetAllocations(transaction.Target);
            }
            foreach (var transaction in Transactions)
            {
                UpdateShells(transaction, StockTransactionView.Target);
            }
        };

        Documents = new();
        
        // Opens a two-item menu for adding a photo from the camera or the library.
        ImageMenuButton = new AvaloniaMenuItem(Images.plus, () =>
        {
            var menu = new CoreMenu<IImage>();

            menu.AddItem("Take Photo", TakePhoto);
            menu.AddItem("Browse Library", BrowseLibrary);
            return menu;
        })
        {
            IsVisible = false
        };
            
        PrimaryMenu.Add(ImageMenuButton);
        
        batchModel = new StockMovementBatchModel(
            DataAccess,
            () => new Filter<StockMovementBatch>().None(),
            null
        );

        // Created up front but only saved in SaveBatch, which fills in its type, employee, notes
        // and timestamp.
        batch = batchModel.CreateItem();
        
        SaveBatchButton = new AvaloniaMenuItem(Images.tick, SaveBatch)
        {
            IsVisible = false
        };

        PrimaryMenu.Add(SaveBatchButton);
    }

    public override bool OnBackButtonPressed()
    {
        // Cancel keeps the screen open; Save leaves through SaveBatch, which navigates back
        // itself; any other answer leaves without saving.
        return ConfirmChanges(batchChanged, result =>
        {
            switch (result)
            {
                case ConfirmChangesResult.Cancel:
                    return;
                case ConfirmChangesResult.Save:
                    SaveBatch();
                    break;
                default:
                    Navigation.Back();
                    break;
            }
        });
    }

    [RelayCommand]
    private async Task SelectSourceLocation()
    {
        // The destination's ID is passed in; a null result means nothing was chosen, and the
        // current source and its holdings stay as they are.
        var location = await SelectionViewModel.SelectLocation(DestinationLocation.ID);
        
        if (location == null)
        {
            return;
        }
        
        SourceLocation = location;
        
        // The new filter reads SourceLocation.ID, and Refresh reloads the list for the newly
        // chosen location.
        SourceHoldings.Filter = () => FilterBuilder.IsEqualTo(Filter<StockHolding>.Where(x => x.Location.ID), SourceLocation.ID);
        SourceHoldings.Refresh();
    }

    [RelayCommand]
    private async Task SelectDestinationLocation()
    {
        var sw = new Stopwatch();
        // As for the source, the other side's ID is passed and a null result changes nothing.
        var location = await SelectionViewModel.SelectLocation(SourceLocation.ID);
        sw.Stop();
        if (location == null)
        {
            return;
        }

        DestinationLocation = location;
        
        DestinationHoldings.Filter = () => FilterBuilder.IsEqualTo(Filter<StockHolding>.Where(x => x.Location.ID), DestinationLocation.ID);
        DestinationHoldings.Refresh();
    }

    [RelayCommand]
    private void SelectHolding(StockHoldingShell holding)
    {
        // A transfer needs both ends, so the editor opens only once both locations have a
        // non-empty ID.
        if (DestinationLocation.ID == Guid.Empty || SourceLocation.ID == Guid.Empty)
        {
            MessageDialog.ShowMessage("Please select another location");
            return;
        }
        // Only holdings from the source list open the editor; a tap on a destination holding does
        // nothing.
        if (SourceHoldings.HasItem(holding))
        {
            Navigation.Navigate<WarehouseTransferEditViewModel>(model =>
            {
                // Allocations are fetched the first time a holding is edited and kept on the shell
                // after that.
                if (holding.Allocations == null)
                {
                    holding.Allocations = holding.Parent.GetAllocations(holding);
                }

                model.HoldingShell = holding;
                model.JobID = holding.JobID;
                model.JobName = holding.JobName;
                model.JobNumber = holding.JobNumber;
                model.StyleID = holding.StyleID;
                model.StyleCode = holding.StyleCode;
                model.StyleDescription = holding.StyleDescription;
                model.SourceLocation = SourceLocation;
                model.TargetLocation = DestinationLocation;
                model.CreateTransaction(Transactions);
                // Adding to Transactions first raises CollectionChanged, which creates any missing
                // holding on either side, so the two UpdateShells calls then find a shell to apply
                // the transfer to.
                model.AddTransaction = (transaction => {
                    Transactions.Add(transaction);
                    UpdateShells(transaction, StockTransactionView.Source);
                    UpdateShells(transaction, StockTransactionView.Target);
                    batchChanged = true;
                });
            });
        }
    }
    /// <summary>
    /// Copies the allocation's fields into a new object, so quantity changes made to a holding's
    /// copy leave the transaction's own allocation untouched.
    /// </summary>
    private StockTransactionAllocation CopyAlloc(StockTransactionAllocation allocation)
    {
        return new StockTransactionAllocation()
        {
            JobID       = allocation.JobID,
            Description = allocation.Description,
            Quantity    = allocation.Quantity,
            ID          = allocation.ID,
            Maximum     = allocation.Maximum
        };
    }

    /// <summary>
    /// Applies a transaction to every holding in the model chosen by view. Each holding is tried
    /// against both the source and the target side, and CreateShellTransaction ignores a holding
    /// that matches neither.
    /// </summary>
    private void UpdateShells(StockTransaction transaction, StockTransactionView view)
    {
        foreach (var holding in (view == StockTransactionView.Source ? SourceHoldings : DestinationHoldings).Items)
        {
            CreateShellTransaction(transaction, holding, StockTransactionView.Source);
            CreateShellTransaction(transaction, holding, StockTransactionView.Target);
        }
    }

    private void CreateShellTransaction(StockTransaction transaction, StockHoldingShell holding, StockTransactionView view)
    {
        var transholding = view == StockTransactionView.Source ? transaction.Source : transaction.Target;
        // A holding takes part only if it matches this side on product, unit size, location, style
        // and job and has not yet recorded this TransactionID; that last check keeps one
        // transaction from being applied twice to the same shell.
        if (holding.ProductID        == transholding.ProductID &&
            string.Equals(holding.DimensionsUnitSize, transholding.DimensionsUnitSize)   &&
            holding.LocationID       == transholding.LocationID &&
            holding.StyleID          == transholding.StyleID    &&
            holding.JobID            == transholding.JobID &&
            holding.Transactions.All(x => x.TransactionID != transaction.TransactionID)
           )
        {
            // The holding's copy is an Issue when it sits at the source location with the source
            // job and style, otherwise a Receive.
            var newTransaction = new StockTransaction(holding.LocationID == transaction.Source.LocationID && holding.JobID == transaction.Source.JobID && holding.StyleID == transaction.Source.StyleID ? StockTransactionType.Issue : StockTransactionType.Receive, transaction.Source, transaction.Target);
            newTransaction.Allocations = transaction.Allocations;
            if (holding.Allocations == null)
            {
                holding.Allocations = holding.Parent.GetAllocations(holding);
            }
            //all allocations associated to this holding
            var holdingAlloc = new List<StockTransactionAllocation>();
            // The list is new but holds the holding's own allocation objects, so the quantity
            // changes below act on them directly.
            holdingAlloc.AddRange(holding.Allocations);

            // For a moved allocation whose ID the holding already has, its quantity drops at the
            // source location and rises elsewhere: an allocation of 5 with 3 moved shows 2 at the
            // source and 8 at a target that also had 5.
            foreach (var allocation in transaction.Allocations)
            {
                // found stays true only when no allocation in the holding has this ID.
                var found = true;
                foreach (var avail in holdingAlloc)
                {
                    if (allocation.ID == avail.ID)
                    {
                        if (holding.LocationID == transaction.Source.LocationID)
                        {
                            avail.Quantity -= allocation.Quantity;
                        }
                        else
                        {
                            avail.Quantity += allocation.Quantity;
                        }

                        found = false;
                    }

                }
                // An allocation the holding does not have yet is added as a copy. The copy starts
                // from the moved quantity. At the source it is taken off, so 4 becomes 0, and at
                // the target it stays 4.
                if (found)
                {
                    var copy = CopyAlloc(allocation);
                    if (holding.LocationID == transaction.Source.LocationID)
                    {
                        copy.Quantity -= allocation.Quantity;
                    }
                    holdingAlloc.Add(copy);
                }
            }
            holding.Allocations = holdingAlloc.ToArray();
            // The copy keeps the original TransactionID, which is what the All() check above
            // compares, so a later call skips this holding.
            newTransaction.TransactionID = transaction.TransactionID;
            holding.Transactions.Add(newTransaction);
            // Available moves like the allocations: with 10 available and 4 moved the source shell
            // shows 6, and a target shell holding 2 shows 6.
            if (holding.LocationID == transaction.Source.LocationID)
            {
                holding.Available -= transaction.Quantity;
            }
            else
            {
                holding.Available += transaction.Quantity;
            }
        }
    }

    /// <summary>
    /// Makes sure every transaction has a holding shell for the chosen side. The side's location ID
    /// picks SourceHoldings or DestinationHoldings, and a transaction whose location is neither
    /// current location is skipped.
    /// </summary>
    private void CheckTransactions(StockTransactionView view)
    {
        foreach (var transaction in Transactions)
        {
            StockLocationShell? location;
            StockHoldingModel? holdings;
            if (view == StockTransactionView.Source)
            {
                location = transaction.Source.LocationID == SourceLocation.ID
                               ? SourceLocation
                               : transaction.Source.LocationID == DestinationLocation.ID
                                   ? DestinationLocation
                                   : null;
                holdings = transaction.Source.LocationID == SourceLocation.ID
                                 ? SourceHoldings
                                 : transaction.Source.LocationID == DestinationLocation.ID
                                     ? DestinationHoldings
                                     : null;
            }
            else
            {
                location = transaction.Target.LocationID == SourceLocation.ID
                               ? SourceLocation
                               : transaction.Target.LocationID == DestinationLocation.ID
                                   ? DestinationLocation
                                   : null;
                holdings = transaction.Target.LocationID == SourceLocation.ID
                                 ? SourceHoldings
                                 : transaction.Target.LocationID == DestinationLocation.ID
                                     ? DestinationHoldings
                                     : null;
            }
            
            if (holdings == null || location == null)
                continue;

            var transholding = view == StockTransactionView.Source
                                   ? transaction.Source
                                   : transaction.Target;
            
            // If no holding matches the product, unit size, location, style and job, a new one is
            // built from the transaction's product and dimension fields and the side's location,
            // style, job, image and cost, then committed to the model.
            if (!holdings.Any(x => x.ProductID == transaction.ProductID 
                                   && string.Equals(x.DimensionsUnitSize, transaction.DimensionsUnitSize) 
                                   && x.LocationID == transholding.LocationID
                                   && x.StyleID == transholding.StyleID
                                   && x.JobID == transholding.JobID)      
               )
            {
                var newHolding = holdings.CreateItem();
                newHolding.ProductID = transaction.ProductID;
                newHolding.ProductCode = transaction.ProductCode;
                newHolding.ProductName = transholding.ProductName;
                newHolding.DimensionsUnitID = transaction.DimensionsUnitID;
                newHolding.DimensionsQuantity = transaction.DimensionsQuantity;
                newHolding.DimensionsLength = transaction.DimensionsLength;
                newHolding.DimensionsWidth = transaction.DimensionsWidth;
                newHolding.DimensionsHeight = transaction.DimensionsHeight;
                newHolding.DimensionsWeight = transaction.DimensionsWeight;
                newHolding.DimensionsUnitSize = transaction.DimensionsUnitSize;
                newHolding.DimensionsValue = transaction.DimensionsValue;
                newHolding.LocationID = transholding.LocationID;
                newHolding.LocationCode = transholding.LocationCode;
                newHolding.LocationDescription = transholding.LocationDescription;
                newHolding.StyleID = transholding.StyleID;
                newHolding.StyleCode = transholding.StyleCode;
                newHolding.StyleDescription = transholding.StyleDescription;
                newHolding.JobID = transholding.JobID;
                newHolding.JobNumber = transholding.JobNumber;
                newHolding.JobName = transholding.JobName;
                newHolding.ImageID = transholding.ImageID;
                newHolding.AverageCost = transholding.AverageCost;
                holdings.CommitItem(newHolding);
            }
        }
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
    /// Loads a photo from the given source and adds it to Documents with a 256 by 256 thumbnail. A
    /// failure while loading is logged and shown and leaves photo null, so the second block adds
    /// nothing; a photo with empty data is ignored too.
    /// </summary>
    private async Task<bool> AddImage<T, TOptions, TShell>(TOptions options)
        where T : MobileDocumentSource
        where TOptions: MobileImageOptions<T>
    {
        MobileDocument? photo = null;
        try
        {
            photo = await MobileDocument.From<T>(App.TopLevel, options);
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e);
            await MessageDialog.ShowError(e);
        }

        try
        {
            if (photo?.Data != null && photo.Data.Length > 0)
            {
                var extension = Path.GetExtension(photo.FileName);
                // The picked file's name is replaced by the current local time in yyyy-MM-dd
                // HH:mm:ss form, keeping only its extension.
                photo.FileName = Path.ChangeExtension(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), extension);
                    
                var document = new StockTransactionImage(photo, PlatformTools.ImageTools.CreateThumbnail(photo.Data, 256, 256));
                    
                Documents.Add(document);
            }
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e);
            await MessageDialog.ShowError(e);
        }
        return true;
    }

    [RelayCommand]
    private void RemoveImage(StockTransactionImage image)
    {
        Documents.Remove(image);
    }

    [RelayCommand]
    private void DeleteTransaction(StockTransaction transaction)
    {
        // Removing the transaction does not undo the Available and allocation changes it made to
        // the shells, so both holding lists are reloaded.
        Transactions.Remove(transaction);
        SourceHoldings.Refresh();
        DestinationHoldings.Refresh();
    }
    
    /// <summary>
    /// The batch must be saved first so its ID exists for ProcessTransactions and for each
    /// attachment.
    /// </summary>
    private void SaveBatch()
    {
        if (savingBatch)
        {
            return;
        }

        savingBatch = true;
        
        batch.Type = StockMovementBatchType.Transfer;
        batch.EmployeeID = Repositories.Me.ID;
        batch.Notes = Notes;
        batch.Timestamp = DateTime.Now;
            
        batch.Save("Created On Mobile Device");
        Transactions.ProcessTransactions(batch.ID);
        
        // Both models are filtered to nothing and used only to create new records.
        var attachmentModel = new StockMovementBatchDocumentModel(DataAccess, () => new Filter<StockMovementBatchDocument>().None(), null);
        var documentsModel = new DocumentModel(DataAccess, () => new Filter<Document>().None(), () => DefaultCacheFileName<DocumentShell>());

        
        foreach (var document in Documents)
        {
            // Each photo is saved as a Document first, so its ID can go on the attachment that
            // links it and its thumbnail to the batch.
            var newDoc = documentsModel.AddItem();
            newDoc.Data = document.Document.Data;
            newDoc.FileName = document.Document.FileName;
            // The CRC is computed from the same image bytes that are stored.
            newDoc.CRC = CoreUtils.CalculateCRC(document.Document.Data);
            newDoc.TimeStamp = DateTime.Now;
            newDoc.Save("Created on Mobile Device");

            var attachment = attachmentModel.AddItem();
            attachment.BatchID = batch.ID;
            attachment.DocumentID = newDoc.ID;
            attachment.Thumbnail = document.Thumbnail;
            attachment.Save("Created On Mobile Device");
            
        }
        // Leaving here is why the Save branch of OnBackButtonPressed does not navigate back
        // itself.
        Navigation.Back();
    }
    
    [ObservableProperty]
    private int _tabIndex;

    /// <summary>
    /// Tab 1 shows only the photo button, tab 2 only the save button, and any other tab hides both.
    /// </summary>
    partial void OnTabIndexChanged(int value)
    {
        ImageMenuButton.IsVisible = value == 1;
        SaveBatchButton.IsVisible = value == 2;
    }
}
