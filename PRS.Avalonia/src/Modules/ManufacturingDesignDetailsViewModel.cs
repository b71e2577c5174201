/*
 * Holds one setout's manufacturing packets and setout documents as two lists, each built with a
 * filter and cache file name that read the current Shell's ID when evaluated. A refresh reloads
 * both lists together. Tapping a packet opens its details screen, and setting Shell changes the
 * title.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

internal partial class ManufacturingDesignDetailsViewModel : ModuleViewModel
{
    public override string Title => "Design Details";
    
    [ObservableProperty]
    private SetoutShell? _shell;

    [ObservableProperty]
    private int _selectedTab;

    [ObservableProperty]
    private ManufacturingPacketModel _packets;

    [ObservableProperty]
    private SetoutDocumentModel _documents;
    
    public ManufacturingDesignDetailsViewModel()
    {
        // Only packets for this setout whose Approved value is set are loaded. With no shell, the
        // filter matches against CoreUtils.FullGuid instead.
        Packets = new (
            DataAccess,
            () => Filter<ManufacturingPacket>.Where(x => x.Setout.ID).IsEqualTo(Shell?.ID ?? CoreUtils.FullGuid).And(x => x.Approved).IsNotEqualTo(null),
            () => DefaultCacheFileName<ManufacturingPacketShell>(Shell?.ID, "Setout")
        );

        // Documents are matched on their Entity ID with the same fallback and share the per-setout
        // cache naming.
        Documents = new(
            DataAccess,
            () => Filter<SetoutDocument>.Where(x => x.Entity.ID).IsEqualTo(Shell?.ID ?? CoreUtils.FullGuid),
            () => DefaultCacheFileName<SetoutDocumentShell>(Shell?.ID, "Setout")
        );
    }
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        // Both lists reload together with the force flag set; returning TimeSpan.Zero adds no
        // extra delay to this refresh.
        await Task.WhenAll(Documents.RefreshAsync(true), Packets.RefreshAsync(true));
        return TimeSpan.Zero;
    }
    
    [RelayCommand]
    private void PacketClicked(ManufacturingPacketShell packet)
    {
        // The tapped packet becomes the details screen's shell.
        Navigation.Navigate<ManufacturingPacketDetailsViewModel>(model => model.Shell = packet);
    }

    partial void OnShellChanged(SetoutShell? value)
    {
        // The title falls back to "Design Details" when the shell is cleared.
        UpdateTitle(value == null ? "Design Details" : $"Setout {value.Number}");
    }
    
}
