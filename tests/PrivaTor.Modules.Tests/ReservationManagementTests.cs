using Selnoto.Classes;
using Xunit;

namespace PrivaTor.Modules.Tests;

/// <summary>
/// Consolidating requisition items queries their stock movements without IDs and groups them into
/// holdings, one for each location, product, style, job and dimensions.
/// </summary>
public class ReservationManagementTests
{
    [Fact]
    public void MovementsLoadedWithoutIdsGroupIntoOneHoldingPerLocation()
    {
        var product = Guid.NewGuid();
        StockMovement Movement(Guid location, double units) =>
            new() { Product = { ID = product }, Location = { ID = location }, Units = units };
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();

        var holdings = new[] { Movement(first, 5), Movement(second, 3), Movement(first, 2) }.GroupMovements();

        Assert.Equal(2, holdings.Count);
        Assert.Equal(7, holdings.Single(x => x.Location.ID == first).Units);
        Assert.Equal(3, holdings.Single(x => x.Location.ID == second).Units);
    }
}
