/*
 * Lists the completed, site-visible document milestone files of the current job, plus the job's
 * folders. Both are refreshed together on each refresh. The saved filter settings and the loaded
 * folders then build a search predicate, and the results are shown sorted by code. A menu item
 * opens the filter screen, and picking a document navigates to the single-document viewer.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class SiteDocumentsViewModel : SiteModuleViewModel
{
    
    public override string Title => "Site Documents";

    [ObservableProperty]
    private SiteDocumentsSettings _settings = LocalConfiguration.Load<SiteDocumentsSettings>();
    
    [ObservableProperty]
    public partial JobDocumentSetModel JobDocuments { get; set; }
    
    [ObservableProperty]
    public partial double ScrollOffset { get; set; }
        
    [ObservableProperty]
    public partial JobDocumentFolderModel JobDocumentFolders { get; set; }
    
    public SiteDocumentsViewModel()
    {
        // The lambdas read JobShell on every call, so a refresh picks up the current job; without
        // one, Guid.Empty is used.
        JobDocuments = new JobDocumentSetModel(DataAccess,
            filter: () => Filter<JobDocumentSetMileStoneFile>.Where(x => x.Entity.DocumentSet.Job.ID)
                .IsEqualTo(JobShell?.ID ?? Guid.Empty)
                .And(x => x.Entity.Type.SiteVisible).IsEqualTo(true)
                .And(x => x.Entity.Status).IsEqualTo(JobDocumentSetMileStoneStatus.Completed),
            filename: () => DefaultCacheFileName<JobDocumentSetShell>(JobShell?.ID ?? Guid.Empty)
        );
        JobDocumentFolders = new JobDocumentFolderModel(
            DataAccess,
            filter: () => Filter<JobDocumentSetFolder>.Where(x => x.Job.ID).IsEqualTo(JobShell?.ID ?? Guid.Empty),
            filename: () =>
            DefaultCacheFileName<JobDocumentFolderShell>(JobShell?.ID ?? Guid.Empty));

        // Adds a primary menu entry that runs OpenFilter.
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.lines, OpenFilter));
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        // Both models must finish loading before the predicate is built, because that predicate is
        // built from the loaded folder model.
        await Task.WhenAll(
            JobDocuments.RefreshAsync(false),
            JobDocumentFolders.RefreshAsync(false)
        );
        JobDocuments.SearchPredicate = SiteDocumentsFilterViewModel.BuildSearchPredicate(_settings, JobDocumentFolders);
        JobDocuments.Search(JobDocuments.SearchPredicate, SortJobDocuments);
        return await base.OnRefresh();
    }

    private List<JobDocumentSetShell> SortJobDocuments(List<JobDocumentSetShell> arg)
    {
        // Sorts the list in place by Code and returns the same list; string.Compare puts null
        // codes first.
        arg.Sort((shell, setShell) => string.Compare(shell.Code, setShell.Code));
        return arg;
    }

    /// <summary>
    /// Gives the filter screen the same document and folder models and settings object that this
    /// view model refreshes and searches.
    /// </summary>
    private void OpenFilter() =>
        Navigation.Navigate<SiteDocumentsFilterViewModel>(vm =>
        {
            vm.JobId = JobShell?.ID ?? Guid.Empty;
            vm.Documents = JobDocuments;
            vm.Folders = JobDocumentFolders;
            vm.Settings = _settings;
        });
    
    /// <summary>
    /// The generated command opens the viewer with the tapped set shell, which sets its title and
    /// the record it loads.
    /// </summary>
    [RelayCommand]
    private void SelectJobDocument(JobDocumentSetShell setShell) =>
        Navigation.Navigate<SiteDocumentViewModel>(vm => vm.SetShell = setShell);
}
