/*
 * Shows kanban forms and opens a clicked form in its own module, titled by whether it is complete.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules;

public partial class FormsViewModel : CoreViewModel
{
    [ObservableProperty]
    private KanbanFormModel _forms;

    [ObservableProperty]
    private int _selectedTab;

    public IAsyncRelayCommand<KanbanFormShell> FormClickedCommand { get; }
    
    public FormsViewModel()
    {
        _forms = new KanbanFormModel();

        FormClickedCommand = new AsyncRelayCommand<KanbanFormShell>(ClickedAsync);
    }

    private async Task ClickedAsync(KanbanFormShell shell, CancellationToken token)
    {
        var client = GetClient<KanbanFormClient>();
        // Asks the client on each click; a completed form is titled "Completed Form", otherwise
        // the title is the form's Status text.
        var complete = await client.IsCompleted(shell.Object.ID, token);
        var title = complete ? "Completed Form" : shell.Object.Status;
        // The key pairs the VKanbanFormModel view type with the form ID and that title for the
        // module switch.
        var key = new ModuleViewKey(typeof(VKanbanFormModel), shell.Object.ID, title);
        await SwitchModulesAsync(shell, key);
    }
}
