/*
 * Holds the state for editing one picking list. That state is the list itself, a destination
 * chosen from a destination model, and a due date split into nullable date and time parts. It also
 * holds the list's items and documents, a tab index, and commands for changing the requester and
 * removing a document.
 */
using System;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;
using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public class EditPickingListViewModel : ModuleViewModelBase<PickingList>
{
    /// <summary>
    /// The attribute names Destinations and Description through nameof, so renaming either member
    /// keeps these references checked.
    /// </summary>
    [ComboBoxColumn(null, nameof(Destinations), nameof(RequisitionDestinationShell.Description))]
    public RequisitionDestinationShell? SelectedDestination { get; set; }

    public int SelectedTab { get; set; } = 0;
    public PickingListShell PickingList { get; set; } = new();

    public DateTime? DueDate { get; set; }
    public TimeSpan? DueTime { get; set; }

    public RequisitionDestinationModel? Destinations { get; set; }

    public IAsyncRelayCommand? ChangeRequestedByCommand { get; }

    public PickingListItemModel? PickingListItems { get; set; }

    public PickingListDocumentModel? Documents { get; set; }

    public IRelayCommand<PickingListDocumentShell>? RemoveImageCommand { get; }
}
