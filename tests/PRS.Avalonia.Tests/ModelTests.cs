using Avalonia.Headless.XUnit;
using Avalonia.Media;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRS.Avalonia.Modules;
using Selnoto.Classes;
using Xunit;

namespace PRS.Avalonia.Tests;

/// <summary>
/// The client's models and filters over what the server holds, signed in as the app is.
/// </summary>
public class ModelTests
{
    [AvaloniaFact]
    public async Task ATaskLoadsItsPriorityColour()
    {
        await LoginTests.SignIn<HomePageViewModel>($"127.0.0.1:{LoginTests._port}", "ALPHA");
        var tasks = new KanbanModel(ViewModelBase.DataAccess, () => new Filter<Kanban>().All());
        await tasks.RefreshAsync(true);

        Assert.Equal("#FFFF0000", Assert.Single(tasks.Items).PriorityColour);
    }

    [AvaloniaFact]
    public async Task AProductsHoldingsAcrossBaysAllocateOnlyTheirOwnBaysMovements()
    {
        await LoginTests.SignIn<HomePageViewModel>($"127.0.0.1:{LoginTests._port}", "ALPHA");
        // As the product's details list its holdings.
        var holdings = new StockHoldingModel(ViewModelBase.DataAccess, () => Filter<StockHolding>.Where(x => x.Product.ID).IsEqualTo(LoginTests.ProductID));
        await holdings.RefreshAsync(true);

        var l1 = holdings.Items.Single(x => x.LocationCode == "L1");
        Assert.Equal(5, Assert.Single(holdings.GetAllocations(l1)).Quantity);
    }

    [AvaloniaFact]
    public async Task TheOverdueFilterListsALocationDueLaterTodayThatItsMarkerShowsOverdue()
    {
        await LoginTests.SignIn<HomePageViewModel>($"127.0.0.1:{LoginTests._port}", "ALPHA");
        var selection = new StockLocationSelectionViewModel { Options = { DisplayStockTakeInfo = true } };
        selection.Settings.StockTakeStatus = StockLocationStockTakeStatus.Overdue;
        var location = selection.Locations.CreateItem();
        location.Active = true;
        location.StocktakeFrequency = StockTakeFrequency.Daily;
        location.NextStocktake = DateTime.Today.AddDays(1).AddSeconds(-1);

        Assert.Equal(Brushes.Orange, new StockLocationStockTakeColorConverter().Convert([location, selection], typeof(IBrush), null, System.Globalization.CultureInfo.InvariantCulture));
        Assert.True(selection.FilterShell(location));
    }
}
