/*
 * Backs a meeting detail screen. Assigning a meeting shell rebuilds four data models (attendees,
 * kanbans, items, documents), each filtered to that meeting. A refresh reloads all four. RSVP
 * state comes from the shell's RSVP timestamp, where null or DateTime.MinValue means not
 * attending. Toggling RSVP writes the timestamp, saves it and reloads attendees.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules
{
    public partial class MeetingEditViewModel : ModuleViewModel
    {
        public override string Title => Shell.Title;

        /// <summary>
        /// True if the current user has RSVP'd to this meeting.
        /// </summary>
        public bool IsRsvped => Shell?.RSVP != null && Shell.RSVP != DateTime.MinValue;

        public string RsvpButtonText => IsRsvped ? "Cancel RSVP" : "Click to Confirm";

        public IBrush RsvpButtonBackground => IsRsvped
            ? Brushes.SteelBlue
            : Brush.Parse("#CC3333");
            
        public MeetingEditViewModel() : base()
        {
        }

        /// <summary>
        /// Reloads the four models one after another, awaiting each in turn; the models exist only
        /// once Shell has been assigned.
        /// </summary>
        protected override async Task<TimeSpan> OnRefresh()
        {
            await Attendees.RefreshAsync(true);
            await Kanbans.RefreshAsync(true);
            await Items.RefreshAsync(true);
            await Documents.RefreshAsync(true);
            return TimeSpan.Zero;
        }

        [ObservableProperty]
        private MeetingShell _shell;

        [ObservableProperty]
        private MeetingItemKanbanModel _kanbans;

        [ObservableProperty]
        private MeetingAttendeeModel _attendees;

        [ObservableProperty]
        private MeetingItemModel _items;

        [ObservableProperty]
        private MeetingItemDocumentModel _documents;

        [RelayCommand]
        private async Task<bool> ToggleRsvp()
        {
            // IsRsvped is read before the assignment, so a set RSVP becomes DateTime.MinValue
            // (cancel) and an unset one becomes the current local time.
            Shell.RSVP = IsRsvped ? DateTime.MinValue : DateTime.Now;
            // Raised before saving so the button text and color change immediately.
            NotifyRsvpChanged();
            await Shell.SaveAsync("RSVPed from mobile");
            // Reloaded after the save so the attendee list reflects the new RSVP.
            await Attendees.RefreshAsync(true);
            return true;
        }

        /// <summary>
        /// These three properties derive from Shell.RSVP, which raises no change here, so every
        /// RSVP or Shell change must call this.
        /// </summary>
        private void NotifyRsvpChanged()
        {
            OnPropertyChanged(nameof(IsRsvped));
            OnPropertyChanged(nameof(RsvpButtonText));
            OnPropertyChanged(nameof(RsvpButtonBackground));
        }

        [ObservableProperty]
        private int _selectedTab = 0;

        [RelayCommand]
        private void AgendaItemClicked(MeetingItemShell shell)
        {
            // The callback hands the clicked item to the agenda editor.
            Navigation.Navigate<MeetingAgendaEditViewModel>(x =>
            {
                x.Shell = shell;
            });
        }

        partial void OnShellChanged(MeetingShell value)
        {
            // Each filter lambda reads Shell.MeetingID when evaluated, at refresh time.
            Attendees = new MeetingAttendeeModel(DataAccess, () => FilterBuilder.IsEqualTo<Assignment, Guid>(Filter<Assignment>.Where(x => x.Meeting!.Link.ID), Shell.MeetingID));
            Kanbans = new MeetingItemKanbanModel(DataAccess,() => FilterBuilder.IsEqualTo<MeetingItemKanban, Guid>(Filter<MeetingItemKanban>.Where(x => x.Entity!.Meeting!.ID), Shell.MeetingID));
            Items = new MeetingItemModel(DataAccess,() => FilterBuilder.IsEqualTo<MeetingItem, Guid>(Filter<MeetingItem>.Where(x => x.Meeting.ID), Shell.MeetingID));
            Documents = new MeetingItemDocumentModel(DataAccess,() => FilterBuilder.IsEqualTo<MeetingItemDocument, Guid>(Filter<MeetingItemDocument>.Where(x => x.Entity!.Meeting!.ID), Shell.MeetingID));
            NotifyRsvpChanged();
        }

        partial void OnSelectedTabChanged(int value)
        {
        }

    }
}
