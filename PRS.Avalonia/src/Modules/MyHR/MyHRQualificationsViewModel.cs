/*
 * Lists the current employee's qualifications and lets them add or open one. The plus menu item
 * opens a selection popup over all qualifications. Picking one builds a new employee qualification
 * item and navigates to the edit view with it, while tapping an existing entry opens the same edit
 * view with that entry. The list comes from Repositories.MyQualifications and is force-refreshed
 * on each module refresh.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Avalonia.Controls;
using Avalonia.Media;

using Selnoto.Classes;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules.MyHR;

public partial class MyHRQualificationsViewModel : ModuleViewModel
{
    public override string Title => "Qualifications";

    [ObservableProperty] private EmployeeQualificationModel _qualifications;

    public MyHRQualificationsViewModel() : base()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, AddClick));

        // Sets the backing field directly, so no property-changed notification is raised during
        // construction.
        _qualifications = Repositories.MyQualifications;
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        await Qualifications.RefreshAsync(true);
        return TimeSpan.Zero;
    }

    private async Task<bool> AddClick()
    {
        // A fresh lookup model is created per click, with its filters defined through
        // LookupFactory for Qualification.
        var qualifications = new QualificationModel(DataAccess, LookupFactory.DefineFilter<Qualification>);

        // The first lambda sets up the popup grid with a single star-width column and the non-null
        // filter names. The second lambda is the popup's loader: it applies the chosen filter,
        // then refreshes, passing the force flag through.
        var result = await SelectionViewModel.ExecutePopup<QualificationShell>(
            model =>
            {
                model.Columns.BeginUpdate()
                    .Add(new AvaloniaDataGridTextColumn<QualificationShell>()
                    {
                        Column = x => x.Description,
                        Width = GridLength.Star,
                        Caption = "Qualification"
                    })
                    .EndUpdate();

                model.AddFilters(qualifications.AvailableFilters.Select(x => x.Name).NotNull());
            },
            args =>
            {
                qualifications.SelectFilter(args.Filter);
                return qualifications.Refresh(args.Force);
            },
            true);

        // Only the first selected item is used; a null or empty result, such as a cancelled popup,
        // skips navigation, and the method still returns true.
        if (result?.FirstOrDefault() is { } shell)
        {
            // The new item links the picked qualification to the current employee and copies its
            // description for display.
            var newShell = Qualifications.CreateItem();
            newShell.QualificationID = shell.ID;
            newShell.EmployeeID = Repositories.Me.ID;
            newShell.Description = shell.Description;
            Navigation.Navigate<MyHRQualificationsEditViewModel>(model => model.Shell = newShell);
        }

        return true;
    }

    [RelayCommand]
    private void QualificationClicked(EmployeeQualificationShell shell)
    {
        Navigation.Navigate<MyHRQualificationsEditViewModel>(model => model.Shell = shell);
    }
}
