/*
 * A form field that holds a list of embedded media items and shows each one as a thumbnail in a
 * horizontally scrolling strip, with Clear and Add buttons and file drag-and-drop. _value is the
 * data behind the field, and the Images panel holds one bordered tile for each item that could be
 * decoded. Images added through the button or by dropping files become items that carry raw bytes,
 * and each such batch raises ChangeField. GetSerializedValue saves unsaved bytes to obtain IDs,
 * GetValue returns only the IDs, and SetValue rebuilds the field from bare IDs. The enabled state
 * is held in a private flag while the control itself stays enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using ObmeLor.Core;
using ObmeLor.WPF;
using Microsoft.Win32;

namespace ObmeLor.DynamicGrid;

public class DFMultiImageControl : DynamicFormFieldControl<DFLayoutMultiImage, DFLayoutMultiImageProperties, List<Guid>, DFLayoutEmbeddedMediaValues>
{

    /// <summary>
    /// May hold more items than Images shows, because AddMultiImage adds an item here before it
    /// checks whether any image can be decoded for it.
    /// </summary>
    private DFLayoutEmbeddedMediaValues _value;
    private Grid Grid;
    private StackPanel Images;

    /// <summary>
    /// Holds the requested enabled state. The real IsEnabled is forced back to true, so the images'
    /// context menus stay reachable while this flag gates drops and the remove action.
    /// </summary>
    private bool Enabled = true;

    static DFMultiImageControl()
    {
        UIElement.IsEnabledProperty.OverrideMetadata(typeof(DFMultiImageControl),
            new UIPropertyMetadata(true, ControlIsEnabledChanged));
    }

    private static void ControlIsEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        // Enabled is assigned after IsEnabled is reset. Resetting IsEnabled fires this callback
        // again with true, so the outer call's value must be the one that is kept.
        var ctrl = (DFMultiImageControl)obj;
        ctrl.IsEnabled = true;
        ctrl.Enabled = (bool)e.NewValue;
    }

    /// <summary>
    /// Builds three columns (auto, star, auto) over two rows. The scroll viewer spans the top row,
    /// and Clear and Add sit in the outer columns of the bottom row.
    /// </summary>
    protected override FrameworkElement Create()
    {
        // Every call to Create starts with an empty value list.
        _value = new DFLayoutEmbeddedMediaValues();

        Grid = new Grid();
        Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
        Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
        Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

        Grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
        Grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

        ScrollViewer scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Background = new SolidColorBrush(Colors.Gray)
        };
        Images = new StackPanel { Orientation = Orientation.Horizontal };
        scroll.Content = Images;

        Button btnClear = new Button
        {
            Content = "Clear",
            Margin = new Thickness(0, 5, 0, 0),
            Width = 60,
            Height = 35
        };
        btnClear.Click += MultiImageClear_Click;

        Button btnAdd = new Button
        {
            Content = "Add",
            Margin = new Thickness(0, 5, 0, 0),
            Width = 60,
            Height = 35
        };
        btnAdd.Click += MultiImageAdd_Click;


        scroll.SetGridPosition(0, 0, 1, 3);
        btnClear.SetGridPosition(1, 0, 1, 1);
        btnAdd.SetGridPosition(1, 2, 1, 1);


        Grid.Children.Add(scroll);
        Grid.Children.Add(btnClear);
        Grid.Children.Add(btnAdd);

        Grid.AllowDrop = true;

        Grid.DragOver += Grid_DragOver;
        Grid.Drop += Grid_Drop;

        return Grid;
    }

    /// <summary>
    /// Fills in a missing thumbnail. Items with no data get a 256 by 256 "No Image" placeholder,
    /// and items with data get a 200 by 200 resize, or null when the bytes cannot be decoded. Full
    /// data is preferred over the thumbnail for the visible tile, and when neither decodes, no tile
    /// is added.
    /// </summary>
    private void AddMultiImage(DFLayoutEmbeddedMediaValue value)
    {
        _value.Add(value);

        if (value.Thumbnail == null)
        {
            if (value.Data == null)
            {
                value.Thumbnail = ImageUtils.ToArray<BmpBitmapEncoder>(
                    ImageUtils.AsBitmapImage(
                        ImageUtils.WatermarkImage(new System.Drawing.Bitmap(256, 256), "No Image", System.Drawing.Color.Gray, 0),
                        true));
            }
            else
            {
                var source = ImageUtils.BitmapImageFromBytes(value.Data);
                value.Thumbnail = source == null
                    ? null
                    : ImageUtils.ToArray<BmpBitmapEncoder>(ImageUtils.Resize(source, 200, 200));
            }
        }

        var border = new Border()
        {
            Effect = new DropShadowEffect() { ShadowDepth = 0, BlurRadius = 10 }
        };
        var image = new Image
        {
            Margin = new Thickness(5)
        };

        BitmapImage? src = value.Data != null ? ImageUtils.BitmapImageFromBytes(value.Data) :
            value.Thumbnail != null ? ImageUtils.BitmapImageFromBytes(value.Thumbnail) : null;
        if (src != null)
        {
            image.Source = src;

            ContextMenu menu = new ContextMenu();

            // The view action is always offered, but the remove action is only added when the
            // control is enabled at the moment the tile is built. Later changes to the enabled
            // state do not update existing menus.
            WPFUtils.AddItem(menu, "View Image", null, value, MultiImageView_Click);
            if (Enabled)
                WPFUtils.AddItem(menu, "Remove Image", null, (border, value), MultiImageRemove_Click);

            image.ContextMenu = menu;

            border.Child = image;
            Images.Children.Add(border);
        }
    }

    private void MultiImageClear_Click(object sender, RoutedEventArgs e)
    {
        // The list is always emptied, but ChangeField is raised only when there were tiles to
        // remove.
        _value.Clear();
        if (Images.Children.Count > 0)
        {
            Images.Children.Clear();
            ChangeField();
        }
    }

    private void ShowImage(byte[] data)
    {
        // Writes the bytes to a temporary path with a .jpg extension, whatever the real format is,
        // and asks the shell to open it.
        string filePath = Path.ChangeExtension(Path.GetTempFileName(), ".jpg");
        File.WriteAllBytes(filePath, data);
        Process.Start(new ProcessStartInfo
        {
            Verb = "open",
            WindowStyle = ProcessWindowStyle.Normal,
            FileName = filePath,
            UseShellExecute = true
        });
    }

    private void MultiImageView_Click(DFLayoutEmbeddedMediaValue element)
    {
        if (element.Data?.Any() == true)
        {
            ShowImage(element.Data);
        }
        else
        {
            // Items that came from bare IDs have no bytes, so the document is loaded by ID. The
            // bytes are cached on the item, and displaying them is marshalled back to the UI
            // thread through the Dispatcher.
            DigitalFormDocumentFactory.LoadDocument(element.ID, data =>
            {
                element.Data = data;
                Dispatcher.BeginInvoke(() => { ShowImage(data); });
            });

        }

    }

    private void MultiImageRemove_Click((Border border, DFLayoutEmbeddedMediaValue value) element)
    {
        _value.Remove(element.value);
        Images.Children.Remove(element.border);
        ChangeField();
    }

    private void MultiImageAdd_Click(object sender, RoutedEventArgs e)
    {
        if (EmbeddedImageUtilities.SelectImageFiles(out var images, true))
        {
            AddImages(images);
        }
    }

    private void AddImages(byte[][] images)
    {
        foreach (var image in images)
        {
            AddMultiImage(new DFLayoutEmbeddedMediaValue { Data = image });
        }

        // Raises a single change for the whole batch, and none when the batch is empty.
        if (images.Length > 0) ChangeField();
    }

    private void Grid_DragOver(object sender, DragEventArgs e)
    {
        // Accepts only file drops, and only while the field is enabled.
        e.Effects = Enabled && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Grid_Drop(object sender, DragEventArgs e)
    {
        if (!Enabled || e.Data.GetData(DataFormats.FileDrop) is not string[] files)
        {
            return;
        }

        AddImages(EmbeddedImageUtilities.LoadImageFiles(files));
    }

    /// <summary>
    /// Saves each item that has bytes but no ID and writes the returned ID back into that item, so
    /// a later GetValue sees real IDs. The same list instance is returned rather than a copy.
    /// </summary>
    public override DFLayoutEmbeddedMediaValues GetSerializedValue()
    {
        foreach (var item in _value)
        {
            if (item.Data?.Any() == true && item.ID == Guid.Empty)
            {
                item.ID = DigitalFormDocumentFactory.SaveDocument(item.Data);
            }
        }

        return _value;
    }

    /// <summary>
    /// Reuses the incoming items, so AddMultiImage may fill in their Thumbnail property.
    /// </summary>
    public override void SetSerializedValue(DFLayoutEmbeddedMediaValues value)
    {
        Images.Children.Clear();
        _value = new DFLayoutEmbeddedMediaValues();

        foreach (var item in value)
        {
            AddMultiImage(item);
        }
    }

    /// <summary>
    /// Items added since the last GetSerializedValue still report Guid.Empty here.
    /// </summary>
    public override List<Guid> GetValue()
    {
        return _value.Select(x => x.ID).ToList();
    }

    public override void SetValue(List<Guid> value)
    {
        // A null list is treated as empty. Each ID becomes an item with no bytes, so it is shown
        // with the placeholder thumbnail until it is viewed.
        DFLayoutEmbeddedMediaValues mediaValues = new DFLayoutEmbeddedMediaValues();

        if (value != null)
        {
            foreach (var id in value)
            {
                mediaValues.Add(new DFLayoutEmbeddedMediaValue { ID = id });
            }
        }

        SetSerializedValue(mediaValues);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsEnabledProperty)
        {
            // Collapses the row holding Clear and Add to zero height when the field is disabled.
            Grid.RowDefinitions[1].Height =
                (bool)e.NewValue ? GridLength.Auto : new GridLength(0);
        }
    }

    protected override bool IsEmpty()
    {
        // Counts items rather than tiles, so an item whose image failed to decode still makes the
        // field non-empty.
        return _value.Values.Length == 0;
    }

}
