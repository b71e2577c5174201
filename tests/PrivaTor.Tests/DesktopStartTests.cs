using System.Data.SQLite;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using PrivaTor;
using Selnoto.Classes;
using Selnoto.Stores;
using Xunit;

namespace PrivaTor.Tests;

/// <summary>
/// The connection profiles the desktop client starts from, as App.OnStartup and the database
/// configuration window keep them.
/// </summary>
public class DatabaseSettingsTests
{
    [Fact]
    public void ProfilesAreSavedAndLoadedByName()
    {
        var folder = Path.Combine(Path.GetTempPath(), $"privator-profiles-{Guid.NewGuid():N}");
        var window = Guid.NewGuid();
        new LocalConfiguration<DatabaseSettings>(folder, "Head Office").Save(new DatabaseSettings
        {
            IsActive = true,
            DatabaseType = DatabaseType.Remote,
            URLs = ["10.1.1.5:8000", "office.example:8000"],
            Protocol = SerializerProtocol.WebSocket,
            LoginType = LoginType.Pin,
            SecondaryWindows = { [window] = new SecondaryWindowSettings { Section = "Projects", Module = "Jobs", Left = 10, Width = 800 } }
        });
        new LocalConfiguration<DatabaseSettings>(folder, "Laptop").Save(new DatabaseSettings { DatabaseType = DatabaseType.Server, FileName = "c:/data/prs.dbs" });

        var all = new LocalConfiguration<DatabaseSettings>(folder, "").LoadAll();

        Assert.Equal(new[] { "Head Office", "Laptop" }, all.Keys.Order());
        var office = all["Head Office"];
        Assert.True(office.IsActive);
        Assert.Equal(DatabaseType.Remote, office.DatabaseType);
        Assert.Equal(new[] { "10.1.1.5:8000", "office.example:8000" }, office.URLs);
        Assert.Equal(SerializerProtocol.WebSocket, office.Protocol);
        Assert.Equal(LoginType.Pin, office.LoginType);
        Assert.Equal("Jobs", office.SecondaryWindows[window].Module);
        Assert.Equal(800, office.SecondaryWindows[window].Width);
        Assert.Equal("c:/data/prs.dbs", all["Laptop"].FileName);
        Assert.False(all["Laptop"].IsActive);
    }

    /// <summary>
    /// The database configuration window asks for a restart only when a value read at start-up
    /// changed; the colour scheme is applied at once.
    /// </summary>
    [Fact]
    public void RestartIsRequiredOnlyForStartupValues()
    {
        DatabaseSettings Running() => new() { DatabaseType = DatabaseType.Remote, URLs = ["a:1"], ColorScheme = "#FF0000FF", Logo = [1, 2] };

        Assert.False(Running().RestartRequired(Running()));

        var colour = Running();
        colour.ColorScheme = "#FF00FF00";
        colour.UserID = "FRED";
        Assert.False(colour.RestartRequired(Running()));

        var urls = Running();
        urls.URLs = ["a:1", "b:2"];
        Assert.True(urls.RestartRequired(Running()));

        var logo = Running();
        logo.Logo = [1, 3];
        Assert.True(logo.RestartRequired(Running()));

        var type = Running();
        type.DatabaseType = DatabaseType.Local;
        Assert.True(type.RestartRequired(Running()));
    }
}

/// <summary>
/// A Server-type profile starts its embedded SQLite database in the client's own process.
/// </summary>
public class LocalDatabaseTests
{
    [Fact]
    public void StartCreatesTheDatabaseWithTheStoresAndKeepsTheLicenceCheck()
    {
        // Lower case: the module settings are kept beside the database under its lower-cased path.
        var folder = Path.Combine(Path.GetTempPath(), $"privator-local-{Guid.NewGuid():N}", "data");
        var settings = new DatabaseSettings { DatabaseType = DatabaseType.Server, FileName = Path.Combine(folder, "prs.dbs"), JobPrefix = "J" };
        CoreUtils.RegisterClasses();
        SelnotoUtils.RegisterClasses();
        StoreUtils.RegisterClasses();
        var reports = new List<string>();

        // Without a licence the database is read-only, so the ADMIN user of a new database is not
        // written and the start reports that.
        Assert.Throws<DbLockedException>(() => LocalDatabase.Start(settings, new SynchronousProgress(reports)));

        Assert.True(File.Exists(settings.FileName));
        Assert.Equal(new[] { "Configuring Stores", "Starting Local Database", "Checking Database" }, reports);
        Assert.Contains(typeof(EquipmentStore), DbFactory.Stores);
        Assert.NotEqual(Guid.Empty, DbFactory.ID);
        Assert.Equal(DbFactory.ID, ClientFactory.DatabaseID);

        using var connection = new SQLiteConnection($"Data Source={settings.FileName}");
        connection.Open();
        using var command = new SQLiteCommand("SELECT COUNT(*) FROM [User]", connection);
        Assert.Equal(0L, command.ExecuteScalar());
    }

    private sealed class SynchronousProgress(List<string> reports) : IProgress<string>
    {
        public void Report(string value) => reports.Add(value);
    }
}
