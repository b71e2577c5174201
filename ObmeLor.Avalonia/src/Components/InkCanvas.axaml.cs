/*
 * Provides freehand drawing over an optional background bitmap. A pointer press starts a Polyline
 * in Lines, moves append points until release, and release ends the stroke and raises Changed. Any
 * change to Lines rebuilds the Canvas children from the collection, so Lines decides what strokes
 * are shown. SaveImage renders only the strokes into an encoded byte array.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using static System.Linq.Enumerable;

namespace ObmeLor.Avalonia.Components;

public partial class InkCanvas : UserControl
{
    public static readonly StyledProperty<double> LineThicknessProperty =
        AvaloniaProperty.Register<InkCanvas, double>(nameof(LineThickness), defaultValue: 3);
    
    public static readonly StyledProperty<Color> LineColourProperty =
        AvaloniaProperty.Register<InkCanvas, Color>(nameof(LineColour), defaultValue: Colors.Black);
    
    public double LineThickness
    {
        get => GetValue(LineThicknessProperty);
        set => SetValue(LineThicknessProperty, value);
    }

    public Color LineColour
    {
        get => GetValue(LineColourProperty);
        set => SetValue(LineColourProperty, value);
    }
    
    /// <summary>
    /// Holds every completed or in-progress stroke in drawing order; its CollectionChanged handler
    /// keeps Canvas in step.
    /// </summary>
    private ObservableCollection<Polyline> Lines = new();
    /// <summary>
    /// Non-null only between pointer press and release; the move and release handlers use this to
    /// ignore pointer activity that did not start on the canvas.
    /// </summary>
    private Polyline? CurrentLine;

    public InkCanvas()
    {
        InitializeComponent();
        Lines.CollectionChanged += Lines_CollectionChanged;
    }
    
    public event EventHandler? Changed;

    /// <summary>
    /// Null or empty data removes the background. This does not raise Changed, unlike Clear.
    /// </summary>
    public void LoadImage(byte[]? data)
    {
        if (data is { Length: > 0 })
        {
            using var stream = new MemoryStream(data);
            BackgroundImage.Source = new Bitmap(stream);
        }
        else
        {
            BackgroundImage.Source = null;
        }
    }

    /// <summary>
    /// Removes strokes and the background, then raises Changed once.
    /// </summary>
    public void Clear()
    {
        Canvas.Children.Clear();
        Lines.Clear();
        BackgroundImage.Source = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Size is the canvas bounds rounded down, e.g. 300.7 by 200.2 becomes 300 by 200 pixels. The
    /// background image is not drawn into the result.
    /// </summary>
    public byte[] SaveImage()
    {
        var width = (int)Math.Floor(Canvas.Bounds.Width);
        var height = (int)Math.Floor(Canvas.Bounds.Height);
        
        RenderTargetBitmap renderTargetBitmap = new(new PixelSize(width, height));

        using (var drawingContext = renderTargetBitmap.CreateDrawingContext())
        {
            foreach (var line in Lines)
            {
                line.Render(drawingContext);
            }
        }

        using var stream = new MemoryStream();
        renderTargetBitmap.Save(stream);

        return stream.ToArray();
    }
    
    /// <summary>
    /// Rebuilds from scratch on any change, so adding one stroke re-adds every stroke in order.
    /// </summary>
    private void Lines_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Canvas.Children.Clear();
        foreach (var line in Lines)
        {
            if (!Canvas.Children.Contains(line))
            {
                Canvas.Children.Add(line);
            }
        }
    }
    
    /// <summary>
    /// Returns the point unchanged, so stored points are in canvas coordinates.
    /// </summary>
    private Point ConvertToImageCoordinates(Point canvasCoordinates)
    {
        return canvasCoordinates;
    }
    
    private void Canvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var position = e.GetPosition(Canvas);
        var imagePosition = ConvertToImageCoordinates(position);
        CurrentLine = new Polyline()
        {
            Points = new ObservableCollection<Point>()
            {
                imagePosition
            },
            StrokeThickness = LineThickness,
            Stroke = new SolidColorBrush(LineColour),
            StrokeJoin = PenLineJoin.Round,
            StrokeLineCap = PenLineCap.Round
        };
        // Adding to Lines triggers the rebuild, putting the new stroke on the canvas.
        Lines.Add(CurrentLine);
    }

    private void Canvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (CurrentLine != null)
        {
            var position = e.GetPosition(Canvas);
            var imagePosition = ConvertToImageCoordinates(position);
            CurrentLine.Points.Add(imagePosition);
        }
    }

    private void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (CurrentLine != null)
        {
            var position = e.GetPosition(Canvas);
            var imagePosition = ConvertToImageCoordinates(position);
            // The release position is added as the final point before the stroke is closed.
            CurrentLine.Points.Add(imagePosition);
            CurrentLine = null;
            Changed?.Invoke(this, new());
        }
    }

}
