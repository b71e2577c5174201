using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using Avalonia.Threading;
using static System.Math;
using Canvas = Avalonia.Controls.Canvas;

namespace ObmeLor.Avalonia.Components;

/// <summary>
/// Zoom and pan control
/// </summary>
[TemplatePart("PART_ZoomContent", typeof(ContentControl))]
[TemplatePart("PART_ZoomCanvas", typeof(Canvas))]
[TemplatePart("PART_ZoomContentBorder", typeof(Border))]
public class ZoomPanel: TemplatedControl
{
    public static readonly StyledProperty<Layoutable> ContentProperty =
        AvaloniaProperty.Register<ZoomPanel, Layoutable>
            ("Content");
    
    public static readonly StyledProperty<double> ScaleFactorProperty =
        AvaloniaProperty.Register<ZoomPanel, double>
            ("ScaleFactor", 1.0);

    private double _nativeWidth;
    private double _nativeHeight;
    private bool _isInternalResize;
    private bool _captureScheduled;

    [Content]
    public Layoutable Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public bool PreserveZoomOnNextResize { get; set; }
    
    public event EventHandler? ZoomSettled;

    private Canvas? OuterCanvas = null;
    private ContentControl? ZoomContent = null;
    private Border? ZoomContentBorder = null;
    
    private double ContentWidth => _nativeWidth;
    private double ContentHeight => _nativeHeight;
    
    // MS Windows touchscreen "Tap and hold" delay is ~600ms.
    private static readonly TimeSpan HoldDelay = TimeSpan.FromMilliseconds(500);
    
    // distance in pixels a hold may drift before it counts as a drag.
    private const double HoldDistance = 10;

    public event EventHandler<Point>? HoldStarted;
    public event EventHandler<Point>? HoldMoved;
    public event EventHandler? HoldEnded;

    // the still-unconfirmed hold — the timer is running but the long press hasn't completed
    private IDisposable? _holdTimer;
    private IPointer? _holdPointer;
    private Point _holdStart;
    private Point _holdLast;
    
    // the hold completed and HoldStarted has fired — handed off to the consuming media
    private bool _isHolding;

    private Point ContentCentre;
    
    public Size DisplayedContentSize => new(ContentWidth * ScaleFactor, ContentHeight * ScaleFactor);

    public Point? ToContentFraction(Point point)
    {
        // Without a measured native size, the fraction would divide by zero.
        if (OuterCanvas == null || _nativeWidth <= 0 || _nativeHeight <= 0)
            return null;
        
        var panelPoint = this.TranslatePoint(point, OuterCanvas);
        if (panelPoint == null)
            return null;

        var panel = panelPoint.GetValueOrDefault();
        var size = DisplayedContentSize;
        var left = ContentCentre.X - size.Width / 2;
        var top = ContentCentre.Y - size.Height / 2;
        // The result is 0-1 inside the content, and can fall outside that range when the point is
        // off the content.
        return new Point(
            (panel.X - left) / size.Width,
            (panel.Y - top) / size.Height);
    }
    
    /// <summary>
    /// The sub-region of the content image currently visible through the panel viewport,
    /// as a fraction of the content frame (0-1 on each axis). Null when the panel is not
    /// yet measurable, or scrolled entirely clear of the content.
    /// </summary>
    public Rect? VisibleContentRegion
    {
        get
        {
            if (OuterCanvas == null || _nativeWidth <= 0 || _nativeHeight <= 0)
                return null;

            var size = DisplayedContentSize;
            var contentLeft = ContentCentre.X - size.Width / 2;
            var contentTop = ContentCentre.Y - size.Height / 2;
            
            var region = (new Rect(
                -contentLeft / size.Width,
                -contentTop / size.Height,
                OuterCanvas.Bounds.Width / size.Width,
                OuterCanvas.Bounds.Height / size.Height)).
                Intersect(new Rect(0, 0, 1, 1));
            
            // An empty intersection means the viewport is clear of the content.
            return region is { Width: > 0, Height: > 0 } ? region : null;
        }
    }

    public double ScaleFactor
    {
        get => GetValue(ScaleFactorProperty);
        private set => SetValue(ScaleFactorProperty, value);
    }
    
    private double _gestureStartScaleFactor = 1;
    
    public ZoomPanel()
    {
        this.GetPropertyChangedObservable(ContentProperty).Subscribe(ContentChanged);
    }

    private void ContentChanged(AvaloniaPropertyChangedEventArgs args)
    {
        if (Content == null)
            return;
        wr();
        Content.GetPropertyChangedObservable(Layoutable.WidthProperty).Subscribe(wr);
        Content.GetPropertyChangedObservable(Layoutable.HeightProperty).Subscribe(wr);
    }
    
    void wr(AvaloniaPropertyChangedEventArgs? args = null)
    {
        if (_isInternalResize || _captureScheduled)
            return;
        _captureScheduled = true;
        // Posted so several Width/Height changes in one pass collapse into one capture, read after
        // both have settled; _captureScheduled drops the extra requests until the post runs.
        Dispatcher.UIThread.Post(() =>
        {
            _captureScheduled = false;
            if (Content == null)
                return;
            // A resize the caller marked as a reload of the same content keeps the on-screen
            // width: with 400 native at scale 2 (800 shown) and a new native 1600, the scale
            // becomes 0.5, so 800 stays on screen.
            if (PreserveZoomOnNextResize && OuterCanvas != null && _nativeWidth > 0 && _nativeHeight > 0)
            {
                var oldWidth = _nativeWidth * ScaleFactor;
                _nativeWidth = Content.Width;
                _nativeHeight = Content.Height;
                if (_nativeWidth > 0)
                    ScaleFactor = oldWidth / _nativeWidth;
                // The gesture base has to follow the new scale, or the next pinch multiplies from
                // the old native size's scale.
                _gestureStartScaleFactor = ScaleFactor;
                PreserveZoomOnNextResize = false;
                UpdateCanvasPosition();
                return;
            }
            _nativeWidth = Content.Width;
            _nativeHeight = Content.Height;
            if (OuterCanvas != null)
                PositionContent();
        });
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        
        this.OuterCanvas = e.NameScope.Get<Canvas>("PART_ZoomCanvas");
        this.ZoomContent = e.NameScope.Get<ContentControl>("PART_ZoomContent");
        this.ZoomContentBorder = e.NameScope.Get<Border>("PART_ZoomContentBorder");

        RenderOptions.SetBitmapInterpolationMode(ZoomContent, BitmapInterpolationMode.HighQuality);

        OuterCanvas.SizeChanged += OuterCanvas_SizeChanged;
        
        OuterCanvas.AddHandler(PanAndZoomGestureRecognizer.PanAndZoomEndedEvent, OuterCanvas_PinchEnded, 
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        
        OuterCanvas.AddHandler(PanAndZoomGestureRecognizer.PanAndZoomEvent, OuterCanvas_Pinch,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        
        OuterCanvas.PointerWheelChanged += OuterCanvas_PointerWheelChanged;

        // handledEventsToo: the canvas scopes at this level may be handled further down
        // by mouse pan/zoom recognisers, and a long press must still register.
        OuterCanvas.AddHandler
            (InputElement.PointerPressedEvent, OuterCanvas_PointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        OuterCanvas.AddHandler
            (InputElement.PointerMovedEvent, OuterCanvas_PointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        OuterCanvas.AddHandler
            (InputElement.PointerReleasedEvent, OuterCanvas_PointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        
        if (IsLoaded)
        {
            PositionContent();
        }
    }

    private void OuterCanvas_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (IsLoaded)
            PositionContent();
    }
    
    private void OuterCanvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Once the hold has been handed over, further presses are ignored until it ends.
        if (_isHolding)
            return;
        if (_holdPointer != null)
        {
            // a second finger landing while the hold is still pending — the gesture is
            // going to be zoom or pan, not a hold.
            EndHold();
            return;
        }

        _holdPointer = e.Pointer;
        _holdStart = e.GetPosition(OuterCanvas);
        _holdLast = _holdStart;
        // Fires StartHold after HoldDelay unless EndHold disposes the timer first.
        _holdTimer = DispatcherTimer.RunOnce(StartHold, HoldDelay);
    }

    private void OuterCanvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (Equals(e.Pointer, _holdPointer))
            HoldPointerMoved(e.GetPosition(OuterCanvas));
    }

    private void OuterCanvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (Equals(e.Pointer, _holdPointer))
            EndHold();
    }

    private void HoldPointerMoved(Point point)
    {
        _holdLast = point;
        if (_isHolding)
        {
            HoldMoved?.Invoke(this, ToPanel(point));
            return;
        }
        
        var dx = point.X - _holdStart.X;
        var dy = point.Y - _holdStart.Y;
        // Squared distances are compared, which avoids a square root: 10 px becomes 100.
        if (dx * dx + dy * dy > HoldDistance * HoldDistance)
            EndHold();
    }

    private void StartHold()
    {
        _holdTimer = null;
        // The pointer may have been released or cancelled in the same tick the timer fired.
        if (_holdPointer == null)
            return;

        _isHolding = true;
        HoldStarted?.Invoke(this, ToPanel(_holdLast));
    }

    private void EndHold()
    {
        _holdTimer?.Dispose();
        _holdTimer = null;
        _holdPointer = null;
        // HoldEnded is raised only if HoldStarted was raised, so consumers see matched pairs.
        if (_isHolding)
        {
            _isHolding = false;
            HoldEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    // the consuming media works in this panel's own coordinates, but the hold is tracked
    // against the zoom canvas — which sits one layout/scale level away.
    private Point ToPanel(Point point) => OuterCanvas!.TranslatePoint(point, this) ?? point;

    private void OuterCanvas_PinchEnded(object? sender, PanAndZoomEndedEventArgs e)
    {
        EndHold();
        // This becomes the base for the next pinch, whose Scale starts again from 1.
        _gestureStartScaleFactor = ScaleFactor;
        RestoreHighQuality();
    }

    private void OuterCanvas_Pinch(object? sender, PanAndZoomEventArgs e)
    {
        // drawing gesture in progress: the first finger is down and the second hasn't
        // joined — keep feeding the pen rather than panning the image. Once a second
        // finger arrives Scale leaves 1 and the normal zoom/pan handling takes over,
        // which is where the drawing stroke is ended.
        if (_holdPointer != null && e.Scale == 1)
        {
            // ScaleOrigin stands in for the single finger's position here.
            HoldPointerMoved(e.ScaleOrigin);
            if (_isHolding)
                return;
        }
        else if (e.Scale != 1)
            EndHold();
        
        UseInteractiveQuality();
        // The scale is relative to the gesture start, not to the last event, so it multiplies
        // _gestureStartScaleFactor; that value is reset only when the gesture ends.
        Zoom(e.ScaleOrigin - e.Pan, e.ScaleOrigin, _gestureStartScaleFactor * e.Scale);
    }
    
    /// <summary>
    /// Fit the loaded content inside the viewport again, e.g. once its pixels are finally in.
    /// </summary>
    public void FitToView()
    {
        if (OuterCanvas == null)
            return;
        PositionContent();
    }
    
    /// <summary>
    /// Zoom by a multiplicative factor about the centre of the visible viewport.
    /// </summary>
    public void ZoomBy(double factor)
    {
        if (OuterCanvas == null || _nativeWidth <= 0 || _nativeHeight <= 0)
            return;
        var viewportCentre = new Point(OuterCanvas.Bounds.Width / 2, OuterCanvas.Bounds.Height / 2);
        UseInteractiveQuality();
        Zoom(viewportCentre, viewportCentre, ScaleFactor * factor);
        // Buttons have no gesture end, so the base is updated here; otherwise the next pinch would
        // jump back to the old scale.
        _gestureStartScaleFactor = ScaleFactor;
        ScheduleQualityRestore();
    }
    
    /// <summary>
    /// Pan by a fraction of the viewport, in the same direction as dragging the content.
    /// </summary>
    public void PanBy(double xViewports, double yViewports)
    {
        if (OuterCanvas == null || _nativeWidth <= 0 || _nativeHeight <= 0)
            return;
        Pan(
            -xViewports * OuterCanvas.Bounds.Width,
            -yViewports * OuterCanvas.Bounds.Height);
        ScheduleQualityRestore();
    }

    private double FitScaleFactor
    {
        get
        {
            if (OuterCanvas == null
                || _nativeWidth <= 0
                || _nativeHeight <= 0
                || OuterCanvas.Bounds.Width  <= 0
                || OuterCanvas.Bounds.Height <= 0)
                return 0;

            return Min(
                OuterCanvas.Bounds.Width  / _nativeWidth,
                OuterCanvas.Bounds.Height / _nativeHeight);
        }
    }

    private void Zoom(  // from and to are relative to the outer canvas
        Point  originalOrigin,
        Point  newOrigin,
        double newScaleFactor)
    {
        // one viewport makes zoom and pan the same gesture, so the image can not
        // shrink below fitting either axis — clamping here gives gestures, wheel and
        // buttons one shared floor
        newScaleFactor = Max(newScaleFactor, FitScaleFactor);
        
        // convert the original (screen) origin to the canvas coordinates
        // so we can work out where the new origin after scaling 
        var originalCentre = (originalOrigin - ContentCentre) / ScaleFactor;
        
        // apply the scale to the canvas.
        ScaleFactor = newScaleFactor;
        
        // Moving the centre by diff keeps the content point under originalOrigin landing on
        // newOrigin. For a pinch these differ by the pan, so one call both zooms and pans.
        var originAfterScale = ContentCentre + originalCentre * ScaleFactor;
        var diff = originAfterScale - newOrigin;
        ContentCentre -= diff;

        UpdateCanvasPosition();
    }
    
    private void Pan(double x, double y)
    {
        ContentCentre += new Vector(x, y);
        UpdateCanvasPosition();
    }

    private const double _wheelSpeed = 0.1;
    private const double _panSpeed   = 30;
    
    private void OuterCanvas_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            UseInteractiveQuality();
            var origin = e.GetPosition(OuterCanvas);
            var speed = _wheelSpeed;
            Zoom(
                origin,
                origin,
                e.Delta.Y > 0
                    ? ScaleFactor * (1 + e.Delta.Y * speed)
                    : ScaleFactor / (1 + -e.Delta.Y * speed));
            _gestureStartScaleFactor = ScaleFactor;
            ScheduleQualityRestore();
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            // Shift swaps the axes so that a vertical wheel pans horizontally.
            Pan(e.Delta.Y * _panSpeed, e.Delta.X * _panSpeed);
            ScheduleQualityRestore();
        }
        else
        {
            Pan(e.Delta.X * _panSpeed, e.Delta.Y * _panSpeed);
            ScheduleQualityRestore();
        }
    }

    private bool _interactiveQualityActive;
    private CancellationTokenSource? _qualityRestoreCts;

    private void UseInteractiveQuality()
    {
        if (_interactiveQualityActive)
            return;

        _interactiveQualityActive = true;
        RenderOptions.SetBitmapInterpolationMode(ZoomContent, BitmapInterpolationMode.MediumQuality);
    }

    private void RestoreHighQuality()
    {
        _qualityRestoreCts?.Cancel();
        _qualityRestoreCts = null;

        if (_interactiveQualityActive)
        {
            _interactiveQualityActive = false;
            RenderOptions.SetBitmapInterpolationMode(ZoomContent, BitmapInterpolationMode.HighQuality);
            ZoomContent?.InvalidateVisual();
        }
        
        // This is raised even when quality was never lowered, so every finished interaction
        // reports a settle.
        ZoomSettled?.Invoke(this, EventArgs.Empty);
    }

    private void ScheduleQualityRestore()
    {
        _qualityRestoreCts?.Cancel();
        var cts = new CancellationTokenSource();
        _qualityRestoreCts = cts;
        // Each wheel or button step cancels the previous delay, so high quality returns only 150
        // ms after the last step. The continuation runs on the UI context because it touches
        // render options.
        Task.Delay(150).ContinueWith(_ =>
        {
            // The local cts is checked rather than the field, because the field may already hold a
            // newer source.
            if (!cts.Token.IsCancellationRequested)
                RestoreHighQuality();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }
    
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        
        if (OuterCanvas != null)
        {
            PositionContent();
        }
    }
    
    private void PositionContent()
    {
        // Ignore initial page load, where the native width/height could be zero
        if (_nativeWidth <= 0 || _nativeHeight <= 0)
        {
            return;
        }

        // First time load, set the scale factor to fit the content in the canvas
        ScaleFactor = FitScaleFactor;
        
        // don't set NativeWidth and NativeHeight, as it interferes with
        // the round trip of Width/Height scaling              
        _gestureStartScaleFactor = ScaleFactor;
            
        // After a refit, the content is centred in the viewport.
        ContentCentre = new Point(OuterCanvas!.Bounds.Width/2, OuterCanvas.Bounds.Height/2);
            
        UpdateCanvasPosition();            
        ZoomSettled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Centres the content on any axis where it fits inside the viewport; on an axis
    /// the content overflows, the centre is confined so the content still covers
    /// both viewport edges. An unmeasured viewport passes the point through untouched.
    /// </summary>
    private Point ClampCentre(Point centre, double width, double height)
    {
        // If the content fits on this axis it is centred; otherwise the centre stays within
        // [viewport - size/2, size/2], so both edges remain covered. A 1000 wide content in a 600
        // viewport gives a centre range of 100 to 500.
        double Axis(double e, double size, double viewport)
            => size <= viewport
                ? viewport / 2
                : Clamp(e, viewport - size / 2, size / 2);

        var canvasWidth  = OuterCanvas!.Bounds.Width;
        var canvasHeight = OuterCanvas!.Bounds.Height;
        // Before layout, or with empty content, the point is returned unchanged so no NaN or
        // inverted clamp range can come out.
        if (canvasWidth <= 0 || canvasHeight <= 0 || width <= 0 || height <= 0)
            return centre;

        return new Point(
            Axis(centre.X, width,  canvasWidth),
            Axis(centre.Y, height, canvasHeight));
    }

    private void UpdateCanvasPosition()
    {
        var width  = ContentWidth  * ScaleFactor;
        var height = ContentHeight * ScaleFactor;
        ContentCentre = ClampCentre(ContentCentre, width, height);

        ZoomContentBorder!.Width = width;
        ZoomContentBorder!.Height = height;
        
        Canvas.SetLeft(ZoomContentBorder, ContentCentre.X - width / 2);
        Canvas.SetTop(ZoomContentBorder, ContentCentre.Y - height / 2);
        
        if (Content != null)
        {
            // The flag stops the Width/Height subscriptions from treating this write as a new
            // native size; without it every zoom would reset the native size to the scaled size
            // and refit.
            _isInternalResize = true;
            Content.Width = width;
            Content.Height = height;
            _isInternalResize = false;
        }
    }
}
