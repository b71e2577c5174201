/*
 * View model for adding a picking-list item, holding a catalogue model and a command that hands a
 * chosen catalogue entry onward.
 */
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class AddPickingListItemViewModel: DataEntryFormViewModel<CatalogueModel>
{
    /// <summary>
    /// This is expression-bodied, so each read builds a new command wrapping SelectCatalogue.
    /// </summary>
    public IAsyncRelayCommand<CatalogueShell>? SelectHoldingCommand => new AsyncRelayCommand<CatalogueShell>(SelectCatalogue);

    public CatalogueModel? Model { get; set; }
}
