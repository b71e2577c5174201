/*
 * View model for editing a document, holding the document and an editing flag.
 */
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRSClasses;

namespace PRS.Avalonia.Modules;

public partial class SubmitDocsEditorViewModel : ViewModel
{
    /// <summary>
    /// Starts as true.
    /// </summary>
    public bool IsEditing { get; set; } = true;
    
    /// <summary>
    /// DocumentProp is passed through nameof, so that member reference is checked at compile time.
    /// </summary>
    [AutoGenerateProperty(null, false, nameof(DocumentProp))]
    public DocumentShell Document { get; set; }
}
