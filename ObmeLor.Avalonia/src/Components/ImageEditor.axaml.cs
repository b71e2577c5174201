/*
 * An Avalonia user control that shows an image on a canvas, lets the user pan and zoom it by pinch
 * or mouse wheel, and keeps an undoable list of drawn objects. Styled properties carry the image,
 * brushes, line thickness, font size and editing mode. Setting Source copies its size into
 * ImageWidth and ImageHeight and refits the view. Zoom, Pan and PositionImage each change
 * ScaleFactor or ImageCenter and then call UpdateCanvasPosition to move and scale the visuals.
 * Objects and RedoStack form the undo history, and SetMode keeps the mode buttons and toolbar in
 * step with Mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia.Components.ImageEditing;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Components;

public partial class ImageEditor : UserControl
{
    public static readonly StyledProperty<IImage> SourceProperty =
        AvaloniaProperty.Register<ImageEditor, IImage>(nameof(Source));

    public static readonly StyledProperty<IBrush> PrimaryBrushProperty =
        AvaloniaProperty.Register<ImageEditor, IBrush>(
            nameof(PrimaryBrush), defaultValue: new SolidColorBrush(Colors.Black)
        );

    public static readonly StyledProperty<IBrush> SecondaryBrushProperty =
        AvaloniaProperty.Register<ImageEditor, IBrush>(
            nameof(SecondaryBrush), defaultValue: new SolidColorBrush(Colors.White)
        );


    public static readonly StyledProperty<double> LineThicknessProperty =
        AvaloniaProperty.Register<ImageEditor, double>(nameof(LineThickness), defaultValue: 3);

    public static readonly StyledProperty<int> ImageWidthProperty =
        AvaloniaProperty.Register<ImageEditor, int>(
            nameof(ImageWidth),
            defaultValue: 100
        );

    public static readonly StyledProperty<int> ImageHeightProperty =
        AvaloniaProperty.Register<ImageEditor, int>(
            nameof(ImageHeight),
            defaultValue: 100
        );

    public static readonly StyledProperty<ImageEditingMode> ModeProperty =
        AvaloniaProperty.Register<ImageEditor, ImageEditingMode>(nameof(Mode), defaultValue: ImageEditingMode.Select);

    public static readonly StyledProperty<bool> ShowButtonsProperty =
        AvaloniaProperty.Register<ImageEditor, bool>(nameof(ShowButtons), defaultValue: true);

    public static readonly StyledProperty<double> FontSizeValueProperty =
        AvaloniaProperty.Register<ImageEditor, double>(nameof(FontSizeValue), 12);


    static ImageEditor()
    {
        SourceProperty.Changed.AddClassHandler<ImageEditor>(Source_Changed);
    }

    private static void Source_Changed(ImageEditor editor, AvaloniaPropertyChangedEventArgs args)
    {
        if (editor.Source != null)
        {
            // Floor drops any fraction, so a 100.7 by 50.2 source gives a 100 by 50 editing area.
            editor.ImageWidth = (int)Math.Floor(editor.Source.Size.Width);
            editor.ImageHeight = (int)Math.Floor(editor.Source.Size.Height);
            editor.PositionImage();
        }
    }

    public IImage Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public int ImageWidth
    {
        get => GetValue(ImageWidthProperty);
        set => SetValue(ImageWidthProperty, value);
    }

    public int ImageHeight
    {
        get => GetValue(ImageHeightProperty);
        set => SetValue(ImageHeightProperty, value);
    }

    public ObservableCollection<ImageEditorModeButton> ModeButtons { get; set; } = new();

    public bool ShowButtons
    {
        get => GetValue(ShowButtonsProperty);
        set => SetValue(ShowButtonsProperty, value);
    }

    public ImageEditingMode Mode
    {
        get => GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public IBrush PrimaryBrush
    {
        get => GetValue(PrimaryBrushProperty);
        set => SetValue(PrimaryBrushProperty, value);
    }

    public IBrush SecondaryBrush
    {
        get => GetValue(SecondaryBrushProperty);
        set => SetValue(SecondaryBrushProperty, value);
    }

    public double LineThickness
    {
        get => GetValue(LineThicknessProperty);
        set => SetValue(LineThicknessProperty, value);
    }

    public double FontSizeValue
    {
        get => GetValue(FontSizeValueProperty);
        set => SetValue(FontSizeValueProperty, value);
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Drawn objects in the order they were added; Undo always takes the last one.
    /// </summary>
    private ObservableCollection<IImageEditorObject> Objects = new();
    /// <summary>
    /// Objects taken off by Undo, newest on top, so Redo restores them in reverse order.
    /// </summary>
    private Stack<IImageEditorObject> RedoStack = new();

    private IImageEditorObject? _currentObject;

    /// <summary>
    /// Screen pixels per image pixel; the setter also passes the new value to the current object.
    /// </summary>
    private double _scaleFactor = 1;

    /// <summary>
    /// Base scale for a pinch, since the gesture's Scale is relative to the scale at its start; it
    /// is reset after a pinch ends, after a wheel zoom and on refit.
    /// </summary>
    private double _originalScaleFactor = 1;

    /// <summary>
    /// Where the image's centre sits in OuterCanvas coordinates.
    /// </summary>
    private Point ImageCenter;

    public ImageEditor()
    {
        InitializeComponent();
        Objects.CollectionChanged += Objects_CollectionChanged;

        AddModeButtons();
        // Runs after the buttons exist so it can mark the active one and set toolbar visibility
        // for the default mode.
        SetMode(Mode);

        OuterCanvas.LayoutUpdated += OuterCanvas_LayoutUpdated;
        OuterCanvas.AddHandler(PanAndZoomGestureRecognizer.PanAndZoomEndedEvent, OuterCanvas_PinchEnded);
        OuterCanvas.AddHandler(PanAndZoomGestureRecognizer.PanAndZoomEvent, OuterCanvas_Pinch);
        OuterCanvas.SizeChanged += OuterCanvas_SizeChanged;
    }

    private void OuterCanvas_PinchEnded(object? sender, PanAndZoomEndedEventArgs e)
    {
        // Later pinches then multiply from the scale this one reached instead of jumping back.
        _originalScaleFactor = ScaleFactor;
    }

    private void OuterCanvas_Pinch(object? sender, PanAndZoomEventArgs e)
    {
        // ScaleOrigin minus Pan is the gesture's start point, so Zoom moves the image point found
        // there to ScaleOrigin, panning and zooming in one step.
        Zoom(e.ScaleOrigin - e.Pan, e.ScaleOrigin, _originalScaleFactor * e.Scale);
    }

    private void Zoom(Point originalOrigin, Point newOrigin, double newScaleFactor)
    {
        // Offset of the given point from the image centre, in unscaled image units. Trace: centre
        // (200,200), scale 2, point (300,200) gives (50,0); at scale 4 the point maps to
        // (400,200), so with newOrigin (300,200) the centre moves to (100,200) and the point stays
        // under the pointer.
        var imageOrigin = (originalOrigin - ImageCenter) / ScaleFactor;
        ScaleFactor = newScaleFactor;
        var newOriginInImageCoordinates = ImageCenter + imageOrigin * ScaleFactor;
        var deltaImageCoordinates = newOriginInImageCoordinates - newOrigin;
        ImageCenter -= deltaImageCoordinates;
        UpdateCanvasPosition();
    }

    private void Pan(double x, double y)
    {
        ImageCenter += new Vector(x, y);
        UpdateCanvasPosition();
    }

    /// <summary>
    /// Fraction of the scale changed per unit of wheel delta.
    /// </summary>
    private const double _wheelSpeed = 0.1;

    /// <summary>
    /// Screen pixels panned per unit of wheel delta.
    /// </summary>
    private const double _panSpeed = 30;

    private void OuterCanvas_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var point = e.GetPosition(OuterCanvas);
            var wheelSpeed = _wheelSpeed;
            // Zooming in by delta 1 multiplies by 1.1 and zooming out by -1 divides by 1.1, so
            // equal steps each way cancel exactly.
            Zoom(point, point,
                e.Delta.Y > 0 ? ScaleFactor * (1 + e.Delta.Y * wheelSpeed) : ScaleFactor / (1 + (-e.Delta.Y) * wheelSpeed)
            );
            // Keeps a later pinch starting from the wheel-zoomed scale.
            _originalScaleFactor = ScaleFactor;
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            // Shift swaps the axes, so a vertical wheel pans sideways.
            Pan(e.Delta.Y * _panSpeed, e.Delta.X * _panSpeed);
        }
        else
        {
            // A delta of 1 on Y moves the image 30 pixels down.
            Pan(e.Delta.X * _panSpeed, e.Delta.Y * _panSpeed);
        }
    }

    private void OuterCanvas_LayoutUpdated(object? sender, EventArgs e)
    {

    }

    private void OuterCanvas_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        PositionImage();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        PositionImage();
    }

    private void PositionImage()
    {
        var w = OuterCanvas.Bounds.Width;
        var h = OuterCanvas.Bounds.Height;

        // Fits the whole image: an 800 by 600 canvas and a 400 by 400 image give min(2, 1.5) =
        // 1.5.
        var sf = Math.Min(w / ImageWidth, h / ImageHeight);

        ScaleFactor = sf;
        _originalScaleFactor = ScaleFactor;
        // Centring discards any earlier pan.
        ImageCenter = new Point(OuterCanvas.Bounds.Width / 2, OuterCanvas.Bounds.Height / 2);
        UpdateCanvasPosition();
    }

    private void UpdateCanvasPosition()
    {
        var scaledWidth = ImageWidth * ScaleFactor;
        var scaledHeight = ImageHeight * ScaleFactor;
        ImageBorder.Width = scaledWidth;
        ImageBorder.Height = scaledHeight;
        // Places ImageBorder so its centre lands on ImageCenter.
        Canvas.SetLeft(ImageBorder, ImageCenter.X - scaledWidth / 2);
        Canvas.SetTop(ImageBorder, ImageCenter.Y - scaledHeight / 2);
        // Canvas stays at image pixel size and is scaled by a render transform, so objects on it
        // keep image coordinates at any zoom.
        Canvas.RenderTransform = new ScaleTransform(ScaleFactor, ScaleFactor);
        Canvas.Width = ImageWidth;
        Canvas.Height = ImageHeight;
    }

    private void UpdateUndoRedoButtons()
    {
        // Undo needs at least one object; Redo needs something on RedoStack.
        UndoButton.IsEnabled = Objects.Count > 0;
        RedoButton.IsEnabled = RedoStack.Count > 0;
    }

    [RelayCommand]
    private void Undo()
    {
        if (Objects.Count == 0)
        {
            return;
        }

        // Pushed before removal, so the same object can come back through Redo.
        RedoStack.Push(Objects[^1]);
        Objects.RemoveAt(Objects.Count - 1);
        UpdateUndoRedoButtons();
        Changed?.Invoke(this, new EventArgs());
    }

    [RelayCommand]
    private void Redo()
    {
        if (!RedoStack.TryPop(out var obj))
        {
            return;
        }

        Objects.Add(obj);
        UpdateUndoRedoButtons();
        Changed?.Invoke(this, new EventArgs());
    }

    private void AddObject(IImageEditorObject obj)
    {
        Objects.Add(obj);
        // A new object starts a new history branch, so nothing undone can be redone after it.
        RedoStack.Clear();
        UpdateUndoRedoButtons();
        Changed?.Invoke(this, new EventArgs());
    }

    private void RemoveObject(IImageEditorObject obj)
    {
        // Unlike AddObject, leaves RedoStack as it is and raises no Changed event.
        Objects.Remove(obj);
        UpdateUndoRedoButtons();
    }

    [RelayCommand]
    private void SetMode(ImageEditingMode mode)
    {
        foreach (var button in ModeButtons)
        {
            button.Active = button.Mode == mode;
        }

        Mode = mode;
        // Pan and zoom gestures are only recognised in Select mode, so touches in drawing modes
        // reach the drawing tools.
        GestureRecognizer.IsEnabled = Mode == ImageEditingMode.Select;
        // Only rectangles and ellipses use a second colour, and only text mode shows the font size
        // button.
        SecondaryColour.IsVisible = HasSecondaryColour();
        LineThicknessButton.IsVisible = HasLineThickness();
        FontSizeButton.IsVisible = Mode == ImageEditingMode.Text;
    }

    private bool HasSecondaryColour()
    {
        return Mode == ImageEditingMode.Rectangle || Mode == ImageEditingMode.Ellipse;
    }

    private bool HasLineThickness()
    {
        return Mode == ImageEditingMode.Rectangle
               || Mode == ImageEditingMode.Ellipse
               || Mode == ImageEditingMode.Polyline
               || Mode == ImageEditingMode.Dimension;
    }

    private void AddModeButtons()
    {
        AddModeButton(ImageEditingMode.Select);
        AddModeButton(ImageEditingMode.Polyline);
        AddModeButton(ImageEditingMode.Rectangle);
        AddModeButton(ImageEditingMode.Ellipse);
        AddModeButton(ImageEditingMode.Text);
        AddModeButton(ImageEditingMode.Dimension);
    }

    private void AddModeButton(ImageEditingMode mode)
    {
        ModeButtons.Add(
            new ImageEditorModeButton(
                mode,
                content: CreateModeButtonContent(mode, false),
                active: mode == Mode
            )
        );
    }

    private IImageEditorObject? CurrentObject
    {
        get => _currentObject;
        set
        {
            // Deactivates the previous object before replacing it, including when the new value is
            // null.
            _currentObject?.SetActive(false);
            _currentObject = value;
        }
    }

    private double ScaleFactor
    {
        get => _scaleFactor;
        set
        {
            // The current object, if it tracks editor state, gets a fresh State with the new
            // scale.
            _scaleFactor = value;
            (CurrentObject as IImageEditorStateObject)?.SetState(State);
        }
    }

    /// <summary>
    /// Built anew on each read, holding only the current scale factor.
    /// </summary>
    private ImageEditorState State => new(ScaleFactor);
}
