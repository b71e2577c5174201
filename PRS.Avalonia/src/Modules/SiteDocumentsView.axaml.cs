/*
 * Filters the list by the site document filter selections: a data context change caches the view
 * model's settings and folder model, and each shell is then tested against a search predicate
 * built from those two.
 */
using ObmeLor.Avalonia;
using ObmeLor.Configuration;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PRS.Avalonia.Components.ListView;
using System;

namespace PRS.Avalonia.Modules;

public class SiteDocumentsSettings: ILocalConfigurationSettings
{
    public Guid DisciplineID { get; set; }
    public Guid TypeID { get; set; }
    public Guid CategoryID { get; set; }
    public Guid ItpID { get; set; }
    public Guid FolderID { get; set; }
}

public partial class SiteDocumentsView : UserControl
{
    private JobDocumentFolderModel? _jobDocumentFolders;
    private SiteDocumentsSettings? _settings;
    
    public SiteDocumentsView()
    {
        this.InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (this.DataContext is SiteDocumentsViewModel viewModel)
        {
            _jobDocumentFolders = viewModel.JobDocumentFolders;
            _settings = viewModel.Settings;
        }
    }
    
    private bool PrsListView_OnFilterShell(IShell shell)
    {
        // Until a view model has supplied both objects, every shell is rejected, so the list shows
        // nothing.
        if (_settings == null || _jobDocumentFolders == null) return false;
        if (shell is not JobDocumentSetShell jobDocumentSetShell) return false;

        // The predicate is rebuilt on each call from the cached objects.
        return SiteDocumentsFilterViewModel
            .BuildSearchPredicate(_settings, _jobDocumentFolders)
            .Invoke(jobDocumentSetShell);
    }
}
