/*
 * Edits one meeting agenda item: assigning Shell builds kanban and document list models scoped to
 * that item's ID, and a refresh reloads both lists together. Shell must be set before any refresh,
 * since the models only exist once OnShellChanged has run.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class MeetingAgendaEditViewModel : ModuleViewModel
{
    [ObservableProperty]
    private MeetingItemShell _shell;
    
    [ObservableProperty]
    private MeetingItemKanbanModel _kanbans;

    [ObservableProperty]
    private MeetingItemDocumentModel _documents;
    
    public override string Title => Shell?.Title ?? "Agenda Item";
    
    public MeetingAgendaEditViewModel() : base() {}
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        // Each Refresh runs on a thread-pool task so both loads overlap, and this returns only
        // after both finish.
        await Task.WhenAll([
            Task.Run(()=> Kanbans.Refresh(true)),
            Task.Run(()=> Documents.Refresh(true))
        ]);

        return TimeSpan.Zero;
    }
    
    partial void OnShellChanged(MeetingItemShell value)
    {
        // The filters capture this shell's ID, so replacing Shell swaps in new models instead of
        // re-filtering the old ones.
        Kanbans = new MeetingItemKanbanModel(DataAccess,
            filter: () => new Filter<MeetingItemKanban>(x => x.Entity.ID).IsEqualTo(value.ID));
        
        Documents = new MeetingItemDocumentModel(DataAccess,
            filter: () => new Filter<MeetingItemDocument>(x => x.EntityLink.ID).IsEqualTo(value.ID));
    }
}
