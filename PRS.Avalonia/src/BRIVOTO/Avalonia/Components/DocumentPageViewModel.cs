/*
 * Loads one document record by its ID and shows its file name as the page title. The constructor
 * builds a model whose filter and cache file name read DocumentID when invoked, not at
 * construction, so the ID can be assigned after the constructor runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using ObmeLor.Core;

using BRIVOTO.Avalonia.Modules;
using PRS.Avalonia;
using PRS.Avalonia.Modules;

namespace BRIVOTO.Avalonia.Components;

internal partial class DocumentPageViewModel : ModuleViewModel
{
    public override string Title => "Unknown Document";

    public DocumentPageViewModel() : base()
    {
        Model = new DocumentModel(DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<Document>.Where(x => x.ID), DocumentID),
            () => this.DefaultCacheFileName<DocumentShell>(DocumentID));
        ProgressVisible = true;
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        await Model.RefreshAsync(true);
        // Takes the first match; if nothing matched, the title is not updated, but the progress
        // indicator is still hidden.
        Document = Model.FirstOrDefault();
        if (Document is not null)
            UpdateTitle(Document.FileName);
        ProgressVisible = false;
        return TimeSpan.Zero;
    }
    
    [ObservableProperty] private Guid _documentID;
    [ObservableProperty] private DocumentModel _model;
    [ObservableProperty] private DocumentShell _document;

}
