/*
 * Holds the option dialog's title and choices and closes the popup with the picked string, or null
 * on Cancel. Through IAlignedPopup it asks to stretch horizontally and center vertically.
 */
using System.Collections.ObjectModel;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Dialogs;

public partial class OptionDialogViewModel : BasePopupViewModel<string>, IAlignedPopup
{
    public HorizontalAlignment HorizontalAlignment => HorizontalAlignment.Stretch;
    public VerticalAlignment VerticalAlignment => VerticalAlignment.Center;
    
    [ObservableProperty] private string _title = "Select Option";
    [ObservableProperty] private ObservableCollection<string> _options = new ();

    [RelayCommand]
    private void Cancel() => Close(null);
    
    /// <summary>
    /// Select takes the option as its command parameter and returns it unchanged as the popup
    /// result.
    /// </summary>
    [RelayCommand]
    private void Select(string option) => Close(option);

}
