using System;
using ObmeLor.Core;
using ObmeLor.Scripting;

namespace ObmeLor.Poster.Shared;

public abstract class BasePosterEngine<TPostable, TPoster, TSettings> : PosterEngine<TPostable, TPoster, TSettings> 
    where TPostable : Entity, IPostable, IRemotable, IPersistent, new()
    where TPoster : class, IPoster<TPostable, TSettings>
    where TSettings : PosterSettings, new()
{
    private ScriptDocument? _script;
    /// <summary>
    /// A separate flag is needed because null is also a cached result when scripting is off.
    /// </summary>
    private bool _hasCheckedScript;
    
    /// <summary>
    /// Builds the script document from GetSettings on the first call and caches it, so later
    /// changes to the settings are not picked up.
    /// </summary>
    protected ScriptDocument? GetScriptDocument()
    {
        if (_hasCheckedScript)
        {
            return _script;
        }
        var settings = GetSettings();
        _script = GetScriptDocument(settings);
        // This is set only after the build succeeds, so a compile failure throws first and the
        // next call tries again.
        _hasCheckedScript = true;
        return _script;
    }

    public static ScriptDocument? GetScriptDocument(TSettings settings)
    {
        // Returns null if scripting is disabled or the script is blank or whitespace.
        if (settings.ScriptEnabled && !string.IsNullOrWhiteSpace(settings.Script))
        {
            var scriptDocument = new ScriptDocument(settings.Script);
            if (!scriptDocument.Compile())
            {
                throw new Exception("Script failed to compile!");
            }
            return scriptDocument;
        }
        return null;
    }
}
