/*
 * Builds the Avalonia visuals for digital form layout elements: collapsible section headers,
 * images and styled labels. Each concrete control derives from DigitalFormControl<TControl>.
 * Assigning its Control property, directly or through SetControl with a base layout object, stores
 * the layout definition, calls Create to build new Content, then runs AfterSetControl. Headers and
 * labels turn the layout style (alignment, font, colours, underline) into Avalonia properties,
 * while images are fetched by document ID and cached across all instances. A header click flips
 * its collapsed state and asks the owning FormViewer to collapse rows, so FormViewer must be set
 * before a header is clicked.
 */
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Clients;
using ObmeLor.Core;
using PRSClasses;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PRS.Avalonia.DigitalForms;

partial class DFHeaderControl : DigitalFormControl<DFLayoutHeader>
{
    private Image _image;
    private bool _collapsed;
    
    /// <summary>
    /// The setter also swaps the arrow icon: right when collapsed, down when expanded. _image is
    /// null until Create runs, so setting this earlier throws a NullReferenceException.
    /// </summary>
    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            _collapsed = value;
            _image.Source = value ? Images.arrowWhiteRight : Images.arrowWhiteDown;
        }
    }

    protected override Control Create()
    {
        // The whole header is a button bound to ClickCommand, which is generated from the
        // RelayCommand on Click. The gray border and silver background are defaults that the
        // style's background colour can replace below.
        var button = new Button
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(),
            Classes = { "Standard" },
            Command = ClickCommand,
            BorderBrush = new SolidColorBrush(Colors.Gray),
            Background = new SolidColorBrush(Colors.Silver)
        };
        
        var panel = new DockPanel();
        _image = new()
        {
            Width = 23, Height = 23,
            Margin = new(0, 0, 5, 0),
        };
        var textbox = new TextBlock
        {
            Text = Control.Header, FontWeight = Control.Style.IsBold ? FontWeight.Bold : FontWeight.Regular,
            FontStyle = Control.Style.IsItalic ? FontStyle.Italic : FontStyle.Normal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = Control.Style.VerticalTextAlignment switch
            {
                DFLayoutAlignment.Top => VerticalAlignment.Top,
                DFLayoutAlignment.Bottom => VerticalAlignment.Bottom,
                DFLayoutAlignment.Stretch => VerticalAlignment.Stretch,
                _ => VerticalAlignment.Center
            },
            TextAlignment = Control.Style.HorizontalTextAlignment switch
            {
                DFLayoutAlignment.Center => TextAlignment.Center,
                DFLayoutAlignment.Right => TextAlignment.Right,
                DFLayoutAlignment.Stretch => TextAlignment.Justify,
                _ => TextAlignment.Left
            }
        };
        // A font size of zero or less keeps the default size, and an Empty colour keeps the
        // defaults set above.
        if (Control.Style.FontSize > 0)
            textbox.FontSize = Control.Style.FontSize;
        if (Control.Style.BackgroundColour != System.Drawing.Color.Empty)
            button.Background = new SolidColorBrush(ConvertColour(Control.Style.BackgroundColour));
        if (Control.Style.ForegroundColour != System.Drawing.Color.Empty)
            textbox.Foreground = new SolidColorBrush(ConvertColour(Control.Style.ForegroundColour));
        
        if (Control.Style.Underline == UnderlineType.Single)
            textbox.TextDecorations = TextDecorations.Underline;
        else if (Control.Style.Underline == UnderlineType.Double)
        {
            // A double underline is drawn as two underline decorations, the second one offset 3
            // pixels lower. The 3-pixel bottom padding leaves room for that second line inside the
            // text block.
            var decorations = new TextDecorationCollection();
            var deco1 = new TextDecoration
            {
                Location = TextDecorationLocation.Underline
            };
            var deco2 = new TextDecoration
            {
                Location = TextDecorationLocation.Underline,
                StrokeOffsetUnit = TextDecorationUnit.Pixel,
                StrokeOffset = 3
            };
            textbox.Padding = new Thickness(0, 0, 0, 3);
            decorations.Add(deco1);
            decorations.Add(deco2);
            textbox.TextDecorations = decorations;
        }
        
        // The text block is added last, so with DockPanel's default last-child fill it takes all
        // width left beside the 23-pixel icon.
        DockPanel.SetDock(_image, Dock.Left);
        DockPanel.SetDock(textbox, Dock.Right);
        panel.Children.Add(_image);
        panel.Children.Add(textbox);
        
        button.Content = panel;
        // The initial state comes from the layout. This must follow the creation of _image because
        // the setter updates its icon.
        Collapsed = Control.Collapsed;

        return button;
    }

    /// <summary>
    /// Copies the alpha, red, green and blue channels one to one. For example, ARGB (255, 200, 0,
    /// 0) becomes the Avalonia colour (255, 200, 0, 0).
    /// </summary>
    private static Color ConvertColour(System.Drawing.Color colour)
    {
        return new Color(colour.A, colour.R, colour.G, colour.B);
    }
    
    [RelayCommand]
    private void Click()
    {
        // Toggles first, so the viewer receives the new state.
        Collapsed = !Collapsed;
        FormViewer.CollapseRows(this, Collapsed);
    }
}

class DFImageControl : DigitalFormControl<DFLayoutImage>
{
    /// <summary>
    /// This static cache is shared by every image control and keyed by document ID. Access is
    /// locked because the query callback writes to it before marshalling to the UI thread.
    /// </summary>
    private static readonly Dictionary<Guid, Bitmap> images = new();
    
    protected override Control Create()
    {
        var image = new Image();
        // An invalid image reference leaves the Image without a source.
        if (Control.Image.IsValid())
        {
            Bitmap? cached;
            lock (images)
                images.TryGetValue(Control.Image.ID, out cached);
            // On a cache miss, only the ID and Data columns are queried, and the picture appears
            // later when the callback decodes it. Two controls created before the first reply both
            // query, and the later result replaces the cache entry.
            if (cached != null)
            {
                image.Source = cached;
            }
            else
            {
                Client.Query(Filter<Document>.Where(x => x.ID).IsEqualTo(Control.Image.ID),
                    Columns.None<Document>().Add(x => x.ID,
                        x => x.Data), null, (data, error) =>
                    {
                        // An error or an empty result leaves the image blank and caches nothing,
                        // so the next Create queries again.
                        var id = data?.Rows.FirstOrDefault()?.Get<Document, byte[]?>(x => x.Data, true);
                        if (id != null)
                        {
                            // The bitmap is decoded while the stream is still open, before the
                            // using statement disposes it.
                            using var stream = new MemoryStream(id);

                            Bitmap img = new Bitmap(stream);
                            lock (images)
                                images[Control.Image.ID] = img;
                            
                            // Image.Source is a UI property, so the assignment is dispatched to
                            // the UI thread.
                            global::Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                            {
                                image.Source = img;
                            });
                        }
                    });
            }
        }
        
        // Uniform scales the picture to fit while keeping its aspect ratio.
        image.Stretch = Stretch.Uniform;
        return image;
    }
}

class DFLabelControl : DigitalFormControl<DFLayoutLabel>
{
    protected override Control Create()
    {
        // The border fills the cell and carries the background colour, so the colour also covers
        // the label's 5-pixel margin.
        var border = new Border() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch  };
        var label = new TextBlock
        {
            Text = Control.Caption,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = Control.Style.IsBold ? FontWeight.Bold : FontWeight.Normal,
            FontStyle = Control.Style.IsItalic ? FontStyle.Italic : FontStyle.Normal,
            VerticalAlignment = Control.Style.VerticalTextAlignment switch
            {
                DFLayoutAlignment.Top => VerticalAlignment.Top,
                DFLayoutAlignment.Bottom => VerticalAlignment.Bottom,
                DFLayoutAlignment.Stretch => VerticalAlignment.Stretch,
                _ => VerticalAlignment.Center
            },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = Control.Style.HorizontalTextAlignment switch
            {
                DFLayoutAlignment.Center => TextAlignment.Center,
                DFLayoutAlignment.Right => TextAlignment.Right,
                DFLayoutAlignment.Stretch => TextAlignment.Justify,
                _ => TextAlignment.Left
            },
            Margin = new Thickness(5),
        };
        if (Control.Style.FontSize > 0)
            label.FontSize = Control.Style.FontSize;
        if (Control.Style.BackgroundColour != System.Drawing.Color.Empty)
            border.Background = new SolidColorBrush(ConvertColour(Control.Style.BackgroundColour));
        if (Control.Style.ForegroundColour != System.Drawing.Color.Empty)
            label.Foreground = new SolidColorBrush(ConvertColour(Control.Style.ForegroundColour));
        
        if (Control.Style.Underline == UnderlineType.Single)
            label.TextDecorations = TextDecorations.Underline;
        else if (Control.Style.Underline == UnderlineType.Double)
        {
            var decorations = new TextDecorationCollection();
            var deco1 = new TextDecoration
            {
                Location = TextDecorationLocation.Underline
            };
            // Unlike the header, the second underline here uses a StrokeOffset of 2 with the
            // default unit and adds no extra padding.
            var deco2 = new TextDecoration
            {
                Location = TextDecorationLocation.Underline,
                StrokeOffset = 2
            };
            decorations.Add(deco1);
            decorations.Add(deco2);
            label.TextDecorations = decorations;
        }
        border.Child = label;
        return border;
    }

    private static Color ConvertColour(System.Drawing.Color colour)
    {
        return new Color(colour.A, colour.R, colour.G, colour.B);
    }
}

/// <summary>
/// This non-generic base lets the viewer hold any field control and pass it a layout through
/// SetControl without knowing the concrete layout type. Every instance gets the DFFieldControl
/// style class.
/// </summary>
public abstract class DigitalFormControl : ContentControl
{
    public DigitalFormControl()
    {
        Classes.Add("DFFieldControl");
    }

    public DigitalFormViewer FormViewer { get; set; }

    protected abstract Control Create();
    public abstract void SetControl(DFLayoutControl control);
}

public abstract class DigitalFormControl<TControl> : DigitalFormControl
    where TControl : DFLayoutControl
{
    private TControl control;

    public TControl Control
    {
        get => control;
        set
        {
            control = value;
            // Each assignment rebuilds Content from scratch, then calls AfterSetControl, so
            // derived hooks see the newly built content.
            Content = Create();
            AfterSetControl(control);
        }
    }

    protected virtual void AfterSetControl(TControl control)
    {
    }

    public override void SetControl(DFLayoutControl control)
    {
        // The cast throws InvalidCastException when the layout object is not a TControl.
        Control = (TControl)control;
    }
}
