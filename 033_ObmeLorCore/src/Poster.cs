namespace ObmeLor.Core;

/// <summary>
/// The reference returned when this fragment was posted; null before it is posted.
/// </summary>
public interface IPostableFragment
{
    string? PostedReference { get; set; }
}

/// <summary>
/// Posts the entities in the model and returns the result.
/// </summary>
public interface IPosterEngine<TPostable>
    where TPostable : Entity, IPostable, ObmeLor.Core.IRemotable, IPersistent, new()
{
    IPostResult<TPostable> Process(IDataModel<TPostable> model);
}

/// <summary>
/// A poster bound to its settings type.
/// </summary>
public interface IPoster<TEntity, TSettings>
    where TEntity : Entity, IPostable, ObmeLor.Core.IRemotable, IPersistent, new()
    where TSettings : PosterSettings
{
    TSettings Settings { get; set; }
}
