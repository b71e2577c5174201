/*
 * Shows the digital forms attached to the current job, and lets the user add a form or open one
 * for editing. The view model builds a JobFormModel from two methods, one for the filter and one
 * for the cache file name, and both read JobShell when they are called. Adding a form picks a
 * template, fills a new shell from it and passes that shell to the shared form host editor.
 * Clicking an existing form sends it down the same editor path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

using Selnoto.Classes;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Converters;

using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

using Components;
using DigitalForms;

public partial class SiteFormsView : UserControl
{
    public SiteFormsView()
    {
        InitializeComponent();
    }
}

public partial class SiteFormsViewModel : SiteModuleViewModel
{
    public override string Title => "Site Forms";

    [ObservableProperty]
    private JobFormModel _forms;

    [ObservableProperty]
    private DigitalFormModel _digitalForms;
    
    [ObservableProperty]
    private int _selectedTab;

    public SiteFormsViewModel()
    {
        Forms = new(DataAccess, NewFormsFilter, GetCacheFileName);
        DigitalForms = Repositories.DigitalForms();
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, AddForm));
    }

    private async Task<bool> AddForm()
    {
        // A null selection ends the method without creating anything, and true is still returned.
        var form = await FormsList.SelectForm<JobForm, Job, JobLink>(DigitalForms);

        if (form is null)
            return true;

        // The new shell is given the current job as its parent and copies the template's ID, code,
        // description and description expression before the editor opens it.
        var shell = Forms.CreateItem();
        shell.ParentID = JobShell.ID;
        shell.FormID = form.ID;
        shell.FormCode = form.Code;
        shell.FormDescription = form.Description;
        shell.FormDescriptionExpression = form.DescriptionExpression;

        DigitalFormsHostViewModel<JobFormModel, JobFormShell, Job, JobLink, JobForm>.EditForm(Forms, shell, JobShell);

        return true;
    }
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        // The refresh reloads only the forms list, and returns a zero interval once the reload has
        // been awaited.
        await Forms.RefreshAsync(false);
        return TimeSpan.Zero;
    }
    
    [RelayCommand]
    private void FormClicked(JobFormShell shell)
    {
        DigitalFormsHostViewModel<JobFormModel, JobFormShell, Job, JobLink, JobForm>.EditForm(Forms, shell, JobShell);
    }

    private Filter<JobForm> NewFormsFilter()
    {
        // When there is no current job, JobShell?.ID passes null into the equality filter on the
        // parent ID.
        return FilterBuilder.IsEqualTo<JobForm, Guid>(x => x.Parent.ID, JobShell?.ID);
    }
    
    private string GetCacheFileName()
    {
        return DefaultCacheFileName<JobFormShell>(JobShell?.ID);
    }
}
