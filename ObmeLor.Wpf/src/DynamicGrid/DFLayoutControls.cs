using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// A label of a digital form, styled from its text style.
/// </summary>
public class DFLabelControl : DynamicFormControl<DFLayoutLabel>
{
    /// <summary>
    /// Vertical text alignment falls back to Center for any value not listed; horizontal Stretch
    /// becomes Justify and anything else not listed becomes Left.
    /// </summary>
    protected override FrameworkElement Create()
    {
        var label = new TextBlock
        {
            Text = Control.Caption,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = Control.Style.IsBold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = Control.Style.IsItalic ? FontStyles.Italic : FontStyles.Normal,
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
            },
            Margin = new Thickness(5)
        };
        // A size of zero or less keeps the inherited font size.
        if (Control.Style.FontSize > 0)
            label.FontSize = Control.Style.FontSize;
        // Color.Empty means no colour was set, so the inherited foreground stays.
        if (Control.Style.ForegroundColour != System.Drawing.Color.Empty)
            label.Foreground = new SolidColorBrush(Convert(Control.Style.ForegroundColour));
        // Every underline type other than None gives the same single underline.
        if (Control.Style.Underline != UnderlineType.None)
            label.TextDecorations = TextDecorations.Underline;
        // The background goes on the wrapping border, so it also fills the label's 5-unit margin.
        var border = new Border { Child = label };
        if (Control.Style.BackgroundColour != System.Drawing.Color.Empty)
            border.Background = new SolidColorBrush(Convert(Control.Style.BackgroundColour));
        return border;
    }

    /// <summary>
    /// Channels are copied one for one, alpha included; for example, ARGB 128,255,0,0 stays
    /// half-transparent red.
    /// </summary>
    internal static Color Convert(System.Drawing.Color colour) => Color.FromArgb(colour.A, colour.R, colour.G, colour.B);
}

/// <summary>
/// A section header of a digital form; collapsing it hides the rows up to the next header.
/// </summary>
public class DFHeaderControl : DynamicFormControl<DFLayoutHeader>
{
    public FormHeader Header { get; private set; }

    protected override FrameworkElement Create()
    {
        Header = new FormHeader
        {
            HeaderText = Control.Header,
            Collapsed = Control.Collapsed
        };
        if (Control.Style.IsBold)
            Header.FontWeight = FontWeights.Bold;
        if (Control.Style.IsItalic)
            Header.FontStyle = FontStyles.Italic;
        if (Control.Style.FontSize > 0)
            Header.FontSize = Control.Style.FontSize;
        // With no design grid attached, collapsing changes only the header itself.
        Header.CollapsedChanged += (header, collapsed) => FormDesignGrid?.CollapseRows(header, collapsed);
        return Header;
    }
}

/// <summary>
/// A fixed image of a digital form, loaded once per document.
/// </summary>
public class DFImageControl : DynamicFormControl<DFLayoutImage>
{
    /// <summary>
    /// Shared by all image controls and keyed by document ID; entries are added here and never
    /// removed.
    /// </summary>
    private static readonly Dictionary<Guid, BitmapImage> images = new();

    protected override FrameworkElement Create()
    {
        var image = new Image { Stretch = Stretch.Uniform };
        // A missing image or an empty ID gives a blank Image without a query.
        var id = Control.Image?.ID ?? Guid.Empty;
        if (id == Guid.Empty)
            return image;
        if (images.TryGetValue(id, out var cached))
        {
            image.Source = cached;
            return image;
        }
        // Only the ID and Data columns are fetched. Two controls created before the first load
        // finishes each send a query, and the later result replaces the cache entry.
        Client.Query(Filter<Document>.Where(x => x.ID).IsEqualTo(id), Columns.None<Document>().Add(x => x.ID).Add(x => x.Data), null, null, (data, error) =>
        {
            var bytes = data?.Rows.FirstOrDefault()?.Get<Document, byte[]>(x => x.Data);
            // No row or no bytes leaves the image blank and uncached, so the next Create queries
            // again.
            if (bytes is null || bytes.Length == 0)
                return;
            // The bitmap is built and assigned on the UI thread through the dispatcher.
            Dispatcher.Invoke(() =>
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the bitmap does not keep
                // depending on the MemoryStream.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(bytes);
                bitmap.EndInit();
                images[id] = bitmap;
                image.Source = bitmap;
            });
        });
        return image;
    }
}

/// <summary>
/// A custom element of a digital form, made by the design grid's OnCreateElement handler.
/// </summary>
public class DFElementControl : DynamicFormControl<DFLayoutElement>
{
    /// <summary>
    /// Gives an empty Border when there is no design grid or it returns null.
    /// </summary>
    protected override FrameworkElement Create() => FormDesignGrid?.CreateElement(Control) ?? new Border();
}

/// <summary>
/// Stands in for a custom element while the form is designed.
/// </summary>
public class DFElementPlaceholderControl : DynamicFormControl<DFLayoutElement>
{
    /// <summary>
    /// Shows the layout element's type name.
    /// </summary>
    protected override FrameworkElement Create() => Placeholder(Control.GetType().Name);

    internal static FrameworkElement Placeholder(string text) => new Border
    {
        BorderBrush = Brushes.Silver,
        BorderThickness = new Thickness(0.75),
        Child = new TextBlock { Text = text, Margin = new Thickness(5), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }
    };
}

/// <summary>
/// Stands in for a field while the form is designed, showing its name.
/// </summary>
public class DFFieldPlaceholderControl<TField> : DynamicFormControl<TField> where TField : DFLayoutField
{
    protected override FrameworkElement Create() => DFElementPlaceholderControl.Placeholder(Control.Name);
}
