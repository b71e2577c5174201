/*
 * Turns touch and pen contacts into bubbling pan-and-zoom routed events on the target.
 * PointerPressed records and captures up to two contacts, PointerMoved raises PanAndZoom from
 * their positions, and a release or lost capture drops a contact and raises PanAndZoomEnded. The
 * private fields hold the contact state shared by these handlers; one contact reports only
 * panning, two report scale and pan.
 */
using System;
using Avalonia;
using Avalonia.Input.GestureRecognizers;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;

namespace ObmeLor.Avalonia.Components;

public class PanAndZoomEventArgs : RoutedEventArgs
{
    public double Scale { get; } = 1;

    public PanAndZoomEventArgs(double scale, Point scaleOrigin, Vector pan) : base(PanAndZoomGestureRecognizer.PanAndZoomEvent)
    {
        this.Scale = scale;
        ScaleOrigin = scaleOrigin;
        Pan = pan;
    }

    public Point ScaleOrigin { get; }
    /// <summary>
    /// Offset since the previous PanAndZoom event, not since the gesture began.
    /// </summary>
    public Vector Pan { get; set; }
}

public class PanAndZoomEndedEventArgs : RoutedEventArgs
{
    public PanAndZoomEndedEventArgs() : base(PanAndZoomGestureRecognizer.PanAndZoomEndedEvent)
    {
    }
}

public class PanAndZoomGestureRecognizer : GestureRecognizer
{
    public static readonly RoutedEvent<PanAndZoomEventArgs> PanAndZoomEvent =
        RoutedEvent.Register<PanAndZoomEventArgs>("PanAndZoom", RoutingStrategies.Bubble, typeof(PanAndZoomGestureRecognizer));

    public static readonly RoutedEvent<PanAndZoomEndedEventArgs> PanAndZoomEndedEvent =
        RoutedEvent.Register<PanAndZoomEndedEventArgs>("PanAndZoomEnded", RoutingStrategies.Bubble, typeof(PanAndZoomGestureRecognizer));

    public static readonly StyledProperty<bool> IsEnabledProperty =
        AvaloniaProperty.Register<PanAndZoomGestureRecognizer, bool>(nameof(IsEnabled), defaultValue: true);

    public static readonly StyledProperty<bool> SingleTouchPanningProperty =
    AvaloniaProperty.Register<PanAndZoomGestureRecognizer, bool>(nameof(SingleTouchPanning), defaultValue: true);

    public bool IsEnabled { get => GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }

    public bool SingleTouchPanning { get => GetValue(SingleTouchPanningProperty); set => SetValue(SingleTouchPanningProperty, value); }
    /// <summary>
    /// Distance between the two contacts when the second was pressed; every pinch scale is divided
    /// by it.
    /// </summary>
    private float _initialDistance;
    private IPointer? _firstContact;
    private Point _firstPoint;
    /// <summary>
    /// Position of the sole contact at the last pan event, making single-contact pan a per-move
    /// delta; it is reset whenever contacts change so the pan does not jump.
    /// </summary>
    private Point _initialFirstPoint;
    private IPointer? _secondContact;
    private Point _secondPoint;
    /// <summary>
    /// Midpoint at the last pinch event, used to turn the moving midpoint into a per-move pan.
    /// </summary>
    private Point _previousOrigin;

    protected override void PointerCaptureLost(IPointer pointer)
    {
        RemoveContact(pointer);
    }

    protected override void PointerMoved(PointerEventArgs e)
    {
        if (!IsEnabled)
            return;
        if (Target is Visual visual)
        {
            if (_firstContact == e.Pointer)
                _firstPoint = e.GetPosition(visual);
            else if (_secondContact == e.Pointer)
                _secondPoint = e.GetPosition(visual);
            else
                return;

            if (_firstContact != null && _secondContact != null)
            {
                var distance = GetDistance(_firstPoint, _secondPoint);
                // Scale is cumulative for the pinch, not per move. Contacts at (0,0) and (100,0)
                // give an initial distance of 100; moving the second to (150,0) gives scale 1.5,
                // origin (75,0) and pan (25,0) from the previous origin (50,0). If both contacts
                // started at the same point, the float division gives infinity or NaN.
                var scale = distance / _initialDistance;

                var scaleOrigin = (_firstPoint + _secondPoint) / 2;

                var args = new PanAndZoomEventArgs(scale, scaleOrigin, scaleOrigin - _previousOrigin);
                _previousOrigin = scaleOrigin;
                Target?.RaiseEvent(args);
                // The handler's Handled flag is copied back to the pointer event, and further
                // gesture recognition stops for it.
                e.Handled = args.Handled;
                e.PreventGestureRecognition();
            }
            else if (_firstContact != null && SingleTouchPanning) // panning
            {
                var args = new PanAndZoomEventArgs(1, _firstPoint, _firstPoint - _initialFirstPoint);
                _initialFirstPoint = _firstPoint;
                Target?.RaiseEvent(args);
                e.Handled = args.Handled;
                e.PreventGestureRecognition();
            }
        }
    }

    protected override void PointerPressed(PointerPressedEventArgs e)
    {
        if (!IsEnabled)
            return;

        if (Target is Visual visual)
        {
            // Only touch and pen pointers start a gesture; a third contact, or a repeat press of a
            // tracked pointer, returns with nothing changed.
            if (e.Pointer.Type == PointerType.Touch || e.Pointer.Type == PointerType.Pen)
            {
                if (_firstContact == null)
                {
                    _firstContact = e.Pointer;
                    _firstPoint = e.GetPosition(visual);
                }
                else if (_secondContact == null && _firstContact != e.Pointer)
                {
                    _secondContact = e.Pointer;
                    _secondPoint = e.GetPosition(visual);
                }
                else
                    return;

                if (_firstContact != null && _secondContact != null)
                {
                    _initialDistance = GetDistance(_firstPoint, _secondPoint);
                    _previousOrigin = new Point(
                        (_firstPoint.X + _secondPoint.X) / 2,
                        (_firstPoint.Y + _secondPoint.Y) / 2
                    );

                    // Both pointers are captured so their moves and releases keep reaching this
                    // recognizer.
                    Capture(_firstContact);
                    Capture(_secondContact);
                    e.PreventGestureRecognition();
                }
                else if (_firstContact != null && SingleTouchPanning) // panning
                {
                    _initialFirstPoint = _firstPoint;
                    Capture(_firstContact);
                    e.PreventGestureRecognition();
                }
            }
        }
    }

    protected override void PointerReleased(PointerReleasedEventArgs e)
    {
        if (RemoveContact(e.Pointer))
            e.PreventGestureRecognition();
    }

    private bool RemoveContact(IPointer pointer)
    {
        if (_firstContact == pointer || _secondContact == pointer)
        {
            // When the second contact lifts, the pan base moves to the first contact's current
            // position so the next single-contact pan does not jump.
            if (_secondContact == pointer)
            {
                _secondContact = null;
                _initialFirstPoint = _firstPoint;
            }

            if (_firstContact == pointer)
            {
                // When the first lifts, the second is promoted into the first slot with its
                // position as the new pan base; if there was no second, both slots end up empty.
                _firstContact = _secondContact;
                _firstPoint = _secondPoint;
                _initialFirstPoint = _secondPoint;
                _secondContact = null;
            }
            // Ended is raised for each removed contact, so lifting both fingers of a pinch raises
            // it twice.
            Target?.RaiseEvent(new PanAndZoomEndedEventArgs());
            return true;
        }
        return false;
    }

    private static float GetDistance(Point a, Point b)
    {
        double deltaX = a.X - b.X;
        double deltaY = a.Y - b.Y;
        return (float)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }
}
