using System.Data.SQLite;
using System.Linq.Expressions;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using Selnoto.Classes;
using Selnoto.Stores;
using SkiaSharp;
using Xunit;

namespace ObmeLor.Database.Tests;

/// <summary>
/// One SQLite database in a temp folder, started as the server's DatabaseEngine starts it, with the
/// real stores. It has no licence, so the code makes it read-only.
/// </summary>
public sealed class DatabaseFixture
{
    public string File { get; }

    public DatabaseFixture()
    {
        // Lower case: the module settings are kept beside the database under its lower-cased path.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"data-tests-{Guid.NewGuid():N}")).FullName;
        File = Path.Combine(folder, "test.dbs");
        StoreUtils.RegisterClasses();
        CoreUtils.RegisterClasses();
        CoreUtils.RegisterClasses(typeof(ConditionRow).Assembly);
        SelnotoUtils.RegisterClasses();
        DbFactory.Stores = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(),
            type => type is { IsClass: true, IsAbstract: false, IsGenericType: false } && type.GetInterfaces().Contains(typeof(IStore))).ToArray();
        DbFactory.DefaultStore = typeof(BaseStore<>);
        DbFactory.ProviderFactory = new SQLiteProviderFactory(File);
        DbFactory.Start();
        ClientFactory.SetClientType(typeof(LocalClient<>), Platform.Wpf, "1.0");
    }

    /// <summary>
    /// Writes rows into the database file directly, outside the program.
    /// </summary>
    public void Insert(string sql, params (string Name, object Value)[] values)
    {
        using var connection = new SQLiteConnection($"Data Source={File}");
        connection.Open();
        using var command = new SQLiteCommand(sql, connection);
        foreach (var (name, value) in values)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }
}

/// <summary>
/// The larger of Quantity and Limit, as a condition column.
/// </summary>
public class LargerOfQuantityAndLimit : ICondition<ConditionRow, int, int>
{
    public Expression<Func<ConditionRow, int>> Left => x => x.Quantity;
    public Condition Condition => Condition.Greater;
    public Expression<Func<ConditionRow, int>> Right => x => x.Limit;
    public Expression<Func<ConditionRow, int>> True => x => x.Quantity;
    public Expression<Func<ConditionRow, int>> False => x => x.Limit;
    public ConditionType Type => default;
}

public class ConditionRow : Entity, IRemotable, IPersistent
{
    public int Quantity { get; set; }
    public int Limit { get; set; }
#pragma warning disable CS0612
    [Condition(typeof(LargerOfQuantityAndLimit))]
#pragma warning restore CS0612
    public int Larger { get; set; }
}

public class DataLayerTests(DatabaseFixture database) : IClassFixture<DatabaseFixture>
{
    [Fact]
    public void StartCreatesTheTablesAndGoesReadOnlyWithoutALicence()
    {
        using var connection = new SQLiteConnection($"Data Source={database.File}");
        connection.Open();
        using var command = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", connection);
        using var reader = command.ExecuteReader();
        var tables = new List<string>();
        while (reader.Read())
            tables.Add(reader.GetString(0));
        Assert.Contains("Customer", tables);
        Assert.Contains("TaxCode", tables);
        Assert.Contains("User", tables);
        Assert.True(DbFactory.IsReadOnly);
    }

    [Fact]
    public void LocalClientQueriesWithAFilterAndASort()
    {
        foreach (var (code, name) in new[] { ("C1", "Acme"), ("C2", "Zenith"), ("C3", "Bolt") })
            database.Insert("INSERT INTO [Customer] ([ID], [Code], [Name]) VALUES (@id, @code, @name)",
                ("@id", Guid.NewGuid().ToString()), ("@code", code), ("@name", name));

        var customers = ClientFactory.CreateClient<Customer>().Query(
            Filter<Customer>.Where(x => x.Code).IsNotEqualTo("C1").And(x => x.Code).BeginsWith("C"),
            Columns.None<Customer>().Add(x => x.Code).Add(x => x.Name),
            new SortOrder<Customer>(x => x.Name, SortDirection.Descending)).ToObjects<Customer>().ToArray();

        Assert.Equal(["Zenith", "Bolt"], customers.Select(x => x.Name));
    }

    [Fact]
    public void AStringArrayWhoseFirstElementIsBlankKeepsItsLaterElements()
    {
        var id = Guid.NewGuid();
        database.Insert("INSERT INTO [Kanban] ([ID], [Notes]) VALUES (@id, @notes)",
            ("@id", id.ToString()), ("@notes", SQLiteProvider.Encode(new[] { "", "Call the site" }, typeof(string[]))));

        var kanban = ClientFactory.CreateClient<Kanban>().Query(Filter<Kanban>.Where(x => x.ID).IsEqualTo(id),
            Columns.None<Kanban>().Add(x => x.Notes)).ToObjects<Kanban>().Single();

        Assert.Equal(["", "Call the site"], kanban.Notes);
    }

    [Fact]
    public void AConditionColumnComparesFieldsThatAreAlsoQueried()
    {
        database.Insert("INSERT INTO [ConditionRow] ([ID], [Quantity], [Limit]) VALUES (@id, 3, 7)", ("@id", Guid.NewGuid().ToString()));

        var row = ClientFactory.CreateClient<ConditionRow>().Query(null,
            Columns.None<ConditionRow>().Add(x => x.Quantity).Add(x => x.Limit).Add(x => x.Larger)).ToObjects<ConditionRow>().Single();

        Assert.Equal(7, row.Larger);
    }

    [Fact]
    public void ARenamedEntitySortsByAFieldOfItsRenamedLink()
    {
        foreach (var number in new[] { 1, 2 })
        {
            var list = Guid.NewGuid().ToString();
            database.Insert("INSERT INTO [PickingList] ([ID], [Number]) VALUES (@id, @number)", ("@id", list), ("@number", number));
            database.Insert("INSERT INTO [PickingListItem] ([ID], [PickingList.ID]) VALUES (@id, @list)", ("@id", Guid.NewGuid().ToString()), ("@list", list));
        }

        // RequisitionItem is served from PickingListItem, its Requisition link from PickingList.
        var items = ClientFactory.CreateClient<RequisitionItem>().Query(null,
            Columns.None<RequisitionItem>().Add(x => x.Requisition.Number),
            new SortOrder<RequisitionItem>(x => x.Requisition.Number, SortDirection.Descending)).ToObjects<RequisitionItem>();

        Assert.Equal([2, 1], items.Select(x => x.Requisition.Number));
    }

    [Fact]
    public void AGetterOnlyOverrideOfCreatedKeepsItsStoredColumn()
    {
        // Notification overrides Created only to show it read-only on its form; the value is still stored.
        var created = new DateTime(2026, 1, 2, 3, 4, 5);
        database.Insert("INSERT INTO [Notification] ([ID], [Title], [Created]) VALUES (@id, @title, @created)",
            ("@id", Guid.NewGuid().ToString()), ("@title", "Stored"), ("@created", created.ToString("yyyy-MM-dd HH:mm:ss")));

        var row = ClientFactory.CreateClient<Notification>().Query(
            Filter<Notification>.Where(x => x.Title).IsEqualTo("Stored"),
            Columns.None<Notification>().Add(x => x.Title).Add(x => x.Created)).Rows.Single();

        Assert.Equal(created, row.Get<Notification, DateTime>(x => x.Created));
    }

    [Fact]
    public void AUnionViewAnswersAQueryForAllItsColumns()
    {
        // GeoFence is a view over the addresses that carry a geofence; all its columns include Deleted (the server's GPS location cache reads them).
        database.Insert("INSERT INTO [CompanyInformation] ([ID], [CompanyName], [DeliveryAddress.Geofence]) VALUES (@id, @name, @fence)",
            ("@id", Guid.NewGuid().ToString()), ("@name", "Head office"), ("@fence", "fence"));

        var fences = ClientFactory.CreateClient<GeoFence>().Query(null, Columns.All<GeoFence>()).ToObjects<GeoFence>();

        Assert.Equal(("OFFICE", "Head office"), fences.Select(x => (x.Code, x.Name)).Single());
    }

    [Fact]
    public void StoresStartWhenTwoTrackersShareADeviceID()
    {
        // The GPS store's Init reads every tracker into its device cache at start.
        foreach (var id in new[] { Guid.NewGuid(), Guid.NewGuid() })
            database.Insert("INSERT INTO [GPSTracker] ([ID], [DeviceID]) VALUES (@id, 'TRACKER-1')", ("@id", id.ToString()));

        DbFactory.InitStores();
    }

    [Fact]
    public void NumberingCountsCodesStoredByAnotherProcessAfterItsLastNumber()
    {
        var client = ClientFactory.CreateClient<QuoteDiagram>();
        var first = new QuoteDiagram();
        Assert.Throws<DbLockedException>(() => client.Save(first, ""));
        database.Insert("INSERT INTO [QuoteDiagram] ([ID], [Number]) VALUES (@id, @number)",
            ("@id", Guid.NewGuid().ToString()), ("@number", $"{int.Parse(first.Number) + 1:D4}"));

        var second = new QuoteDiagram();
        Assert.Throws<DbLockedException>(() => client.Save(second, ""));

        Assert.Equal($"{int.Parse(first.Number) + 2:D4}", second.Number);
    }

    [Fact]
    public void UnsettingTheOnlyDefaultKanbanPriorityKeepsItDefault()
    {
        database.Insert("INSERT INTO [KanbanPriority] ([ID], [IsDefault]) VALUES (@id, 1)", ("@id", Guid.NewGuid().ToString()));
        var client = ClientFactory.CreateClient<KanbanPriority>();
        var priority = client.Query(null, null, null).ToObjects<KanbanPriority>().Single();
        priority.IsDefault = false;

        Assert.Throws<DbLockedException>(() => client.Save(priority, ""));
        Assert.True(priority.IsDefault);
    }

    [Fact]
    public void EditingATaxableLinesTaxKeepsExTaxAndMovesIncTax()
    {
        var line = new InvoiceLine { TaxRate = 10, ExTax = 100 };
        Assert.Equal((100.0, 10.0, 110.0), (line.ExTax, line.Tax, line.IncTax));
        line.Tax = 15;
        Assert.Equal((100.0, 115.0), (line.ExTax, line.IncTax));
    }

    [Fact]
    public void DeletingAReturnMovementKeepsTheIssuedProductRecord()
    {
        var (issued, returned, record) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        foreach (var movement in new[] { issued, returned })
            database.Insert("INSERT INTO [StockMovement] ([ID]) VALUES (@id)", ("@id", movement.ToString()));
        database.Insert("INSERT INTO [EmployeeProduct] ([ID], [IssuedMovement.ID], [ReturnedMovement.ID]) VALUES (@id, @issued, @returned)",
            ("@id", record.ToString()), ("@issued", issued.ToString()), ("@returned", returned.ToString()));

        // EmployeeProductStore deletes the return movement when the return is undone.
        database.Insert("DELETE FROM [StockMovement] WHERE [ID] = @id", ("@id", returned.ToString()));

        var product = ClientFactory.CreateClient<EmployeeProduct>().Query(Filter<EmployeeProduct>.Where(x => x.ID).IsEqualTo(record),
            Columns.None<EmployeeProduct>().Add(x => x.IssuedMovement.ID).Add(x => x.ReturnedMovement.ID)).ToObjects<EmployeeProduct>().Single();
        Assert.Equal((issued, Guid.Empty), (product.IssuedMovement.ID, product.ReturnedMovement.ID));
    }

    [Fact]
    public void AContractProposalsLookupListsTheProposalsOfItsContractsQuote()
    {
        var (quote, contract, proposal, row) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid(), Guid.NewGuid());
        database.Insert("INSERT INTO [QuoteContract] ([ID], [Quote.ID]) VALUES (@id, @quote)", ("@id", contract), ("@quote", quote));
        database.Insert("INSERT INTO [QuoteProposal] ([ID], [Quote.ID]) VALUES (@id, @quote)", ("@id", proposal.ToString()), ("@quote", quote));
        database.Insert("INSERT INTO [QuoteContractProposal] ([ID], [Contract.ID]) VALUES (@id, @contract)", ("@id", row.ToString()), ("@contract", contract));

        // The editor loads the row with the columns that the Proposal lookup's filter asks for.
        var columns = LookupFactory.DefineLookupFilterColumns<QuoteContractProposal, QuoteProposal, QuoteProposalLink>(x => x.Proposal);
        var item = ClientFactory.CreateClient<QuoteContractProposal>().Query(Filter<QuoteContractProposal>.Where(x => x.ID).IsEqualTo(row),
            columns.Add(x => x.ID)).ToObjects<QuoteContractProposal>().Single();
        var filter = LookupFactory.DefineLookupFilter<QuoteContractProposal, QuoteProposal, QuoteProposalLink>(x => x.Proposal, item);

        Assert.Equal([proposal], ClientFactory.CreateClient<QuoteProposal>().Query(filter, Columns.None<QuoteProposal>().Add(x => x.ID)).ToObjects<QuoteProposal>().Select(x => x.ID));
    }

    [Fact]
    public void ReadOnlyModeRefusesSavesAndDeletesAfterTheStoreRulesRun()
    {
        var client = ClientFactory.CreateClient<TaxCode>();
        var code = new TaxCode { Code = "GST", Description = "Goods and services", Default = false };

        Assert.Throws<DbLockedException>(() => client.Save(code, ""));

        // TaxCodeStore promotes the only code to the default before the save reaches the provider.
        Assert.True(code.Default);
        Assert.Empty(client.Query(null, null, null).Rows);

        // A stored row can be read but neither changed nor deleted (the store logs the refused delete).
        database.Insert("INSERT INTO [Customer] ([ID], [Code], [Name]) VALUES (@id, 'RO', 'Unchanged')", ("@id", Guid.NewGuid().ToString()));
        var customers = ClientFactory.CreateClient<Customer>();
        var customer = customers.Query(Filter<Customer>.Where(x => x.Code).IsEqualTo("RO"), null, null).ToObjects<Customer>().Single();
        customer.Name = "Changed";
        Assert.Throws<DbLockedException>(() => customers.Save(customer, ""));
        customers.Delete(customer, "");
        Assert.Equal("Unchanged", customers.Query(Filter<Customer>.Where(x => x.Code).IsEqualTo("RO"), null, null).ToObjects<Customer>().Single().Name);
    }

    /// <summary>
    /// Saves a document link to a Document row written outside the program; the store makes the
    /// thumbnail before the read-only provider refuses the save.
    /// </summary>
    private SKBitmap Thumbnail(string fileName, byte[] data)
    {
        var id = Guid.NewGuid();
        database.Insert("INSERT INTO [Document] ([ID], [FileName], [Data]) VALUES (@id, @name, @data)",
            ("@id", id.ToString()), ("@name", fileName), ("@data", data));
        var link = new KanbanDocument();
        link.DocumentLink.ID = id;
        Assert.Throws<DbLockedException>(() => ClientFactory.CreateClient<KanbanDocument>().Save(link, ""));
        return SKBitmap.Decode(link.Thumbnail);
    }

    [Fact]
    public void DocumentStoreMakesThumbnailsOfImagesAndPdfs()
    {
        using var image = new SKBitmap(600, 300);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        using var imageThumbnail = Thumbnail("photo.png", png.ToArray());
        Assert.Equal((256, 128), (imageThumbnail.Width, imageThumbnail.Height));

        var pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
                  + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 400]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF";
        using var pdfThumbnail = Thumbnail("plan.PDF", System.Text.Encoding.ASCII.GetBytes(pdf));
        Assert.InRange(pdfThumbnail.Height, 255, 256);
        Assert.InRange(pdfThumbnail.Width, 127, 128);
    }
}
