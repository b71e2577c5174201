/*
 * A note-entry page with a single tick menu item that hands the current Text to the Confirm
 * callback and then navigates back.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using PRS.Avalonia.Modules;

namespace PRS.Avalonia.Components;

internal partial class NotesPageViewModel: ModuleViewModel
{
    public override string Title => "Add Note";
    
    [ObservableProperty]
    private string _text = "";
    
    [ObservableProperty] 
    private string _displayText = "";
    
    [ObservableProperty]
    private Action<string> _confirm;

    public NotesPageViewModel()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.tick, () =>
        {
            // If Confirm is unset, the page still navigates back and the text is dropped.
            Confirm?.Invoke(Text);
            Navigation.Back();
        }));
    }
}
