/*
 * Shows a document image in a module page, with edit, save and delete buttons in the primary menu.
 * Each button is shown or hidden by watching observable properties. Edit sets IsEditing and passes
 * the editor from GetEditor to CustomiseEditor. Save takes the current bytes from GetImage, hands
 * them to SaveCommand and navigates back. Delete is offered only while DeleteCommand is set.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData.Binding;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using PRS.Avalonia.Modules;

namespace PRS.Avalonia.Components;

partial class ImageViewerViewModel : ModuleViewModel
{
    public override string Title => "View Document";

    [ObservableProperty]
    private byte[] _data;

    [ObservableProperty] 
    private bool _canEdit;

    [ObservableProperty] 
    private bool _isEditing;

    [ObservableProperty]
    private Func<byte[]> _getImage;
    
    [ObservableProperty] 
    private Func<ImageEditor> _getEditor;
    
    [ObservableProperty]
    private bool _imageChanged;
    
    public ImageViewerViewModel()
    {
        // Starts hidden and is only revealed when DeleteCommand is assigned, through
        // OnDeleteCommandChanged.
        _deleteButton = new AvaloniaMenuItem(Images.cross, Delete);
        _deleteButton.IsVisible = false;
        
        var editButton = new AvaloniaMenuItem(Images.edit, Edit);
        // Visibility depends on both CanEdit and IsEditing, so a change to either one re-evaluates
        // it.
        this.WhenValueChanged(x => x.CanEdit).Subscribe(x => editButton.IsVisible = ShowCanEdit());
        this.WhenValueChanged(x => x.IsEditing).Subscribe(x => editButton.IsVisible = ShowCanEdit());
        
        var saveButton = new AvaloniaMenuItem(Images.save, Save);
        // The button needs both IsEditing and ImageChanged to be true, so both properties are
        // watched.
        this.WhenValueChanged(x => x.IsEditing).Subscribe(x => saveButton.IsVisible = IsEditing && ImageChanged);
        this.WhenValueChanged(x => x.ImageChanged).Subscribe(x => saveButton.IsVisible = IsEditing && ImageChanged);
        
        PrimaryMenu.Items.Add(editButton);
        PrimaryMenu.Items.Add(saveButton);
        PrimaryMenu.Items.Add(_deleteButton);
    }

    private AvaloniaMenuItem _deleteButton;
    
    [ObservableProperty]
    private IRelayCommand _deleteCommand;
    
    [ObservableProperty]
    private IRelayCommand _saveCommand;
    
    [ObservableProperty]
    private Action<ImageEditor> _customiseEditor;
    
    private void Save()
    {
        // If GetImage is unset or returns null, the existing Data is kept, so SaveCommand still
        // receives bytes.
        Data = GetImage?.Invoke() ?? Data;
        SaveCommand?.Execute(Data);
        // Clearing this hides the save button through the ImageChanged subscription.
        ImageChanged = false;
        
        Navigation.Back();
    }

    private bool ShowCanEdit()
    {
        return CanEdit && !IsEditing;
    }
    
    private void Edit()
    {
        IsEditing = true;
        var editor = GetEditor?.Invoke();
        // CustomiseEditor runs only when GetEditor is set and returns an editor.
        if (editor != null) CustomiseEditor?.Invoke(editor);
    }

    private Task<bool> Delete()
    {
        DeleteCommand?.Execute(null);
        Navigation.Back();
        return Task.FromResult(true);
    }
    
    partial void OnDeleteCommandChanged(IRelayCommand value)
    {
        // Assigning null later hides the delete button again.
        _deleteButton.IsVisible = value != null;
    }
}
