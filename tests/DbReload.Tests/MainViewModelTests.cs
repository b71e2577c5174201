using System.Data.SQLite;
using System.Reflection;
using Xunit;

namespace DbReload.Tests;

public class MainViewModelTests
{
    private static async Task<MainViewModel> Replay(string folder, params string[] logFiles)
    {
        var model = new MainViewModel { SqLiteFile = Path.Combine(folder, "new.db"), LogFiles = logFiles };
        await model.GoCommand.ExecuteAsync(null);
        return model;
    }

    private static List<string> Rows(string folder)
    {
        using var connection = new SQLiteConnection($"Data Source={Path.Combine(folder, "new.db")}");
        connection.Open();
        using var command = new SQLiteCommand("SELECT [ID], [Name] FROM Customer ORDER BY [ID]", connection);
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add($"{reader.GetString(0)}={reader.GetString(1)}");
        return rows;
    }

    [Fact]
    public async Task GoReplaysTheGoodStatementsAndLogsTheBadOne()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var marker = Guid.NewGuid().ToString();
        var journal = Path.Combine(folder, "2024-03-05.sql");
        // One WriteLine a statement, each ending in ";", as LogFileLogger writes the SQLite provider's trace.
        File.WriteAllLines(journal, [
            "CREATE TABLE Customer ([ID] TEXT, [Name] TEXT);",
            "CREATE TRIGGER Customer_BEFOREDELETE BEFORE DELETE ON Customer FOR EACH ROW BEGIN UPDATE Customer SET [Name] = NULL WHERE [ID] = old.ID; END;",
            "INSERT INTO Customer ([ID], [Name]) VALUES ('1', 'Smith; Jones');",
            $"INSERT INTO Missing ([ID]) VALUES ('{marker}');",
            "INSERT INTO Customer ([ID], [Name]) VALUES ('2', 'O''Brien');"]);

        var model = await Replay(folder, journal);

        Assert.Equal(["1=Smith; Jones", "2=O'Brien"], Rows(folder));
        Assert.Contains(marker, Assert.Single(model.Log));
        var logTxt = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!, "log.txt");
        Assert.Contains(marker, File.ReadAllText(logTxt));
        Assert.Equal("Done", model.Progress);
    }

    [Fact]
    public async Task GoReplaysATransactionClosedByCommitStatementByStatement()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var journal = Path.Combine(folder, "2024-03-05.sql");
        File.WriteAllLines(journal, [
            "BEGIN TRANSACTION;",
            "CREATE TABLE Customer ([ID] TEXT, [Name] TEXT);",
            "INSERT INTO Missing ([ID]) VALUES ('1');",
            "INSERT INTO Customer ([ID], [Name]) VALUES ('1', 'first');",
            "COMMIT;",
            "INSERT INTO Customer ([ID], [Name]) VALUES ('2', 'second');"]);

        var model = await Replay(folder, journal);

        Assert.Equal(["1=first", "2=second"], Rows(folder));
        Assert.Contains("INSERT INTO Missing", Assert.Single(model.Log));
    }

    [Fact]
    public async Task GoReplaysADaysJournalBeforeItsLaterSessions()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var first = Path.Combine(folder, "2024-03-05.sql");
        var second = Path.Combine(folder, "2024-03-05_001.sql");
        File.WriteAllLines(first, ["CREATE TABLE Customer ([ID] TEXT, [Name] TEXT);", "INSERT INTO Customer ([ID], [Name]) VALUES ('1', 'first');"]);
        File.WriteAllLines(second, ["UPDATE Customer SET [Name] = 'second' WHERE [ID] = '1';"]);

        var model = await Replay(folder, second, first);

        Assert.Empty(model.Log);
        Assert.Equal(["1=second"], Rows(folder));
    }
}
