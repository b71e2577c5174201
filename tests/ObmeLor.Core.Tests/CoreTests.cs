using ObmeLor.Core;
using Xunit;

namespace ObmeLor.Core.Tests;

public class CoreTests
{
    private static User NewUser(string id, int logins)
    {
        var user = new User { UserID = id, Description = "User " + id, Logins = logins };
        user.CommitChanges();
        return user;
    }

    [Fact]
    public void EntityRoundTripsThroughJsonAndBinary()
    {
        var user = NewUser("fred", 3);
        user.SecurityGroup.ID = Guid.NewGuid();

        var json = Serialization.Deserialize<User>(Serialization.Serialize(user))!;
        Assert.Equal(("fred", 3, user.SecurityGroup.ID, user.ID), (json.UserID, json.Logins, json.SecurityGroup.ID, json.ID));

        var stream = new MemoryStream();
        new CoreBinaryWriter(stream, BinarySerializationSettings.V1_2).WriteObject(user);
        stream.Position = 0;
        var binary = new CoreBinaryReader(stream, BinarySerializationSettings.V1_2).ReadObject<User>();
        Assert.Equal(("fred", 3, user.SecurityGroup.ID, user.ID), (binary.UserID, binary.Logins, binary.SecurityGroup.ID, binary.ID));
    }

    [Fact]
    public void LinkIsASubObjectAndChangesKeepTheOriginalValue()
    {
        var user = NewUser("fred", 3);
        Assert.Same(user, user.SecurityGroup.GetLinkedParent());
        Assert.Equal(nameof(User.SecurityGroup), user.SecurityGroup.GetLinkedPath());
        Assert.False(user.IsChanged());

        user.UserID = "barney";
        user.UserID = "wilma";
        Assert.True(user.IsChanged());
        Assert.Equal("fred", user.OriginalValueList[nameof(User.UserID)]);

        user.CancelChanges();
        Assert.Equal("fred", user.UserID);
        Assert.False(user.IsChanged());
    }

    [Fact]
    public void CustomPropertyChangesKeepTheOriginalValue()
    {
        var colour = new CustomProperty { ClassType = typeof(User), Name = "Colour", PropertyType = typeof(string) };
        DatabaseSchema.Load([colour]);
        try
        {
            var user = NewUser("fred", 3);
            user.UserProperties["Colour"] = "red";
            user.CommitChanges();

            user.UserProperties["Colour"] = "blue";
            Assert.Equal("red", user.OriginalValueList["Colour"]);
            user.CancelChanges();
            Assert.Equal("red", user.UserProperties["Colour"]);
        }
        finally
        {
            DatabaseSchema.Unload([colour]);
        }
    }

    [Fact]
    public void FiltersMatchThroughAndsAndOrs()
    {
        var fred = NewUser("fred", 3);
        var barney = NewUser("barney", 5);
        var wilma = NewUser("wilma", 5);

        var equal = Filter<User>.Where(x => x.UserID).IsEqualTo("fred");
        Assert.True(equal.Match(fred, null));
        Assert.False(equal.Match(barney, null));

        // (Logins = 5 AND UserID = barney) OR UserID = fred
        var combined = Filter<User>.Where(x => x.Logins).IsEqualTo(5)
            .And(x => x.UserID).IsEqualTo("barney")
            .Or(x => x.UserID).IsEqualTo("fred");
        Assert.Equal([true, true, false], new[] { fred, barney, wilma }.Select(x => combined.Match(x, null)));
    }

    [Fact]
    public void FilterConstantsAndSubQueriesSurviveTheBinaryRoundTrip()
    {
        var filter = new Filter<User>(x => x.PasswordExpiration).IsGreaterThanOrEqualTo(FilterConstant.Today);
        filter.And(new Filter<User>(x => x.ID).InQuery(new Filter<User>(x => x.UserID).IsEqualTo("fred"), x => x.ID));

        var read = Serialization.ReadBinary<Filter<User>>(Serialization.WriteBinary(filter, BinarySerializationSettings.Latest), BinarySerializationSettings.Latest)!;
        Assert.Equal(FilterConstant.Today, read.Value);
        var subQuery = Assert.IsType<SubQuery<User>>(read.Ands.Single().Value);
        Assert.Equal("(UserID eq 'fred')", subQuery.GetFilter()!.ToString());
    }

    private class UserModel : DataModel
    {
        public override string Name => "Users";
    }

    [Fact]
    public void LoadingAModelWithACallerFilterKeepsTheStoredFilter()
    {
        var model = new UserModel();
        var query = new DataModelQueryDef<User>(Filter<User>.Where(x => x.Logins).IsEqualTo(5), null!, null!);
        // No client is set, so each load stops at the query after its filters are built.
        Assert.ThrowsAny<Exception>(() => model.LoadModel(["User"], query));
        Assert.Equal("No client type has been set", Assert.ThrowsAny<Exception>(() => model.LoadModel(["User"], query)).Message);
        Assert.Empty(model.ModelTables.Single(x => x.Key == "User").Value.Filter!.Ands);
    }

    [Fact]
    public void LoadingAModelKeepsTheStoredFilterOfAChildTable()
    {
        var model = new UserModel();
        model.AddChildTable<CompanyInformation, Document>(x => x.Logo.ID, x => x.ID, Filter<Document>.Where(x => x.FileName).IsEqualTo("logo.png"), childalias: "Logos");
        Assert.ThrowsAny<Exception>(() => model.LoadModel(["Logos"]));
        Assert.Empty(model.ModelTables.Single(x => x.Key == "Logos").Value.Filter!.Ands);
    }

    [Fact]
    public void AListHoldingANullSurvivesTheBinaryRoundTrip()
    {
        var filter = new Filter<User>(x => x.UserID).InList(new[] { "fred", null });
        filter.And(x => x.Logins).IsEqualTo(5);

        var read = Serialization.ReadBinary<Filter<User>>(Serialization.WriteBinary(filter, BinarySerializationSettings.Latest), BinarySerializationSettings.Latest)!;
        Assert.Equal(new[] { "fred", null }, read.Value);
        Assert.Equal("(Logins eq 5)", read.Ands.Single().ToString());
    }

    [Fact]
    public void EnablingAnEnabledFluentListKeepsItRaisingChanges()
    {
        var list = new FluentList<int>();
        var changes = 0;
        list.OnChanged += (_, _) => changes++;
        list.Enabled = true;
        list.Add(1);
        Assert.Equal((true, 1), (list.Enabled, changes));
    }

    [Fact]
    public void TheNonSimpleCipherDecryptsWhatItEncrypts()
    {
        Assert.Equal("fred", Encryption.Decrypt(Encryption.Encrypt("fred", "secret"), "secret", false));
    }

    [Fact]
    public void EditorColumnsHoldEachRequiredPropertyOnce()
    {
        var columns = new Columns<User>(ColumnTypeFlags.EditorColumns);
        Assert.Single(columns, x => x.Property == nameof(Entity.LastUpdate));
    }

    [Fact]
    public void ComboEditorHandlersRunOncePerLookup()
    {
        var editor = new ComboLookupEditor(typeof(DigitalFormCategoryLookups));
        var calls = 0;
        editor.OnAfterGenerateLookups += (_, _) => calls++;
        editor.Values("AppliesTo");
        editor.Values("AppliesTo");
        Assert.Equal(2, calls);
    }

    [Fact]
    public void CoreExpressionEvaluatesFormulasAndText()
    {
        var variables = new Dictionary<string, object?> { ["Length"] = 2.5, ["Width"] = 4.0, ["Name"] = "Fred" };
        Assert.Equal(10.0, Convert.ToDouble(new CoreExpression("[Length] * [Width]").Evaluate(variables)));
        Assert.Equal("Hello Fred", new CoreExpression("Hello [Name]").Evaluate(variables));
        Assert.Equal("Hello Fred, bye Fred", new CoreExpression("Hello [Name], bye [Name]").Evaluate(variables));
    }

    [Fact]
    public void TabImporterReadsTheHeaderOnTabsAndKeepsAShortRow()
    {
        var importer = new TabImporter<User>();
        importer.Open(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("UserID\tDescription\tLogins\nfred\tFred\n")));
        Assert.True(importer.ReadHeader());
        Assert.Equal(["UserID", "Description", "Logins"], importer.Fields);
        Assert.Equal(new Dictionary<string, string> { ["UserID"] = "fred", ["Description"] = "Fred" }, importer.ReadLine());
    }

    [Fact]
    public void RegisterClassesFindsEntityTypes()
    {
        CoreUtils.RegisterClasses(typeof(User).Assembly);
        Assert.Contains(typeof(User), CoreUtils.Entities);
        Assert.Equal(typeof(User), CoreUtils.GetEntity(typeof(User).EntityName()));
    }
}
