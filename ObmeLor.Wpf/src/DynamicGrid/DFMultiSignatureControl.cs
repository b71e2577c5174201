/*
 * A form field that stores named signature images as a dictionary that maps each name to PNG
 * bytes. It keeps no separate data: the Images grid is the state, and each signature takes one
 * column, with the image in the top row and its upper-cased name label in the bottom row. Add
 * opens a signature pad dialog that rejects empty or duplicate names. Remove deletes a column's
 * elements and shifts later columns left, and GetValue rebuilds the dictionary from the grid. The
 * serialized value and the plain value are the same dictionary, and the enabled state is handled
 * the same way as in the image control.
 */
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class DFMultiSignatureControl
    : DynamicFormFieldControl<DFLayoutMultiSignaturePad, DFLayoutMultiSignaturePadProperties,
        Dictionary<string, byte[]>, Dictionary<string, byte[]>>
{
    private Grid Grid;
    /// <summary>
    /// Holds every signature, one per column; GetValue reads its children back to produce the field
    /// value.
    /// </summary>
    private Grid Images;

    /// <summary>
    /// Holds the requested enabled state while the real IsEnabled is kept true; it gates whether
    /// the remove menu may open.
    /// </summary>
    private bool Enabled = true;

    static DFMultiSignatureControl()
    {
        UIElement.IsEnabledProperty.OverrideMetadata(typeof(DFMultiSignatureControl),
            new UIPropertyMetadata(true, ControlIsEnabledChanged));
    }

    private static void ControlIsEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (DFMultiSignatureControl)obj;
        ctrl.IsEnabled = true;
        ctrl.Enabled = (bool)e.NewValue;
    }

    protected override FrameworkElement Create()
    {
        Grid = new Grid();
        Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
        Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
        Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

        Grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
        Grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto});

        ScrollViewer scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Background = new SolidColorBrush(Colors.Gray)
        };
        // Fixed at 150 high, with the image row taking the spare height and the label row sized to
        // its text.
        Images = new Grid { Height = 150 };

        Images.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
        Images.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

        scroll.Content = Images;

        Button btnClear = new Button
        {
            Content = "Clear",
            Margin = new Thickness(0, 5, 0, 0),
            Width = 60,
            Height = 35
        };
        btnClear.Click += MultiSignatureClear_Click;

        Button btnAdd = new Button
        {
            Content = "Add",
            Margin = new Thickness(0, 5, 0, 0),
            Width = 60,
            Height = 35
        };
        btnAdd.Click += MultiSignatureAdd_Click;


        scroll.SetGridPosition(0, 0, 1, 3);
        btnClear.SetGridPosition(1, 0, 1, 1);
        btnAdd.SetGridPosition(1, 2, 1, 1);

        Grid.Children.Add(scroll);
        Grid.Children.Add(btnClear);
        Grid.Children.Add(btnAdd);

        return Grid;
    }

    /// <summary>
    /// Does nothing when source is null, so a name whose image could not be decoded is dropped.
    /// </summary>
    private void AddMultiSignature(BitmapSource? source, string name)
    {
        var image = new Image();


        if (source != null)
        {

            image.Source = source;

            Label label = new Label()
            {
                Content = name.ToUpper(),
                VerticalContentAlignment = VerticalAlignment.Top,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            // The current column count, read before a new definition is added, is the index of the
            // new column.
            var columnDefinitions = Images.ColumnDefinitions.Count;

            ContextMenu menu = new ContextMenu();

            // One menu is shared by the image and the label; both pass the image so removal can
            // find the column.
            WPFUtils.AddItem(menu, "Remove Signature", null, image, MultiSignatureRemove_Click);

            // Unlike the image control, the enabled check happens each time a menu opens, so
            // toggling the state affects existing signatures.
            ContextMenuEventHandler suppressMenu = (sender, args) =>
            {
                if (!Enabled)
                    args.Handled = true;
            };
            image.ContextMenuOpening += suppressMenu;
            label.ContextMenuOpening += suppressMenu;
            Images.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            image.ContextMenu = menu;
            label.ContextMenu = menu;

            image.SetGridPosition(0, columnDefinitions);
            label.SetGridPosition(1, columnDefinitions);

            Images.Children.Add(image);
            Images.Children.Add(label);

        }

    }

    private void MultiSignatureAdd_Click(object sender, RoutedEventArgs e)
    {
        var signaturePadWindow = new SignaturePadWindow(null, true);

        signaturePadWindow.ValidateName += (sigName) =>
        {
            // The candidate is trimmed and upper-cased before it is compared, to match the
            // upper-cased text of existing labels.
            sigName = sigName.ToUpper().Trim();
            if (string.IsNullOrWhiteSpace(sigName))
            {
                MessageWindow.ShowMessage("Name cannot be empty!", "Invalid Name");
                return false;
            }

            if (Images.Children.Cast<UIElement>().Any(x => x is Label l && (string)l.Content == sigName))
            {
                MessageWindow.ShowMessage("A signature with that name already exists!", "Invalid Name");
                return false;
            }
            return true;
        };

        // Only a confirmed dialog adds the signature and raises a change.
        if (signaturePadWindow.ShowDialog() == true)
        {
            AddMultiSignature(signaturePadWindow.Image, signaturePadWindow.SignatureName);
            ChangeField();
        }
    }

    private void MultiSignatureRemove_Click(Image image)
    {
        var column = Grid.GetColumn(image);
        List<UIElement> toRemove = new List<UIElement>();
        // Children are collected first and removed after the loop, because removing them while
        // enumerating the collection would throw. Later columns move left by one; for example,
        // removing column 1 of 0, 1 and 2 turns column 2 into column 1.
        foreach (object o in Images.Children)
        {
            if (o is UIElement child)
            {
                var col = Grid.GetColumn(child);
                if (col == column)
                    toRemove.Add(child);
                else if (col > column)
                    Grid.SetColumn(child, col - 1);
            }
        }
        foreach (var child in toRemove)
        {
            Images.Children.Remove(child);
        }

        ChangeField();
    }

    private void MultiSignatureClear_Click(object sender, RoutedEventArgs e)
    {
        // Removes the elements but leaves the column definitions in place; empty auto-width
        // columns take no space.
        if (Images.Children.Count > 0)
        {
            Images.Children.Clear();
            ChangeField();
        }
    }

    public override Dictionary<string, byte[]> GetSerializedValue()
    {
        // The serialized form is the same name-to-bytes dictionary.
        return GetValue();
    }

    public override void SetSerializedValue(Dictionary<string, byte[]> value)
    {
        SetValue(value);
    }

    public override Dictionary<string, byte[]> GetValue()
    {
        // Groups elements by column so that each group holds one signature's image and label.
        var columns = Images.Children.Cast<UIElement>().GroupBy(x => Grid.GetColumn(x));
        Dictionary<string, byte[]> value = new Dictionary<string, byte[]>();
        foreach (var column in columns)
        {
            // Skips any column that lacks an image or a label, whose image cannot be encoded, or
            // whose label text is not a string.
            if (column.FirstOrDefault(x => x is Image) is not Image image) continue;
            if (column.FirstOrDefault(x => x is Label) is not Label label) continue;

            // Re-encodes the displayed image as PNG on every read rather than keeping the bytes it
            // was loaded from.
            byte[]? imageData = EmbeddedImageUtilities.SaveImageToBytes(image, false, new PngBitmapEncoder());
            if (imageData == null) continue;
            if (label.Content is not string name) continue;

            value.Add(name, imageData);
        }

        return value;
    }

    public override void SetValue(Dictionary<string, byte[]> value)
    {
        // A null dictionary leaves the field empty. Entries whose bytes decode to null are skipped
        // by AddMultiSignature.
        Images.Children.Clear();
        if (value != null)
        {
            foreach (var (name, val) in value)
            {
                AddMultiSignature(ImageUtils.BitmapImageFromBytes(val), name);
            }
        }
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
        // Counts grid elements, so any remaining signature makes the field non-empty.
        return Images.Children.Count == 0;
    }
}
