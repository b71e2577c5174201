/*
 * Declares the contract for a poster that gets a script document and then handles a data model in
 * three steps: a check before posting, the processing itself, and a step after posting.
 */
using ObmeLor.Core;
using ObmeLor.Poster.Shared;
using ObmeLor.Scripting;

namespace ObmeLor.Poster.Timberline;

[Caption("Timberline")]
public interface ITimberlinePoster<TEntity, TSettings> :
    IPoster<TEntity, TSettings>
    where TEntity : Entity, IPostable, IRemotable, IPersistent, new()
    where TSettings : TimberlinePosterSettings<TEntity>
{
    /// <summary>
    /// This is write-only, so an implementation cannot hand it back and has to keep it itself.
    /// </summary>
    ScriptDocument Script { set; }
    
    /// <summary>
    /// The engine passes this call straight through, and the returned flag is its result.
    /// </summary>
    bool BeforePost(IDataModel<TEntity> model);
    IPostResult<TEntity> Process(IDataModel<TEntity> model);
    void AfterPost(IDataModel<TEntity> model, IPostResult<TEntity> result);
}
