using System.Data.SQLite;
using PrivaTor.Integrations.Logikal;
using Xunit;

namespace PrivaTor.Modules.Tests;

/// <summary>
/// The Logikal client runs the default queries on the design program's SQLite export; here on a
/// small database in memory.
/// </summary>
public class LogikalQueryTests
{
    [Fact]
    public void GlassKeepsItsSizesAndGroupsCoverEveryArticleType()
    {
        // An in-memory database lasts only while this connection is open, so every command shares
        // it.
        using var connection = new SQLiteConnection("Data Source=:memory:");
        connection.Open();
        // The tables list only the columns the queries read and give no column types, so SQLite
        // returns the numbers as long.
        using var command = new SQLiteCommand(
            "create table elevations (elevationid, Amount); create table insertions (insertionid, elevationid);" +
            "create table suppliers (SupplierID, CustomerNo, ActiveTitle);" +
            "create table glass (Name, Description, width_output, height_output, Configuration, Amount, Price, insertionid, LK_SupplierID);" +
            "create table articles (ArticleType); create table profilebars (ArticleType);" +
            "insert into elevations values (1, 1); insert into insertions values (1, 1);" +
            "insert into glass values ('G1', 'Clear', 900, 2100, '', 1, 10, 1, null);" +
            "insert into articles values (1), (16); insert into profilebars values (7);", connection);
        command.ExecuteNonQuery();

        // The glass row has no supplier and there are no supplier rows, yet one row is expected,
        // so the query must keep glass without a supplier.
        command.CommandText = LogikalGlass.SQL;
        using (var reader = command.ExecuteReader())
        {
            Assert.True(reader.Read());
            Assert.Equal(900L, reader["Width"]);
            Assert.Equal(2100L, reader["Height"]);
        }

        command.CommandText = LogikalGroup.SQL;
        var groups = new List<string>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                groups.Add((string)reader["Code"]);
        // Only the set of codes is checked, so the order of the rows can change.
        Assert.Equal(["COMPONENTS", "GASKET", "GLASS", "PROFILES"], groups.Order());
    }
}
