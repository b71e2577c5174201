/*
 * Edits one stock holding during a warehouse stock take and records the result as stock-take
 * movements. Holding, Movements and GetBatch must be set before saving; both save paths return
 * false without doing anything while any of them is null. Selection popups fed by the cached
 * lookup models (products, styles, units, jobs) copy the chosen values onto Holding and reveal the
 * tick menu item, which runs DoSave. DoSave writes one movement carrying the net change in units,
 * while EditQuantity can instead route through DoSaveAllocations, which writes one movement per
 * changed allocation. Both save paths save Movements, await OnSave and then navigate back.
 */
using System.Diagnostics.CodeAnalysis;
using Selnoto.Classes;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Clients;
using ObmeLor.Core;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class WarehouseStockTakeEditViewModel : ModuleViewModel
{
    public override string Title => "Edit Holding";

    /// <summary>
    /// Awaited after Movements has been saved and before navigating back, on both save paths.
    /// </summary>
    public Func<Task>? OnSave { get; set; }
    /// <summary>
    /// Called once per save to get the batch whose ID is stamped on new movements;
    /// DoSaveAllocations reads batch.ID without a null check.
    /// </summary>
    public Func<Task<StockMovementBatchShell?>>? GetBatch { get; set; }
    
    /// <summary>
    /// True only when Holding has an empty ID; a null Holding gives false, because a null Guid?
    /// never equals Guid.Empty.
    /// </summary>
    [ObservableProperty] private bool _newHolding;

    [ObservableProperty] private StockHoldingShell? _holding;
    /// <summary>
    /// Keeps NewHolding in step with every assignment to Holding, so the new-holding branches in
    /// EditDimensions, EditQuantity and DoSave follow the current holding.
    /// </summary>
    partial void OnHoldingChanged(StockHoldingShell? value) => NewHolding = value?.ID == Guid.Empty;
    
    /// <summary>
    /// Target for every movement created here; both save paths create items in it, commit them and
    /// save the whole model once.
    /// </summary>
    [ObservableProperty] private StockMovementModel? _movements;
    
    /// <summary>
    /// Lookup list behind SelectProduct; its filter keeps only products whose Expired equals
    /// DateTime.MinValue.
    /// </summary>
    [ObservableProperty] [NotNull]    private ProductLookupModel? _products;
    /// <summary>
    /// Last product fetched by GetProduct, reused while the same product ID is asked for again.
    /// </summary>
    [ObservableProperty] private ProductShell? _product;
    
    [ObservableProperty] [NotNull] private ProductStyleModel? _styles;
    
    [ObservableProperty] [NotNull] private ProductDimensionUnitModel? _units;
    
    /// <summary>
    /// Product instances matching Holding's product, style and dimensions; read only by DoSave to
    /// take the average cost for a new holding.
    /// </summary>
    [ObservableProperty] [NotNull] private ProductInstanceModel? _instances;
    
    [ObservableProperty] [NotNull] private JobModel? _jobs;
    
    /// <summary>
    /// Tick menu item that runs DoSave; it stays hidden until a product, style, job, dimension or
    /// new-holding quantity edit succeeds.
    /// </summary>
    private AvaloniaMenuItem _save;
    
    public WarehouseStockTakeEditViewModel()
    {
        // The filters are lambdas, so each is evaluated when its model refreshes and not here.
        Products = new(
            DataAccess,
            () => Filter<Product>.Where(x => x.Expired).IsEqualTo(DateTime.MinValue),
            () => this.DefaultCacheFileName<ProductLookupShell>());
        
        // Has no cache file, and its filter reads Holding when refreshed, matching nothing while
        // Holding is null.
        Instances = new(
            DataAccess,
            () => Holding is not null
                ? Filter<ProductInstance>.Where(x => x.Product.ID)
                    .IsEqualTo(Holding.ProductID)
                    .And(x => x.Style.ID)
                    .IsEqualTo(Holding.StyleID)
                    .And(x => x.Dimensions)
                    .DimensionEquals((StockDimensions)Holding.Entity.Dimensions)
                : new Filter<ProductInstance>().None());
        
        Styles = new(
            DataAccess,
            () => new Filter<ProductStyle>().All(),
            () => this.DefaultCacheFileName<ProductStyleShell>());
        
        Units = new(
            DataAccess,
            () => new Filter<ProductDimensionUnit>().All(),
            () => this.DefaultCacheFileName<ProductDimensionUnitShell>());
        
        Jobs = new(
            DataAccess,
            () => new Filter<Job>().All(),
            () => this.DefaultCacheFileName<JobShell>());
        
        // Added to PrimaryMenu hidden; the edit commands set IsVisible once something has changed.
        _save = new (
            Images.tick,
            DoSave)
        {
            IsVisible = false
        };
        PrimaryMenu.Add(_save);
    }
    
    /// <summary>
    /// The product is fetched and then cached in Product. Later calls return the cached value
    /// while the same productID is passed in.
    /// </summary>
    private async Task<ProductShell?> GetProduct(Guid productID)
    {
        // Cache hit only when the cached product has the requested ID; any other ID triggers a
        // fetch.
        if (Product != null && Product.ID == productID)
            return Product;
        
        // A one-off model filtered to the single ID, refreshed with force so the server copy is
        // read. Product is overwritten even with null, so a product that is not found clears the
        // cache.
        var products = new ProductModel(
            DataAccess,
            () => Filter<Product>.Where(x => x.ID)
                .IsEqualTo(productID));
        await products.RefreshAsync(true);
        Product = products.Items.FirstOrDefault();
        return Product;
    }

    /// <summary>
    /// Picks an image from the platform source T, stores it as a Document and points both the
    /// product and the holding at it. Returns true only when the image was linked; an empty pick, a
    /// missing product or a failed upload are shown to the user and give false.
    /// </summary>
    private async Task<bool> AddImage<T, TOptions>(TOptions options, StockHoldingShell holding)
        where T : MobileDocumentSource
        where TOptions : MobileImageOptions<T>
    {
        MobileDocument? document = null;
        try
        {
            // Exceptions from the picker are logged and shown, leaving document null so the method
            // returns false.
            document = await MobileDocument.From<T>(App.TopLevel, options);
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e, "");
            await MessageDialog.ShowError(e);
        }

        if (document is null)
            return false;

        // Zero-length data is rejected before anything is uploaded, so no empty Document record is
        // created.
        if (document.Data.Length == 0)
        {
            await MessageDialog.ShowMessage("The selected file was empty. No document created.");
            return false;
        }
            
        // The file is renamed to the current local time in yyyy-MM-dd HH:mm:ss form while keeping
        // the original extension, so a picked ".jpg" stays ".jpg".
        var ext = Path.GetExtension(document.FileName);
        document.FileName = Path.ChangeExtension(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ext);
        
        // The product is looked up after the rename but before any upload, so a missing product
        // leaves no Document behind.
        var product = await GetProduct(holding.ProductID);
        if (product is null)
        {
            await MessageDialog.ShowMessage("Product not found. No document created");
            return false;
        }
        
        // Data starts empty while the CRC is computed from the real bytes, so the first save sends
        // only the record.
        var idocument = new Document()
        {
            FileName = document.FileName,
            Data = [],
            CRC = CoreUtils.CalculateCRC(document.Data),
            TimeStamp = DateTime.Now
        };
        
        // The document record is first saved without its data, which gives it an ID and a CRC. The
        // data is then attached and uploaded again. A failure in that upload is reported and no
        // image is linked.
        await Client.SaveAsync(idocument, "Created on Mobile Device");
        idocument.Data = document.Data;
        try
        {
            await Client.SaveAsync(idocument, "");
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e, "");
            await MessageDialog.ShowError(e);
            return false;
        }
        
        // The image bytes are put into the parents' image caches under the new ID, so they can be
        // displayed without being downloaded again.
        product.Parent.Images[idocument.ID] = document.Data;
        product.ImageID = idocument.ID;
        // The product is saved here with an audit note, while the holding only gets its ImageID
        // set and is not saved by this method.
        product.Save("Updated Image from Stocktake Module");
        
        holding.Parent.Images[idocument.ID] = document.Data;
        holding.ImageID = idocument.ID;

        // Cleared only on the success path; the early returns leave ProgressVisible as it was.
        ProgressVisible = false;

        return true;
    }
    
    /// <summary>
    /// Needs a holding with a product, because AddImage links the image to that product as well.
    /// Dismissing the option dialog matches neither branch and does nothing, and AddImage's result
    /// is ignored.
    /// </summary>
    [RelayCommand]
    private async Task AddPhoto()
    {
        if (Holding is null)
            return;
        
        if (Holding.ProductID == Guid.Empty)
        {
            await MessageDialog.ShowMessage("Please Select a Product First");
            return;
        }

        var result = await OptionDialog.Execute(
            "Select Option",
            ["Take Photo", "Browse Library"]);
        
        if (Equals(result, "Take Photo"))
        {
            var options = PhotoUtils.CreateCameraOptions();

            await AddImage<MobileDocumentCameraSource, MobileDocumentCameraOptions>(
                options,
                Holding);
        }
        else if (Equals(result, "Browse Library"))
        {
            var options = PhotoUtils.CreatePhotoLibraryOptions();

            await AddImage<MobileDocumentPhotoLibrarySource, MobileDocumentPhotoLibraryOptions>(
                options,
                Holding);
        }
    }
    
    /// <summary>
    /// Lets the user pick a product and then copies the full product's defaults onto Holding:
    /// default style, image, dimension unit and dimensions.
    /// </summary>
    [RelayCommand]
    private async Task SelectProduct()
    {
        if (Holding == null)
            return;

        var result = await SelectionViewModel.ExecutePopup<ProductLookupShell>(model =>
        {
            model.Columns.BeginUpdate().Add(new AvaloniaDataGridTextColumn<ProductLookupShell>()
            {
                Column = x => x.Code,
                Width = GridLength.Auto,
            }).Add(new AvaloniaDataGridTextColumn<ProductLookupShell>()
            {
                Column = x => x.Name,
                Width = GridLength.Star,
            }).EndUpdate();
        }, args =>
        {
            // Refreshes with the popup's force flag and then hands back the model itself as the
            // list to show.
            Products.Refresh(args.Force);
            return Products;
        });

        // Only the first selected row is used; a cancelled or empty selection leaves Holding
        // untouched.
        if (result?.FirstOrDefault() is not { } prs)
            return;

        // GetProduct returns the cached product only when it is the one that was just picked.
        var product = await GetProduct(prs.ID);
            
        if (product is null)
            return;
        
        Holding.ProductID = product.ID;
        Holding.ProductCode = product.Code;
        Holding.ProductName = product.Name;
        Holding.StyleID = product.DefaultStyleID;
        Holding.StyleCode = product.DefaultStyleCode;
        Holding.StyleDescription = product.DefaultStyleDescription;
        // The product's image bytes are cached in the parent under the product's ImageID so the
        // holding can show it without a download.
        Holding.Parent.Images[product.ImageID] = product.Image;
        Holding.ImageID = product.ImageID;
        Holding.DimensionsUnitID = product.DimensionsUnitID;

        // A non-forced refresh, so units already loaded or cached can be reused; the unit is
        // matched on the product's DimensionsUnitID.
        await Units.RefreshAsync(false);
        var unit = Units.Items.FirstOrDefault(x => x.ID == product.DimensionsUnitID);
        
        // When no unit matches, formula and format become empty strings and every Has flag becomes
        // false.
        Holding.DimensionsUnitFormula = unit?.Formula ?? ""; 
        Holding.DimensionsUnitFormat = unit?.Format ?? "";
        Holding.DimensionsHasLength = unit?.HasLength ?? false;
        Holding.DimensionsHasWidth = unit?.HasWidth ?? false;
        Holding.DimensionsHasHeight = unit?.HasHeight ?? false;
        Holding.DimensionsHasQuantity = unit?.HasQuantity ?? false;
        Holding.DimensionsHasWeight = unit?.HasWeight ?? false;

        // The product's default dimensions replace any the holding had, which may no longer fit
        // the new unit.
        Holding.DimensionsLength = product.DimensionsLength;
        Holding.DimensionsWidth = product.DimensionsWidth;
        Holding.DimensionsHeight = product.DimensionsHeight;
        Holding.DimensionsWeight = product.DimensionsWeight;
        Holding.DimensionsQuantity = product.DimensionsQuantity;
        
        _save.IsVisible = true;
    }

    /// <summary>
    /// Only acts for new holdings; for an existing holding the command does nothing. The editor
    /// returns dimensions, from which the unit size text and the formula value are rebuilt.
    /// </summary>
    [RelayCommand]
    private async Task EditDimensions()
    {
        if (Holding == null)
            return;

        // If the holding is brand-new and we don't have a ProductShell yet, fetch it
        if (NewHolding)
        {
            var product = await GetProduct(Holding.ProductID);
            if (product == null)
                return;

            // The editor is seeded with the product and returns null when cancelled, in which case
            // Holding keeps its dimensions.
            var dims = await Navigation.Popup<DimensionsEditorViewModel, BaseDimensions>(model =>
            {
                model.Product = product;
            });

            if (dims != null)
            {
                // Writes the returned dimensions and the unit's format and formula to the console.
                Console.WriteLine($"[EditDimensions] returned: H={dims.Height} W={dims.Width} L={dims.Length} Q={dims.Quantity} Wt={dims.Weight}");
                Console.WriteLine($"[EditDimensions] Format='{Holding.DimensionsUnitFormat}' Formula='{Holding.DimensionsUnitFormula}'");
                Holding.DimensionsHeight   = dims.Height;
                Holding.DimensionsWidth    = dims.Width;
                Holding.DimensionsLength   = dims.Length;
                Holding.DimensionsQuantity = dims.Quantity;
                Holding.DimensionsWeight   = dims.Weight;

                string? unitSize = null;

                // Uses the unit's format when it evaluates to a non-blank string; otherwise it
                // builds a label from the dimensions the unit has that are above zero. Example: a
                // unit with length and quantity, with L=2.5 and Q=3, gives "L:2.5 Q:3"; zero
                // values are skipped, and with none left the label is "".
                if (!string.IsNullOrWhiteSpace(Holding.DimensionsUnitFormat) &&
                    Dimensions.Evaluate(
                        Holding.DimensionsUnitFormat,
                        dims.Quantity, dims.Length, dims.Width, dims.Height, dims.Weight,
                        out string? result) &&
                    !string.IsNullOrWhiteSpace(result))
                {
                    unitSize = result;
                }
                else
                {
                    var parts = new List<string>();

                    if (Holding.DimensionsHasLength && dims.Length > 0)
                        parts.Add($"L:{dims.Length:0.##}");
                    if (Holding.DimensionsHasWidth && dims.Width > 0)
                        parts.Add($"W:{dims.Width:0.##}");
                    if (Holding.DimensionsHasHeight && dims.Height > 0)
                        parts.Add($"H:{dims.Height:0.##}");
                    if (Holding.DimensionsHasQuantity && dims.Quantity > 0)
                        parts.Add($"Q:{dims.Quantity:0.##}");
                    if (Holding.DimensionsHasWeight && dims.Weight > 0)
                        parts.Add($"Wt:{dims.Weight:0.##}");

                    unitSize = parts.Count > 0 ? string.Join(" ", parts) : "";
                }

                Holding.DimensionsUnitSize = unitSize;

                // The formula yields the numeric value of the dimensions; if evaluation fails,
                // DimensionsValue keeps its previous value.
                if (Dimensions.Evaluate(
                        Holding.DimensionsUnitFormula,
                        dims.Quantity, dims.Length, dims.Width, dims.Height, dims.Weight,
                        out double value))
                {
                    Holding.DimensionsValue = value;
                }

                _save.IsVisible = true;
            }
        }
    }

    /// <summary>
    /// Style picker over all styles; it replaces only the style ID, code and description, leaving
    /// the dimensions untouched.
    /// </summary>
    [RelayCommand]
    private async Task SelectStyle()
    {
        if (Holding == null)
            return;
        
        var result = await SelectionViewModel.ExecutePopup<ProductStyleShell>(model =>
        {
            model.Columns.BeginUpdate().Add(new AvaloniaDataGridTextColumn<ProductStyleShell>()
            {
                Column = x => x.Code,
                Width = GridLength.Auto,
            }).Add(new AvaloniaDataGridTextColumn<ProductStyleShell>()
            {
                Column = x => x.Description,
                Width = GridLength.Star,
            }).EndUpdate();
        }, args =>
        {
            return Styles.Refresh(args.Force);
        });

        if (result?.FirstOrDefault() is not { } prs)
            return;

        Holding.StyleID = prs.ID;
        Holding.StyleCode = prs.Code;
        Holding.StyleDescription = prs.Description;
        _save.IsVisible = true;
    }

    /// <summary>
    /// Job picker over all jobs; it copies the job's ID, number and name onto Holding.
    /// </summary>
    [RelayCommand]
    private async Task SelectJob()
    {
        if (Holding == null)
            return;
        
        var result = await SelectionViewModel.ExecutePopup<JobShell>(model =>
        {
            model.Columns.BeginUpdate().Add(new AvaloniaDataGridTextColumn<JobShell>()
            {
                Column = x => x.JobNumber,
                Width = GridLength.Auto,
            }).Add(new AvaloniaDataGridTextColumn<JobShell>()
            {
                Column = x => x.Name,
                Width = GridLength.Star,
            }).EndUpdate();
        }, args =>
        {
            return Jobs.Refresh(args.Force);
        });
        
        if (result?.FirstOrDefault() is not { } prs)
            return;

        Holding.JobID = prs.ID;
        Holding.JobNumber = prs.JobNumber;
        Holding.JobName = prs.Name;
        _save.IsVisible = true;
    }
    
    /// <summary>
    /// Three paths. A new holding only takes a typed quantity and waits for the tick. An existing
    /// holding without allocations is typed in and saved at once through DoSave. With allocations,
    /// the allocation editor runs and the per-allocation changes are saved through
    /// DoSaveAllocations.
    /// </summary>
    [RelayCommand]
    private async Task EditQuantity()
    {
        if (Holding == null)
            return;

        // new‐holding path
        if (NewHolding)
        {
            var qty = await DoubleDialog.Execute(
                "Enter Quantity",
                Holding.Units
            );
            // A null result means the dialog was cancelled, and Units is left unchanged.
            if (qty is null)
                return;

            Holding.Units = qty.Value;
            _save.IsVisible = true;
            return;
        }

        // ── 1) Ensure we have allocations ──
        if (Holding.Allocations == null && Holding.Parent != null)
        {
            // Fetched from the parent only when not yet loaded, then kept on Holding for later
            // edits.
            Holding.Allocations = Holding.Parent.GetAllocations(Holding);
        }

        // If still no allocations (e.g. new product with no history), treat as simple quantity:
        if (Holding.Allocations == null || Holding.Allocations.Length == 0)
        {
            var qty = await DoubleDialog.Execute(
                "Enter Quantity",
                Holding.Units
            );
            if (qty is null)
                return;
            Holding.Units = qty.Value;
            // Unlike the new-holding path, this saves and navigates back straight away.
            await DoSave();
            return;
        }

        // ── 2) Snapshot original quantities by allocation ID ──
        var _originalQtys = Holding.Allocations
            .ToDictionary(a => a.ID, a => a.Quantity);

        // ── 3) Show the AllocationsEditorViewModel as a popup ──
        var updatedAllocations = await Navigation.Popup<AllocationsEditorViewModel, StockTransactionAllocation[]>(model =>
        {
            // The snapshot above is keyed by allocation ID, so IDs must be unique for
            // ToDictionary. It is taken before the editor runs, so the deltas can be measured
            // against it afterwards.
            model.LoadFrom(Holding.Allocations!);
        });

        // Cancelling the editor returns null and leaves the allocations and Units unchanged.
        if (updatedAllocations == null)
            return;

        // ── 4) Overwrite Holding.Allocations with the new array ──
        Holding.Allocations = updatedAllocations;

        // ── 5) Update the summed Holding.Units ──
        Holding.Units = updatedAllocations.Sum(a => a.Quantity);

        // ── 6) Save via DoSaveAllocations ──
        await DoSaveAllocations(_originalQtys, updatedAllocations);
    }
    
    // ────────────────────────────────────────────────────────────────────────────────
    // DoSaveAllocations:
    // • Allocations whose quantity is unchanged are ignored.
    // • If no allocation changed, a "confirmed" movement of zero quantity is recorded,
    //   unless a matching movement already exists in the batch.
    // • Otherwise one movement per changed allocation issues or receives the delta.
    // ────────────────────────────────────────────────────────────────────────────────

    private async Task<bool> DoSaveAllocations(
        Dictionary<Guid, double> originalQtys,
        StockTransactionAllocation[] updated)
    {
        // Returns false without saving while Holding, Movements or GetBatch is null.
        if (Holding == null || Movements == null || GetBatch == null)
            return false;

        // The batch is used without a null check below.
        var batch = await GetBatch();

        // 1) Compute deltas (new − original), keeping only the allocations that changed.
        var _deltas = updated
            .Select(a =>
            {
                // An allocation missing from the snapshot counts from 0. Example: an allocation
                // going from 10 to 7 gives -3, and a newly added allocation of 4 gives +4.
                var prev = originalQtys.TryGetValue(a.ID, out var q) ? q : 0;
                return new
                {
                    Allocation = a,
                    Delta = a.Quantity - prev
                };
            })
            .Where(x => !x.Delta.IsEffectivelyEqual(0))
            .ToArray();
        
        // 2) Create a "confirmed" movement, or one "missing"/"additional" movement per picking line:
        if (_deltas.Length == 0)
        {
            // If no deltas, check if a movement has already been taken
            if (!Movements.Any(x =>
                    x.BatchID == batch.ID &&
                    x.LocationID == Holding.LocationID &&
                    x.ProductID == Holding.ProductID &&
                    x.StyleID == Holding.StyleID &&
                    x.DimensionsUnitID == Holding.DimensionsUnitID &&
                    x.DimensionsUnitSize == Holding.DimensionsUnitSize &&
                    x.JobID == Holding.JobID))
            {
                // No movement exists, so we create a “confirmed” movement with zero delta
                var confirmMovement = CreateStockTakeMovement(batch.ID, Guid.Empty);
                // The movement is already committed to Movements by CreateStockTakeMovement, so
                // these assignments change an item that is already in the model.
                confirmMovement.Date    = DateTime.Now;
                confirmMovement.Issued  = 0;
                confirmMovement.Received = 0;
                confirmMovement.Cost    = Holding.AverageCost;
                confirmMovement.Balance = Holding.Units;
                confirmMovement.Notes   = "Quantity confirmed as correct";
            }
        }
        else
        {
            // Each changed allocation gets its own movement, linked through RequisitionItemID to
            // the allocation's ID.
            foreach (var d in _deltas)
            {
                // Create one movement per picking line
                var movement = CreateStockTakeMovement(batch.ID, d.Allocation.ID);
                movement.Date    = DateTime.Now;

                // Example: a delta of -3 gives Issued 3 and Received 0, while +4 gives Issued 0
                // and Received 4.
                if (d.Delta.IsEffectivelyLessThan(0))
                {
                    // Missing items
                    movement.Issued   = Math.Abs(d.Delta);
                    movement.Received = 0;
                }
                else
                {
                    // Additional items
                    movement.Issued   = 0;
                    movement.Received = d.Delta;
                }

                movement.Cost    = Holding.AverageCost;
                // Balance is the holding's new total, the sum of all allocations, and it is the
                // same on every movement created here.
                movement.Balance = Holding.Units;
                movement.Notes   = d.Delta.IsEffectivelyLessThan(0)
                    ? $"Missing {Math.Abs(d.Delta)} items from {d.Allocation.Description}"
                    : $"Found {Math.Abs(d.Delta)} additional items in {d.Allocation.Description}";
            }
        }
        
        // One save writes every movement committed above, including the confirm movement.
        await Movements.SaveAsync("Confirmed Stock Count");

        if (OnSave is not null)
            await OnSave();
        Navigation.Back();
        return true;
    }
    
    /// <summary>
    /// Creates a stock-take movement in Movements, copies the holding's location, product, style,
    /// job and dimensions onto it, and commits it. Callers must have checked that Movements and
    /// Holding are not null, and they fill in the quantities, cost, balance and notes afterwards.
    /// </summary>
    private StockMovementShell CreateStockTakeMovement(Guid batchId, Guid requisitionItemId)
    {
        var movement = Movements!.CreateItem();
        movement.BatchID = batchId;
        movement.Type    = StockMovementType.StockTake;

        // Copy Holding fields to the movement
        movement.LocationID             = Holding!.LocationID;
        movement.ProductID              = Holding.ProductID;
        movement.ProductCode            = Holding.ProductCode;
        movement.ProductName            = Holding.ProductName;
        movement.StyleID                = Holding.StyleID;
        movement.StyleCode              = Holding.StyleCode;
        movement.StyleDescription       = Holding.StyleDescription;
        movement.JobID                  = Holding.JobID;
        movement.JobNumber              = Holding.JobNumber;
        movement.JobName                = Holding.JobName;
        movement.DimensionsUnitID       = Holding.DimensionsUnitID;
        movement.DimensionsHeight       = Holding.DimensionsHeight;
        movement.DimensionsWidth        = Holding.DimensionsWidth;
        movement.DimensionsLength       = Holding.DimensionsLength;
        movement.DimensionsQuantity     = Holding.DimensionsQuantity;
        movement.DimensionsWeight       = Holding.DimensionsWeight;
        movement.DimensionsUnitSize     = Holding.DimensionsUnitSize;
        movement.DimensionsValue        = Holding.DimensionsValue;
        // The movement is attributed to the current user.
        movement.EmployeeID = Repositories.Me.ID;

        // Link back to requisition item (or Guid.Empty if this is in confirm‐branch)
        movement.RequisitionItemID = requisitionItemId;

        // Committed before the caller sets quantities, so later changes apply to an item already
        // held in Movements.
        Movements.CommitItem(movement);
        return movement;
    }



    /// <summary>
    /// Saves the holding as a single stock-take movement, reusing a movement that matches on
    /// location, product, style, unit, unit size and job, or creating one. It then sets Issued or
    /// Received from the net change in units.
    /// </summary>
    private async Task<bool> DoSave()
    {
        if (Holding is not { } || Movements is not { } || GetBatch is not { } )
            return false;
        
        var batch = await GetBatch();

        // Find an existing movement for this location/product/style/unit size:
        var movement = Movements.FirstOrDefault(x =>
            x.LocationID       == Holding.LocationID &&
            x.ProductID        == Holding.ProductID &&
            x.StyleID          == Holding.StyleID &&
            x.DimensionsUnitID == Holding.DimensionsUnitID &&
            x.DimensionsUnitSize == Holding.DimensionsUnitSize &&
            x.JobID            == Holding.JobID);

        if (movement is null)
        {
            // No pre‐existing movement → create one:
            movement = Movements.CreateItem();
            // The batch is needed only when a new movement has to be created.
            movement.BatchID         = batch!.ID;
            movement.Type            = StockMovementType.StockTake;

            // Link up product/style/dimensions:
            movement.LocationID      = Holding.LocationID;
            movement.ProductID       = Holding.ProductID;
            movement.ProductCode     = Holding.ProductCode;
            movement.ProductName     = Holding.ProductName;
            movement.StyleID         = Holding.StyleID;
            movement.StyleCode       = Holding.StyleCode;
            movement.StyleDescription= Holding.StyleDescription;
            movement.JobID           = Holding.JobID;
            movement.JobNumber       = Holding.JobNumber;
            movement.JobName         = Holding.JobName;
            movement.DimensionsUnitID     = Holding.DimensionsUnitID;
            movement.DimensionsHeight     = Holding.DimensionsHeight;
            movement.DimensionsWidth      = Holding.DimensionsWidth;
            movement.DimensionsLength     = Holding.DimensionsLength;
            movement.DimensionsQuantity   = Holding.DimensionsQuantity;
            movement.DimensionsWeight     = Holding.DimensionsWeight;
            movement.DimensionsUnitSize   = Holding.DimensionsUnitSize;
            movement.DimensionsValue      = Holding.DimensionsValue;

            movement.EmployeeID = Repositories.Me.ID;

            Movements.CommitItem(movement);
        }

        // Determine “delta” = newQuantity – oldQuantity, whether Holding was new or existing:
        movement.Date = DateTime.Now;

        // How many units we want now:
        double newUnits = Holding.Units;

        // If the Holding's Units were changed, grab the original value; otherwise use the current Units.
        double oldUnits = Holding.Entity.HasOriginalValue(x => x.Units)
            ? Holding.Entity.GetOriginalValue(x => x.Units)
            : Holding.Units;

        // Movement.Units is “how much this record currently accounts for.”
        double oldMoveUnits = movement.Units;

        // Delta is how much we need to add (positive) or remove (negative):
        double delta = newUnits - (oldUnits - oldMoveUnits);

        // The delta is newUnits minus (oldUnits minus movement.Units). Example: original Units 10,
        // a newly created movement with Units 0, and a new count of 8 give 8 - (10 - 0) = -2, so
        // Issued is 2 and Received is 0.
        movement.Issued   = delta.IsEffectivelyLessThan(0) ? Math.Abs(delta) : 0;
        movement.Received = delta.IsEffectivelyGreaterThan(0) ? delta : 0;
        
        // A new holding takes its cost from the first matching product instance, or leaves Cost
        // unset if none exists. An existing holding uses its own average cost.
        if (NewHolding)
        {
            await Instances.RefreshAsync(true);
            var instance = Instances.FirstOrDefault();
            if (instance is not null)
                movement.Cost = instance.AverageCost;
        }
        else
        {
            movement.Cost = Holding.AverageCost;
        }

        // “Balance” is how many total units this batch/location/product now stands at:
        movement.Balance = Holding.Units;

        // Provide a note:
        movement.Notes = delta.IsEffectivelyEqual(0)
            ? "Quantity confirmed as correct"
            : delta.IsEffectivelyLessThan(0)
                ? $"Missing {Math.Abs(delta)} items"
                : $"Found {Math.Abs(delta)} additional items";

        // Saves the whole model, then awaits OnSave and navigates back, just as DoSaveAllocations
        // does.
        await Movements.SaveAsync("Confirmed Stock Count");

        if (OnSave is not null)
            await OnSave();

        Navigation.Back();
        return true;
    }
}
