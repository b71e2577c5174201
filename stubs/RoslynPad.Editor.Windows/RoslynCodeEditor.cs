// Stand-in for RoslynPad.Editor (RoslynPad.Editor.Windows, not served): the code editor the program opens scripts in, on the AvalonEdit stand-in; it offers no completion or colouring of its own.
using ICSharpCode.AvalonEdit;
using Microsoft.CodeAnalysis;
using RoslynPad.Roslyn;

namespace RoslynPad.Editor
{
    /// <summary>Gives completion and signature help to the editor.</summary>
    public interface ICodeEditorCompletionProvider
    {
        Task<CompletionResult> GetCompletionData(int position, char? triggerChar, bool useSignatureHelp);
    }

    public class CompletionResult
    {
        public CompletionResult(IList<object>? completionData, object? overloadProvider, bool useHardSelection)
        {
            CompletionData = completionData;
            OverloadProvider = overloadProvider;
            UseHardSelection = useHardSelection;
        }
        public IList<object>? CompletionData { get; }
        public object? OverloadProvider { get; }
        public bool UseHardSelection { get; }
    }

    public class ClassificationHighlightColors { }

    public class CodeTextEditor : TextEditor
    {
        public ICodeEditorCompletionProvider? CompletionProvider { get; set; }
    }

    public class RoslynCodeEditor : CodeTextEditor
    {
        /// <summary>Puts the text in the editor and gives the document an id in a new project of the host.</summary>
        public Task<DocumentId> InitializeAsync(RoslynHost host, ClassificationHighlightColors highlightColors, string workingDirectory, string documentText, SourceCodeKind sourceCodeKind)
        {
            Text = documentText;
            return Task.FromResult(DocumentId.CreateNewId(ProjectId.CreateNewId()));
        }
    }
}
