/*
 * Shows a single job document. Setting SetShell retitles the module, and each refresh loads the
 * matching document record into Data and FileName. PageCount is derived from those two values, so
 * a multi-page flag can update with it.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using ObmeLor.Avalonia.Platform;

namespace PRS.Avalonia.Modules;

public partial class SiteDocumentViewModel : ModuleViewModel
{
    public override string Title => "View PDF";

    [ObservableProperty]
    public partial JobDocumentSetShell? SetShell { get; set; }
    
    partial void OnSetShellChanged(JobDocumentSetShell? value)
    {
        // A null shell or a blank code falls back to the default title.
        UpdateTitle(string.IsNullOrWhiteSpace(value?.Code) ? "View PDF" : value.Code);
    }
    
    [ObservableProperty]
    public partial DocumentModel Document { get; set; }
    
    [ObservableProperty]
    public partial byte[]? Data { get; set; }

    [ObservableProperty]
    public partial string? FileName { get; set; }

    // returns true if the document has more than one page
    public bool HasMultiplePages => PageCount > 1;

    // returns the number of pages in the document
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMultiplePages))]
    public partial int PageCount { get; set; }
    
    public SiteDocumentViewModel()
    {
        // The filter and cache-file lambdas read SetShell when they are called, not at
        // construction, so a shell assigned later still drives the next refresh; with no shell
        // both use Guid.Empty.
        Document = new DocumentModel(DataAccess,
            filter: () => Filter<Document>.Where(x => x.ID)
                .IsEqualTo(SetShell?.ID ?? Guid.Empty),
            filename: () => DefaultCacheFileName<DocumentShell>(SetShell?.ID ?? Guid.Empty)
        );
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        await Document.RefreshAsync(false);
        // Only the first matching record is used; when none is found, FileName can still come from
        // the shell.
        var file = Document.Items.FirstOrDefault();
        Data = file?.Data;
        FileName = file?.FileName ?? SetShell?.FileName;

        // A count is only requested for data whose extension is PDF in any case, e.g. "plan.pdf"
        // gives ".PDF"; other files, missing data, or a null count from the renderer all give 1.
        PageCount = Data is not null && Path.GetExtension(FileName ?? "").ToUpper() ==".PDF" 
            ? await PlatformTools.PdfRenderer.PdfPageCountAsync(Data) ?? 1 
            : 1;
        
        return TimeSpan.Zero; 
    }
}
