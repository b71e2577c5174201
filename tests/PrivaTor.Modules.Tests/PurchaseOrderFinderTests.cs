using System.Data.SQLite;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using PrivaTor.Panels.DataEntry.Handlers;
using Selnoto.Classes;
using Selnoto.Stores;
using Xunit;

namespace PrivaTor.Modules.Tests;

/// <summary>
/// Data entry matches a document to its purchase order through the client, here against a local
/// SQLite database with no licence (read-only), whose rows are written into the file before it
/// starts. DbFactory and ClientFactory are static: this is the assembly's only class using them.
/// </summary>
public class PurchaseOrderFinderTests
{
    /// <summary>
    /// The database rows and the assertion share this value, so the order is written with this
    /// supplier.
    /// </summary>
    private static readonly Guid Supplier = Guid.NewGuid();

    /// <summary>
    /// The factories are static and can be set up only once, so Lazy runs this setup a single time
    /// for the process.
    /// </summary>
    private static readonly Lazy<bool> Database = new(() =>
    {
        // A fresh directory each run keeps files from earlier runs out of the way.
        var file = Path.Combine(Path.GetTempPath(), $"privator-modules-{Guid.NewGuid():N}", "test.dbs");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Registration comes before DbFactory.Entities is read below.
        CoreUtils.RegisterClasses();
        SelnotoUtils.RegisterClasses();
        StoreUtils.RegisterClasses();
        DbFactory.Stores = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(),
            type => type is { IsClass: true, IsAbstract: false, IsGenericType: false } && type.GetInterfaces().Contains(typeof(IStore))).ToArray();
        DbFactory.DefaultStore = typeof(BaseStore<>);
        // This provider is given the entity types and is started only so the tables exist. The
        // rows then go in through plain SQLite because the unlicensed client is read-only.
        new SQLiteProviderFactory(file) { Types = DbFactory.Entities.Where(x => x.IsClass && !x.IsGenericType && x.IsSubclassOf(typeof(Entity))).ToArray() }.Start();
        using (var connection = new SQLiteConnection($"Data Source={file}"))
        {
            connection.Open();
            var order = Guid.NewGuid().ToString();
            // References are stored as "Supplier.ID" columns holding the ID as a string.
            Execute(connection, "INSERT INTO [PurchaseOrder] ([ID], [PONumber], [Supplier.ID]) VALUES (@p0, @p1, @p2)", order, "123456", Supplier.ToString());
            Execute(connection, "INSERT INTO [PurchaseOrderItem] ([ID], [PurchaseOrder.ID], [Description], [Qty]) VALUES (@p0, @p1, @p2, @p3)",
                Guid.NewGuid().ToString(), order, "Bracket", 4.0);
            // Angle's bill line makes it already billed, which leaves Bracket as the only unbilled
            // item.
            Execute(connection, "INSERT INTO [PurchaseOrderItem] ([ID], [PurchaseOrder.ID], [Description], [Qty], [BillLine.ID]) VALUES (@p0, @p1, @p2, @p3, @p4)",
                Guid.NewGuid().ToString(), order, "Angle", 2.0, Guid.NewGuid().ToString());
        }
        // A second provider without types serves the client once the rows are in the file.
        DbFactory.ProviderFactory = new SQLiteProviderFactory(file);
        DbFactory.Start();
        ClientFactory.SetClientType(typeof(LocalClient<>), Platform.Wpf, "1.0");
        return true;
    });

    private static void Execute(SQLiteConnection connection, string sql, params object[] values)
    {
        using var command = new SQLiteCommand(sql, connection);
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue($"@p{i}", values[i]);
        command.ExecuteNonQuery();
    }

    [Fact]
    public void FindsTheOrderWithItsItemsAndWhichAreBilled()
    {
        Assert.True(Database.Value);

        var order = PurchaseOrderFinder.Find("123456");

        Assert.NotNull(order);
        Assert.Equal(Supplier, order.SupplierId);
        Assert.Equal(["Angle", "Bracket"], order.AllItems.Select(x => x.Description).Order());
        Assert.True(order.AllItems.Single(x => x.Description == "Angle").AlreadyBilled);
        Assert.Equal("Bracket", Assert.Single(order.UnbilledItems).Description);
        Assert.Null(PurchaseOrderFinder.Find("999"));
        // A blank number is expected to find nothing, not to match every order.
        Assert.Null(PurchaseOrderFinder.Find(" "));
    }
}
