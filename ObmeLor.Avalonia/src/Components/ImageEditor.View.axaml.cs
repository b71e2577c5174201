/*
 * Builds the ImageEditor's visual tree in code: its styles, a three-row grid holding a mode
 * toolbar, the image and drawing area, and a tools toolbar, and a name scope for the named parts.
 * Nearly every displayed value is bound by property name, either to the enclosing ImageEditor
 * through FromEditor or to the containing Button through FromButton, so the controls follow the
 * editor's state. Pointer events on the drawing canvas and wheel events on the outer canvas go to
 * the class's handler methods, and a pan-and-zoom gesture recognizer is attached to the outer
 * canvas. The name scope is filled only after every builder call has assigned its field.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ObmeLor.Avalonia.Converters;
using Path = Avalonia.Controls.Shapes.Path;

namespace ObmeLor.Avalonia.Components
{
    public partial class ImageEditor:UserControl
    {
        /// <summary>
        /// Parts assigned while InitializeComponent builds the tree; each is registered in the name
        /// scope under the Name set by its builder.
        /// </summary>
        internal Canvas OuterCanvas;
        internal PanAndZoomGestureRecognizer GestureRecognizer;
        internal Border ImageBorder;
        internal Image Image;
        internal Canvas Canvas;
        internal Button FontSizeButton;
        internal Button LineThicknessButton;
        internal Button PrimaryColour;
        internal Button SecondaryColour;
        internal Button UndoButton;
        internal Button RedoButton;

        /// <summary>
        /// Adds the styles first, then the Add1Calculator resource, which must exist before
        /// CreateLineThicknessButton reads Resources["Add1Calculator"]. The grid rows are mode
        /// buttons (0, Auto), image area (1, fills the rest) and tools (2, Auto). The tools panel's
        /// -10 margin offsets the 10-pixel margin on each tool button at the outer edges.
        /// Registration runs last because the fields are null until their builders run. Paths such
        /// as "ModeButtons" and "UndoCommand" are plain strings, so renaming those editor
        /// properties breaks the bindings without a compile error.
        /// </summary>
        private void InitializeComponent()
        {
            AddStyles();
            Resources.Add("Add1Calculator", CreateAdd1Calculator());

            var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            Content = new Border
            {
                [!Border.CornerRadiusProperty] = FromEditor(CornerRadiusProperty.Name),
                ClipToBounds = true,
                Child = layout
            };

            layout.Children.Add(CreateImageArea());

            var modeButtons = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = FromEditor("ModeButtons"),
                ItemTemplate = CreateModeButtonTemplate(),
                ItemsPanel = CreateModeButtonsPanel()
            };
            layout.Children.Add(CreateToolbar(0, modeButtons));

            FontSizeButton = CreateFontSizeButton();
            LineThicknessButton = CreateLineThicknessButton();
            PrimaryColour = CreateColourButton("PrimaryColour", PrimaryBrushProperty);
            SecondaryColour = CreateColourButton("SecondaryColour", SecondaryBrushProperty);
            UndoButton = CreateHistoryButton("UndoButton", "UndoCommand",
                new PathFigure
                {
                    StartPoint = new Point(4, 9),
                    IsClosed = false,
                    Segments =
                    {
                        new LineSegment { Point = new Point(10, 3) },
                        new ArcSegment { Point = new Point(18, 17), Size = new Size(8, 8) },
                        new LineSegment { Point = new Point(11, 24) }
                    }
                },
                CreateIconLine(new Point(4, 10), new Point(13, 10)),
                CreateIconLine(new Point(3, 10), new Point(3, 1)));
            RedoButton = CreateHistoryButton("RedoButton", "RedoCommand",
                new PathFigure
                {
                    StartPoint = new Point(21, 9),
                    IsClosed = false,
                    Segments =
                    {
                        new LineSegment { Point = new Point(15, 3) },
                        new ArcSegment { Point = new Point(7, 17), Size = new Size(8, 8), SweepDirection = SweepDirection.CounterClockwise },
                        new LineSegment { Point = new Point(14, 24) }
                    }
                },
                CreateIconLine(new Point(21, 10), new Point(12, 10)),
                CreateIconLine(new Point(22, 10), new Point(22, 1)));

            var tools = new StackPanel
            {
                Margin = new Thickness(-10),
                Orientation = Orientation.Horizontal,
                Children =
                {
                    FontSizeButton,
                    LineThicknessButton,
                    PrimaryColour,
                    SecondaryColour,
                    new Rectangle { Classes = { "Separator" } },
                    UndoButton,
                    RedoButton
                }
            };
            layout.Children.Add(CreateToolbar(2, tools));

            var nameScope = new NameScope();
            foreach (var element in new StyledElement[]
                     {
                         OuterCanvas, GestureRecognizer, ImageBorder, Image, Canvas, FontSizeButton,
                         LineThicknessButton, PrimaryColour, SecondaryColour, UndoButton, RedoButton
                     })
                nameScope.Register(element.Name, element);
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Styles scoped to this control. They restyle buttons, flyouts and separators so that
        /// hover no longer changes a button's look, while open flyouts, the "active" class and the
        /// disabled state still do.
        /// </summary>
        private void AddStyles()
        {
            // ClipToBounds is off so the glow added by the next two styles can extend past the
            // button.
            Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(ClipToBoundsProperty, false),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3))
                }
            });
            // A button whose flyout is open gets the same DarkGray glow as one with the "active"
            // class.
            Styles.Add(new Style(x => x.OfType<Button>().Class(":flyout-open").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("0 0 10 DarkGray")) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("active").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BoxShadowProperty, BoxShadows.Parse("0 0 10 DarkGray")) }
            });
            // Icon strokes bind to the button's Foreground through FromButton, so this grey also
            // dims the undo and redo icons while they are disabled.
            Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF909090)) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
            });
            // Rebinds the template presenter's border, background and foreground to the button's
            // own values. Hovering therefore shows the same appearance as the idle state.
            Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BorderBrushProperty, FromButton(TemplatedControl.BorderBrushProperty.Name)),
                    new Setter(ContentPresenter.BorderThicknessProperty, FromButton(TemplatedControl.BorderThicknessProperty.Name)),
                    new Setter(ContentPresenter.BackgroundProperty, FromButton(TemplatedControl.BackgroundProperty.Name)),
                    new Setter(ContentPresenter.ForegroundProperty, FromButton(TemplatedControl.ForegroundProperty.Name))
                }
            });
            // Strips the flyout's own chrome. The white panel and its shadow come from the Border
            // that CreateFlyout wraps around the content, and the 5-pixel padding leaves room for
            // that shadow.
            Styles.Add(new Style(x => x.OfType<FlyoutPresenter>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(5)),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                    new Setter(ClipToBoundsProperty, false)
                }
            });
            // Targets the Border that CreateFlyout places directly inside each flyout. Its padding
            // follows the PrsControlSpacing resource dynamically.
            Styles.Add(new Style(x => x.OfType<FlyoutPresenter>().Child().OfType<Border>())
            {
                Setters =
                {
                    new Setter(Border.PaddingProperty, new DynamicResourceExtension("PrsControlSpacing")),
                    new Setter(Border.BorderBrushProperty, Brushes.Black),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                    new Setter(Border.BackgroundProperty, Brushes.White),
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 10 Gray"))
                }
            });
            // Draws a 1-pixel vertical divider between the colour and history buttons, inset 10
            // pixels at the top and bottom.
            Styles.Add(new Style(x => x.OfType<Rectangle>().Class("Separator"))
            {
                Setters =
                {
                    new Setter(Shape.FillProperty, Brushes.Gray),
                    new Setter(Layoutable.WidthProperty, 1d),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 10))
                }
            });
        }

        /// <summary>
        /// Builds row 1. Image and Canvas share one Grid cell, so the Canvas overlays the image and
        /// uses the same coordinate origin. That pair sits in ImageBorder, which is the only child
        /// of OuterCanvas.
        /// </summary>
        private Canvas CreateImageArea()
        {
            Image = new Image
            {
                Name = "Image",
                [!Image.SourceProperty] = FromEditor(SourceProperty.Name)
            };

            // The transparent background, unlike a null one, lets the whole canvas receive pointer
            // hits. ClipToBounds keeps drawn content inside the image bounds.
            Canvas = new Canvas
            {
                Name = "Canvas",
                Background = Brushes.Transparent,
                ClipToBounds = true
            };
            // With Direct plus Bubble, the handler gets presses on the canvas itself and presses
            // bubbling up from any child element.
            Canvas.AddHandler(PointerPressedEvent, Canvas_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            Canvas.AddHandler(PointerMovedEvent, Canvas_PointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            Canvas.AddHandler(PointerReleasedEvent, Canvas_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // The white background shows through wherever the image is transparent.
            ImageBorder = new Border
            {
                Name = "ImageBorder",
                Background = Brushes.White,
                BoxShadow = BoxShadows.Parse("0 0 10 Gray"),
                Child = new Grid { Children = { Image, Canvas } }
            };

            // ImageBorder is a Canvas child, so its position comes from Canvas attached
            // properties, which this method does not set.
            OuterCanvas = new Canvas
            {
                Name = "OuterCanvas",
                Background = Brushes.White
            };
            Grid.SetRow(OuterCanvas, 1);
            // Wheel input is handled on the outer canvas, so it reaches the handler even when the
            // pointer is outside the image.
            OuterCanvas.AddHandler(PointerWheelChangedEvent, OuterCanvas_PointerWheelChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // The recognizer watches gestures on the whole outer canvas, not only the image.
            GestureRecognizer = new PanAndZoomGestureRecognizer { Name = "GestureRecognizer" };
            OuterCanvas.GestureRecognizers.Add(GestureRecognizer);

            // Only Thumbs inside OuterCanvas get the template from CreateThumbTemplate.
            OuterCanvas.Styles.Add(new Style(x => x.OfType<Thumb>())
            {
                Setters = { new Setter(TemplatedControl.TemplateProperty, CreateThumbTemplate()) }
            });
            OuterCanvas.Children.Add(ImageBorder);
            return OuterCanvas;
        }

        /// <summary>
        /// Wraps toolbar content in a shadowed white strip placed in the given grid row. The middle
        /// Auto column between two star columns centres the content. Visibility follows the
        /// editor's ShowButtons property.
        /// </summary>
        private Border CreateToolbar(int row, Control content)
        {
            Grid.SetColumn(content, 1);
            // The shadow is on the outer border, while the inner border clips and paints the white
            // background.
            var toolbar = new Border
            {
                BoxShadow = BoxShadows.Parse("0 0 10 Gray"),
                [!IsVisibleProperty] = FromEditor(ShowButtonsProperty.Name),
                Child = new Border
                {
                    ClipToBounds = true,
                    Background = Brushes.White,
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                        Children = { content }
                    }
                }
            };
            Grid.SetRow(toolbar, row);
            return toolbar;
        }

        /// <summary>
        /// Placement Top opens each flyout above its button, which sits in the bottom toolbar.
        /// </summary>
        private static Flyout CreateFlyout(Control content)
        {
            return new Flyout
            {
                Placement = PlacementMode.Top,
                VerticalOffset = 0,
                Content = new Border { Child = content }
            };
        }

        /// <summary>
        /// The slider runs from 5 to 40 and binds to FontSize, as does the "Aa" preview. Moving the
        /// slider to 40 therefore shows the preview at size 40 in its 40-pixel row.
        /// </summary>
        private Button CreateFontSizeButton()
        {
            var sizeSlider = new Slider
            {
                [!RangeBase.ValueProperty] = FromEditor(FontSizeProperty.Name),
                Minimum = 5,
                Maximum = 40,
                Width = 150
            };
            Grid.SetRow(sizeSlider, 1);

            // The icon is a size-20 "A" at left 2 beside a size-10 "A" at left 15, both
            // bottom-aligned inside a 25×25 canvas.
            var largeLetter = new TextBlock { Text = "A", FontSize = 20 };
            Canvas.SetLeft(largeLetter, 2);
            Canvas.SetBottom(largeLetter, 1);
            var smallLetter = new TextBlock { Text = "A", FontSize = 10 };
            Canvas.SetLeft(smallLetter, 15);
            Canvas.SetBottom(smallLetter, 3);

            return new Button
            {
                Name = "FontSizeButton",
                Width = 40,
                Height = 40,
                Margin = new Thickness(10),
                Flyout = CreateFlyout(new Grid
                {
                    RowDefinitions = new RowDefinitions("40,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            // The preview text tracks the editor's FontSize directly, so it shows
                            // the size that the slider sets.
                            [!TextBlock.FontSizeProperty] = FromEditor(FontSizeProperty.Name),
                            Text = "Aa",
                            VerticalAlignment = VerticalAlignment.Center,
                            TextAlignment = TextAlignment.Center
                        },
                        sizeSlider
                    }
                }),
                Content = new Canvas
                {
                    Width = 25,
                    Height = 25,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { largeLetter, smallLetter }
                }
            };
        }

        /// <summary>
        /// The flyout previews the stroke above a slider bound to LineThickness. The icon stacks
        /// five black lines of thickness 0.5, 1, 2, 3 and 5 to suggest a range of widths.
        /// </summary>
        private Button CreateLineThicknessButton()
        {
            var thicknessSlider = new Slider
            {
                [!RangeBase.ValueProperty] = FromEditor(LineThicknessProperty.Name),
                Minimum = 1,
                Maximum = _panSpeed,
                Width = 150
            };
            Grid.SetRow(thicknessSlider, 1);

            return new Button
            {
                Name = "LineThicknessButton",
                Width = 40,
                Height = 40,
                Margin = new Thickness(10),
                Flyout = CreateFlyout(new Grid
                {
                    RowDefinitions = new RowDefinitions("20,Auto"),
                    Children =
                    {
                        new Line
                        {
                            // Both preview lines share grid row 0. The black line is added first,
                            // so it lies underneath, and its thickness goes through the
                            // Add1Calculator converter. The second line uses the exact
                            // LineThickness and the primary brush.
                            Margin = new Thickness(20),
                            StartPoint = new Point(0, 0),
                            EndPoint = new Point(150, 0),
                            StrokeLineCap = PenLineCap.Round,
                            Stroke = Brushes.Black,
                            [!Shape.StrokeThicknessProperty] = new MultiBinding
                            {
                                Converter = (IMultiValueConverter)Resources["Add1Calculator"],
                                Bindings = { FromEditor(LineThicknessProperty.Name) }
                            }
                        },
                        new Line
                        {
                            Margin = new Thickness(20),
                            StartPoint = new Point(0, 0),
                            EndPoint = new Point(150, 0),
                            [!Shape.StrokeThicknessProperty] = FromEditor(LineThicknessProperty.Name),
                            StrokeLineCap = PenLineCap.Round,
                            [!Shape.StrokeProperty] = FromEditor(PrimaryBrushProperty.Name)
                        },
                        thicknessSlider
                    }
                }),
                Content = new Canvas
                {
                    Width = 25,
                    Height = 21,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new Line { StrokeThickness = 0.5, Stroke = Brushes.Black, StartPoint = new Point(0, 0), EndPoint = new Point(25, 0) },
                        new Line { StrokeThickness = 1, Stroke = Brushes.Black, StartPoint = new Point(0, 3), EndPoint = new Point(25, 3) },
                        new Line { StrokeThickness = 2, Stroke = Brushes.Black, StartPoint = new Point(0, 7), EndPoint = new Point(25, 7) },
                        new Line { StrokeThickness = 3, Stroke = Brushes.Black, StartPoint = new Point(0, 12.5), EndPoint = new Point(25, 12.5) },
                        new Line { StrokeThickness = 5, Stroke = Brushes.Black, StartPoint = new Point(0, 19.5), EndPoint = new Point(25, 19.5) }
                    }
                }
            };
        }

        /// <summary>
        /// Used for both the primary and secondary colour. The ColorView and the swatch ellipse
        /// bind to the same brush property, each through its own converter.
        /// </summary>
        private static Button CreateColourButton(string name, AvaloniaProperty brushProperty)
        {
            return new Button
            {
                Name = name,
                Width = 40,
                Height = 40,
                Margin = new Thickness(10),
                Flyout = CreateFlyout(new ColorView
                {
                    [!ColorView.ColorProperty] = FromEditor(brushProperty.Name, BrushToColorConverter.Instance)
                }),
                Content = new Ellipse
                {
                    Width = 25,
                    Height = 25,
                    Margin = new Thickness(10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!Shape.FillProperty] = FromEditor(brushProperty.Name, ImageEditorTransparentImageBrushConverter.Instance),
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                }
            };
        }

        /// <summary>
        /// Undo and redo share this builder. The redo icon mirrors the undo icon around x = 12.5:
        /// each x becomes 25 − x (4→21, 18→7), and the arc's sweep is reversed to match. IsEnabled
        /// starts as a local false, so it stays false until something sets it.
        /// </summary>
        private static Button CreateHistoryButton(string name, string commandPath, PathFigure arrow, Line bar, Line tip)
        {
            return new Button
            {
                Name = name,
                Width = 40,
                Height = 40,
                Margin = new Thickness(10),
                [!Button.CommandProperty] = FromEditor(commandPath),
                IsEnabled = false,
                Content = new Canvas
                {
                    Width = 25,
                    Height = 25,
                    Children =
                    {
                        new Path
                        {
                            // Following the button's Foreground lets the disabled style grey the
                            // arrow.
                            [!Shape.StrokeProperty] = FromButton(TemplatedControl.ForegroundProperty.Name),
                            StrokeThickness = 2,
                            Data = new PathGeometry { Figures = { arrow } }
                        },
                        bar,
                        tip
                    }
                }
            };
        }

        /// <summary>
        /// Draws a 2-pixel round-capped icon line that takes its colour from the enclosing Button's
        /// Foreground.
        /// </summary>
        private static Line CreateIconLine(Point start, Point end)
        {
            return new Line
            {
                StartPoint = start,
                EndPoint = end,
                [!Shape.StrokeProperty] = FromButton(TemplatedControl.ForegroundProperty.Name),
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round
            };
        }

        /// <summary>
        /// A binding that resolves against the nearest ImageEditor ancestor once the target is
        /// attached to a tree. Being static, it can be used from the static builders.
        /// </summary>
        private static Binding FromEditor(string path, IValueConverter converter = null)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ImageEditor) },
                Converter = converter
            };
        }

        /// <summary>
        /// A binding to the nearest Button ancestor. Template parts and icon content use it to
        /// follow that button's own properties.
        /// </summary>
        private static Binding FromButton(string path)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            };
        }
    }
}
