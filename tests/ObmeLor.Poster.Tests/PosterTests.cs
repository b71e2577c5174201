using System.Data.SQLite;
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.Poster.CSV;
using ObmeLor.Poster.Timberline;
using ObmeLor.Scripting;
using Selnoto.Classes;
using Selnoto.Stores;
using Xunit;

namespace ObmeLor.Poster.Tests;

/// <summary>
/// A SQLite database in a temp folder, started as the server starts it. It has no licence, so it is
/// read-only: bills are written into the file directly, and the engine's final save is refused.
/// </summary>
public sealed class DatabaseFixture
{
    public string File { get; }

    public DatabaseFixture()
    {
        // Each fixture gets a new folder, so every test class starts on a fresh database file.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"poster-tests-{Guid.NewGuid():N}")).FullName;
        File = Path.Combine(folder, "test.dbs");
        StoreUtils.RegisterClasses();
        CoreUtils.RegisterClasses();
        SelnotoUtils.RegisterClasses();
        // The test assembly is registered too, so the posters, settings and CsvRow declared here
        // can be found by name.
        CoreUtils.RegisterClasses(typeof(DatabaseFixture).Assembly);
        // Stores are gathered from every loaded assembly after the registrations above, and they
        // must be set before Start.
        DbFactory.Stores = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(),
            type => type is { IsClass: true, IsAbstract: false, IsGenericType: false } && type.GetInterfaces().Contains(typeof(IStore))).ToArray();
        DbFactory.DefaultStore = typeof(BaseStore<>);
        DbFactory.ProviderFactory = new SQLiteProviderFactory(File);
        DbFactory.Start();
        ClientFactory.SetClientType(typeof(LocalClient<>), Platform.Wpf, "1.0");
    }

    public void InsertBill(string number)
    {
        // This goes around the engine, which refuses writes to this unlicensed database. Only ID
        // and Number are filled.
        using var connection = new SQLiteConnection($"Data Source={File}");
        connection.Open();
        using var command = new SQLiteCommand("INSERT INTO [Bill] ([ID], [Number]) VALUES (@id, @number)", connection);
        command.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
        command.Parameters.AddWithValue("@number", number);
        command.ExecuteNonQuery();
    }
}

public class BillTimberlineTestSettings : TimberlinePosterSettings<Bill>
{
    public string Folder { get; set; } = "";

    protected override string DefaultScript() => "";
}

/// <summary>
/// Binds the Timberline engine to bills, with the spare type parameter PosterUtils closes over Bill.
/// </summary>
public class BillTimberlineTestEngine<T> : TimberlinePosterEngine<Bill, BillTimberlineTestSettings>;

/// <summary>
/// Each bill becomes one exported line: a fixed "APIF", the number cut to six characters, and the
/// date, which comes out empty for the unset bill dates in these tests.
/// </summary>
public class BillTimberlineTestRecord
{
    [Index(0)]
    public string RecordID { get; set; } = "APIF";
    [Index(1), TypeConverter(typeof(TimberlinePosterStringConverter), 6)]
    public string Invoice { get; set; } = "";
    [Index(2), TypeConverter(typeof(TimberlinePosterDateConverter))]
    public DateTime InvoiceDate { get; set; }
}

/// <summary>
/// A Timberline poster for bills that writes into the settings' folder instead of asking for a file.
/// </summary>
public class BillTimberlineTestPoster : ITimberlinePoster<Bill, BillTimberlineTestSettings>
{
    public BillTimberlineTestSettings Settings { get; set; } = new();
    public ScriptDocument? Script { get; set; }

    /// <summary>
    /// With no script the post goes ahead; otherwise the script's BeforePost decides.
    /// </summary>
    public bool BeforePost(IDataModel<Bill> model) => Script?.Execute("Module", "BeforePost", [model]) ?? true;

    public IPostResult<Bill> Process(IDataModel<Bill> model)
    {
        var result = new TimberlinePostResult<BillTimberlineTestRecord, Bill>();
        foreach (var bill in model.GetTable<Bill>().ToObjects<Bill>())
        {
            // A bill without a number fails and gets no export line.
            if (string.IsNullOrEmpty(bill.Number))
                result.AddFailed(bill, "No number");
            else
                result.AddSuccess(bill, new BillTimberlineTestRecord { Invoice = bill.Number, InvoiceDate = bill.BillDate });
        }
        // This overwrites bills.csv on each run, and the folder has to exist already.
        using var writer = new StreamWriter(Path.Combine(Settings.Folder, "bills.csv"));
        using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false);
        foreach (var export in result.Exports)
        {
            csv.WriteRecord(export);
            // No header is written, and each record ends in "\r\n", as the expected file shows.
            csv.NextRecord();
        }
        return result;
    }

    public void AfterPost(IDataModel<Bill> model, IPostResult<Bill> result) { }
}

/// <summary>
/// A postable with the columns that the CSV poster's starter script names.
/// </summary>
public class CsvRow : Entity, IRemotable, IPersistent, IPostable
{
    public string Column1 { get; set; } = "";
    public string Column2 { get; set; } = "";
    public string Column3 { get; set; } = "";
    public DateTime Posted { get; set; }
    public PostedStatus PostedStatus { get; set; }
    public string PostedNote { get; set; } = "";
    public string? PostedReference { get; set; }
}

/// <summary>
/// One database is shared by every test in the class, and saved settings stay in it. Each test
/// therefore saves the settings it relies on.
/// </summary>
public class PosterTests(DatabaseFixture database) : IClassFixture<DatabaseFixture>
{
    [Fact]
    public void TimberlineEngineFoundForTheSettingsWritesTheSuccessfulBills()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        PosterUtils.SavePostableSettings<Bill>(new PostableSettings { PosterType = typeof(BillTimberlineTestPoster).EntityName() });
        PosterUtils.SavePosterSettings<Bill, BillTimberlineTestSettings>(new BillTimberlineTestSettings { Folder = folder });
        // "TL-LONGNUMBER" comes out as "TL-LON", and the empty number fails, which leaves two
        // lines.
        foreach (var number in new[] { "TL-1", "TL-LONGNUMBER", "" })
            database.InsertBill(number);
        // Sorting by number fixes the line order of the file: "", then "TL-1", then
        // "TL-LONGNUMBER".
        var model = new AutoDataModel<Bill>(null, Columns.None<Bill>().Add(x => x.ID).Add(x => x.Number).Add(x => x.BillDate),
            new SortOrder<Bill>(x => x.Number));

        // The engine type follows from the poster named in the postable settings, closed over
        // Bill.
        Assert.IsType<BillTimberlineTestEngine<Bill>>(PosterUtils.CreateEngine<Bill>());
        // The bills are written before the engine saves their posted status, which the read-only
        // database refuses.
        Assert.Throws<DbLockedException>(() => PosterUtils.Process(model));
        Assert.Equal("APIF,TL-1,\r\nAPIF,TL-LON,\r\n", System.IO.File.ReadAllText(Path.Combine(folder, "bills.csv")));
    }

    [Fact]
    public void TimberlineScriptFromTheSettingsReachesThePosterOrStopsTheEngine()
    {
        PosterUtils.SavePostableSettings<Bill>(new PostableSettings { PosterType = typeof(BillTimberlineTestPoster).EntityName() });
        var model = new AutoDataModel<Bill>(null);

        PosterUtils.SavePosterSettings<Bill, BillTimberlineTestSettings>(new BillTimberlineTestSettings
            { ScriptEnabled = true, Script = "public class Module { public bool BeforePost(object model) => false; }" });
        // The poster's BeforePost runs the script, whose false cancels the post before anything loads.
        Assert.Null(PosterUtils.Process(model));

        // "public class" cannot compile. CreateEngine builds the engine through reflection, so the
        // compile error arrives wrapped.
        PosterUtils.SavePosterSettings<Bill, BillTimberlineTestSettings>(new BillTimberlineTestSettings { ScriptEnabled = true, Script = "public class" });
        var error = Assert.Throws<System.Reflection.TargetInvocationException>(() => PosterUtils.CreateEngine<Bill>());
        Assert.Equal("Script failed to compile!", error.InnerException?.Message);
    }

    [Fact]
    public void CsvStarterScriptExportsTheModelsRowsUnderItsColumns()
    {
        var script = new ScriptDocument(new CSVPosterSettings().DefaultScript(typeof(CsvRow)));
        // Results is declared before Compile so the export the script stores there can be read
        // back afterwards.
        script.Properties.Add(new ScriptProperty("Results", null));
        Assert.True(script.Compile(), script.Result);
        var row = new CsvRow { Column1 = "a", Column2 = "b, c", Column3 = "d" };
        var table = new CoreTable();
        // The table is filled from the row itself, so the model holds data without a database.
        table.LoadColumns(typeof(CsvRow));
        table.LoadRows([row]);
        var model = new AutoDataModel<CsvRow>(null);
        model.SetTableData(typeof(CsvRow), table);

        Assert.True(script.Execute("Module", "Process", [model]));
        var result = Assert.IsAssignableFrom<ICSVExport<CsvRow>>(script.GetValue("Results"));

        // The engine writes the script's export through its untyped view, as here.
        using var writer = new StringWriter();
        // The block is closed before reading so the writer is flushed; leaveOpen keeps the
        // StringWriter usable.
        using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, true))
        {
            csv.Context.RegisterClassMap(result.ClassMap.ClassMap);
            // WriteRecords<T> is bound at run time, because the record type is only known from the
            // export.
            typeof(CsvWriter).GetMethods().First(x => x.Name == "WriteRecords" && x.GetGenericArguments().Length == 1)
                .MakeGenericMethod(result.Type).Invoke(csv, [result.Records]);
        }
        // ID leads the header, and the value holding a comma is quoted.
        Assert.Equal($"ID,Column1,Column2,Column3\r\n{row.ID},a,\"b, c\",d\r\n", writer.ToString());
        // Exported rows are marked as posted.
        Assert.Equal(PostedStatus.Posted, result.PostedEntities.Single().PostedStatus);
    }
}
