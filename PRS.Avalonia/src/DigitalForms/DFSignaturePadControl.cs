/*
 * Signature field for digital forms, built as a bordered grid with the signature image above a row
 * of four buttons: Sign, Save New, Apply Saved and Clear. The image comes from a popup, from the
 * current user's saved signature, or from SetValue. Clear removes it, and Save New writes it back
 * as the user's saved signature. Each change runs UpdateValue and then UpdateStatus, which work
 * out image visibility, button state and border colour from _value, _changed and _enabled. Changes
 * made through the buttons also call ChangeField, but SetValue does not.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;

namespace PRS.Avalonia.DigitalForms;

internal class DFSignaturePadControl: DigitalFormFieldControl<DFLayoutSignaturePad, DFLayoutSignaturePadProperties, byte[], byte[]>
{
    private Border Border;
    private Button Sign;
    private Button Save;
    private Button Apply;
    private Button Clear;
    private Image Image;

    /// <summary>
    /// Set when a new signature comes from the popup, so Save New is enabled only for a signature
    /// that has not been stored yet.
    /// </summary>
    private byte[] _value;
    private bool _changed = false;
    private bool _enabled = true;
    private IBrush _backgroundColor = new SolidColorBrush(Colors.LightYellow);
    private IBrush _disabledBackground = new SolidColorBrush(Colors.LightGray);
    
    protected override Control Create()
    {
        Border = new Border
        {
            Classes = { "Standard" }
        };

        // The grid has four equal columns, one per button, with a star row for the image above an
        // auto-height row for the buttons.
        var grid = new Grid();

        AvaloniaUtils.AddColumn(grid, GridUnitType.Star);
        AvaloniaUtils.AddColumn(grid, GridUnitType.Star);
        AvaloniaUtils.AddColumn(grid, GridUnitType.Star);
        AvaloniaUtils.AddColumn(grid, GridUnitType.Star);
    
        AvaloniaUtils.AddRow(grid, GridUnitType.Star);
        AvaloniaUtils.AddRow(grid, GridUnitType.Auto);

        
        Image = new Image
        {
            IsVisible = false
        };
        
        
        Sign = CreateButton("Sign", OpenSignaturePopup, 0, true);
        Save = CreateButton("Save New", SaveSignature, 1, false);
        // At first, Apply Saved is enabled only if the user already has a non-empty saved
        // signature; UpdateStatus takes over after the first change.
        Apply = CreateButton("Apply Saved", ApplySignature, 2, ViewModelBase.Repositories.Me.Signature?.Any() == true);
        Clear = CreateButton("Clear", ClearSignature, 3, false);
        
        grid.Children.Add(Sign);
        grid.Children.Add(Save);
        grid.Children.Add(Apply);
        grid.Children.Add(Clear);
        
        // The image spans all four columns of the top row.
        AvaloniaUtils.AddChild(grid, Image, 0, 0, 1, 4);
        
        Border.Child = grid;

        return Border;
    }

    /// <summary>
    /// The popup opens on the current signature. A null or empty result, such as a cancelled popup,
    /// leaves the field as it was.
    /// </summary>
    private async void OpenSignaturePopup()
    {
        var result = await Navigation.Popup<SignaturePopupViewModel, byte[]>( model =>
        {
            model.ExistingSignature = _value;
        });

        if (result != null && result.Any())
        {
            _value = result;
            _changed = true;
            UpdateValue();
            ChangeField();
        }
    }

    private void ClearSignature()
    {
        _value = null;
        _changed = false;
        UpdateValue();
        ChangeField();
    }
    
    /// <summary>
    /// Does not set _changed, because this signature is already the saved one.
    /// </summary>
    private void ApplySignature()
    {
        _value = ViewModelBase.Repositories.Me.Signature;
        UpdateValue();
        ChangeField();
    }

    private void SaveSignature()
    {
        // With no signature the save is skipped, but _changed is still cleared.
        if (_value != null)
        {
            ViewModelBase.Repositories.Me.Signature = _value;
            ViewModelBase.Repositories.Me.Save("Updated Signature");
        }

        _changed = false;
        // UpdateStatus runs again so that Apply Saved picks up the signature just stored.
        UpdateStatus();
    }
    

    private void UpdateValue()
    {
        // An empty or null value leaves the old Source in place; UpdateStatus hides the image
        // instead.
        if (_value?.Any() == true)
        {
            Image.Source = ByteArrayToImageSourceConverter.Instance.Convert(_value);
        }
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // When disabled, all four buttons are hidden, not just greyed out.
        Image.IsVisible = _value?.Any() == true;
        
        Sign.IsVisible = _enabled;
        Save.IsVisible = _enabled;
        Apply.IsVisible = _enabled;
        Clear.IsVisible = _enabled;

        Sign.IsEnabled = _enabled;
        Save.IsEnabled = _enabled && _changed;
        Apply.IsEnabled = _enabled && ViewModelBase.Repositories.Me.Signature?.Any() == true;
        Clear.IsEnabled = _enabled && _value?.Any() == true;

        // A present signature turns the border grey; otherwise it shows the brush last given to
        // SetBackground, light yellow by default.
        Border.Background = _value?.Any() == true ? _disabledBackground : _backgroundColor;
    }


    private Button CreateButton(string text, Action clicked, int column, bool enabled)
    {
        var btn = new Button
        {
            Content = text
        };
        btn.Classes.Add("Standard");
        Grid.SetRow(btn, 1);
        Grid.SetColumn(btn, column);
        btn.Click += (o, e) =>
        {
            clicked();
        };
        btn.IsEnabled = enabled;
        return btn;
    }

    
    
    
    
    /// <summary>
    /// A null value is returned as an empty array; GetSerializedValue returns the null itself.
    /// </summary>
    public override byte[] GetValue()
    {
        return GetSerializedValue() ?? Array.Empty<byte>();
    }

    public override byte[] GetSerializedValue()
    {
        return _value;
    }
    
    public override void SetBackground(IBrush brush, bool defaultColour)
    {
        // The brush is stored so that UpdateStatus uses it again after the signature is cleared.
        _backgroundColor = brush;
        Border.Background = (_value?.Any() == true) ? _disabledBackground : _backgroundColor;
    }

    public override void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        IsEnabled = _enabled;
        
        UpdateStatus();
    }

    public override bool GetEnabled()
    {
        return _enabled;
    }

    public override void SetSerializedValue(byte[] value)
    {
        SetValue(value);
    }

    public override void SetValue(byte[] value)
    {
        _value = value;
        UpdateValue();
    }
    
    protected override bool IsEmpty()
    {
        // Only null counts as empty, so an empty array passed to SetValue does not.
        return _value == null;
    }
}
