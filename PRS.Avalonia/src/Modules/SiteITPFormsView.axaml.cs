/*
 * Lists the forms filled in under one job ITP, chosen by ItpID, and keeps that ITP's open and
 * closed form counts in step as forms are added or completed. The view passes each candidate form
 * shell from its list search event to the view model. The view model keeps only shells whose
 * ParentID matches ItpID. A refresh reloads the ITP list and the form list together. ITP is looked
 * up in the loaded ITP list on every access, so it stays null until an ITP with that ID has been
 * loaded.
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

using PRS.Avalonia.Components;
using PRS.Avalonia.DigitalForms;

namespace PRS.Avalonia.Modules;

public partial class SiteITPFormsView : UserControl
{
    private SiteITPFormsViewModel Model = null!;

    public SiteITPFormsView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // The view model is read again whenever the DataContext changes. A DataContext of any
        // other type leaves Model null, and the search handler checks for that.
        Model = (DataContext as SiteITPFormsViewModel)!;
    }

    private bool  FormsList_Search(object sender, FormsListSearchEventArgs args)
    {
        // Shells of any other type are rejected, and so is any search made before a view model is
        // set.
        if (args.Shell is not JobITPFormShell shell)
            return false;
        if (Model == null)
            return false;
        return Model.Search(shell);
    }
}

public partial class SiteITPFormsViewModel : ModuleViewModel
{
    public override string Title => ITP?.Description ?? "No ITP Selected";
    
    [ObservableProperty]
    private Guid _itpID;

    [ObservableProperty]
    private JobITPModel _ITPs;
    
    [ObservableProperty]
    private JobITPFormModel _forms;
    
    [ObservableProperty]
    private int _selectedTab;

    /// <summary>
    /// A linear search over the loaded ITPs that returns null when none matches ItpID.
    /// </summary>
    public JobITPShell? ITP => ITPs.FirstOrDefault(x => x.ID == ItpID);

    public SiteITPFormsViewModel()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, AddForm));
    }

    private void AddForm()
    {
        // Nothing is added while no loaded ITP matches ItpID.
        if (ITP is not { } itp)
            return;
        var shell = Forms.AddItem();
        shell.ParentID = itp.ID;
        shell.FormID = itp.FormID;
        shell.FormCode = itp.FormCode;
        shell.FormDescription = itp.FormName;
        shell.Save("Created on Mobile Device");
        // The new form has just been saved with no completion, so it counts as open. SyncRow is
        // then called on the ITP, and Search is run again on the form list.
        itp.Entity.OpenForms += 1;
        itp.SyncRow();         
        Forms.Search();
    }
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        await Task.WhenAll(ITPs.RefreshAsync(false),
            Forms.RefreshAsync(false));
        return TimeSpan.Zero;
    }

    [RelayCommand]
    private void FormClicked(JobITPFormShell shell)
    {
        if (ITP is not { } itp)
            return;
        // A Completed value equal to DateTime.MinValue means the form is not completed. The state
        // is captured before editing so that the callback can compare it afterwards.
        var complete = shell.Completed != DateTime.MinValue;
        DigitalFormsHostViewModel<JobITPFormModel, JobITPFormShell, JobITP, JobITPLink, JobITPForm>.EditForm(Forms, shell, itp, () =>
        {
            var nowcomplete = shell.Completed != DateTime.MinValue;
            // Only a change in completion moves the counts. Completing a form in the editor turns
            // OpenForms 3 and ClosedForms 1 into 2 and 2, and reopening a form reverses that.
            if (complete != nowcomplete)
            {
                if (nowcomplete)
                {
                    itp.Entity.OpenForms -= 1;
                    itp.Entity.ClosedForms += 1;
                }
                else
                {
                    itp.Entity.OpenForms += 1;
                    itp.Entity.ClosedForms -= 1;
                }
            }
        });
    }

    public bool Search(JobITPFormShell shell)
    {
        // A shell is shown only when its ParentID equals ItpID. When ItpID is Guid.Empty, only
        // shells with an empty ParentID match.
        return shell.ParentID == ItpID;
    }
}
