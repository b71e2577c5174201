
/*
 * Provides a form field that holds a list of images shown as tappable thumbnails in a horizontal
 * scroller, with buttons to add images from the camera, the photo library or files. Every added
 * image goes through AddImage, which stores the bytes with a 256 by 256 thumbnail in the shared
 * _value collection and calls ChangeField. Tapping a thumbnail opens an image viewer that can
 * delete or replace that entry. GetSerializedValue saves image bytes that have no ID yet to get
 * one, while GetValue and SetValue exchange only IDs. SetEnabled collapses the button column and
 * turns off editing in the viewer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia.Components;
using PRS.Avalonia.Components;
using ReactiveUI;

namespace PRS.Avalonia.DigitalForms;

internal partial class DFMultiImageFieldControl : DigitalFormFieldControl<DFLayoutMultiImage, DFLayoutMultiImageProperties, List<Guid>, DFLayoutEmbeddedMediaValues>
{
    /// <summary>
    /// The list behind the thumbnails: Create sets it as the ItemsSource, and every other member
    /// adds to, clears or reads this same instance, so it must not be replaced after Create.
    /// </summary>
    private DFLayoutEmbeddedMediaValues _value;

    private Grid Grid;
    private Border Border;
    /// <summary>
    /// The button column is kept so that SetEnabled can shrink it to zero width, which hides the
    /// buttons placed in it.
    /// </summary>
    private ColumnDefinition ButtonColumn;

    private const int MaxLibraryPhotos = 0;

    protected override Control Create()
    {
        _value = new DFLayoutEmbeddedMediaValues();

        Grid = new Grid();
        // Column 0 stretches to hold the image strip, and column 1 sizes to its buttons; the three
        // rows give one button slot each.
        Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star});
        ButtonColumn = new ColumnDefinition() { Width = GridLength.Auto };
        Grid.ColumnDefinitions.Add(ButtonColumn);
        
        Grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        Grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        Grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });

        
        var panel = new ItemsControl()
        {
            ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel()
            {
                Orientation = Orientation.Horizontal
            }),
            ItemTemplate = new FuncDataTemplate<DFLayoutEmbeddedMediaValue>((value, namescope) =>
            {
                var image = new Image()
                {
                    [!Image.SourceProperty] = value.WhenAnyValue(x => x.Thumbnail).Select(ByteArrayToImageSourceConverter.Instance.Convert).ToBinding(),
                    Width = 200
                };
                // The picture uses the full image bytes when they are loaded and falls back to the
                // thumbnail otherwise.
                image.Source = ByteArrayToImageSourceConverter.Instance.Convert(value.Data ?? value.Thumbnail);
                
                var border = new Border()
                {
                    Classes = { "Standard" },
                    Child = image,
                    Padding = new Thickness(10),
                    Background = new SolidColorBrush(Colors.White)
                };
                // The handler captures this entry, so a tap always opens the image it shows.
                border.Tapped += (o, e) => ImageClicked(value);
                
                return border;

            }),
            ItemsSource = _value
        };
        
        var scroller = new ScrollViewer()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = panel
        };
        
        Border = new Border()
        {
            Child = scroller
        };
        Border.Classes.Add("Standard");
        
        var cameraButton = new Button()
        {
            Content = new Image()
            {
                Source = Images.camera,
                Width = 25,
                Height = 25
            },
            Command = CameraClickedCommand,
        };
        cameraButton.Classes.Add("Standard");

        // The library and file buttons are created only when the library is allowed, so only the
        // camera button remains otherwise.
        if (Field.Properties.DisableLibrary == false)
        {
            var libraryButton = new Button()
            {
                Content = new Image()
                {
                    Source = Images.photolibrary,
                    Width = 25,
                    Height = 25
                },
                Command = LibraryClickedCommand,
            };
            libraryButton.Classes.Add("Standard");

            AvaloniaUtils.AddChild(Grid, libraryButton, 1, 1, 1, 1);

            var fileButton = new Button()
            {
                Content = new Image()
                {
                    Source = Images.paperclip,
                    Width = 25,
                    Height = 25
                },
                Command = FileClickedCommand,
                VerticalAlignment = VerticalAlignment.Bottom,

            };
            fileButton.Classes.Add("Standard");

            AvaloniaUtils.AddChild(Grid, fileButton, 2, 1, 1, 1);
        }
        
        // The image strip spans all three rows of the first column, beside the button stack.
        AvaloniaUtils.AddChild(Grid, Border, 0, 0, 3, 1);
        AvaloniaUtils.AddChild(Grid, cameraButton, 0, 1, 1, 1);

        return Grid;
    }

    private void AddImage(byte[] data)
    {
        // Empty or null data, such as a cancelled pick, adds nothing and leaves the field
        // unchanged.
        if (data == null || data.Length == 0)
            return;

        var newValue = new DFLayoutEmbeddedMediaValue() { Data = data, Thumbnail = PlatformTools.ImageTools.CreateThumbnail(data, 256, 256) };
        _value.Add(newValue);
        ChangeField();
    }

    [RelayCommand]
    private async Task CameraClicked()
    {
        // Only one document comes back from the camera, and AddImage skips it if it has no data.
        var document = await MobileDocument.From(App.TopLevel, PhotoUtils.CreateCameraOptions());
        AddImage(document.Data);
    }
    [RelayCommand]
    private async Task LibraryClicked()
    {
        foreach(var image in await MobileDocument.FromMany(App.TopLevel, PhotoUtils.CreatePhotoLibraryOptions(), MaxLibraryPhotos))
            AddImage(image.Data);
    }

    [RelayCommand]
    private async Task FileClicked()
    {
        foreach (var image in await DFImageFilePicker.PickImages(true))
            AddImage(image);
    }

    private bool _isEnabled = true;

    private void ImageClicked(DFLayoutEmbeddedMediaValue value)
    {
        // Both commands are built once per tap, so the enabled state at tap time decides whether
        // the viewer can delete or save.
        var deleteCommand = _isEnabled ? new RelayCommand(() =>
        {
            _value.Remove(value);
            ChangeField();
        }) : null;

        var saveCommand =  _isEnabled ? new RelayCommand<byte[]>(data =>
        {
            value.Data = data;
            // Clearing the ID marks the edited bytes as unsaved, so the next GetSerializedValue
            // stores them as a new document.
            value.ID = Guid.Empty;
            // Replacing an image with empty data leaves it with no thumbnail.
            value.Thumbnail = data != null && data.Length > 0 ? PlatformTools.ImageTools.CreateThumbnail(data, 256, 256) : null;
            ChangeField();
        }) : null;
        
        // Loaded bytes open the viewer at once. An entry with only an ID is first loaded through
        // its callback, and an entry with neither does nothing.
        if (value.Data != null && value.Data.Length > 0)
        {
            Navigation.Navigate<ImageViewerViewModel>(model =>
            {
                model.Data = value.Data;
                model.DeleteCommand = deleteCommand;
                model.CanEdit = Field.Properties.Editable && _isEnabled;
                model.SaveCommand = saveCommand;
                model.CustomiseEditor = editor =>
                {
                    editor.PrimaryBrush = new SolidColorBrush(Colors.Red);
                };
            });
        }
        else if (value.ID != Guid.Empty)
        {
            DigitalFormDocumentFactory.LoadDocument(value.ID, data =>
            {
                // The loaded bytes are kept on the entry, so later taps open the viewer without
                // loading again.
                value.Data = data;
                    
                Navigation.Navigate<ImageViewerViewModel>(model =>
                {
                    model.Data = value.Data;
                    model.DeleteCommand = deleteCommand;
                    model.CanEdit = Field.Properties.Editable && _isEnabled;
                    model.SaveCommand = saveCommand;
                    model.CustomiseEditor = editor =>
                    {
                        editor.PrimaryBrush = new SolidColorBrush(Colors.Red);
                    };
                });
            });
        }
    }

    public override DFLayoutEmbeddedMediaValues GetSerializedValue()
    {
        // Each entry with bytes but no ID is saved here and gets its ID, so an entry saved once is
        // not saved again unless an edit clears its ID.
        foreach (var v in _value)
        {
            if (v.Data != null && v.Data.Length > 0 && v.ID == Guid.Empty)
                v.ID = DigitalFormDocumentFactory.SaveDocument(v.Data);
        }
        
        return _value;
    }

    public override void SetSerializedValue(DFLayoutEmbeddedMediaValues value)
    {
        _value.Clear();
        
        // The incoming entries themselves are added, not copies. Thumbnails are made only for
        // those that have bytes but no thumbnail.
        foreach (var v in value)
        {
            if (v.Thumbnail == null && v.Data != null && v.Data.Length > 0)
                v.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(v.Data, 256, 256);
            
            _value.Add(v);
        }
    }

    public override List<Guid> GetValue()
    {
        // An entry added since the last serialization still has an empty Guid in this list,
        // because IDs are assigned only by GetSerializedValue.
        return _value.Select(x => x.ID).ToList();
    }
    
    public override void SetValue(List<Guid> value)
    {
        _value.Clear();

        if (value != null)
        {
            foreach (var id in value)
            {
                // These entries carry only an ID, so their bytes are loaded when the image is
                // tapped.
                _value.Add(new DFLayoutEmbeddedMediaValue() { ID = id });
            }
        }
    }

    protected override bool IsEmpty()
        => _value.Values.Length == 0;

    public override void SetBackground(IBrush brush, bool defaultColour)
        => Border.Background = brush;

    public override void SetEnabled(bool enabled)
    {
        // A width of zero hides the buttons in column 1, and _isEnabled stops later taps from
        // offering delete or edit.
        ButtonColumn.Width = enabled ? GridLength.Auto : new GridLength(0);
        _isEnabled = enabled;
    }

    public override bool GetEnabled() => _isEnabled;
}
