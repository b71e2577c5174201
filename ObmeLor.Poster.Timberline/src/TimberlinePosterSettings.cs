/*
 * Settings base whose default script does not depend on the postable type.
 */
using System;

using ObmeLor.Core;

namespace ObmeLor.Poster.Timberline;

public abstract class TimberlinePosterSettings<TEntity> :
    PosterSettings
{
    protected abstract string DefaultScript();

    /// <summary>
    /// The type argument is ignored.
    /// </summary>
    public override string DefaultScript(Type TPostable)
    {
        return DefaultScript();
    }

    protected TimberlinePosterSettings() : base() { }
}
