/*
 * Supplies the current user's personal details page. Each refresh reloads the user's record from
 * the shared repository and publishes its first item as Me. The other observable fields are only
 * declared here.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using ObmeLor.Avalonia;
using ObmeLor.Core;

using CommunityToolkit;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Selnoto.Classes;

using Avalonia.Media;

namespace PRS.Avalonia.Modules.MyHR
{
    public partial class MyHRDetailsViewModel : ModuleViewModel
    {
        public override string Title => "Personal Details";

        [ObservableProperty]
        private string _email;

        [ObservableProperty]
        private EmployeeDetailShell _me;

        [ObservableProperty]
        private IImage _signature;

        [ObservableProperty]
        private IImage _thumbnail;

        protected override async Task<TimeSpan> OnRefresh()
        {
            await Repositories.MeModel.RefreshAsync(true);

            // If the repository returns no items, Me becomes null, so bindings must tolerate an
            // empty record.
            Me = Repositories.MeModel.Items.FirstOrDefault();
            return TimeSpan.Zero;
        }
    }
}
