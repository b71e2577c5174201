using System.Data.SQLite;
using PrivaTor.Integrations.V6;
using Xunit;

namespace PrivaTor.Modules.Tests;

/// <summary>
/// The V6 integration reads the estimating database with SQL whose "1=1" placeholders are swapped
/// for the quote or item filter, and checks a custom query for the columns it must alias.
/// </summary>
public class V6MappingTests
{
    [Fact]
    public void QueriesAreFilteredToTheQuoteOrItems()
    {
        // Both halves of the profile UNION get the quote filter; a quote suffix is quoted safely.
        var profiles = V6QueryHelper.CheckQuoteQuery("", V6Profile.BillOfMaterialsSQL, 1234, "O'B");
        Assert.Equal(2, profiles.Split("q.quote_num = '1234' and coalesce(q.quote_num_suff,'') = 'O''B'").Length - 1);
        Assert.DoesNotContain("1=1", profiles);

        var custom = V6QueryHelper.CheckItemQuery("select g as Code from gasket where 1 = 1", V6Gasket.SQL, [7, 9]);
        Assert.Equal("select g as Code from gasket where qi.quote_item_id in (7,9) ", custom);
    }

    [Fact]
    public void APlainQuoteWithANullSuffixIsFound()
    {
        using var connection = new SQLiteConnection("Data Source=:memory:");
        connection.Open();
        using var command = new SQLiteCommand("create table quote (quote_id, quote_num text, quote_num_suff text, quote_vers);" +
            "insert into quote values (1, '1234', null, 1), (2, '1234', 'A', 1);", connection);
        command.ExecuteNonQuery();
        command.CommandText = V6QueryHelper.CheckQuoteQuery("select q.quote_id from quote q where 1=1", "", 1234, null);
        Assert.Equal(1L, command.ExecuteScalar());
    }

    [Fact]
    public void ACustomQueryMustAliasTheColumnsTheItemReads()
    {
        var errors = new List<string>();
        new V6Glass().ValidateQuery(V6Glass.SQL, errors);
        Assert.Empty(errors);

        new V6Glass().ValidateQuery("select f.code as Code, f.descr as Description, 1 as Quantity, 2 as Cost, 3 as Height from fill", errors);
        Assert.Equal(["Field [Width] does not exist!"], errors);
    }
}
