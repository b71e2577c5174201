/*
 * Wires the Timberline poster into the shared engine. The engine creates the poster, gives it the
 * script document, and then forwards the pre-post check, the processing and the post-post step to
 * it unchanged.
 */
using ObmeLor.Core;
using ObmeLor.Poster.Shared;

namespace ObmeLor.Poster.Timberline;

public class TimberlinePosterEngine<TPostable, TSettings> : BasePosterEngine<TPostable, ITimberlinePoster<TPostable, TSettings>, TSettings>
    where TSettings : TimberlinePosterSettings<TPostable>, new()
    where TPostable : Entity, IPostable, IPersistent, IRemotable, new()
{
    protected override ITimberlinePoster<TPostable, TSettings> CreatePoster()
    {
        var result = base.CreatePoster();
        // The script is set here, when the poster is created, so it is already in place when
        // BeforePost, Process and AfterPost reach the poster.
        result.Script = GetScriptDocument();
        return result;
    }
    
    public override bool BeforePost(IDataModel<TPostable> model)
    {
        return Poster.BeforePost(model);
    }

    /// <summary>
    /// The shared base calls this for the main work, and all of it is done by the poster's Process.
    /// </summary>
    protected override IPostResult<TPostable> DoProcess(IDataModel<TPostable> model)
    {
        return Poster.Process(model);
    }

    public override void AfterPost(IDataModel<TPostable> model, IPostResult<TPostable> result)
    {
        Poster.AfterPost(model, result);
    }
}
