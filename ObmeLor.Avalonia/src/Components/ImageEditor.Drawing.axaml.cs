/*
 * Builds the toolbar icon for each editing mode, turns pointer gestures on the canvas into drawing
 * objects, and flattens those objects into a bitmap. A press creates an object for the current
 * Mode and stores it in CurrentObject. Moves reshape that object, and a release finishes it and
 * clears CurrentObject; dimensions and text first ask for a string through a popup. Objects is the
 * shared list: its collection-changed handler rebuilds the canvas children, and GetImage walks
 * each object's control tree to draw it into a RenderTargetBitmap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ObmeLor.Avalonia.Components.ImageEditing;
using ObmeLor.Avalonia.Dialogs;
using Brushes = Avalonia.Media.Brushes;
using Point = Avalonia.Point;


namespace ObmeLor.Avalonia.Components;

public partial class ImageEditor : UserControl
{
    /// <summary>
    /// Returns a 25×25 icon for a mode. When bindColour is true, strokes and fills are bound to
    /// PrimaryBrush and SecondaryBrush on this control through converters, so the icon follows the
    /// current colours. Without it, the icon uses fixed black and white.
    /// </summary>
    private Control CreateModeButtonContent(ImageEditingMode mode, bool bindColour = false)
    {
        switch (mode)
        {
            case ImageEditingMode.Select:
                return new Image()
                {
                    Source = Images.move,
                    Width = 25,
                    Height = 25
                };
            case ImageEditingMode.Polyline:
                var canvas = new Canvas();
                // This first polyline is always black and is added to the canvas first, so it sits
                // underneath. When bindColour is set it grows to thickness 5, and the 4-thick
                // coloured copy drawn on top leaves a thin black edge around it.
                var greenPolyline = new Polyline()
                {
                    Points = [new Point(0, 0), new Point(20, 8), new Point(5, 16), new Point(25, 25)],
                    Width = 25,
                    Height = 25,
                };
                var polyline = new Polyline()
                {
                    Points = [new Point(0, 0), new Point(20, 8), new Point(5, 16), new Point(25, 25)],
                    Width = 25,
                    Height = 25,
                };
                greenPolyline.StrokeThickness = 4;
                greenPolyline.StrokeLineCap = PenLineCap.Round;
                greenPolyline.StrokeJoin = PenLineJoin.Round;
                greenPolyline.Stroke = new SolidColorBrush(Colors.Black);
                canvas.Children.Add(greenPolyline);

                if (bindColour)
                {
                    greenPolyline.StrokeThickness = 5;
                    
                    polyline.StrokeThickness = 4;
                    polyline.StrokeLineCap = PenLineCap.Round;
                    polyline.StrokeJoin = PenLineJoin.Round;
                    // The coloured copy's stroke follows PrimaryBrush after passing through
                    // ImageEditorRemoveOpacityConverter. Without bindColour this polyline is never
                    // added, so the icon is just the black line.
                    polyline.Bind(Shape.StrokeProperty, new Binding(nameof(PrimaryBrush), BindingMode.Default)
                    {
                        Source = this,
                        Converter = ImageEditorRemoveOpacityConverter.Instance
                    });
                    
                    canvas.Children.Add(polyline);
                    
                }
                return canvas;
            case ImageEditingMode.Rectangle:
            {
                // The canvas variable declared in the Polyline section is reassigned here rather
                // than redeclared, because all sections of a switch share one scope.
                canvas = new Canvas();
                canvas.Width = 25;
                canvas.Height = 25;
                var rect = new Rectangle();
                if (bindColour)
                {
                    rect.Bind(Shape.StrokeProperty, new Binding(nameof(PrimaryBrush), BindingMode.Default)
                    {
                        Source = this,
                        Converter = ImageEditorRemoveOpacityConverter.Instance
                    });
                    // The fill follows SecondaryBrush through
                    // ImageEditorTransparentImageBrushConverter, while the outline uses the
                    // primary colour.
                    rect.Bind(Shape.FillProperty, new Binding(nameof(SecondaryBrush), BindingMode.Default)
                    {
                        Source = this,
                        Converter = ImageEditorTransparentImageBrushConverter.Instance
                    });
                }

                else
                {
                    rect.Stroke = new SolidColorBrush(Colors.Black);
                    rect.Fill = new SolidColorBrush(Colors.White);
                }

                // The icon outline is always 1 wide, whatever LineThickness is set to.
                rect.StrokeThickness = 1;
                rect.Width = 25;
                rect.Height = 25;
                canvas.Children.Add(rect);
                return canvas;
            }
            case ImageEditingMode.Ellipse:
            {
                canvas = new Canvas();
                canvas.Width = 25;
                canvas.Height = 25;
                var ellipse = new Ellipse();
                if (bindColour)
                {
                    ellipse.Bind(Shape.StrokeProperty, new Binding(nameof(PrimaryBrush), BindingMode.Default)
                    {
                        Source = this,
                        Converter = ImageEditorRemoveOpacityConverter.Instance
                    });
                    ellipse.Bind(Shape.FillProperty, new Binding(nameof(SecondaryBrush), BindingMode.Default)
                    {
                        Source = this,
                        Converter = ImageEditorTransparentImageBrushConverter.Instance
                    });
                }

                else
                {
                    ellipse.Stroke = new SolidColorBrush(Colors.Black);
                    ellipse.Fill = new SolidColorBrush(Colors.White);
                }

                ellipse.StrokeThickness = 1;
                ellipse.Width = 25;
                ellipse.Height = 25;
                canvas.Children.Add(ellipse);
                return canvas;
                
            }
            case ImageEditingMode.Text:
            {
                // Unlike the other shapes, the text icon is returned as a bare TextBlock centred
                // by its own alignment, with no wrapping canvas.
                var text = new TextBlock();
                text.Text = "T";
                text.FontSize = 25;
                text.TextAlignment = TextAlignment.Center;
                text.HorizontalAlignment = HorizontalAlignment.Center;
                text.VerticalAlignment = VerticalAlignment.Center;
                
                if (bindColour)
                {
                    text.Bind(TextBlock.ForegroundProperty, new Binding(nameof(PrimaryBrush), BindingMode.Default)
                    {
                        Source = this,
                        Converter = ImageEditorRemoveOpacityConverter.Instance
                    });
                }
                return text;
            }
            // Draws a dimension marker. A horizontal line runs along y=10 from x=2 to x=23, with
            // two 3-pixel arrow strokes at each end. Dashed extension lines drop from both ends to
            // y=24, and a small "10" label sits over the line.
            case ImageEditingMode.Dimension:
            {
                canvas = new Canvas();
                canvas.Width = 25;
                canvas.Height = 25;

                List<Line> strongLines = [];
                strongLines.Add(new Line()
                {
                    StartPoint = new Point(2, 10), EndPoint = new Point(23, 10), StrokeLineCap = PenLineCap.Round
                });
                strongLines.Add(new Line()
                {
                    StartPoint = new Point(2, 10), EndPoint = new Point(5, 7), StrokeLineCap = PenLineCap.Square
                });
                strongLines.Add(new Line()
                {
                    StartPoint = new Point(2, 10), EndPoint = new Point(5, 13), StrokeLineCap = PenLineCap.Square
                });
                strongLines.Add(new Line()
                {
                    StartPoint = new Point(23, 10), EndPoint = new Point(20, 7), StrokeLineCap = PenLineCap.Square
                });
                strongLines.Add(new Line()
                {
                    StartPoint = new Point(23, 10), EndPoint = new Point(20, 13), StrokeLineCap = PenLineCap.Square
                });
                
                // The extension lines are dashed 2 on, 2 off and drawn at half the thickness of
                // the arrow lines.
                List<Line> weakLines = [];
                weakLines.Add(new Line()
                {
                    StartPoint = new Point(2, 10), EndPoint = new Point(2, 24), StrokeDashArray = [2, 2],
                });
                weakLines.Add(new Line()
                {
                    StartPoint = new Point(23, 10), EndPoint = new Point(23, 24), StrokeDashArray = [2, 2]
                });
                var text = new TextBlock()
                {
                    Text = "10",
                    FontSize = 9,
                    TextAlignment = TextAlignment.Center,
                    Width = 25
                };
                Canvas.SetLeft(text, 0);
                // A top of -1 with FontSize 9 keeps the label above the line at y=10 across the
                // full 25-pixel width.
                Canvas.SetTop(text, -1);

                foreach (var line in strongLines)
                {
                    line.StrokeThickness = 2;
                    line.Stroke = new SolidColorBrush(Colors.Black);
                }

                foreach (var line in weakLines)
                {
                    line.StrokeThickness = 1;
                    line.Stroke = new SolidColorBrush(Colors.Black);
                }

                // The bindings replace the black strokes just set, so the black stays only when
                // bindColour is false.
                if (bindColour)
                {
                    foreach (var line in strongLines) line.Bind(Shape.StrokeProperty, new Binding(nameof(PrimaryBrush), BindingMode.Default)
                    {
                        Source = this,
                        Converter = ImageEditorRemoveOpacityConverter.Instance
                    });
                    
                    foreach (var line in weakLines) line.Bind(Shape.StrokeProperty, new Binding(nameof(PrimaryBrush), BindingMode.Default)
                    {
                        Source = this,
                        Converter = ImageEditorRemoveOpacityConverter.Instance
                    });
                }

                // Children are added in this order so the label is drawn last, on top of the
                // lines.
                foreach (var line in strongLines) canvas.Children.Add(line);
                foreach (var line in weakLines) canvas.Children.Add(line);
                canvas.Children.Add(text);
                return canvas;
            }
        }

        // Any mode without a case above gets no icon.
        return null;
    }

    /// <summary>
    /// Empties the drawing and the redo history, then refreshes the undo and redo buttons and
    /// raises Changed so listeners see the blank state.
    /// </summary>
    public void Reset()
    {
        Objects.Clear();
        RedoStack.Clear();
        UpdateUndoRedoButtons();
        Changed?.Invoke(this, new EventArgs());
    }
    /// <summary>
    /// Output size is ImageWidth × ImageHeight. The Image control is rendered first. Then, through
    /// a drawing context, Source is drawn stretched to that full rectangle, followed by every
    /// object in list order, so later objects cover earlier ones.
    /// </summary>
    public Bitmap GetImage()
    {
        var saveImage = new RenderTargetBitmap(new PixelSize(ImageWidth, ImageHeight));
        saveImage.Render(Image);
        using var context = saveImage.CreateDrawingContext();
        if (Source != null)
        {
            context.DrawImage(Source, new Rect(0, 0, ImageWidth, ImageHeight));
        }
        // Clearing CurrentObject stops any gesture in progress from being changed by later pointer
        // events once the image has been taken.
        CurrentObject = null;
        foreach (var o in Objects)
        {
            var control = o.GetControl();
            Render(context, control);
        }
        return saveImage;
    }

    /// <summary>
    /// Redoes by hand the placement that layout would give the control. Canvas.Left and Canvas.Top
    /// are used as the offset, with an unset (NaN) value treated as 0. Any RenderTransform is
    /// applied around its origin. Example: Left 10, Top 20, relative origin (0.5, 0.5) on 40×20
    /// bounds gives origin (20, 10). The matrix then moves by (-20, -10), applies the transform,
    /// moves back by (20, 10), and finally shifts by (10, 20).
    /// </summary>
    private void Render(DrawingContext context, Control control)
    {
        var x = Canvas.GetLeft(control);
        var y = Canvas.GetTop(control);
        if (double.IsNaN(x))
        {
            x = 0;
        }
        if (double.IsNaN(y))
        {
            y = 0;
        }

        var matrix = Matrix.CreateTranslation(new Vector(x, y));
        
        if (control.RenderTransform != null)
        {
            Vector origin;
            if (control.RenderTransformOrigin.Unit == RelativeUnit.Relative)
            {
                // A relative origin is scaled by the control's current Bounds. A control with
                // empty bounds therefore transforms around its top-left corner.
                origin = new Vector(control.Bounds.Width * control.RenderTransformOrigin.Point.X, control.Bounds.Height * control.RenderTransformOrigin.Point.Y);
            }
            else
            {
                origin = new Vector(control.RenderTransformOrigin.Point.X, control.RenderTransformOrigin.Point.Y);
            }
            // Avalonia multiplies row vectors, so the leftmost factor applies first: the control
            // is centred on the origin, transformed, moved back, then placed.
            matrix = Matrix.CreateTranslation(-origin) * control.RenderTransform.Value * Matrix.CreateTranslation(origin) * matrix;
        }
        using (context.PushTransform(matrix))
        {
            // Control.Render draws only the control itself. Panel children are walked recursively
            // while the parent transform is still pushed, so their offsets are relative to the
            // panel. Children of non-panel controls are not drawn.
            control.Render(context);
            if (control is Panel panel)
            {
                foreach (var child in panel.Children)
                {
                    Render(context, child);
                }
            }
        }
    }
    
    /// <summary>
    /// Takes the flattened bitmap from GetImage and returns the bytes that Bitmap.Save writes to an
    /// in-memory stream.
    /// </summary>
    public byte[] SaveImage()
    {
        var saveImage = GetImage();
        var target = new MemoryStream();
        saveImage.Save(target);
        return target.ToArray();
    }
    
    /// <summary>
    /// Rebuilds the canvas from scratch so that its child order always matches Objects. Each object
    /// is updated before its control is added, so the shown shape reflects the object's current
    /// fields.
    /// </summary>
    private void RefreshObjects()
    {
        Canvas.Children.Clear();
        foreach (var o in Objects)
        {
            o.Update();
            Canvas.Children.Add(o.GetControl());
        }
    }

    private void Objects_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RefreshObjects();
    }

    /// <summary>
    /// Canvas positions are returned as they are, so canvas and image coordinates are treated as
    /// the same.
    /// </summary>
    private Point ConvertToImageCoordinates(Point canvasCoordinates)
    {
        return canvasCoordinates;
    }

    /// <summary>
    /// Every press drops the current object first. For shape modes it starts a new object with both
    /// corners at the press point, taking the brushes and thickness that are current at press time,
    /// and adds it to the drawing at once. Text mode does nothing here and acts on release.
    /// </summary>
    private void Canvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        CurrentObject = null;
        var position = ConvertToImageCoordinates(e.GetPosition(Canvas));

        switch (Mode)
        {
            case ImageEditingMode.Polyline:
                CurrentObject = new PolylineObject
                {
                    Points =
                    [
                        position
                    ],
                    PrimaryBrush = PrimaryBrush,
                    Thickness = LineThickness
                };
                AddObject(CurrentObject);
                break;
            case ImageEditingMode.Rectangle:
                CurrentObject = new RectangleObject
                {
                    Point1 = position,
                    Point2 = position,
                    PrimaryBrush = PrimaryBrush,
                    SecondaryBrush = SecondaryBrush,
                    Thickness = LineThickness
                };
                AddObject(CurrentObject);
                break;
            case ImageEditingMode.Ellipse:
                CurrentObject = new EllipseObject
                {
                    Point1 = position,
                    Point2 = position,
                    PrimaryBrush = PrimaryBrush,
                    SecondaryBrush = SecondaryBrush,
                    Thickness = LineThickness
                };
                AddObject(CurrentObject);
                break;
            case ImageEditingMode.Dimension:
                CurrentObject = new DimensionObject
                {
                    Point1 = position,
                    Point2 = position,
                    PrimaryBrush = PrimaryBrush,
                    Text = "",
                    Offset = _panSpeed,
                    LineThickness = LineThickness
                };
                AddObject(CurrentObject);
                break;
            case ImageEditingMode.Text:
                break;
        }
    }
    
    /// <summary>
    /// Only the object held in CurrentObject reacts. A polyline gains one point for every move
    /// event, so its point count grows with pointer motion. The other shapes just move Point2.
    /// Changed is raised on each move that alters something.
    /// </summary>
    private void Canvas_PointerMoved(object? sender, PointerEventArgs e)
    {
        var position = ConvertToImageCoordinates(e.GetPosition(Canvas));

        switch (CurrentObject)
        {
            case PolylineObject polyline:
                polyline.Points.Add(position);
                polyline.Update();
                Changed?.Invoke(this, new EventArgs());
                break;
            case RectangleObject rectangle:
                rectangle.Point2 = position;
                rectangle.Update();
                Changed?.Invoke(this, new EventArgs());
                break;
            case EllipseObject ellipse:
                ellipse.Point2 = position;
                ellipse.Update();
                Changed?.Invoke(this, new EventArgs());
                break;
            case SelectionObject selection:
                selection.Point2 = position;
                selection.Update();
                Changed?.Invoke(this, new EventArgs());
                break;
            case DimensionObject dimension:
                // Complete is set on release before the text popup opens, so moves while the
                // dialog is showing no longer stretch the dimension.
                if (!dimension.Complete)
                {
                    dimension.Point2 = position;
                    dimension.Update();
                    Changed?.Invoke(this, new EventArgs());
                }
                break;
        }
    }
    
    /// <summary>
    /// Finishes the current gesture at the release point. For polylines, rectangles and ellipses it
    /// ends right away. A dimension stays current until its text is entered. With no current object
    /// in Text mode, it asks for text and places it at the release point.
    /// </summary>
    private void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var position = ConvertToImageCoordinates(e.GetPosition(Canvas));

        switch (CurrentObject)
        {
            case PolylineObject polyline:
                polyline.Points.Add(position);
                polyline.Update();
                CurrentObject = null;
                Changed?.Invoke(this, new EventArgs());
                break;
            case RectangleObject rectangle:
                rectangle.Point2 = position;
                rectangle.Update();
                CurrentObject = null;
                Changed?.Invoke(this, new EventArgs());
                break;
            case EllipseObject ellipse:
                ellipse.Point2 = position;
                ellipse.Update();
                CurrentObject = null;
                Changed?.Invoke(this, new EventArgs());
                break;
            case DimensionObject dimension:
                dimension.Point2 = position;
                // A press and release at the same point gives a zero-length dimension, which is
                // removed instead of being asked for a label.
                if (dimension.Point1 == dimension.Point2)
                {
                    RemoveObject(dimension);
                    CurrentObject = null;
                }
                else
                {
                    dimension.Complete = true;
                    // The continuation runs on the captured UI synchronization context, so
                    // updating the object and CurrentObject happens on the thread that owns the
                    // controls.
                    Navigation.Popup<TextDialogViewModel, string>(x => x.Title = "Enter Dimension:", true)
                        .ContinueWith(x => 
                        {
                            dimension.Text = x.Result;
                            dimension.Offset = _panSpeed;
                            dimension.Update();
                            CurrentObject = null;
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                }
                break;
            default:
                if (Mode == ImageEditingMode.Text)
                {
                    Navigation.Popup<TextDialogViewModel, string>(x => x.Title = "Enter Text:", true)
                        .ContinueWith(x => 
                        {
                            // The TextObject reads PrimaryBrush only when the dialog closes, so a
                            // colour changed while the dialog was open is the one used.
                            var text = new TextObject
                            {
                                Point = position,
                                Text = x.Result,
                                PrimaryBrush = PrimaryBrush
                            };
                            text.Update();
                            AddObject(text);
                            CurrentObject = null;
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                }
                break;
        }
    }
}
