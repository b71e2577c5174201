using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BluetoothLENet;
using BRIVOTO.Avalonia.Settings;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Avalonia.Platform.Desktop;
using ObmeLor.Core;
using Selnoto.Classes;
using BRIVOTO.Avalonia.Modules;
using PRS.Avalonia.Components;
using PRS.Avalonia.Login;
using PRS.Avalonia.Modules.MyHR;
using PRS.Avalonia.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(PRS.Avalonia.Modules.Tests.Client))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRS.Avalonia.Modules.Tests;

/// <summary>
/// The client as Program.Main starts it, signed in through Settings and Login to one server for the
/// assembly (DbFactory and ClientFactory are static): a SQLite database with no licence, so
/// read-only, whose user, that user's employee, one assignment for today, one product held in a
/// warehouse bay, a second empty bay, one piece of equipment and one blocking qualification of the
/// employee's that is not yet qualified and has no expiry are written into the file before the server
/// starts. Modules are opened
/// by tapping their Home tiles.
/// </summary>
public static class Client
{
    private const string Password = "secret";
    public static readonly Guid EmployeeID = Guid.NewGuid();
    public static readonly Guid AssignmentID = Guid.NewGuid();
    public static readonly Guid EquipmentID = Guid.NewGuid();
    // Started off the UI thread: the server's socket loops must not run on the dispatcher that the
    // client blocks while it waits for the server's answers.
    private static readonly Lazy<int> Port = new(() => Task.Run(StartServer).Result);
    private static MainWindow? _window;

    public static AppBuilder BuildAvaloniaApp()
    {
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"prs-avalonia-modules-{Guid.NewGuid():N}")).FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        // The headless dispatcher and xunit each hold a pool thread for the whole run; the client's
        // sync-over-async queries need more than the two a two-core machine starts with.
        ThreadPool.SetMinThreads(16, 16);
        PlatformTools.Register<IPdfRenderer, Desktop_PdfRenderer>();
        PlatformTools.Register<IBluetooth, Desktop_Bluetooth>();
        PlatformTools.Register<IAppVersion, Desktop_AppVersion>();
        PlatformTools.Register<IImageTools, Desktop_ImageTools>();
        PlatformTools.Register<IPermissions, Desktop_Permissions>();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    private static int StartServer() =>
        TestServer.Start(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "test.dbs"), connection =>
        {
            var userID = Guid.NewGuid().ToString();
            TestServer.Execute(connection, "INSERT INTO [User] ([ID], [UserID], [Password]) VALUES (@p0, @p1, @p2)", userID, "ALPHA", Password);
            TestServer.Execute(connection, "INSERT INTO [Employee] ([ID], [Code], [Name], [User.ID]) VALUES (@p0, @p1, @p2, @p3)", EmployeeID.ToString(), "E1", "First Employee", userID);
            TestServer.Execute(connection, "INSERT INTO [Assignment] ([ID], [Number], [Title], [Date], [Employee.ID]) VALUES (@p0, @p1, @p2, @p3, @p4)",
                AssignmentID.ToString(), 1, "Site visit", DateTime.Today, EmployeeID.ToString());
            var productID = Guid.NewGuid().ToString();
            TestServer.Execute(connection, "INSERT INTO [Product] ([ID], [Code], [Name]) VALUES (@p0, @p1, @p2)", productID, "P1", "Bracket");
            // Five brackets received into bay L1; L2 is empty.
            var (warehouseID, areaID, bayID) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
            TestServer.Execute(connection, "INSERT INTO [StockWarehouse] ([ID], [Code], [Description], [Active]) VALUES (@p0, @p1, @p2, @p3)", warehouseID, "W1", "Main", 1);
            TestServer.Execute(connection, "INSERT INTO [StockArea] ([ID], [Code], [Description], [Active], [Warehouse.ID]) VALUES (@p0, @p1, @p2, @p3, @p4)", areaID, "A1", "Racks", 1, warehouseID);
            foreach (var (id, code) in new[] { (bayID, "L1"), (Guid.NewGuid().ToString(), "L2") })
                TestServer.Execute(connection, "INSERT INTO [StockLocation] ([ID], [Code], [Description], [Active], [Area.ID], [Warehouse.ID]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", id, code, "Bay " + code, 1, areaID, warehouseID);
            TestServer.Execute(connection, "INSERT INTO [StockMovement] ([ID], [Product.ID], [Location.ID], [Received], [Issued], [Date], [Type], [Employee.ID], [Dimensions.Value], [Dimensions.Quantity]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                Guid.NewGuid().ToString(), productID, bayID, 5, 0, DateTime.Today, "Receive", EmployeeID.ToString(), 1, 1);
            TestServer.Execute(connection, "INSERT INTO [Equipment] ([ID], [Code], [Description]) VALUES (@p0, @p1, @p2)", EquipmentID.ToString(), "EQ1", "Cordless drill");
            var qualificationID = Guid.NewGuid().ToString();
            TestServer.Execute(connection, "INSERT INTO [Qualification] ([ID], [Description], [IsBlocking]) VALUES (@p0, @p1, @p2)", qualificationID, "Induction", 1);
            TestServer.Execute(connection, "INSERT INTO [EmployeeQualification] ([ID], [Employee.ID], [Qualification.ID]) VALUES (@p0, @p1, @p2)", Guid.NewGuid().ToString(), EmployeeID.ToString(), qualificationID);
        });

    private static MainViewModel? Main => (MainViewModel?)_window?.DataContext;

    public static object? Current => Main?.Content;

    /// <summary>
    /// Waits for the condition while the window renders, repeating the action until it holds: a tap
    /// made while the page slide is running is dropped by Navigation, as it is for the user.
    /// </summary>
    public static async Task Until(Func<bool> condition, Action? action = null)
    {
        var waited = DateTime.Now;
        while (!condition() && DateTime.Now - waited < TimeSpan.FromSeconds(30))
        {
            action?.Invoke();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            await Task.Delay(50);
        }
    }

    public static UserControl? View(ViewModelBase page) => _window!.GetVisualDescendants().OfType<UserControl>()
        .FirstOrDefault(x => x.DataContext == page && x.GetType().Name == page.GetType().Name.Replace("ViewModel", "View"));

    /// <summary>
    /// Home after signing in through the Settings page and the login page, as the app does.
    /// </summary>
    public static async Task<HomePageViewModel> Home()
    {
        if (_window is null)
        {
            _window = new MainWindow { DataContext = new MainViewModel() };
            _window.Show();
            Navigation.Reset<SettingsViewModel>();
            var settings = Assert.IsType<SettingsViewModel>(Main!.Content);
            settings.Urls[0].Path = $"127.0.0.1:{Port.Value}";
            (settings.UserID, settings.Password) = ("ALPHA", Password);
            settings.PrimaryMenu.Items[0].TapCommand!.Execute(null);
            Assert.IsType<LoginViewModel>(Main!.Content);
        }
        else
            Navigation.Reset<HomePageViewModel>();
        await Until(() => Main!.Content is HomePageViewModel { DataReady: true });
        return Assert.IsType<HomePageViewModel>(Main!.Content);
    }

    /// <summary>
    /// Taps the tile as the user does and waits for its page to load; the page must show its own view.
    /// </summary>
    public static async Task<T> Open<T>(AvaloniaModuleCollection modules, string title) where T : ViewModelBase
    {
        var tile = modules.Items.Single(x => x.Title == title);
        Assert.True(tile.IsVisible);
        var before = Main!.Content;
        await Until(() => Main.Content != before, () => tile.TapCommand!.Execute(null));
        var page = Assert.IsAssignableFrom<T>(Main.Content);
        await Until(() => page.DataReady && View(page) is not null);
        Assert.True(page.DataReady);
        Assert.NotNull(View(page));
        return page;
    }

    /// <summary>
    /// Opens each page a menu module lists, coming back to the menu after each.
    /// </summary>
    public static async Task OpenEach(ViewModelBase menu, AvaloniaModuleCollection modules, params string[] titles)
    {
        foreach (var title in titles)
        {
            await Open<ViewModelBase>(modules, title);
            await Back(menu);
        }
    }

    public static async Task Back(ViewModelBase menu)
    {
        await Until(() => Main!.Content == menu, Navigation.Back);
        Assert.Same(menu, Main!.Content);
    }
}

public class FieldWorkModulesTests
{
    [AvaloniaFact]
    public async Task OpenWithTheEmployeesAssignmentAsAMeetingAndNoTasksPlansOrClockings()
    {
        var home = await Client.Home();
        // Not clocked on: Home's Select Job and Select Task stay disabled.
        await Client.Until(() => Client.View(home) is not null);
        var homeButtons = Client.View(home)!.GetVisualDescendants().OfType<Button>().ToArray();
        Assert.False(homeButtons.Single(x => x.Command == home.SelectJobCommand).IsEnabled);
        Assert.False(homeButtons.Single(x => x.Command == home.SelectTaskCommand).IsEnabled);
        var assignments = await Client.Open<AssignmentsViewModel>(home.Modules, "Assignments");
        // The day's assignments load once the employee list has restored the selection.
        await Client.Until(() => assignments.Model.Items.Any());
        Assert.Equal(Client.AssignmentID, Assert.Single(assignments.Model.Items).ID);
        // The header's buttons: the next day has none, Today brings the assignment back under today's date.
        var header = Client.View(assignments)!.GetVisualDescendants().OfType<Button>().Take(5).ToArray();
        header[4].Command!.Execute(null);
        await Client.Until(() => !assignments.Model.Items.Any());
        header[3].Command!.Execute(null);
        await Client.Until(() => assignments.Model.Items.Any());
        Assert.Equal(DateTime.Today.ToString("dd MMMM yyyy"), header[1].Content);
        Assert.Single(assignments.Model.Items);

        home = await Client.Home();
        Assert.Empty((await Client.Open<MyTasksViewModel>(home.Modules, "My Tasks")).Model.Items);
        home = await Client.Home();
        Assert.Empty((await Client.Open<ProjectPlannerViewModel>(home.Modules, "Planner")).Model.Items);
        home = await Client.Home();
        // Meetings lists the signed-in employee's assignments: the seeded one.
        var meetings = await Client.Open<MeetingsViewModel>(home.Modules, "Meetings");
        await Client.Until(() => meetings.Meetings.Items.Any());
        Assert.Equal(Client.AssignmentID, Assert.Single(meetings.Meetings.Items).ID);
        home = await Client.Home();
        var inOut = await Client.Open<InOutViewModel>(home.Modules, "In/Out");
        Assert.Empty(inOut.Model.Items);
        // Its filter buttons (All, Not In) stand above the board, once their templates are applied.
        int Buttons() => Client.View(inOut)!.GetVisualDescendants().OfType<Button>().Count(x => x.TemplatedParent is ButtonStripItem);
        await Client.Until(() => Buttons() == 2);
        Assert.Equal(2, Buttons());
    }
}

public class HRModulesTests
{
    [AvaloniaFact]
    public async Task MyHROpensEachPageAndNotificationsListNone()
    {
        var home = await Client.Home();
        // The blocking qualification has no expiry, so it is never overdue: nothing is disabled.
        Assert.All(home.Modules.Items, x => Assert.True(x.IsEnabled));
        var hr = await Client.Open<MyHRViewModel>(home.Modules, "My HR");
        Assert.All(hr.Modules.Items, x => Assert.True(x.IsEnabled));
        await Client.OpenEach(hr, hr.Modules, "My Details", "Qualifications", "Digital Forms", "Leave Requests", "Timesheets");
        home = await Client.Home();
        var notifications = await Client.Open<NotificationsViewModel>(home.Modules, "Notifications");
        Assert.Empty(notifications.NotificationsUnread.Items);
        Assert.Empty(notifications.NotificationsHistory.Items);
    }
}

public class HomeAlertsTests
{
    [AvaloniaFact]
    public async Task MyHRTileCountsTheEmployeesQualificationThatNeedsAttention()
    {
        // The badge is the Qualifications count of the employee's EmployeeAlert row.
        var hr = (await Client.Home()).Modules.Items.Single(x => x.Title == "My HR");
        await Client.Until(() => hr.Alert == "1");
        Assert.Equal("1", hr.Alert);
    }
}

public class DeliveriesAndLogisticsModulesTests
{
    [AvaloniaFact]
    public async Task DeliveriesWarehouseOrdersAndProductsOpenWithWhatTheServerHolds()
    {
        var home = await Client.Home();
        var deliveries = await Client.Open<DeliveryModuleViewModel>(home.Modules, "Deliveries");
        await Client.OpenEach(deliveries, deliveries.Modules, "Delivery Scanner", "Delivery List", "Live Maps");

        home = await Client.Home();
        var warehouse = await Client.Open<WarehouseModuleViewModel>(home.Modules, "Warehouse");
        await Client.OpenEach(warehouse, warehouse.Modules, "Receive Stock", "Transfer Stock", "Picking Lists", "Quick Pick");
        // Rearrange Locations shows a card for each bay.
        var relocate = await Client.Open<WarehouseRelocateViewModel>(warehouse.Modules, "Rearrange Locations");
        IEnumerable<string?> Texts() => Client.View(relocate)!.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text);
        await Client.Until(() => Texts().Contains("L2"));
        Assert.Equal(["L1", "L2"], Texts().Where(x => x is "L1" or "L2"));
        await Client.Back(warehouse);

        home = await Client.Home();
        Assert.Empty((await Client.Open<PurchaseOrdersViewModel>(home.Modules, "Purchase Orders")).PurchaseOrders.Items);
        home = await Client.Home();
        var products = await Client.Open<ProductsViewModel>(home.Modules, "Products");
        await Client.Until(() => products.Products.Items.Any());
        Assert.Equal(["Bracket"], products.Products.Items.Select(x => x.Name));
        // Its details list where it is held: five in bay L1 of warehouse W1.
        await Client.Until(() => Client.Current is ProductDetailsViewModel, () => products.ProductSelectedCommand.Execute(products.Products.Items.First()));
        var details = Assert.IsType<ProductDetailsViewModel>(Client.Current);
        await Client.Until(() => details.StockHoldings.Items.Any());
        var held = Assert.Single(details.StockHoldings.Items);
        Assert.Equal(("L1", "W1", 5.0), (held.LocationCode, held.WarehouseCode, held.Units));
    }
}

public class WarehouseTransferTests
{
    [AvaloniaFact]
    public async Task TransferStockMovesPartOfAHoldingAndListsTheMoveOnBothSides()
    {
        var home = await Client.Home();
        var warehouse = await Client.Open<WarehouseModuleViewModel>(home.Modules, "Warehouse");
        var transfer = await Client.Open<WarehouseTransferViewModel>(warehouse.Modules, "Transfer Stock");
        // The two bays as the location popups hand them back.
        var locations = new StockLocationModel(ViewModelBase.DataAccess, () => new Filter<StockLocation>().All());
        await locations.RefreshAsync(true);
        (transfer.SourceLocation, transfer.DestinationLocation) = (locations.Single(x => x.Code == "L1"), locations.Single(x => x.Code == "L2"));
        await transfer.SourceHoldings.RefreshAsync(true);
        var holding = Assert.Single(transfer.SourceHoldings.Items);

        // Tapped again while the page is still sliding in, as a tap then is dropped.
        await Client.Until(() => Client.Current is WarehouseTransferEditViewModel, () => transfer.SelectHoldingCommand.Execute(holding));
        var editor = Assert.IsType<WarehouseTransferEditViewModel>(Client.Current);
        await Client.Until(() => Client.View(editor) is not null);
        // One fewer than the five on hand, then confirmed.
        editor.IncrementDownCommand.Execute(Assert.Single(editor.Transaction.Allocations));
        editor.PrimaryMenu.Items[0].TapCommand!.Execute(null);
        await Client.Until(() => Client.View(transfer)?.GetVisualDescendants().OfType<TextBlock>().Any(x => x.Text == "Transferred To: L2") == true);

        Assert.Equal(4, Assert.Single(transfer.Transactions).Quantity);
        Assert.Contains(Client.View(transfer)!.GetVisualDescendants().OfType<TextBlock>(), x => x.Text == "Transferred To: L2");
    }
}

public class EquipmentModulesTests
{
    [AvaloniaFact]
    public async Task EquipmentOpensItsListMapsScannerAndDigitalKeys()
    {
        var home = await Client.Home();
        var equipment = await Client.Open<EquipmentModuleViewModel>(home.Modules, "Equipment");
        await Client.OpenEach(equipment, equipment.Modules, "Equipment Scanner", "Live Maps");
        var list = await Client.Open<EquipmentListViewModel>(equipment.Modules, "Equipment List");
        await Client.Until(() => list.Equipment.Items.Any());
        Assert.Equal("Cordless drill", Assert.Single(list.Equipment.Items).Description);
        await Client.Back(equipment);

        // A key in range that advertises the equipment's ID beside the key service is listed under the equipment's code.
        var config = new BLECharacteristic(PlatformTools.DigitalKeyConfigId, System.Text.Encoding.UTF8.GetBytes(
            $$"""{"name":"EQ1","warning":"","contact":"","id":"{{Client.EquipmentID}}"}"""));
        BLE.InRange.Add(new BLEDevice("EE:FF", "Key 1", [1], new BLEService(PlatformTools.DigitalKeyServiceId, config), new BLEService(Client.EquipmentID)));
        var keys = await Client.Open<DigitalKeyListViewModel>(equipment.Modules, "Digital Keys");
        await Client.Until(() => keys.Keys?.Length > 0);
        Assert.Equal(("EQ1", "Cordless drill"), (Assert.Single(keys.Keys).Code, keys.Keys[0].Description));
        await Client.Until(() => Client.View(keys)!.GetVisualDescendants().OfType<Label>().Any(x => Equals(x.Content, "EQ1")));
        Assert.Contains(Client.View(keys)!.GetVisualDescendants().OfType<Label>(), x => Equals(x.Content, "EQ1"));
        // Configuring it shows the equipment that the key's stored settings name.
        await Client.Until(() => Client.Current is DigitalKeyEditViewModel, () => keys.ConfigureCommand.Execute(keys.Keys[0]));
        var edit = Assert.IsType<DigitalKeyEditViewModel>(Client.Current);
        await Client.Until(() => edit.SelectedEquipment is not null);
        Assert.Equal("EQ1", edit.SelectedEquipment?.Code);
    }
}

public class SalesAndSiteModulesTests
{
    [AvaloniaFact]
    public async Task QuotesSiteAndFactoryOpenTheirPages()
    {
        var home = await Client.Home();
        var quotes = await Client.Open<QuotesViewModel>(home.Modules, "Quotes");
        // A new quote's editor adds a customer: its street fields show, and Copy fills the postal ones.
        await Client.Until(() => Client.Current is EditQuoteViewModel, () => quotes.PrimaryMenu.Items[0].TapCommand!.Execute(null));
        var quote = Assert.IsType<EditQuoteViewModel>(Client.Current);
        await Client.Until(() => Client.Current is AddCustomerViewModel, () => quote.AddCustomerCommand.Execute(null));
        var customer = Assert.IsType<AddCustomerViewModel>(Client.Current);
        await Client.Until(() => Client.View(customer) is not null);
        (customer.Customer.City, customer.Customer.PostCode) = ("Perth", "6000");
        var view = Client.View(customer)!;
        view.GetVisualDescendants().OfType<Button>().Single(x => Equals(x.Content, "Copy")).Command!.Execute(null);
        Assert.Equal(("Perth", "6000"), (customer.Customer.PostalCity, customer.Customer.PostalPostCode));
        Assert.Equal(2, view.GetVisualDescendants().OfType<TextBox>().Count(x => x.Text == "Perth"));

        home = await Client.Home();
        var site = await Client.Open<SiteViewModel>(home.Modules, "Site Module");
        await Client.OpenEach(site, site.Modules, "Scanner", "ITP Reports", "Site Documents", "Digital Forms", "Manufacturing", "Picking Lists", "Deliveries", "Site Measurements");

        home = await Client.Home();
        var factory = await Client.Open<ManufacturingViewModel>(home.Modules, "Factory");
        await Client.OpenEach(factory, factory.Modules!, "Scanner", "Design List", "Packet List");
    }
}

public class FormsAndDocumentsModulesTests
{
    [AvaloniaFact]
    public async Task FormsSubmitDocsAndScannerListNothingOnAnEmptyDatabase()
    {
        var home = await Client.Home();
        var forms = await Client.Open<FormsViewModel>(home.Modules, "Forms");
        Assert.Empty(forms.Forms.Items);
        Assert.Empty(forms.Kanbans.Items);

        home = await Client.Home();
        Assert.Empty((await Client.Open<SubmitDocsViewModel>(home.Modules, "Submit Docs")).Documents.Items);
        home = await Client.Home();
        await Client.Open<ScannerViewModel>(home.Modules, "Scanner");
    }
}
