/*
 * Shows a list of items in a data grid, lets the user pick from it and hands the picked items
 * back, either as the popup's result or through the Selected callback. Items come from the Refresh
 * delegate: OnActivated calls it on a worker thread inside the connection-error wrapper, and the
 * Refresh command calls it again on demand. ExecutePopup and Execute each create an instance, run
 * a configure callback and then assign Refresh. Each Select* helper builds a repository model
 * inside configure, sets the grid columns and passes a refresh lambda that reads that model
 * through a captured local, so configure has to run before the lambda is first called. The raw
 * object[] result is then cast to the requested shell type, nulls are dropped and the first item
 * is returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using PRS.Avalonia.Modules;


namespace PRS.Avalonia.Components;

public partial class SelectionViewModel : PopupViewModel<object[]>, IDualFunctionViewModel, IModuleViewModel, IAlignedPopup
{
    public string Title => SelectionTitle;
    /// <summary>
    /// Filter names that AddFilters appends; the chosen one comes back through SelectedFilter and
    /// is passed to Refresh as a string.
    /// </summary>
    public ObservableCollection<string> FilterButtons { get; } = new ObservableCollection<string>();

    /// <summary>
    /// Extra buttons that the static helpers add, such as the favourites and supplier toggles.
    /// </summary>
    public ObservableCollection<SelectionViewButton> Buttons { get; } = new ObservableCollection<SelectionViewButton>();
    
    /// <summary>
    /// When true, Select closes the popup with the chosen items instead of invoking Selected and
    /// navigating back.
    /// </summary>
    public bool IsPopup { get; set; } = false;
    public AvaloniaDataGridColumns Columns { get; } = new AvaloniaDataGridColumns();

    public event Action<string>? OnTitleChanged;

    [ObservableProperty]
    private string _selectionTitle = "";

    /// <summary>
    /// In non-popup use, only Immediate makes Select act at once; in any other mode the selection
    /// waits for the tick menu item.
    /// </summary>
    [ObservableProperty]
    private SelectionPageMode _selectionPageMode = SelectionPageMode.Immediate;

    [ObservableProperty]
    private IEnumerable _itemsSource;

    [ObservableProperty]
    private bool _canSearch = true;

    [ObservableProperty]
    private bool _canRefresh = true;

    [ObservableProperty]
    private DateTime _lastUpdated;

    /// <summary>
    /// Produces the items to show. A result that implements ICoreRepository also supplies
    /// LastUpdated.
    /// </summary>
    [ObservableProperty]
    private Func<SelectionViewRefreshArgs, IEnumerable> _refresh;

    /// <summary>
    /// Select writes this field directly and raises no change notification; Tick_Click reads it.
    /// </summary>
    private object[] _selectedItems = [];

    /// <summary>
    /// Unlike Select, assigning through this property raises a change notification for bindings.
    /// </summary>
    public object[] SelectedItems
    {
        get => _selectedItems;
        set
        {
            _selectedItems = value;
            OnPropertyChanged(nameof(SelectedItems));
        }
    }

    /// <summary>
    /// Receives the chosen items. Tick_Click invokes it, and Select invokes it in Immediate page
    /// mode.
    /// </summary>
    [ObservableProperty]
    private Action<object[]> _selected;

    /// <summary>
    /// Passed to Refresh only when it is a string; any other value arrives as a null filter.
    /// </summary>
    [ObservableProperty]
    private object _selectedFilter;

    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;

    public SelectionViewModel() : base()
    {
        // The tick menu item confirms whatever selection is currently stored.
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.tick, Tick_Click));
    }

    private void DoAddFilters(IEnumerable<string> filters)
    {
        foreach(var filter in filters)
        {
            FilterButtons.Add(filter);
        }
    }

    public void AddFilters(IEnumerable<string> filters) => DoAddFilters(filters);
    public void AddFilters(params string[] filters) => DoAddFilters(filters);

    /// <summary>
    /// Hands the stored selection to Selected (skipped if it is null) and goes back. It reports
    /// true as an already completed task.
    /// </summary>
    private Task<bool> Tick_Click()
    {
        Selected?.Invoke(_selectedItems);
        Navigation.Back();
        return Task.FromResult(true);
    }

    /// <summary>
    /// Loads the first data set without forcing a reload. If Refresh is null, returns null, or the
    /// wrapper does not complete the inner call, result stays null and ItemsSource is left
    /// untouched.
    /// </summary>
    protected override async Task OnActivated()
    {
        IEnumerable? result = null;
        await ConnectionErrorPopupViewModel.ConnectionErrorScreenIfFail(this, async () =>
        {
            // Runs on the thread pool so that a slow repository load does not block the caller.
            // The `as string` turns a non-string filter into null.
            result = await Task.Run(() => Refresh?.Invoke(new SelectionViewRefreshArgs(false, SelectedFilter as string)));
        });
        if(result != null)
        {
            // Copies the repository's timestamp so the view can show when the data was last
            // fetched.
            if (result is ICoreRepository repo)
                LastUpdated = repo.LastUpdated;
            ItemsSource = result;
        }
    }

    /// <summary>
    /// Runs synchronously on the calling thread, unlike OnActivated, and does not go through the
    /// connection-error wrapper. A null result leaves the current items unchanged.
    /// </summary>
    [RelayCommand]
    private void OnRefresh(SelectionViewRefreshArgs args)
    {

        var repo = Refresh?.Invoke(args);
        if (repo == null)
            return;
        if (repo is ICoreRepository irepo)
            LastUpdated = irepo.LastUpdated;
        // Refresh usually hands back the same repository object. The generated setter skips
        // notification when the value is equal, so clearing to null first forces the grid to
        // rebind and show the updated contents.
        ItemsSource = null;
        ItemsSource = repo;
    }

    /// <summary>
    /// Records the chosen items and then takes one of three paths. As a popup, it closes with the
    /// items as the popup result. In Immediate mode, it calls Selected and navigates back.
    /// Otherwise it only stores the items for the tick button.
    /// </summary>
    [RelayCommand]
    private void Select(object[] items)
    {
        _selectedItems = items;
        if(IsPopup)
        {
            Close(items);
            return;
        }
        if(SelectionPageMode == SelectionPageMode.Immediate)
        {
            Selected?.Invoke(items);
            Navigation.Back();
        }
    }

    public string GetTitle() => Title;
    
    /// <summary>
    /// Opens the view as a popup. configure runs before Refresh is assigned, so helpers can create
    /// the models their refresh lambdas depend on. canTapAway is passed through to
    /// Navigation.Popup.
    /// </summary>
    public static async Task<T[]?> ExecutePopup<T>(Action<SelectionViewModel> configure, Func<SelectionViewRefreshArgs, IEnumerable> refresh, bool canTapAway = true)
    {
        var result = await Navigation.Popup<SelectionViewModel, object[]>(model =>
        {
            configure.Invoke(model);
            model.Refresh = refresh;
        }, canTapAway: canTapAway);
        
        // A null popup result stays null. Otherwise Cast<T> throws if an element is not a T, and
        // null elements are removed. For example, [a, null, b] becomes [a, b].
        return result == null ? null : result.Cast<T>().Where(x => x != null).ToArray();
    }

    /// <summary>
    /// Navigates to the view as a page rather than a popup. The typed callback is wrapped so that
    /// Selected receives a T[] with nulls removed, using the same cast rules as ExecutePopup.
    /// </summary>
    public static void Execute<T>(Action<SelectionViewModel> configure, Func<SelectionViewRefreshArgs, IEnumerable> refresh, Action<T[]> selected)
    {
        Navigation.Navigate<SelectionViewModel>((model) =>
        {
            configure.Invoke(model);
            model.Refresh = refresh;
            model.Selected = items =>  selected(items.Cast<T>().Where(x => x != null).ToArray());
        });
    }

    /// <summary>
    /// The model local starts as null! and is assigned inside configure. The refresh lambda reads
    /// it later through the closure, so the lambda would fail if it ran before configure.
    /// </summary>
    public static async Task<ContactShell?> SelectContact()
    {
        ContactModel model = null!;
        var results = await ExecutePopup<ContactShell>(selectionModel =>
        {
            model = new ContactModel(DataAccess,
                () => Filter.All<Contact>()
            );

            // A single selection grid with two equal star-width columns, Name and Email.
            selectionModel.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<ContactShell>()
                {
                    Column = x => x.Name,
                    Caption = "Name",
                    Width = GridLength.Star,
                })
                .Add(new AvaloniaDataGridTextColumn<ContactShell>()
                {
                    Column = x => x.Email,
                    Caption = "Email",
                    Width = GridLength.Star,
                })
                .EndUpdate();

        }, args =>
        {
            // Force is passed straight through, so the popup's refresh decides whether the
            // repository reloads.
            return model.Refresh(args.Force);
        });

        // Only the first picked item is returned, or null when nothing is returned.
        return results?.FirstOrDefault();
    }

    /// <summary>
    /// Same pattern as SelectContact, with one Description column over all delivery types.
    /// </summary>
    public static async Task<DeliveryTypeShell?> SelectDeliveryType()
    {
        DeliveryTypeModel model = null !;

        var results = await ExecutePopup<DeliveryTypeShell>(selectionModel =>
        {
            model = new DeliveryTypeModel(DataAccess,
                () => Filter.All<DeliveryType>()
            );

            selectionModel.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<DeliveryTypeShell>()
                {
                    Column = x => x.Description,
                    Caption = "Description",
                    Width = GridLength.Star,
                })
                .EndUpdate();
                
        }, args =>
        {
            return model.Refresh(args.Force);
        });

        return results?.FirstOrDefault();
    }

    /// <summary>
    /// customiseModel runs after the columns are set up, so callers can change columns, filters or
    /// buttons before the popup loads.
    /// </summary>
    public static async Task<EmployeeShell?> SelectEmployee(Action<SelectionViewModel>? customiseModel = null)
    {
        EmployeeModel model = null!;
        var result = await ExecutePopup<EmployeeShell>(modelView =>
        {
            model = new EmployeeModel(DataAccess, 
                    () => new Filter<Employee>().All()
            );
            
            modelView.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<EmployeeShell>()
                {
                    Width = GridLength.Star,
                    Caption = "Employee",
                    Column = x => x.Name
                })
                .EndUpdate();

            customiseModel?.Invoke(modelView);

        }, (args) =>
        {
            return model.Refresh(args.Force);
        });

        return result?.FirstOrDefault();
        
    }
    
    /// <summary>
    /// Lists all quotes with Title and Number columns, following the same deferred-model pattern as
    /// the other helpers.
    /// </summary>
    public static async Task<QuoteShell?> SelectQuote()
    {
        QuoteModel model = null!;
        var result = await ExecutePopup<QuoteShell>(modelView =>
        {
            model = new QuoteModel(DataAccess, () => Filter.All<Quote>());
            modelView.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<QuoteShell>()
                {
                    Caption = "Title",
                    Column = x => x.Title,
                    Width = GridLength.Star
                })
                .Add(new AvaloniaDataGridTextColumn<QuoteShell>()
                {
                    Caption = "Number",
                    Column = x => x.Number,
                    Width = GridLength.Star
                })
                .EndUpdate();
        }, (args) =>
        {
            return model.Refresh(args.Force);
        });

        return result?.FirstOrDefault();

    }

    /// <summary>
    /// Toggles the favourites view. A bool is passed by value, so the new state is returned and the
    /// caller must store it. For example, false becomes true: the model searches Favourite shells
    /// only and the button reads "Show All". The null-then-set reassignment forces the grid to
    /// rebind to the same model.
    /// </summary>
    private static bool DoSwitchFavourites(SelectionViewButton button, StockLocationLookupModel locationModel, SelectionViewModel model, bool showFavourites)
    {
        if (!showFavourites)
        {
            button.Text = "Show All";
            showFavourites = true;
            locationModel.Search(shell => shell.Favourite);
            model.ItemsSource = null;
            model.ItemsSource = locationModel;
        }
        else
        {
            showFavourites = false;
            button.Text = "Show Favourites";
            locationModel.Search(null);
            model.ItemsSource = null;
            model.ItemsSource = locationModel;
        }
        return showFavourites;
    }

    /// <summary>
    /// Runs in two stages. The popup lists lightweight lookup shells, optionally excluding
    /// locationID. The chosen ID is then loaded through a separate StockLocationModel so that a
    /// full StockLocationShell is returned.
    /// </summary>
    public static async Task<StockLocationShell?> SelectLocation(Guid? locationID = null)
    {
        StockLocationLookupModel locationModel = null!;
        // showFavourites is captured by both the button command and the refresh lambda, so a
        // toggle changes what the next refresh returns.
        SelectionViewButton SwitchFavouritesButton = null!;
        bool showFavourites = false;

        var result = await ExecutePopup<StockLocationLookupShell>(model =>
        {
            model.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<StockLocationLookupShell>()
                {
                    Column = x => x.Code,
                    Caption = "Product",
                    Width = GridLength.Star
                })
                .EndUpdate();

            // With a locationID, the server-side filter excludes that location; otherwise every
            // location is requested.
            var filter = locationID.HasValue ? FilterBuilder.IsNotEqualTo(Filter<StockLocation>.Where(x => x.ID), locationID) : new Filter<StockLocation>().All();
            locationModel = new StockLocationLookupModel(
                DataAccess,
                () => filter,
                () => model.DefaultCacheFileName<StockLocationLookupShell>()
            );

            // Loads the data with a forced reload while configuring, before the popup's own
            // refresh runs.
            locationModel.Refresh(true);

            // showFavourites is still false here, so the button starts as "Favourites". After
            // toggling, it alternates between "Show All" and "Show Favourites".
            SwitchFavouritesButton = new SelectionViewButton()
            {
                Text = showFavourites ? "Show All" : "Favourites",
            };
            SwitchFavouritesButton.Command = new RelayCommand(() =>
            {
                showFavourites = DoSwitchFavourites(SwitchFavouritesButton, locationModel, model, showFavourites);
            });
            model.Buttons.Add(SwitchFavouritesButton);
        }, (args) =>
        {
            // The refresh return value is ignored; the Search result is returned instead, filtered
            // by favourites and by locationID.
            locationModel.Refresh(args.Force);
            if (showFavourites)
                return locationModel.Search(shell => shell.Favourite && ((locationID == null) || (shell.ID != locationID)));
            return locationModel.Search(shell => ((locationID == null) || (shell.ID != locationID)));
        });
        // When nothing is chosen, the method returns before any second lookup happens.
        var selected = result?.FirstOrDefault();

        if (selected == null)
            return null;

        // Filters to exactly the chosen ID, forces a reload, then searches with no predicate.
        // Returns null if that location is not found.
        var locationModel2 = new StockLocationModel(
            DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<StockLocation>.Where(x => x.ID), selected.ID),
            null);
        locationModel2.Refresh(true);
        locationModel2.Search();
        return locationModel2.FirstOrDefault();
    }

    /// <summary>
    /// Lists all warehouses in one Description column. customiseModel is applied after the columns
    /// are set.
    /// </summary>
    public static async Task<StockWarehouseShell?> SelectWarehouse(Action<SelectionViewModel>? customiseModel = null)
    {
        StockWarehouseModel warehouseModel = null!;
        var result = await ExecutePopup<StockWarehouseShell>(model =>
        {
            warehouseModel = new StockWarehouseModel(DataAccess,
                () => new Filter<StockWarehouse>().All()
            );

            model.Columns.BeginUpdate()
            .Add(new AvaloniaDataGridTextColumn<StockWarehouseShell>()
            {
                Caption = "Warehouse",
                Column = x => x.Description,
                Width = GridLength.Star
            })
            .EndUpdate();

            customiseModel?.Invoke(model);

        }, (args) =>
        {
            return warehouseModel.Refresh(args.Force);
        });

        return result?.FirstOrDefault();
    }
    
    /// <summary>
    /// Lists all stock areas in one Description column, using the same pattern as SelectWarehouse.
    /// </summary>
    public static async Task<StockAreaShell?> SelectArea(Action<SelectionViewModel>? customiseModel = null)
    {
        StockAreaModel areaModel = null!;
        var result = await ExecutePopup<StockAreaShell>(model =>
        {
            areaModel = new StockAreaModel(DataAccess,
                () => new Filter<StockArea>().All()
            );

            model.Columns.BeginUpdate()
            .Add(new AvaloniaDataGridTextColumn<StockAreaShell>()
            {
                Caption = "Area",
                Column = x => x.Description,
                Width = GridLength.Star
            })
            .EndUpdate();

            customiseModel?.Invoke(model);

        }, (args) =>
        {
            return areaModel.Refresh(args.Force);
        });

        return result?.FirstOrDefault();
    }
    
    /// <summary>
    /// Lists all purchase-order categories by Code. customiseModel is applied last.
    /// </summary>
    public static async Task<PurchaseOrderCategoryShell?> SelectPOCategory(Action<SelectionViewModel>? customiseModel = null)
    {
        PurchaseOrderCategoryModel categoryModel = null!;
        var result = await ExecutePopup<PurchaseOrderCategoryShell>(model =>
        {
            categoryModel = new PurchaseOrderCategoryModel(DataAccess,
                () => new Filter<PurchaseOrderCategory>().All()
            );

            model.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<PurchaseOrderCategoryShell>()
                {
                    Caption = "Category",
                    Column = x => x.Code,
                    Width = GridLength.Star
                })
                .EndUpdate();

            customiseModel?.Invoke(model);

        }, (args) =>
        {
            return categoryModel.Refresh(args.Force);
        });

        return result?.FirstOrDefault();
    }

    /// <summary>
    /// Lists all suppliers by Name, following the shared deferred-model pattern.
    /// </summary>
    public static async Task<SupplierShell?> SelectSupplier(Action<SelectionViewModel>? customiseModel = null)
    {
        SupplierModel supplierModel = null!;
        var result = await ExecutePopup<SupplierShell>(model =>
        {
            supplierModel = new SupplierModel(DataAccess,
                () => new Filter<Supplier>().All()
            );

            model.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<SupplierShell>()
                {
                    Caption = "Supplier",
                    Column = x => x.Name,
                    Width = GridLength.Star
                })
                .EndUpdate();

            customiseModel?.Invoke(model);

        }, (args) =>
        {
            return supplierModel.Refresh(args.Force);
        });

        return result?.FirstOrDefault();
    }

    /// <summary>
    /// Toggles between this supplier's products and all products, returning the new flag for the
    /// caller to store. For example, supplier items (S, P1) and (S, P2) give pids [P1, P2], so only
    /// those products are shown. A Search with no predicate restores every product.
    /// </summary>
    private static bool DoSwitchSupplier(SelectionViewButton button, SupplierProductModel supplierProductModel, ProductModel productModel, SelectionViewModel model, bool showSupplierProducts, Guid? _supplierID)
    {
        if (!showSupplierProducts)
        {
            button.Text = "All Suppliers";
            showSupplierProducts = true;

            var pids =
                (supplierProductModel.Items)
                    .Where(x => x.SupplierID == _supplierID)
                    .Select(x => x.ProductID)
                    .ToArray();

            productModel.Search(productShell => pids.Contains(productShell.ID));

            model.ItemsSource = null;
            model.ItemsSource = productModel;
        }
        else
        {
            showSupplierProducts = false;
            button.Text = "This Supplier";

            productModel.Search();

            model.ItemsSource = null;
            model.ItemsSource = productModel;
        }
        return showSupplierProducts;
    }

    /// <summary>
    /// showSupplierProducts starts true only when a supplier ID is given, so the list opens already
    /// restricted to that supplier's products.
    /// </summary>
    public static async Task<ProductShell?> SelectProduct(Guid? _supplierID = null, Action<SelectionViewModel>? customiseModel = null)
    {
        ProductModel productModel = null!;
        SupplierProductModel supplierProductModel = null!;
        SelectionViewButton SwitchSupplierButton = null!;
        bool showSupplierProducts = _supplierID.HasValue;

        var result = await ExecutePopup<ProductShell>(model =>
        {
            model.Columns.BeginUpdate().Add(new AvaloniaDataGridTextColumn<ProductShell>()
            {
                Caption = "Product",
                Column = x => x.Name,
                Width = GridLength.Star
            })
            .EndUpdate();

            productModel = new ProductModel(
                DataAccess,
                  () => new Filter<Product>().All(),
                  () => model.DefaultCacheFileName<ProductShell>()
                );

            // Limits the supplier-product data to the given supplier on the server side, or loads
            // every supplier product when no ID is given.
            var filter = _supplierID.HasValue ? FilterBuilder.IsEqualTo(Filter<SupplierProduct>.Where(x => x.Supplier.ID), _supplierID) : Filter.All<SupplierProduct>();

            supplierProductModel = new SupplierProductModel(
                DataAccess,
                () => filter,
                () => model.DefaultCacheFileName<SupplierProductShell>()
            );

            // The button text names the state a press switches to. The button is only added when a
            // supplier ID exists.
            SwitchSupplierButton = new SelectionViewButton()
            {
                Text = showSupplierProducts ? "All Suppliers" : "This Supplier",
            };
            SwitchSupplierButton.Command = new RelayCommand(() =>
            {
                showSupplierProducts = DoSwitchSupplier(SwitchSupplierButton, supplierProductModel, productModel, model, showSupplierProducts, _supplierID);
                
            });

            if(_supplierID.HasValue)
                model.Buttons.Add(SwitchSupplierButton);

            customiseModel?.Invoke(model);
        }, (args) =>
        {
            // Supplier products are refreshed before products so that the pid list is built from
            // current data.
            supplierProductModel.Refresh(args.Force);
            productModel.Refresh(args.Force);
            
            if (showSupplierProducts)
            {
                // Recomputed on every refresh, so the restriction follows the latest
                // supplier-product data.
                var pids =
                    (supplierProductModel.Items)
                    .Where(x => x.SupplierID == _supplierID)
                    .Select(x => x.ProductID)
                    .ToArray();

                return productModel.Search( productShell => pids.Contains(productShell.ID));
            }
            return productModel.Search();
        });
        return result?.FirstOrDefault();
    }

    /// <summary>
    /// Returns null at once when no parcel model is given. Otherwise it lists that model's parcels.
    /// </summary>
    public static async Task<ConsignmentParcelShell?> SelectParcel(ConsignmentParcelModel? parcelModel = null)
    {
        if (parcelModel == null) 
            return null;

        var results = await ExecutePopup<ConsignmentParcelShell>(model =>
        {
            model.Columns.BeginUpdate().Add(new AvaloniaDataGridTextColumn<ConsignmentParcelShell>()
                {
                    Column = x => x.Description,
                    Caption = "Parcel",
                    Width = GridLength.Star
                }
            ).EndUpdate();

            var button = new SelectionViewButton()
            {
                Text = $"All Parcels"
            };
            // Closes the popup without passing any items, unlike Select, which closes with the
            // chosen ones.
            button.Command = new RelayCommand(() => { model.Close(); });
            model.Buttons.Add(button);
            
        }, (args) =>
        {
            return parcelModel.Refresh(args.Force);
        });

        return results?.FirstOrDefault();

    }
    
    /// <summary>
    /// Loads styles once without forcing while configuring. The popup's refresh then calls Refresh
    /// again with its own Force value.
    /// </summary>
    public static async Task<ProductStyleShell?> SelectStyle(Action<SelectionViewModel>? customiseModel = null)
    {
        ProductStyleModel styleModel = null!;
        var result = await ExecutePopup<ProductStyleShell>(model =>
        {
            styleModel = new ProductStyleModel(DataAccess,
                () => new Filter<ProductStyle>().All(),
                () => model.DefaultCacheFileName<ProductStyleShell>());
            styleModel.Refresh(false);
            
            model.Columns.BeginUpdate()
            .Add(new AvaloniaDataGridTextColumn<ProductStyleShell>()
            {
                Column = x => x.Description,
                Caption = "Description",
                Width = GridLength.Auto
            })
            .EndUpdate();

            customiseModel?.Invoke(model);

        }, (args) =>
        {
            return styleModel.Refresh(args.Force);
        });

        return result?.FirstOrDefault();

    }

    /// <summary>
    /// Uses the shared job filter and cache file. The job model's available filter names become the
    /// view's filter buttons.
    /// </summary>
    public static async Task<JobShell?> SelectJob(Action<SelectionViewModel>? customiseModel = null)
    {
        JobModel jobModel = null!;
        var result = await ExecutePopup<JobShell>(model =>
        {
            jobModel = new JobModel(DataAccess,
                Repositories.JobFilter,
                () => model.DefaultCacheFileName<JobShell>());
            jobModel.Refresh(false);

            model.Columns
                .BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<JobShell>()
                {
                    Column = x => x.JobNumber,
                    Caption = "Number",
                    Width = GridLength.Auto
                })
                .Add(new AvaloniaDataGridTextColumn<JobShell>()
                {
                    Column = x => x.Name,
                    Caption = "Name",
                    Width = GridLength.Star
                })
                .EndUpdate();

            model.AddFilters(jobModel.AvailableFilters.Select(x => x.Name).NotNull());
                
            customiseModel?.Invoke(model);

        }, (args) =>
        {
            // The chosen filter name is applied to the model before refreshing, so each refresh
            // reflects the current filter button.
            jobModel.SelectFilter(args.Filter);
            return jobModel.Refresh(args.Force);
        });

        return result?.FirstOrDefault();

    }


    /// <summary>
    /// The activity repository is obtained before the popup opens. The caller's predicate is
    /// applied through Search after every refresh.
    /// </summary>
    public static async Task<ActivityShell?> SelectActivity(Predicate<ActivityShell> filter, Action<SelectionViewModel>? customiseModel = null)
    {
        ActivityModel activityModel = Repositories.Activities();
        
        var result = await ExecutePopup<ActivityShell>(model =>
        {
            model.Columns
                .BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<ActivityShell>()
                {
                    Column = x => x.Code,
                    Width = new GridLength(100),
                    Alignment = global::Avalonia.Media.TextAlignment.Center
                })
                .Add(new AvaloniaDataGridTextColumn<ActivityShell>()
                {
                    Column = x => x.Description,
                    Width = GridLength.Star,
                    Alignment = global::Avalonia.Media.TextAlignment.Start
                })
                .EndUpdate();

            model.AddFilters(activityModel.AvailableFilters.Select(x => x.Name).NotNull());

            customiseModel?.Invoke(model);

        }, (args) =>
        {
            activityModel.SelectFilter(args.Filter);
            activityModel.Refresh(args.Force);
            // The null check runs before the caller's predicate, so the predicate is only given
            // non-null shells.
            activityModel.Search(x => x is not null && filter(x));
            // Returns the model itself rather than the Search result.
            return activityModel;
        });

        return result?.FirstOrDefault();

    }

    /// <summary>
    /// Lists all factories by Name, doing an unforced load while configuring.
    /// </summary>
    public static async Task<ManufacturingFactoryShell?> SelectFactory(Action<SelectionViewModel>? customiseModel = null)
    {
        ManufacturingFactoryModel factoryModel = null!;
        var result = await ExecutePopup<ManufacturingFactoryShell>(model =>
        {
            factoryModel = new ManufacturingFactoryModel(DataAccess,
                () => new Filter<ManufacturingFactory>().All(),
                () => model.DefaultCacheFileName<ManufacturingFactoryShell>());
            factoryModel.Refresh(false);

            model.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<ManufacturingFactoryShell>()
                {
                    Column = x => x.Name,
                    Caption = "Factory",
                    Width = GridLength.Star
                })
                .EndUpdate();

            customiseModel?.Invoke(model);

        }, (args) =>
        {
            return factoryModel.Refresh(args.Force);
        });

        return result?.FirstOrDefault();

    }

    /// <summary>
    /// Takes the shared task model, loads it without forcing, and offers its filters. The grid has
    /// an integer Number column and a Title column.
    /// </summary>
    public static async Task<KanbanShell?> SelectTask(Action<SelectionViewModel>? customiseModel = null)
    {
        KanbanModel taskModel = null!;
        var result = await ExecutePopup<KanbanShell>(model =>
        {
            taskModel = Repositories.TaskModel();
            taskModel.Refresh(false);

            model.Columns.BeginUpdate()
                        .Add(new AvaloniaDataGridIntegerColumn<KanbanShell>()
                        {
                            Column = x => x.Number,
                            Caption = "#",
                            Width = GridLength.Auto
                        }).Add(new AvaloniaDataGridTextColumn<KanbanShell>()
                        {
                            Column = x => x.Title,
                            Caption = "Task",
                            Width = GridLength.Star,
                            Alignment = global::Avalonia.Media.TextAlignment.Start
                        })
                        .EndUpdate();

            model.AddFilters(taskModel.AvailableFilters.Select(x => x.Name).NotNull());

            customiseModel?.Invoke(model);

        }, (args) =>
        {
            // Applies the selected filter before refreshing, in the same way as SelectJob.
            taskModel.SelectFilter(args.Filter);
            return taskModel.Refresh(args.Force);
        });

        return result?.FirstOrDefault();

    }

    /// <summary>
    /// Lists all job stage types with Code and Description columns and exposes the model's named
    /// filters as filter buttons.
    /// </summary>
    public static async Task<JobStageTypeShell?> SelectJobStageType(Action<SelectionViewModel>? customiseModel = null)
    {
        JobStageTypeModel jobStageTypeModel = null!;
        var result = await ExecutePopup<JobStageTypeShell>(model =>
        {
            jobStageTypeModel = new JobStageTypeModel(DataAccess,
                () => Filter.All<JobStageType>(),
                () => model.DefaultCacheFileName<JobStageTypeShell>());
            jobStageTypeModel.Refresh(false);

            model.Columns
                .BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<JobStageTypeShell>()
                {
                    Column = x => x.Code,
                    Caption = "Code",
                    Width = GridLength.Auto
                })
                .Add(new AvaloniaDataGridTextColumn<JobStageTypeShell>()
                {
                    Column = x => x.Description,
                    Caption = "Description",
                    Width = GridLength.Star
                })
                .EndUpdate();

            model.AddFilters(jobStageTypeModel.AvailableFilters.Select(x => x.Name).NotNull());

            customiseModel?.Invoke(model);

        }, (args) =>
        {
            jobStageTypeModel.SelectFilter(args.Filter);
            return jobStageTypeModel.Refresh(args.Force);
        });

        return result?.FirstOrDefault();

    }
}
