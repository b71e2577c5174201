using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Xunit;

namespace ObmeLor.Wpf.Tests;

public class EditModelParent : Entity, IRemotable, IPersistent;

/// <summary>
/// Setters go through SetProperty, so edits are tracked against the last CommitChanges.
/// </summary>
public class EditModelChild : Entity, IRemotable, IPersistent
{
    private Guid _parentID;
    public Guid ParentID { get => _parentID; set => SetProperty(ref _parentID, value); }

    private string _name = "";
    public string Name { get => _name; set => SetProperty(ref _name, value); }
}

/// <summary>
/// The server side of the root model's save: records what is saved and deleted.
/// </summary>
public class RecordingClient<T> : SyncBaseClient<T> where T : Entity, new()
{
    /// <summary>
    /// Statics are kept per closed generic type, so the children's saves and deletes land in
    /// RecordingClient&lt;EditModelChild&gt;, apart from the parent's.
    /// </summary>
    public static readonly List<Guid> Saved = new(), Deleted = new();
    protected override void DoSave(IEnumerable<T> entities, string auditnote) => Saved.AddRange(entities.Select(x => x.ID));
    protected override void DoDelete(IEnumerable<T> entities, string auditnote) => Deleted.AddRange(entities.Select(x => x.ID));
    /// <summary>
    /// Only the batch overloads are expected; a call to a single-entity one throws and fails the
    /// test.
    /// </summary>
    protected override void DoSave(T entity, string auditnote) => throw new NotSupportedException();
    protected override void DoDelete(T entity, string auditnote) => throw new NotSupportedException();
    protected override IValidationData DoValidate(string userid, string password, Guid session = new()) => throw new NotSupportedException();
    protected override IValidationData DoValidate(string pin, Guid session = new()) => throw new NotSupportedException();
    protected override IValidationData DoValidate(Guid session = new()) => throw new NotSupportedException();
    protected override bool DoCheck2FA(string code, Guid? session) => throw new NotSupportedException();
    public override bool IsConnected() => true;
    protected override CoreTable DoQuery(Filter<T> filter, Columns<T> columns, SortOrder<T>? sort = null, CoreRange? range = null) => throw new NotSupportedException();
    protected override T[] DoLoad(Filter<T>? filter = null, SortOrder<T>? sort = null, CoreRange? range = null) => throw new NotSupportedException();
    protected override Dictionary<string, CoreTable> DoQueryMultiple(Dictionary<string, IQueryDef> queries) => throw new NotSupportedException();
    public override DatabaseInfo Info() => throw new NotSupportedException();
    public override string Version() => throw new NotSupportedException();
    public override string ReleaseNotes() => throw new NotSupportedException();
    public override byte[] Installer() => throw new NotSupportedException();
    public override IEnumerable<string> SupportedTypes() => throw new NotSupportedException();
    protected override bool DoPing() => true;
}

public class DynamicGridEditModelTests
{
    [Fact]
    public void NestedDialogSavesKeepTheOuterDeletionAndEarlierEdits()
    {
        CoreUtils.RegisterClasses(typeof(EditModelChild).Assembly);
        // Every entity's client is a RecordingClient, so the root's save lands in the lists above.
        ClientFactory.SetClientType(typeof(RecordingClient<>), Platform.Wpf, "1.0");
        var parent = new EditModelParent { ID = Guid.NewGuid() };
        var kept = new EditModelChild { ID = Guid.NewGuid(), ParentID = parent.ID, Name = "A" };
        var removed = new EditModelChild { ID = Guid.NewGuid(), ParentID = parent.ID };
        // These are committed so all three start unchanged and only the later rename counts as an
        // edit.
        parent.CommitChanges();
        kept.CommitChanges();
        removed.CommitChanges();
        var parentID = DatabaseSchema.PropertyStrict<EditModelParent, Guid>(x => x.ID);
        var childID = DatabaseSchema.PropertyStrict<EditModelChild, Guid>(x => x.ParentID);
        var root = new RootDynamicGridEditModel(null!, typeof(EditModelParent), [parent]);
        root.AddChildEntities<EditModelParent, EditModelChild>(parent, parentID, childID, [kept, removed]);
        // The deletion is made on the root before any nested dialog opens.
        root.DeleteChildEntities<EditModelParent, EditModelChild>(parent, parentID, childID, [removed]);

        // A nested dialog edits the kept child; its tracking is then reset before a second one opens.
        var first = new ChildDynamicGridEditModel(root);
        Assert.True(first.TryGetChildEntities<EditModelParent, EditModelChild>(parent, parentID, childID, out _));
        kept.Name = "B";
        // The first dialog's save hands the rename on to the root.
        first.Save();
        // With tracking reset, the second dialog sees the child as unchanged. Its save must not
        // drop the rename or the deletion.
        kept.CommitChanges();
        var second = new ChildDynamicGridEditModel(root);
        Assert.True(second.TryGetChildEntities<EditModelParent, EditModelChild>(parent, parentID, childID, out _));
        second.Save();
        root.Save();

        // Across all saves, the removed child is deleted once and the kept child is saved once;
        // the removed child is never saved.
        Assert.Equal([removed.ID], RecordingClient<EditModelChild>.Deleted);
        Assert.Equal([kept.ID], RecordingClient<EditModelChild>.Saved);
    }
}
