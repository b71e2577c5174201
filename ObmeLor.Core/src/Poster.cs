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
/// An engine that posts TPostable through a TPoster configured by TSettings.
/// </summary>
public interface IPosterEngine<TPostable, TPoster, TSettings> : IPosterEngine<TPostable>
    where TPostable : Entity, IPostable, ObmeLor.Core.IRemotable, IPersistent, new()
    where TPoster : class, IPoster<TPostable, TSettings>
    where TSettings : PosterSettings, new()
{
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

/// <summary>
/// A part of a TPostable that is posted along with it.
/// </summary>
public interface IPostableFragment<TPostable> : IPostableFragment
{
}
