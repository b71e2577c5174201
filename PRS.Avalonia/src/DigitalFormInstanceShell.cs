using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Shell for a filled-in digital form that belongs to an entity: the form it follows, its answers
/// and the dates it was started, completed or cancelled.
/// </summary>
public abstract class DigitalFormInstanceShell<TModel, TParent, TParentLink, TEntity> : Shell<TModel, TEntity>, IDigitalFormInstanceShell
    where TModel : ICoreRepository
    where TParent : Entity, new()
    where TParentLink : EntityLink<TParent>, new()
    where TEntity : BaseEntityForm<TParent, TParentLink, TEntity>, IRemotable, IPersistent, new()
{
    public string Number
    {
        get => Get<string>();
        set => Set(value);
    }

    public Guid ParentID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public Guid FormID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string FormCode
    {
        get => Get<string>();
        set => Set(value);
    }

    public string FormDescription
    {
        get => Get<string>();
        set => Set(value);
    }

    public string FormDescriptionExpression
    {
        get => Get<string>();
        set => Set(value);
    }

    public string Description
    {
        get => Get<string>();
        set => Set(value);
    }

    public string Data
    {
        get => Get<string>();
        set => Set(value);
    }

    /// <summary>
    /// Read-only here: mapped from the entity but never set through the shell.
    /// </summary>
    public DateTime Created => Get<DateTime>();

    public DateTime Started
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    public DateTime Completed
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    public DateTime Cancelled
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    /// <summary>
    /// The title is the form's description, not this instance's Description.
    /// </summary>
    public string Title => FormDescription;

    /// <summary>
    /// Keys come from nameof, so renaming a property renames its column. Data maps to FormData, and
    /// Started, Completed and Cancelled map to FormStarted, FormCompleted and FormCancelled.
    /// </summary>
    protected override void ConfigureColumns(ShellColumns<TModel, TEntity> columns)
    {
        columns.Map(nameof(Number), x => x.Number)
            .Map(nameof(ParentID), x => x.Parent.ID)
            .Map(nameof(FormID), x => x.Form.ID)
            .Map(nameof(FormCode), x => x.Form.Code)
            .Map(nameof(FormDescription), x => x.Form.Description)
            .Map(nameof(FormDescriptionExpression), x => x.Form.DescriptionExpression)
            .Map(nameof(Description), x => x.Description)
            .Map(nameof(Data), x => x.FormData)
            .Map(nameof(Created), x => x.Created)
            .Map(nameof(Started), x => x.FormStarted)
            .Map(nameof(Completed), x => x.FormCompleted)
            .Map(nameof(Cancelled), x => x.FormCancelled);
    }

    /// <summary>
    /// Search covers number, form code, form description and description; data and dates are not
    /// searched.
    /// </summary>
    public override string[] TextSearchValues() => [Number, FormCode, FormDescription, Description];
}
