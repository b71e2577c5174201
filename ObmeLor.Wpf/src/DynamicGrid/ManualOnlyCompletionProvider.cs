using System.Threading.Tasks;
using RoslynPad.Editor;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// Wraps the script editor's completion provider so that completion opens only when asked for
/// (Ctrl+Space, or a request with no trigger), not while typing; a '.' opens it only when AllowDotTrigger is set.
/// </summary>
public class ManualOnlyCompletionProvider : ICodeEditorCompletionProvider
{
    private readonly ICodeEditorCompletionProvider _inner;

    public ManualOnlyCompletionProvider(ICodeEditorCompletionProvider inner)
    {
        _inner = inner;
    }

    public bool AllowSignatureHelp { get; set; }

    /// <summary>
    /// The editor asks with no trigger character when the user invokes completion.
    /// </summary>
    public bool TreatNullTriggerAsManualInvoke { get; set; }

    public bool AllowDotTrigger { get; set; }

    private bool _allowOnce;

    /// <summary>
    /// Lets the next request through whatever its trigger, as Ctrl+Space asks.
    /// </summary>
    public void AllowNextCompletionOnce() => _allowOnce = true;

    public Task<CompletionResult> GetCompletionData(int position, char? triggerChar, bool useSignatureHelp)
    {
        var manual = _allowOnce || (triggerChar is null && TreatNullTriggerAsManualInvoke);
        _allowOnce = false;
        if (manual || (triggerChar == '.' && AllowDotTrigger))
            return _inner.GetCompletionData(position, triggerChar, useSignatureHelp && AllowSignatureHelp);
        return Task.FromResult(new CompletionResult(null, null, false));
    }
}
