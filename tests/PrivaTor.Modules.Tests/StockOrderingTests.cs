using Xunit;

namespace PrivaTor.Modules.Tests;

/// <summary>
/// The stock forecast's order screen counts a line two ways: StockOrder takes the quantities typed
/// in, Breakup the split over jobs and requisitions.
/// </summary>
public class StockOrderingTests
{
    [Fact]
    public void StockOrderUsesTheEnteredQuantitiesAndBreakupTheJobSplit()
    {
        var item = new StockOrderingItem { RequiredQuantity = 10 };
        item.SetJobRequiredQuantity(Guid.NewGuid(), Guid.Empty, 4);
        item.SetJobRequiredQuantity(Guid.NewGuid(), Guid.NewGuid(), 3);
        var first = new StockForecastOrderingItemQuantity { OrderTotal = 6 };
        first.Breakups[new StockForecastBreakupKey(Guid.Empty, Guid.Empty)] = 2;
        var second = new StockForecastOrderingItemQuantity { OrderTotal = 5 };
        second.Breakups[new StockForecastBreakupKey(Guid.NewGuid(), Guid.Empty)] = 1.5;
        item.SetQuantities([first, second]);

        Assert.Equal(10, item.GetRequiredQuantity(StockForecastOrderingType.StockOrder));
        Assert.Equal(7, item.GetRequiredQuantity(StockForecastOrderingType.Breakup));
        Assert.Equal(11, item.GetTotalQuantity(StockForecastOrderingType.StockOrder));
        Assert.Equal(3.5, item.GetTotalQuantity(StockForecastOrderingType.Breakup));
    }
}
