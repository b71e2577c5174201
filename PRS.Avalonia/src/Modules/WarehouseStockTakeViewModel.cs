/*
 * Runs a stocktake screen for one stock location. Assigning a location reloads its holdings and
 * areas, plus the stocktake batch, movements and documents found through the location's
 * StocktakeId, and adds zero-balance placeholder holdings. Adding or selecting a holding opens an
 * edit screen that shares this movement model, creates the batch only when first needed, and
 * refreshes holdings after a save. Photos and notes attach to that batch. Closing needs every
 * holding matched by a movement, at least one document and non-empty notes, and then clears the
 * location's link. The page index decides which of the three menu buttons shows.
 */
using System;

using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Media;
using Avalonia.Platform.Storage;

using Selnoto.Classes;

using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;

using ObmeLor.Clients;

using ObmeLor.Core;

using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class WarehouseStockTakeViewModel : ModuleViewModel
{
    /// <summary>
    /// Menu buttons whose visibility OnPageChanged switches: only the add button starts visible,
    /// and the other two stay hidden until the page changes.
    /// </summary>
    private AvaloniaMenuItem _add;
    private AvaloniaMenuItem _photo;
    private AvaloniaMenuItem _close;

    /// <summary>
    /// Empty until a location is assigned.
    /// </summary>
    public override string Title => Location?.Description ?? "";

    [ObservableProperty]
    private StockMovementBatchModel _batches;

    [ObservableProperty]
    private StockMovementBatchShell _batch;

    [ObservableProperty]
    private StockMovementModel _movements;

    [ObservableProperty]
    private StockMovementBatchDocumentModel _documents;

    [ObservableProperty]
    private StockAreaModel _areas;

    [ObservableProperty]
    private StockAreaShell? _selectedArea;

    [ObservableProperty]
    private ProductLookupModel _products;

    [ObservableProperty]
    private ProductDimensionUnitModel _units;
    /// <summary>
    /// Set while OnLocationChanged assigns SelectedArea itself, so loading a location does not save
    /// it again as an area move.
    /// </summary>
    private bool bDisableAreaChangedSave = false;

    [ObservableProperty]
    private StockLocationShell? _location;

    [ObservableProperty] 
    private StockHoldingModel _holdings;

    [ObservableProperty]
    private int _page;

    public WarehouseStockTakeViewModel()
    {
        // Each model takes its filter as a lambda, so the filter reads the current Location each
        // time the model refreshes, not the value at construction.
        Products = new ProductLookupModel(DataAccess,
            () => Filter<Product>.Where(x => x.Expired).IsEqualTo(DateTime.MinValue),
            () => this.DefaultCacheFileName<ProductShell>());

        Units = new ProductDimensionUnitModel(DataAccess,
            () => new Filter<ProductDimensionUnit>().All(),
            () => this.DefaultCacheFileName<ProductDimensionUnitShell>());

        // The batch, movement and document filters match nothing when there is no location or no
        // linked stocktake (StocktakeId empty). Otherwise they narrow to that one batch.
        Batches = new StockMovementBatchModel(DataAccess,
            () => Location is null || Location.StocktakeId == Guid.Empty
                ? new Filter<StockMovementBatch>().None()
                : Filter<StockMovementBatch>.Where(x => x.ID).IsEqualTo(Location.StocktakeId),
            null);

        Movements = new StockMovementModel(DataAccess,
            () => Location is null || Location.StocktakeId == Guid.Empty
                ? new Filter<StockMovement>().None()
                : Filter<StockMovement>.Where(x => x.Batch.ID).IsEqualTo(Location.StocktakeId),
            null);

        Documents = new StockMovementBatchDocumentModel(DataAccess,
            () => Location is null || Location.StocktakeId == Guid.Empty
                ? new Filter<StockMovementBatchDocument>().None()
                : Filter<StockMovementBatchDocument>.Where(x => x.Entity.ID).IsEqualTo(Location.StocktakeId),
            null);

        Areas = new StockAreaModel(DataAccess,
            () => new Filter<StockArea>().All(),
            null);

        // Holdings are filtered by location only, whether or not a stocktake is linked.
        Holdings = new StockHoldingModel(DataAccess,
            () => Location is null
                ? new Filter<StockHolding>().None()
                : Filter<StockHolding>.Where(x => x.Location.ID).IsEqualTo(Location.ID),
            null);

        // Add handles page 0, photo handles page 1 and close handles page 2 (see OnPageChanged).
        _add = new AvaloniaMenuItem(Images.plus, AddHolding);
        PrimaryMenu.Add(_add);

        _photo = new AvaloniaMenuItem(Images.camera, CameraMenu, null) { IsVisible = false };
        PrimaryMenu.Add(_photo);

        _close = new AvaloniaMenuItem(Images.tick, CloseStockTake) { IsVisible = false };
        PrimaryMenu.Add(_close);
    }

    /// <summary>
    /// Opens an existing holding for editing. NewHolding is false, and the edit screen gets the
    /// shared Movements model plus GetBatch, so a batch is created only if the user saves a count.
    /// </summary>
    [RelayCommand]
    private void SelectHolding(StockHoldingShell holding)
    {
        Navigation.Navigate<WarehouseStockTakeEditViewModel>(model =>
        {
            model.Movements = Movements;
            model.Holding = holding;
            model.GetBatch = async () => await GetBatch();
            model.NewHolding = false;
            model.OnSave = async () =>
            {
                await RefreshHoldingsIncludingDeletedItems();
            };
        });        
    }

    /// <summary>
    /// Returns false at each early exit (no location, no product picked, or the product not found
    /// by ID). It returns true once it navigates to the edit screen with a new, prefilled holding.
    /// </summary>
    private async Task<bool> AddHolding()
    {
        if (Location is null)
            return false;

        var productModel = await SelectionViewModel.ExecutePopup<ProductLookupShell>(
            x => x.Columns
                .BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<ProductLookupShell>()
                {
                    Column = x => x.Code,
                    Width = global::Avalonia.Controls.GridLength.Auto
                })
                .Add(new AvaloniaDataGridTextColumn<ProductLookupShell>()
                {
                    Column = x => x.Name,
                    Width = global::Avalonia.Controls.GridLength.Star
                }).EndUpdate(),
            args =>
            {
                Products.Refresh(args.Force);
                return Products;
            }, true);

        // The popup can return null or an empty selection, and only the first selected row is
        // used.
        var productLookup = productModel?.FirstOrDefault();
        if (productLookup is null)
            return false;
        
        // The chosen lookup row is loaded again by ID as a full product so its default style,
        // image and dimensions can be copied into the holding.
        var productItemModel = new ProductModel(DataAccess, 
            () => Filter<Product>.Where(x => x.ID).IsEqualTo(productLookup.ID), null);
        using (WithProgressVisible())
        {
            await productItemModel.RefreshAsync(true);
        }
        
        var product = productItemModel.Items.FirstOrDefault();
        if (product is null)
            return false;

        var holding = Holdings.CreateItem();
        holding.ProductID = product.ID;
        holding.ProductCode = product.Code;
        holding.ProductName = product.Name;
        // The product image is stored in the holdings' image map under its ImageID so the new
        // holding can show it before any save.
        Holdings.Images[product.ImageID] = product.Image;
        holding.ImageID = product.ImageID;
        holding.LocationID = Location.ID;
        holding.StyleID = product.DefaultStyleID;
        holding.StyleCode = product.DefaultStyleCode;
        holding.StyleDescription = product.DefaultStyleDescription;

        holding.DimensionsUnitID = product.DimensionsUnitID;
        // Units are force-refreshed to find the product's unit. An unknown unit leaves the formula
        // and format empty and all the Has flags false.
        await Units.RefreshAsync(true);
        var unit = Units.Items.FirstOrDefault(x => x.ID == product.DimensionsUnitID);
        holding.DimensionsUnitFormula = unit?.Formula ?? "";
        holding.DimensionsUnitFormat = unit?.Format ?? "";
        holding.DimensionsHasLength = unit?.HasLength ?? false;
        holding.DimensionsHasWidth = unit?.HasWidth ?? false;
        holding.DimensionsHasHeight = unit?.HasHeight ?? false;
        holding.DimensionsHasQuantity = unit?.HasQuantity ?? false;
        holding.DimensionsHasWeight = unit?.HasWeight ?? false;
        holding.DimensionsLength = product.DimensionsLength;
        holding.DimensionsWidth = product.DimensionsWidth;
        holding.DimensionsHeight = product.DimensionsHeight;
        holding.DimensionsWeight = product.DimensionsWeight;
        holding.DimensionsQuantity = product.DimensionsQuantity;

        Navigation.Navigate<WarehouseStockTakeEditViewModel>(model =>
        {
            model.Movements = Movements;
            model.Holding = holding;
            model.GetBatch = async () => await GetBatch();
            model.NewHolding = true;
            model.OnSave = async () =>
            {
                await RefreshHoldingsIncludingDeletedItems();
            };
        });
        return true;
    }

    /// <summary>
    /// Creates the stocktake batch lazily on first use and saves it before storing it, so it has an
    /// ID for the link. Then it makes sure the location points at it. Example: the first photo on a
    /// location with no stocktake creates the batch and saves the location. Later calls find both
    /// in place and skip both saves.
    /// </summary>
    private async Task<StockMovementBatchShell?> GetBatch()
    {
        if (Batch is null)
        {
            var newbatch = Batches.CreateItem();
            newbatch.Type = StockMovementBatchType.StockTake;
            newbatch.EmployeeID = Repositories.Me.ID;
            newbatch.Timestamp = DateTime.Now;
            newbatch.Notes = $"Stocktake started at {DateTime.Now:dd MMM yy hh:mm}";
            await newbatch.SaveAsync("Created on Mobile Device");
            Batch = newbatch;
        }

        // Batch is non-null here. The location is saved only when its link differs, which avoids a
        // redundant save on every call.
        if (Location is not null && Location.StocktakeId != Batch.ID)
        {
            Location.StocktakeId = Batch.ID;
            await Location.Parent.SaveAsync("Set Current Stocktake Link");
        }

        return Batch;
    }

    /// <summary>
    /// Order matters: check completeness, confirm, record completion on the batch, then clear the
    /// location link and stamp LastStocktake. Clearing StocktakeId makes the batch-scoped filters
    /// match nothing for this location afterwards.
    /// </summary>
    private async Task<bool> CloseStockTake()
    {
        if (Batch is null || Location is null)
            return false;
        
        if (!CanCloseStockTake())
        {
            await MessageDialog.ShowMessage("There are still some outstanding holdings that haven't been checked. Please check the stock levels of every item before closing the stocktake.");
            return false;
        }

        if (await MessageDialog.ShowYesCancel($"Close this Stocktake?") is false)
            return false;            
        
        // The completion line is appended to the existing notes. Batches.SaveAsync is what
        // persists the change.
        Batch.Notes += $"\nStocktake completed at {DateTime.Now:dd MMM yy hh:mm}";
        await Batches.SaveAsync("Completed Stocktake");
        
        Location.StocktakeId = Guid.Empty;
        Location.LastStocktake = DateTime.Today;
        await Location.Parent.SaveAsync("Completed Stocktake");
        
        Navigation.Back();
        
        return true;
    }
    
    /// <summary>
    /// A holding counts as checked when some movement matches it on location, product, style, unit
    /// and unit size. For example, with two holdings and a movement for only one of them, the
    /// result is false. All returns true when there are no holdings, so the result then depends
    /// only on documents and notes.
    /// </summary>
    private bool CanCloseStockTake()
    {
        var allChecked = Holdings
            .All(h => Movements.Any(m =>
                m.LocationID == h.LocationID && 
                m.ProductID == h.ProductID && 
                m.StyleID == h.StyleID && 
                m.DimensionsUnitID == h.DimensionsUnitID && 
                m.DimensionsUnitSize == h.DimensionsUnitSize));

        var hasDocuments = Documents.Any();
        var hasNotes = !string.IsNullOrWhiteSpace(Batch?.Notes);
        return allChecked && hasDocuments & hasNotes;
    }

    /// <summary>
    /// Gives the photo button a submenu with two sources, both routed through AddImage.
    /// </summary>
    private CoreMenu<IImage> CameraMenu()
    {
        CoreMenu<IImage> menu = new CoreMenu<IImage>();
        menu.AddItem("Take Photo", Images.camera, TakePhoto);
        menu.AddItem("Browse Library", Images.photolibrary, BrowseLibrary);
        return menu;
    }

    /// <summary>
    /// Picks an image from the given source and stores it as a Document, then links it to the
    /// stocktake batch through a batch-document record. A picker exception is logged and shown,
    /// which leaves source null, so the method returns false.
    /// </summary>
    private async Task<bool> AddImage<
        T, TOptions>(TOptions options)
        where T : MobileDocumentSource
        where TOptions : MobileImageOptions<T>
    {
        MobileDocument? source = null;
        try
        {
            source = await MobileDocument.From<T>(App.TopLevel, options);
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e);
            await MessageDialog.ShowError(e);
        }

        if (source is null)
            return false;

        if (source.Data.Length == 0)
        {
            await MessageDialog.ShowMessage("The selected file was empty. No document created.");
            return false;
        }

        // Only the extension is kept. For example, photo.jpg becomes the current time in
        // yyyy-MM-dd HH:mm:ss format with .jpg appended.
        var extension = Path.GetExtension(source.FileName);
        source.FileName = Path.ChangeExtension(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), extension);

        var item = Documents.CreateItem();
        // The thumbnail is made at 256 by 256 from the full image bytes.
        item.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(source.Data, 256, 256);
        item.FileName = source.FileName;

        // ProgressVisible is set by hand here, so each exit after this point has to reset it.
        ProgressVisible = true;

        // The document record is first saved with empty Data to get an ID quickly, with the CRC
        // taken from the real bytes. The full data is then saved and awaited before the batch link
        // is saved.
        Document document = new Document()
        {
            FileName = source.FileName,
            Data = [],
            CRC = CoreUtils.CalculateCRC(source.Data),
            TimeStamp = DateTime.Now,
        };

        await Client.SaveAsync(document, "Created on Mobile Device");
        document.Data = source.Data;
        try
        {
            await Client.SaveAsync(document, "");
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e);
            await MessageDialog.ShowError(e);
            ProgressVisible = false;
            return false;
        }
        
        // GetBatch runs only after the document has saved, so a failed upload creates no batch or
        // location link.
        item.DocumentID = document.ID;
        var batch = await GetBatch();
        item.BatchID = batch.ID;
        
        await item.SaveAsync("Created on Mobile Device");
        ProgressVisible = false;
        
        return true;
    }

    /// <summary>
    /// Returns true whatever AddImage returns.
    /// </summary>
    private async Task<bool> BrowseLibrary()
    {
        await AddImage<MobileDocumentPhotoLibrarySource, MobileDocumentPhotoLibraryOptions>(PhotoUtils.CreatePhotoLibraryOptions());
        return true;
    }

    /// <summary>
    /// Same as BrowseLibrary but takes a new photo from the camera.
    /// </summary>
    private async Task<bool> TakePhoto()
    {
        await AddImage<MobileDocumentCameraSource, MobileDocumentCameraOptions>(PhotoUtils.CreateCameraOptions());
        return true;
    }

    /// <summary>
    /// Opens the image editor on the stored document. When the editor saves new image data, the
    /// list thumbnail is rebuilt from that data and the batch-document record is saved.
    /// </summary>
    [RelayCommand]
    private void SelectDocument(StockMovementBatchDocumentShell document)
    {
        Navigation.Navigate<ImageEditorViewModel>(model =>
        {
            model.DocumentID = document.DocumentID;
            model.OnSave = data =>
            {
                document.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(data, 256, 256);
                document.Save("Updated on Mobile Device");
            };
        });
    }
    
    [RelayCommand]
    private async Task AddNote()
    {
        // GetBatch runs first so the note has a batch to attach to, creating and linking one if
        // needed.
        await GetBatch();
        
        await Navigation.Popup<TextDialogViewModel, string>(m =>
        {
            m.Multiline = true;
        }, true)
        .ContinueWith(task =>
        {
            if (!string.IsNullOrWhiteSpace(task.Result) && Batch is not null)
            {
                // The outer Trim drops the leading newline when the notes were empty. For example,
                // "" plus "\n" plus "Shelf 3" gives "Shelf 3".
                Batch.Notes = (Batch.Notes.Trim() + "\n" + task.Result.Trim()).Trim();
                Batch.Save("Updated Stocktake Batch Note");
                // Re-applies page 2's menu visibility, which leaves only the close button shown.
                OnPageChanged(2);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Deletes the movement on the server and removes it from the local model. It then refreshes
    /// holdings so the placeholders match the remaining movements.
    /// </summary>
    [RelayCommand]
    private async Task DeleteMovement(StockMovementShell? shell)
    {
        if (shell is null)
            return;
        
        new Client<StockMovement>().Delete(shell.Entity, "Deleted by StockTake Module");
        Movements.DeleteItem(shell);
        await RefreshHoldingsIncludingDeletedItems();
    }
    
    /// <summary>
    /// The placeholders are rebuilt after the forced refresh, so they come from the current
    /// movements.
    /// </summary>
    private async Task RefreshHoldingsIncludingDeletedItems()
    {
        await Holdings.RefreshAsync(true);
        CheckDeletedHoldings();
    }
    
    /// <summary>
    /// One placeholder holding with zero units is committed for each movement whose balance is
    /// effectively zero. Its location fields come from the current Location, and they are empty
    /// when there is none.
    /// </summary>
    private void CheckDeletedHoldings()
    {
        // If the net movements for a given Location/Product/Style/Unit/Size combo is zero
        // then create a special Holding object to tell the interface to show that as "Scanned" so
        // the user knows that the stocktake process is finished for that combo. 
        foreach(var m in Movements.Items.Where(x => CoreUtils.IsEffectivelyEqual(x.Balance, 0)))
        {
            var holding = Holdings.CreateItem();
            holding.LocationID = Location?.ID ?? Guid.Empty;
            holding.LocationCode = Location?.Code ?? "";
            holding.LocationDescription = Location?.Description ?? "";
            holding.ProductID = m.ProductID;
            holding.ProductCode = m.ProductCode;
            holding.ProductName = m.ProductName;
            holding.StyleID = m.StyleID;
            holding.StyleCode = m.StyleCode;
            holding.StyleDescription = m.StyleDescription;
            holding.JobID = m.JobID;
            holding.JobNumber = m.JobNumber;
            holding.JobName = m.JobName;
            holding.Units = 0;
            holding.AverageCost = m.Cost;

            // The unit is looked up in the already loaded Units list. A missing unit gives an
            // empty formula and format and false Has flags.
            var unit = Units.Items.FirstOrDefault(x => x.ID == m.DimensionsUnitID);
            holding.DimensionsUnitID = m.DimensionsUnitID;
            holding.DimensionsUnitFormula = unit?.Formula ?? "";
            holding.DimensionsUnitFormat = unit?.Format ?? "";
            holding.DimensionsHasWidth = unit?.HasWidth ?? false;
            holding.DimensionsHasLength = unit?.HasLength ?? false;
            holding.DimensionsHasHeight = unit?.HasHeight ?? false;
            holding.DimensionsHasWeight = unit?.HasWeight ?? false;
            holding.DimensionsHasQuantity = unit?.HasQuantity ?? false;
            holding.DimensionsWidth = m.DimensionsWidth;
            holding.DimensionsLength = m.DimensionsLength;
            holding.DimensionsHeight = m.DimensionsHeight;
            holding.DimensionsWeight = m.DimensionsWeight;
            holding.DimensionsQuantity = m.DimensionsQuantity;
            Holdings.CommitItem(holding);
        }
    }

    /// <summary>
    /// Copies the chosen area onto the location, or clears it to an empty ID and code when the
    /// value is null. The location is saved only when the user made the change, not while
    /// OnLocationChanged is loading.
    /// </summary>
    partial void OnSelectedAreaChanged(StockAreaShell? value)
    {
        if (Location == null)
            return;
        
        Location.AreaID = value?.ID ?? Guid.Empty;
        Location.AreaCode = value?.Code ?? string.Empty;
        Location.AreaDescription = value?.Description ?? string.Empty;
        if (!bDisableAreaChangedSave)
        {
            Location.Parent.Save($"Pack moved to Area [{Location.AreaCode}]"); 
        }        
    }

    /// <summary>
    /// Reloads everything for the new location. The suppression flag wraps the whole sequence so
    /// the SelectedArea assignment near the end does not save the location.
    /// </summary>
    partial void OnLocationChanged(StockLocationShell? value)
    {
        if (value is null) return; // Avalonia Binding calls Setters with null values when it's initializing.
        
        bDisableAreaChangedSave = true;
        Units.Refresh();
        Holdings.Refresh();
        Batches.Refresh();
        Movements.Refresh();
        Areas.Refresh();
        Documents.Refresh();
        CheckDeletedHoldings();
        // The batch filter matches at most the linked stocktake, so Batch is null when the
        // location has none.
        Batch = Batches.FirstOrDefault();
        // Movements and documents are narrowed to the current batch's ID.
        Movements.Search(c => c.BatchID == Batch?.ID);
        Documents.Search(c => c.BatchID == Batch?.ID);
        SelectedArea = Areas.Items.FirstOrDefault(x => x.ID == value?.AreaID);
        bDisableAreaChangedSave = false;
    }

    /// <summary>
    /// Pages 0, 1 and 2 each show one button. Any other value hides all three.
    /// </summary>
    partial void OnPageChanged(int value)
    {
        _add.IsVisible = value == 0;
        _photo.IsVisible = value == 1;
        _close.IsVisible = value == 2;
    }
}
