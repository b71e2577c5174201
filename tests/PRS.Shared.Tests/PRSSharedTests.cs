using System.Data.SQLite;
using System.Globalization;
using CsvHelper;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using PRS.Shared;
using Selnoto.Classes;
using Selnoto.Stores;
using Xunit;

namespace PRS.Shared.Tests;

/// <summary>
/// Runs without WPF: the server's database engine registers PRS.Shared's classes and update scripts
/// and starts a SQLite database, here one left at an older version.
/// </summary>
public class DatabaseUpdateTests
{
    /// <summary>
    /// This is called twice on one file: first to create it, then again to update it.
    /// </summary>
    private static void Start(string file)
    {
        DbFactory.ProviderFactory = new SQLiteProviderFactory(file);
        DbFactory.Start();
    }

    private static void Execute(string file, string sql, params (string Name, object Value)[] values)
    {
        using var connection = new SQLiteConnection($"Data Source={file}");
        connection.Open();
        using var command = new SQLiteCommand(sql, connection);
        foreach (var (name, value) in values)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    [Fact]
    public void StartingADatabaseOfAnOlderVersionRunsItsUpdateScripts()
    {
        // 8.32 is the version the database is expected to reach once it is updated.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "version.txt"), "8.32");
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"prsshared-{Guid.NewGuid():N}")).FullName, "test.dbs");

        StoreUtils.RegisterClasses();
        CoreUtils.RegisterClasses();
        SelnotoUtils.RegisterClasses();
        PRSSharedUtils.RegisterClasses();
        ConfigurationUtils.RegisterClasses();
        // Update scripts are registered before the first Start so that the second Start can run
        // them.
        DatabaseUpdateScripts.RegisterScripts();
        DbFactory.Stores = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(),
            type => type is { IsClass: true, IsAbstract: false, IsGenericType: false } && type.GetInterfaces().Contains(typeof(IStore))).ToArray();
        DbFactory.DefaultStore = typeof(BaseStore<>);

        // The first start creates the tables at this version; the rows are then written as an 8.31
        // database holds them.
        Start(file);
        var id = Guid.NewGuid();
        // Enabled is written as '0', and the update script is what turns it true.
        Execute(file, "INSERT INTO [Event] ([ID], [Enabled]) VALUES (@id, '0')", ("@id", id.ToString()));
        // Winding the stored version back to 8.31 makes the second start treat the file as older.
        Execute(file, "UPDATE [GlobalSettings] SET [Contents] = @version WHERE [Section] = 'DatabaseVersion'",
            ("@version", new DatabaseVersion { Version = "8.31" }.Serialize()));

        Start(file);

        // The row is read through a new provider after the second start, so the updated row is
        // what comes back.
        var ev = DbFactory.NewProvider(Logger.Main).Query(Filter<Event>.Where(x => x.ID).IsEqualTo(id)).ToObjects<Event>().Single();
        Assert.True(ev.Enabled);
        Assert.Equal(new VersionNumber(8, 32), DbFactory.GetDatabaseVersion());
    }
}

public class TimberlineRecordTests
{
    [Fact]
    public void PurchaseOrderHeaderIsWrittenWithItsWidthsAndCommitmentCode()
    {
        var writer = new StringWriter();
        // The writer is closed before reading so the line is flushed.
        using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
        {
            csv.WriteRecord(new PurchaseOrderTimberlineHeader
            {
                CommitmentID = "PO-0000012345-X",
                CommitmentType = PurchaseOrderTimberlineCommitmentType.PO,
                Description = "Timber",
                VendorID = "SUPPLIER-ACME",
                Date = new DateTime(2026, 3, 4),
            });
        }
        var fields = writer.ToString().Split(',');
        // Fields are cut to width: the commitment ID to 12 characters and the vendor to 10. The
        // type PO is written as "2", after a leading "C".
        Assert.Equal(["C", "PO-000001234", "2", "Timber", "SUPPLIER-A"], fields[..5]);
    }
}
