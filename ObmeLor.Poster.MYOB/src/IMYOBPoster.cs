using ObmeLor.Core;
using ObmeLor.Scripting;

namespace ObmeLor.Poster.MYOB;

/// <summary>
/// A poster that sends TPostable to a MYOB company file through the engine's shared connection.
/// </summary>
[Caption("MYOB")]
public interface IMYOBPoster<TPostable, TSettings> : IPoster<TPostable, TSettings>, IGlobalSettingsPoster<MYOBGlobalPosterSettings>
    where TPostable : Entity, IPostable, IRemotable, IPersistent, new()
    where TSettings : MYOBPosterSettings
{
    ScriptDocument? Script { get; set; }
    MYOBConnectionData ConnectionData { get; set; }

    bool BeforePost(IDataModel<TPostable> model);
    IPostResult<TPostable> Process(IDataModel<TPostable> model);
}
