/*
 * Renders a DFLayout form as a WPF Grid and, in design mode, lets the user edit its layout in
 * place. Render rebuilds row and column definitions from the form's length strings, wraps each
 * layout control in a Border, and fills every cell no control covers with an empty Border; in
 * design mode it also adds a header row and column of buttons that carry row and column menus.
 * Preview mouse handlers drive a main CellSelection, dashed outlines around the controls it
 * overlaps, and a resizer with four dimming backgrounds. Every edit command changes
 * form.RowHeights, ColumnWidths or Elements, raises OnDesignChanged and re-renders. Outside design
 * mode, field values move between the field controls, DFLoadStorage/DFSaveStorage and an optional
 * data model, and nothing renders until Initialize has been called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Implements IDFRenderer; the Form setter registers this instance as the form's renderer, so
    /// the form can reach back into the grid.
    /// </summary>
    public class DynamicFormDesignGrid : Grid, IDFRenderer
    {
        /// <summary>
        /// Optional model that supplies and receives entity values for fields whose "Property"
        /// value is non-blank; when null, fields are loaded only from storage entries.
        /// </summary>
        private IDigitalFormDataModel _datamodel;

        private FormMode _mode;

        /// <summary>
        /// Set by ChangeField when a field control reports an edit outside a load; LoadValues and
        /// InitializeEntityValues reset it to false.
        /// </summary>
        private bool _isChanged;

        /// <summary>
        /// True while values are being pushed into controls programmatically, so ChangeField
        /// ignores the change events that those SetValue/Deserialize calls raise.
        /// </summary>
        private bool _changing;

        /// <summary>
        /// The main selection, in grid coordinates, where row 0 and column 0 are the design header
        /// buttons; null when nothing is selected.
        /// </summary>
        private CellSelection Selection;
        /// <summary>
        /// Non-null only while a control is being resized; while it exists the mouse-down, move and
        /// up handlers work on the resize instead of on the selection.
        /// </summary>
        private CellSelection Resizer;
        
        /// <summary>
        /// Grid row and column recorded at mouse down when a resizer press counts as a whole-item
        /// drag.
        /// </summary>
        private Tuple<int, int> StartDragPosition;

        /// <summary>
        /// The four overlays shade everything outside the resizer; GetResizeBackground creates them
        /// on first use and ClearResize removes them from the grid.
        /// </summary>
        private CellSelection TopResizeBackground;
        private CellSelection LeftResizeBackground;
        private CellSelection RightResizeBackground;
        private CellSelection BottomResizeBackground;

        /// <summary>
        /// The layout control that FinishResize writes the new row, column and spans into;
        /// ResizeAllowed lets a candidate range overlap this control and no other.
        /// </summary>
        private DFLayoutControl ResizingControl;

        /// <summary>
        /// Static cache built on the first CreateFieldControl call and shared by all instances; it
        /// maps each layout field type to the control type that edits it.
        /// </summary>
        private static Dictionary<Type, Type> _fieldControls;

        public bool GridInitialized { get; private set; }

        public SolidColorBrush BackgroundBrush { get; set; } = new SolidColorBrush(Colors.WhiteSmoke);

        public SolidColorBrush BorderBrush { get; set; } = new SolidColorBrush(Colors.Silver);

        /// <summary>
        /// One editor grid per control type, created on first use by ElementPropertiesClick and
        /// reused afterwards.
        /// </summary>
        private readonly Dictionary<Type, IDynamicGrid> elementgrids = new();
        /// <summary>
        /// Layout control to rendered element, refilled on every Render; selection hit tests and
        /// value loading and saving all go through this map.
        /// </summary>
        private readonly Dictionary<DFLayoutControl, FrameworkElement> elementmap = new();
        /// <summary>
        /// Layout control to the Border that wraps it; Render overwrites entries, and
        /// SetFieldColour uses the map to recolour a field's cell.
        /// </summary>
        private readonly Dictionary<DFLayoutControl, Border> borderMap = new();

        public SolidColorBrush FieldBrush { get; set; } = new SolidColorBrush(Colors.LightYellow);

        public SolidColorBrush RequiredFieldBrush { get; set; } = new SolidColorBrush(Colors.Orange);

        /// <summary>
        /// Element types offered under "Add Object" in the empty-cell menu;
        /// CreateElement(DFLayoutElement) also looks up captions here by exact type.
        /// </summary>
        private readonly List<DynamicFormElement> _elements = new();

        /// <summary>
        /// Registration record for an element type; a null CreateElement means AddNewElement builds
        /// the element with its parameterless constructor.
        /// </summary>
        private class DynamicFormElement
        {
            public string Caption { get; set; }
            public Type ElementType { get; set; }
            public string Category { get; set; }
            /// <summary>
            /// When false, the menu stops offering the type once the form holds an element of
            /// exactly that runtime type.
            /// </summary>
            public bool AllowDuplicate { get; set; }
            public object Tag { get; set; }
            /// <summary>
            /// Factory called with Tag; the typed overloads wrap a typed factory in a cast from
            /// object back to the tag's type.
            /// </summary>
            public Func<object, DFLayoutElement> CreateElement { get; set; }
            /// <summary>
            /// Invisible types are left out of the menu, but CreateElement can still match them by
            /// type.
            /// </summary>
            public bool Visible { get; set; }
            
            
            public DynamicFormElement(string caption, Type elementType, string category, bool allowDuplicate,
                bool visible, object tag, Func<object, DFLayoutElement> createElement)
            {
                Caption = caption;
                ElementType = elementType;
                Category = category;
                AllowDuplicate = allowDuplicate;
                Tag = tag;
                CreateElement = createElement;
                Visible = visible;
            }
        }

        /// <summary>
        /// Extra menu commands grouped by category; each OnClick returns the element to place in
        /// the chosen cells, or null to place nothing.
        /// </summary>
        private readonly List<DynamicFormElementAction> _elementActions = new();

        private class DynamicFormElementAction
        {
            public string Caption { get; set; }
            public ImageSource Image { get; set; }
            public string Category { get; set; }
            public object Tag { get; set; }
            public Func<object, DFLayoutElement> OnClick { get; set; }

            public DynamicFormElementAction(string caption, ImageSource image, string category,
                object tag, Func<object, DFLayoutElement> onClick)
            {
                Caption = caption;
                Image = image;
                Category = category;
                Tag = tag;
                OnClick = onClick;
            }
        }

        /// <summary>
        /// Stored in each form row's RowDefinition.Tag; it keeps the original height string so
        /// CollapseRows can restore a row after setting its height to 0.
        /// </summary>
        private class RowData
        {
            public string RowHeight { get; set; }

            public RowData(string rowHeight)
            {
                RowHeight = rowHeight;
            }
        }

        /// <summary>
        /// A Border placed over a block of grid cells through the Grid attached properties; its
        /// start and end corners may be in any order, because UpdatePosition normalises them.
        /// </summary>
        private class CellSelection : Border
        {
            private static readonly Color MainSelectionBorder = Colors.LightBlue;

            public enum Direction
            {
                None,
                Left,
                Right,
                Top,
                Bottom,
                All
            }

            public enum SelectionTypes
            {
                Main,
                Secondary,
                Resizable,
                ResizeBackground
            }

            private int startRow;
            private int endRow;
            private int startColumn;
            private int endColumn;

            /// <summary>
            /// Chosen in the constructor; it decides the styling and whether edge-hover cursor
            /// feedback is wired up.
            /// </summary>
            public SelectionTypes SelectionType;

            /// <summary>
            /// None when idle; StartDragging sets it, and the grid's mouse-up handler resets it to
            /// None.
            /// </summary>
            public Direction DragDirection;

            /// <summary>
            /// Each corner setter repositions the border at once, so setting all four corners moves
            /// it four times.
            /// </summary>
            public int StartRow
            {
                get => startRow;
                set
                {
                    startRow = value;
                    UpdatePosition();
                }
            }

            public int StartColumn
            {
                get => startColumn;
                set
                {
                    startColumn = value;
                    UpdatePosition();
                }
            }

            public int EndRow
            {
                get => endRow;
                set
                {
                    endRow = value;
                    UpdatePosition();
                }
            }

            public int EndColumn
            {
                get => endColumn;
                set
                {
                    endColumn = value;
                    UpdatePosition();
                }
            }

            public bool IsDragging => DragDirection != Direction.None;

            /// <summary>
            /// A start column of 0 means the selection began on a row header button, which exists
            /// only in design mode; for example, StartRowSelection(3) yields (3,0)-(3,Count-1).
            /// </summary>
            public bool IsRowSelection => StartColumn == 0;

            /// <summary>
            /// A start row of 0 means the selection began on a column header button.
            /// </summary>
            public bool IsColumnSelection => StartRow == 0;

            /// <summary>
            /// True while a drag extends the selection; the grid's mouse-up handler clears it, and
            /// a press that finds it still true only clears it.
            /// </summary>
            public bool Selecting = true;

            /// <summary>
            /// Styling is applied first and the corner fields are then written directly, so the
            /// border is positioned once rather than once per property.
            /// </summary>
            public CellSelection(int startRow, int startColumn, int endRow, int endColumn, SelectionTypes selectionType)
            {
                SelectionType = selectionType;
                switch (selectionType)
                {
                    case SelectionTypes.Main:
                        InitialiseMain();
                        break;
                    case SelectionTypes.Secondary:
                        InitialiseSecondary();
                        break;
                    case SelectionTypes.Resizable:
                        InitializeResizable();
                        break;
                    case SelectionTypes.ResizeBackground:
                        InitializeResizeBackground();
                        break;
                }

                this.startRow = startRow;
                this.startColumn = startColumn;
                this.endRow = endRow;
                this.endColumn = endColumn;
                UpdatePosition();
            }

            private void InitialiseMain()
            {
                var colour = MainSelectionBorder;
                BorderBrush = new SolidColorBrush(colour);
                // Same hue at half opacity: LightBlue's alpha of 255 becomes 127 through integer
                // division, so the cells stay visible under the selection.
                Background = new SolidColorBrush(new Color { A = (byte)(colour.A / 2), R = colour.R, G = colour.G, B = colour.B });
                // Z-index 2 keeps the selection above the cell borders, which use the default 0,
                // and above the resize backgrounds at 1.
                Panel.SetZIndex(this, 2);
                BorderThickness = new Thickness(1);
            }

            private void InitialiseSecondary()
            {
                // A dashed rectangle painted through a VisualBrush gives a dashed border; its size
                // is bound to this border's actual size so the visual matches the border's
                // dimensions.
                var rectangle = new Rectangle
                {
                    StrokeDashArray = new DoubleCollection { 4, 4 },
                    Stroke = new SolidColorBrush(Colors.Gray),
                    StrokeThickness = 1.5
                };
                rectangle.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = this });
                rectangle.SetBinding(HeightProperty, new Binding("ActualHeight") { Source = this });

                BorderBrush = new VisualBrush { Visual = rectangle };
                BorderThickness = new Thickness(1.5);
                // The 3-pixel inset draws each secondary outline inside its cells, so it sits
                // within the main selection rather than on top of its edge.
                Margin = new Thickness(3);
            }

            private void InitializeResizable()
            {
                var rectangle = new Rectangle
                {
                    StrokeDashArray = new DoubleCollection { 4, 4 },
                    Stroke = new SolidColorBrush(Colors.Gray),
                    StrokeThickness = 3
                };
                rectangle.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = this });
                rectangle.SetBinding(HeightProperty, new Binding("ActualHeight") { Source = this });

                BorderBrush = new VisualBrush { Visual = rectangle };
                // A transparent brush, unlike no brush, makes the interior hit-testable, so mouse
                // moves and presses register over the middle of the resizer too.
                Background = new SolidColorBrush(Colors.Transparent);
                Panel.SetZIndex(this, 2);
                // The 10-pixel border matches the 10-pixel edge band that StartDragging and
                // Resizable_MouseMove test against.
                BorderThickness = new Thickness(10);

                MouseMove += Resizable_MouseMove;
            }

            private void InitializeResizeBackground()
            {
                var colour = Colors.WhiteSmoke;
                Background = new SolidColorBrush(new Color { A = (byte)(colour.A / 2), R = colour.R, G = colour.G, B = colour.B });
                Panel.SetZIndex(this, 1);
                BorderThickness = new Thickness(0);
            }

            /// <summary>
            /// Returns true only for a press within 10 px of an edge. Example: width 200, height
            /// 100, press at (195,50) gives horizontal 5 and vertical 50, so the nearest edge is
            /// horizontal and X ≥ 100 selects Right. An interior press sets All but returns false;
            /// All still counts as IsDragging until mouse-up resets it.
            /// </summary>
            public bool StartDragging(Point position)
            {
                // A press not directly on this border starts nothing and leaves DragDirection
                // unchanged.
                if (!IsMouseDirectlyOver)
                    return false;

                var horizontal = Math.Min(position.X, ActualWidth - position.X);
                var vertical = Math.Min(position.Y, ActualHeight - position.Y);
                if (Math.Min(horizontal, vertical) < 10)
                {
                    if (horizontal < vertical)
                    {
                        DragDirection = position.X < ActualWidth / 2 ? Direction.Left : Direction.Right;
                    }
                    else
                    {
                        DragDirection = position.Y < ActualHeight / 2 ? Direction.Top : Direction.Bottom;
                    }
                }
                else
                {
                    DragDirection = Direction.All;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Hover feedback only: near a left or right edge it shows SizeWE, near the top or
            /// bottom SizeNS. It is skipped during a drag so the cursor is not recalculated
            /// mid-drag.
            /// </summary>
            private void Resizable_MouseMove(object sender, MouseEventArgs e)
            {
                if (!IsMouseDirectlyOver || IsDragging)
                    return;

                var position = e.GetPosition(this);
                var horizontal = Math.Min(position.X, ActualWidth - position.X);
                var vertical = Math.Min(position.Y, ActualHeight - position.Y);
                if (Math.Min(horizontal, vertical) < 10)
                {
                    Cursor = horizontal < vertical ? Cursors.SizeWE : Cursors.SizeNS;
                }
                else
                {
                    Cursor = Cursors.Arrow;
                }
            }

            /// <summary>
            /// Moves only the end corner, as when a drag extends the selection, and repositions
            /// once.
            /// </summary>
            public void SetEnd(int endRow, int endColumn)
            {
                this.endRow = endRow;
                this.endColumn = endColumn;
                UpdatePosition();
            }

            /// <summary>
            /// Replaces all four corners with one reposition; the resize backgrounds use this.
            /// </summary>
            public void SetSize(int startRow, int startColumn, int endRow, int endColumn)
            {
                this.startRow = startRow;
                this.startColumn = startColumn;
                this.endRow = endRow;
                this.endColumn = endColumn;
                UpdatePosition();
            }

            /// <summary>
            /// Converts possibly reversed corners into row, column and span. Example: start row 5
            /// and end row 2 give Row 2 and RowSpan |2-5|+1 = 4.
            /// </summary>
            private void UpdatePosition()
            {
                Grid.SetRow(this, Math.Min(startRow, endRow));
                Grid.SetRowSpan(this, Math.Abs(endRow - startRow) + 1);
                Grid.SetColumn(this, Math.Min(startColumn, endColumn));
                Grid.SetColumnSpan(this, Math.Abs(endColumn - startColumn) + 1);
            }

            /// <summary>
            /// Copies the corners as they are, without normalising; callers use CellRange's Min,
            /// Max and Span when they need order.
            /// </summary>
            public CellRange ToRange()
            {
                return new CellRange(StartRow, StartColumn, EndRow, EndColumn);
            }
        }

        /// <summary>
        /// Inclusive interval whose ends may be in either order; row and column deletion read it
        /// through Min and Max.
        /// </summary>
        private class Range
        {
            public int Start { get; set; }

            public int End { get; set; }

            public int Min => Math.Min(Start, End);

            public int Max => Math.Max(Start, End);

            public Range(int start, int end)
            {
                Start = start;
                End = end;
            }

            public override string ToString()
            {
                return $"{Start} -> {End}";
            }
        }

        /// <summary>
        /// Inclusive rectangle of cells whose corners may be reversed; the Min, Max and Span
        /// properties normalise it.
        /// </summary>
        private class CellRange
        {
            public int StartRow { get; set; }

            public int StartColumn { get; set; }

            public int EndRow { get; set; }

            public int EndColumn { get; set; }

            public int MinRow => Math.Min(StartRow, EndRow);

            public int MinColumn => Math.Min(StartColumn, EndColumn);

            public int MaxRow => Math.Max(StartRow, EndRow);

            public int MaxColumn => Math.Max(StartColumn, EndColumn);

            /// <summary>
            /// Example: StartRow 4 and EndRow 2 give RowSpan |2-4|+1 = 3.
            /// </summary>
            public int RowSpan => Math.Abs(EndRow - StartRow) + 1;

            public int ColumnSpan => Math.Abs(EndColumn - StartColumn) + 1;

            /// <summary>
            /// Single-cell range; the empty-cell menus use it for the clicked cell.
            /// </summary>
            public CellRange(int row, int column)
            {
                StartRow = row;
                EndRow = row;
                StartColumn = column;
                EndColumn = column;
            }

            public CellRange(int startRow, int startColumn, int endRow, int endColumn)
            {
                StartRow = startRow;
                EndRow = endRow;
                StartColumn = startColumn;
                EndColumn = endColumn;
            }

            public override string ToString()
            {
                // Prints column before row in each pair, unlike the constructor's argument order.
                return $"({StartColumn}, {StartRow}) -> ({EndColumn}, {EndRow})";
            }
        }

        /// <summary>
        /// Backing value for ShowBorders; design mode overrides it.
        /// </summary>
        private bool _showBorders = true;

        public bool ShowBorders
        {
            // Always reports true while designing, so the cell lines are visible when editing the
            // layout whatever was set.
            get => _showBorders || _mode == FormMode.Designing;
            set
            {
                _showBorders = value;
                CheckRefresh();
            }
        }

        /// <summary>
        /// For a non-null model, Load runs on a thread-pool task that spins until Load's callback
        /// clears waiting, and Wait blocks the calling thread until then. The grid then refreshes,
        /// keeping current values outside design mode.
        /// </summary>
        public IDigitalFormDataModel DataModel
        {
            get => _datamodel;
            set
            {
                _datamodel = value;
                
                if(_datamodel != null)
                    Task.Run( () =>
                    {
                        var waiting = true;
                        _datamodel.Load((m) =>
                        {
                            waiting = false;
                        });

                        while (waiting)
                        {

                        }

                    } ).Wait();
                CheckRefresh();
            }
        }

        private DFLayout form = new DFLayout();
        /// <summary>
        /// The setter stores the layout and sets its Renderer to this grid before refreshing, so a
        /// null value cannot be assigned.
        /// </summary>
        public DFLayout Form
        {
            get => form;
            set
            {
                form = value;
                form.Renderer = this;
                CheckRefresh();
            }
        }

        /// <summary>
        /// When leaving Designing, OnAfterDesign fires while the mode still reads Designing. Values
        /// are kept across the refresh only if the previous mode was not Designing; coming out of
        /// design the render is followed by expression evaluation instead.
        /// </summary>
        public FormMode Mode
        {
            get => _mode;
            set
            {
                if (_mode != value)
                {
                    var lastMode = _mode;

                    if (_mode == FormMode.Designing)
                    {
                        OnAfterDesign?.Invoke(this);
                    }

                    _mode = value;
                    CheckRefresh(lastMode != FormMode.Designing);
                }
            }
        }

        public bool IsDesigning => _mode == FormMode.Designing;

        public bool IsReadOnly => _mode == FormMode.ReadOnly;

        /// <summary>
        /// Filling counts as editing as well as Editing.
        /// </summary>
        public bool IsEditing => _mode is FormMode.Editing or FormMode.Filling;

        public bool IsChanged => _isChanged;

        /// <summary>
        /// The "Create new variable" submenu appears only when this event has a subscriber; a
        /// returned variable is added to Variables and placed as a field.
        /// </summary>
        public delegate DigitalFormVariable CreateVariableHandler(Type fieldType);
        public event CreateVariableHandler OnCreateVariable;

        /// <summary>
        /// Returning true re-applies the edited variable to its field and re-renders; without a
        /// subscriber the "Edit Variable" item is not offered.
        /// </summary>
        public delegate bool EditVariableHandler(DigitalFormVariable variable);

        public event EditVariableHandler OnEditVariable;

        /// <summary>
        /// Raised only for DFLayoutElement items, after the fixed items and before Resize and
        /// Delete are added.
        /// </summary>
        public delegate void CustomiseElementContextMenuHandler(ContextMenu menu, DFLayoutElement element);

        public event CustomiseElementContextMenuHandler CustomiseElementContextMenu;

        /// <summary>
        /// Must be a mutable list, because creating a variable from the menu adds to it; replacing
        /// the list triggers a refresh.
        /// </summary>
        private IList<DigitalFormVariable> _variables = new List<DigitalFormVariable>();
        public IList<DigitalFormVariable> Variables
        {
            get => _variables;
            set
            {
                _variables = value;
                CheckRefresh();
            }
        }

        /// <summary>
        /// One dashed outline per layout control overlapped by the main selection;
        /// UpdateSecondarySelection keeps it in step with the children of the grid.
        /// </summary>
        private Dictionary<DFLayoutControl, CellSelection> SelectedItemsSelections = new();

        public event DynamicFormAfterDesignDelegate OnAfterDesign;

        public event DynamicFormCreateElementDelegate OnCreateElement;

        public event DynamicFormAfterRenderDelegate OnAfterRender;

        public event DynamicFormOnChangedDelegate OnChanged;

        public event DynamicFormDesignChangedDelegate OnDesignChanged;

        /// <summary>
        /// Preview events let the grid see mouse input before the child controls handle it; the
        /// down and move handlers ignore input outside design mode.
        /// </summary>
        public DynamicFormDesignGrid()
        {
            PreviewMouseLeftButtonDown += Grid_PreviewMouseLeftButtonDown;
            PreviewMouseMove += Grid_PreviewMouseMove;
            PreviewMouseLeftButtonUp += Grid_PreviewMouseLeftButtonUp;
        }

        private static ImageSource HeaderClosed = Lucide.chevron_right;
        private static ImageSource HeaderOpen = Lucide.chevron_down;

        /// <summary>
        /// Hides or restores the rows under a header. Rows run from just below the header's span up
        /// to, but not including, the first row at or below it that holds another header control,
        /// or to the last row if there is none. Example: a header at row 2 and the next header at
        /// row 6 affect rows 3 to 5. Every affected row must carry RowData, which Render attaches
        /// to form rows only.
        /// </summary>
        internal void CollapseRows(FormHeader header, bool collapsed)
        {
            var startRow = GetRow(header) + GetRowSpan(header);
            var endRow = elementmap.Where(x => x.Value is DFHeaderControl headerControl && headerControl.Header != header)
                .Select(x => GetRow(x.Value)).Where(x => x >= startRow).DefaultIfEmpty(-1).Min();

            // No later header, so everything below the header is affected.
            if (endRow == -1)
                endRow = RowDefinitions.Count;

            for (var r = startRow; r < endRow; r++)
            {
                var rowdef = RowDefinitions[r];
                if (rowdef.Tag is not RowData data)
                    throw new Exception("Row definition tag is not RowData");

                if (collapsed)
                {
                    rowdef.Height = new GridLength(0);
                }
                else
                {
                    // Restores the height from the original string rather than a remembered
                    // GridLength, so stars and Auto come back exactly as the form defines them.
                    var len = StringToGridLength(data.RowHeight);
                    rowdef.Height = len;
                }
            }
        }

        /// <summary>
        /// Empties both menu sources; types and actions registered afterwards start from scratch.
        /// </summary>
        public void ClearElementTypesAndActions()
        {
            _elements.Clear();
            _elementActions.Clear();
        }

        public void AddElementType<TElement>(string caption, string category, bool allowduplicate = false, bool visible = true)
            where TElement : DFLayoutElement
        {
            AddElementType(typeof(TElement), caption, category, allowduplicate, visible);
        }

        /// <summary>
        /// Typed convenience overload; the runtime type of TElement becomes the lookup key.
        /// </summary>
        public void AddElementType<TElement, TTag>(string caption, string category, TTag tag,
            Func<TTag, TElement> createElement, bool allowduplicate = false, bool visible = true)
            where TElement : DFLayoutElement
        {
            AddElementType(typeof(TElement), caption, category, tag, createElement, allowduplicate, visible);
        }

        public void AddElementType(Type TElement, string caption, string category, bool allowduplicate = false, bool visible = true)
        {
            _elements.Add(new DynamicFormElement(caption, TElement, category, allowduplicate, visible, null, null));
        }

        /// <summary>
        /// The typed factory is wrapped so it can be stored as Func&lt;object, …&gt;; the stored
        /// tag is cast back to TTag when the element is created.
        /// </summary>
        public void AddElementType<TTag>(Type TElement, string caption, string category, TTag tag,
            Func<TTag, DFLayoutElement> createElement, bool allowduplicate = false, bool visible = true)
        {
            _elements.Add(new DynamicFormElement(caption, TElement, category, allowduplicate, visible, tag,
                (x) => createElement((TTag)x)));
        }

        /// <summary>
        /// The tag is stored with the action and passed back to onClick when the menu item is
        /// chosen.
        /// </summary>
        public void AddElementAction<TTag>(string caption, ImageSource image, string category, TTag tag, Func<TTag, DFLayoutElement> onClick)
        {
            _elementActions.Add(new DynamicFormElementAction(caption, image, category, tag, (x) => onClick((TTag)x)));
        }

        /// <summary>
        /// Matches the element's exact runtime type against the registered types, not base types,
        /// and asks OnCreateElement to build the visual with the registered caption. Returns null
        /// when the type is not registered or no one handles the event.
        /// </summary>
        internal FrameworkElement CreateElement(DFLayoutElement element)
        {
            var elementType = element.GetType();

            var form = _elements.FirstOrDefault(x => x.ElementType == elementType);

            if (form != null)
                return OnCreateElement?.Invoke(this, new DynamicFormCreateElementArgs(element, form.Caption));
            return null;
        }

        /// <summary>
        /// Layout alignments with no vertical meaning, such as Left or Right, fall back to Stretch.
        /// </summary>
        private static VerticalAlignment GetVerticalAlignment(DFLayoutAlignment alignment)
        {
            switch (alignment)
            {
                case DFLayoutAlignment.Bottom: return VerticalAlignment.Bottom;
                case DFLayoutAlignment.Center: return VerticalAlignment.Center;
                case DFLayoutAlignment.Top: return VerticalAlignment.Top;
                case DFLayoutAlignment.Stretch:
                default:
                    return VerticalAlignment.Stretch;
            }
        }

        /// <summary>
        /// Layout alignments with no horizontal meaning, such as Top or Bottom, fall back to
        /// Stretch.
        /// </summary>
        private static HorizontalAlignment GetHorizontalAlignment(DFLayoutAlignment alignment)
        {
            switch (alignment)
            {
                case DFLayoutAlignment.Right: return HorizontalAlignment.Right;
                case DFLayoutAlignment.Left: return HorizontalAlignment.Left;
                case DFLayoutAlignment.Center: return HorizontalAlignment.Center;
                case DFLayoutAlignment.Stretch:
                default:
                    return HorizontalAlignment.Stretch;
            }
        }

        /// <summary>
        /// Parses a layout length string. Blank text or "auto" in any case gives Auto; text with a
        /// '*' gives Star, otherwise Pixel, and an unparsable number becomes 1. Parsing uses the
        /// current culture. Examples: "2*" → 2 star, "*" → 1 star (the empty text fails to parse),
        /// "120" → 120 px.
        /// </summary>
        private static GridLength StringToGridLength(string length)
        {
            if (string.IsNullOrWhiteSpace(length) || string.Equals(length.ToUpper(), "AUTO"))
                return new GridLength(1, GridUnitType.Auto);

            if(!double.TryParse(length.Replace("*", ""), out var value))
                value = 1;

            var type = length.Contains('*') ? GridUnitType.Star : GridUnitType.Pixel;

            return new GridLength(value, type);
        }

        /// <summary>
        /// Inverse of StringToGridLength: 1 star → "*", 2.5 star → "2.5*", Auto → "Auto", and
        /// pixels → the bare number, so stored strings round-trip.
        /// </summary>
        private static string GridLengthToString(GridLength length)
        {
            if (length.IsStar)
            {
                if (length.Value == 1)
                    return "*";

                return $"{length.Value}*";
            }
            if (length.IsAuto)
            {
                return "Auto";
            }

            return length.Value.ToString();
        }

        /// <summary>
        /// Header label text. Star sizes are shown as a percentage of the sum of all star lengths
        /// in others, rounded to whole numbers. Example: columns 1*, 2* and 100px read "33%", "67%"
        /// and "100px"; a zero star total shows "0%".
        /// </summary>
        private static string FormatGridLength(GridLength length, IEnumerable<GridLength> others)
        {
            if (length.IsStar)
            {
                var total = 0.0;
                foreach (var item in others.Where(x => x.IsStar))
                {
                    total += item.Value;
                }

                return $"{(total != 0 ? length.Value * 100 / total : 0):F0}%";
            }
            else if (length.IsAuto)
            {
                return "Auto";
            }

            return $"{length.Value}px";
        }

        /// <summary>
        /// The argument is read back from button.Tag at click time, so it follows any later change
        /// to Tag.
        /// </summary>
        private static void AddClick<TTag>(ButtonBase button, TTag tag, Action<TTag> click)
        {
            button.Tag = tag;
            button.Click += (o, e) => click((TTag)(o as FrameworkElement).Tag);
        }

        /// <summary>
        /// Every layout edit ends here and then calls Render, so listeners hear about a change
        /// before the grid is rebuilt.
        /// </summary>
        private void DesignChanged()
        {
            OnDesignChanged?.Invoke(this);
        }

        /// <summary>
        /// After the main selection is removed, UpdateSecondarySelection sees no selection and
        /// removes every dashed outline.
        /// </summary>
        private void ClearSelection()
        {
            if (Selection == null)
                return;

            Children.Remove(Selection);
            Selection = null;

            UpdateSecondarySelection();
        }

        /// <summary>
        /// Any earlier selection is removed first, so there is at most one main selection in the
        /// grid.
        /// </summary>
        private void StartSelection(int row, int column)
        {
            if (Selection != null)
            {
                ClearSelection();
            }

            Selection = new CellSelection(row, column, row, column, CellSelection.SelectionTypes.Main);
            Selection.MouseRightButtonDown += Selection_MouseRightButtonDown;
            Children.Add(Selection);

            UpdateSecondarySelection();
        }

        /// <summary>
        /// Covers the whole row, from the header column 0 to the last column; starting at column 0
        /// is what makes IsRowSelection true.
        /// </summary>
        private void StartRowSelection(int row)
        {
            if (Selection != null)
            {
                ClearSelection();
            }

            Selection = new CellSelection(row, 0, row, ColumnDefinitions.Count - 1, CellSelection.SelectionTypes.Main);
            Selection.MouseRightButtonDown += Selection_MouseRightButtonDown;
            Children.Add(Selection);
            
            UpdateSecondarySelection();
        }

        /// <summary>
        /// Covers the whole column from the header row 0, which makes IsColumnSelection true.
        /// </summary>
        private void StartColumnSelection(int column)
        {
            if (Selection != null)
            {
                ClearSelection();
            }

            Selection = new CellSelection(0, column, RowDefinitions.Count - 1, column, CellSelection.SelectionTypes.Main);
            Selection.MouseRightButtonDown += Selection_MouseRightButtonDown;
            Children.Add(Selection);
            
            UpdateSecondarySelection();
        }

        /// <summary>
        /// Maps a point in grid coordinates to (row, column) by checking each definition's offset
        /// and actual size; either index is -1 when the point is outside every track. Rows
        /// collapsed to zero height never match.
        /// </summary>
        private Tuple<int, int> GetRowColIndex(Point point)
        {
            var row = -1;
            var col = -1;
            for (var i = 0; i < ColumnDefinitions.Count; i++)
            {
                var colDef = ColumnDefinitions[i];
                if (point.X >= colDef.Offset && point.X < colDef.Offset + colDef.ActualWidth)
                {
                    col = i;
                    break;
                }
            }
            for (var j = 0; j < RowDefinitions.Count; j++)
            {
                var rowDef = RowDefinitions[j];
                if (point.Y >= rowDef.Offset && point.Y < rowDef.Offset + rowDef.ActualHeight)
                {
                    row = j;
                    break;
                }
            }
            return new Tuple<int, int>(row, col);
        }

        /// <summary>
        /// Row and column selections get no outlines; otherwise the outlines are compared with the
        /// controls now overlapped, stale ones removed and missing ones added. Layout row and
        /// column numbers are used directly as grid indices, which lines up only in design mode,
        /// where the offset is 0.
        /// </summary>
        private void UpdateSecondarySelection()
        {
            var selecteditems = Selection == null || Selection.IsRowSelection || Selection.IsColumnSelection ? new List<DFLayoutControl>() : GetSelectedItems().ToList();

            var tobedeleted = new List<DFLayoutControl>();
            foreach (var (control, select) in SelectedItemsSelections)
            {
                if (!selecteditems.Contains(control))
                {
                    tobedeleted.Add(control);
                    Children.Remove(select);
                }
            }

            // Removal is deferred to a second loop because the dictionary cannot be changed while
            // it is being enumerated.
            foreach (var control in tobedeleted)
            {
                SelectedItemsSelections.Remove(control);
            }

            foreach (var select in selecteditems)
            {
                if (!SelectedItemsSelections.ContainsKey(select))
                {
                    var sel = new CellSelection(select.Row, select.Column, select.Row + select.RowSpan - 1, select.Column + select.ColumnSpan - 1, CellSelection.SelectionTypes.Secondary);
                    SelectedItemsSelections.Add(select, sel);
                    Children.Add(sel);
                }
            }
        }

        /// <summary>
        /// Extends the active selection to the given cell. Indices are raised to at least 1 so a
        /// drag cannot reach the header row or column, and an outside point's -1 becomes 1. Row
        /// selections change only their end row, and column selections only their end column.
        /// </summary>
        private void ContinueSelection(int row, int column)
        {
            if (Selection == null)
                return;

            row = Math.Max(row, 1);
            column = Math.Max(column, 1);

            Selection.Selecting = true;

            if (Selection.IsRowSelection)
                Selection.EndRow = row;
            else if (Selection.IsColumnSelection)
                Selection.EndColumn = column;
            else
                Selection.SetEnd(row, column);
            
            UpdateSecondarySelection();
        }

        /// <summary>
        /// While a resizer exists, a press only starts an edge drag, sets a matching cursor and
        /// returns, so no new selection starts during a resize. Otherwise Shift extends the current
        /// selection. A press that finds Selecting still true, for example after the button was
        /// released outside the grid, only ends that drag. Any other press starts a new selection.
        /// </summary>
        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsDesigning)
                return;

            if (Resizer != null)
            {
                if (Resizer.StartDragging(e.GetPosition(Resizer)))
                {
                    switch (Resizer.DragDirection)
                    {
                        case CellSelection.Direction.Left:
                        case CellSelection.Direction.Right:
                            Cursor = Cursors.SizeWE;
                            break;
                        case CellSelection.Direction.Bottom:
                        case CellSelection.Direction.Top:
                            Cursor = Cursors.SizeNS;
                            break;
                        case CellSelection.Direction.All:
                            Cursor = Cursors.SizeAll;
                            break;
                    }

                    if (Resizer.DragDirection == CellSelection.Direction.All)
                    {
                        StartDragPosition = GetRowColIndex(e.GetPosition(this));
                    }
                }
                return;
            }


            var (row, column) = GetRowColIndex(e.GetPosition(this));
            if (Selection != null)
            {
                // Add items to the selection
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    ContinueSelection(row, column);

                    return;
                }
            }

            if (Selection?.Selecting == true)
            {
                Selection.Selecting = false;
            }
            else
            {
                // Column 0 is the row header strip and row 0 the column header strip; the corner
                // cell at (0,0) starts nothing.
                if (column == 0)
                {
                    if (row == 0)
                        return;
                    StartRowSelection(row);
                }
                else if (row == 0)
                {
                    if (column == 0)
                        return;
                    StartColumnSelection(column);
                }
                else
                {
                    StartSelection(row, column);
                }
            }
        }

        /// <summary>
        /// During a resize, movement goes to ResizeMouseMove; otherwise it extends the selection
        /// only while a drag is in progress.
        /// </summary>
        private void Grid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!IsDesigning)
                return;

            var (row, column) = GetRowColIndex(e.GetPosition(this));

            if (Resizer != null)
            {
                ResizeMouseMove(sender, e);
                return;
            }

            if (Selection == null || !Selection.Selecting)
                return;

            ContinueSelection(row, column);
        }

        /// <summary>
        /// Not limited to design mode: it ends any resizer drag, resetting the direction to None,
        /// and ends any selection drag.
        /// </summary>
        private void Grid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Resizer != null)
            {
                Resizer.DragDirection = CellSelection.Direction.None;
                Cursor = Cursors.Arrow;
                return;
            }

            if (Selection != null)
            {
                Selection.Selecting = false;
            }
        }

        /// <summary>
        /// Yields every rendered control whose inclusive cell rectangle overlaps the range, or the
        /// current selection when no range is given. Example: selection rows 2-4 and a control at
        /// row 4 with span 2 overlap, because 4 ≤ 4 and 5 ≥ 2. The results are produced lazily
        /// against the current elementmap.
        /// </summary>
        private IEnumerable<Tuple<DFLayoutControl, FrameworkElement>> GetSelectedMaps(CellRange range = null)
        {
            if (range == null)
                range = Selection?.ToRange();
            if (range == null)
                yield break;

            var minRow = Math.Min(range.StartRow, range.EndRow);
            var maxRow = Math.Max(range.StartRow, range.EndRow);
            var minCol = Math.Min(range.StartColumn, range.EndColumn);
            var maxCol = Math.Max(range.StartColumn, range.EndColumn);

            foreach (var (control, item) in elementmap)
            {
                if (control.Row <= maxRow && control.Row + control.RowSpan - 1 >= minRow && 
                    control.Column <= maxCol && control.Column + control.ColumnSpan - 1 >= minCol)
                {
                    yield return new Tuple<DFLayoutControl, FrameworkElement>(control, item);
                }
            }
        }

        private IEnumerable<DFLayoutControl> GetSelectedItems(CellRange range = null)
        {
            return GetSelectedMaps(range).Select(x => x.Item1);
        }

        /// <summary>
        /// Builds the menu for the current selection. Header selections are converted to zero-based
        /// RowHeights or ColumnWidths indices by subtracting 1; a multi-row selection over grid
        /// rows 2-4 offers deletion of Range(1,3). A cell selection gets the empty-cell menu, the
        /// element menu, or a bulk delete, depending on how many controls it overlaps.
        /// </summary>
        private void PopulateSelectionMenu(ContextMenu menu)
        {
            if (Selection == null)
                return;

            if (Selection.IsRowSelection)
            {
                var rows = Math.Abs(Selection.EndRow - Selection.StartRow) + 1;

                if (rows == 1)
                {
                    PopulateRowMenu(menu, Selection.StartRow - 1);
                }
                else
                {
                    menu.AddItem(rows == 1 ? "Delete Row" : "Delete Rows", null, new Range(Selection.StartRow - 1, Selection.EndRow - 1), DeleteRows, true);
                }
            }
            else if (Selection.IsColumnSelection)
            {
                var columns = Math.Abs(Selection.EndColumn - Selection.StartColumn) + 1;

                if (columns == 1)
                {
                    PopulateColumnMenu(menu, Selection.StartColumn - 1);
                }
                else
                {
                    menu.AddItem(columns == 1 ? "Delete Column" : "Delete Columns", null, new Range(Selection.StartColumn - 1, Selection.EndColumn - 1), DeleteColumns, true);
                }
            }
            else
            {
                var selection = GetSelectedItems().ToList();

                if (selection.Count == 0)
                {
                    PopulateEmptyCellMenu(menu, Selection.ToRange());
                }
                else if(selection.Count == 1)
                {
                    var control = selection.First();

                    PopulateElementContextMenu(menu, control);
                }
                else if (selection.Count > 1)
                {
                    menu.AddItem("Delete Items", null, selection, DeleteElements, true);
                }
            }
        }

        /// <summary>
        /// The menu is built fresh on every right-click, so it reflects the current selection; a
        /// placeholder item is added rather than showing an empty menu.
        /// </summary>
        private void Selection_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsDesigning || Selection == null)
                return;

            var contextMenu = new ContextMenu();
            
            PopulateSelectionMenu(contextMenu);

            if (contextMenu.Items.Count == 0)
            {
                contextMenu.AddItem("No actions available", null, null, false);
            }

            contextMenu.IsOpen = true;
        }


        /// <summary>
        /// Created on first use at cell (0,0) and sized later by UpdateResizer; any press on a
        /// background commits the resize through FinishResize.
        /// </summary>
        private CellSelection GetResizeBackground(ref CellSelection background)
        {
            if (background == null)
            {
                background = new CellSelection(0, 0, 0, 0, CellSelection.SelectionTypes.ResizeBackground);
                background.PreviewMouseDown += ResizerBackground_PreviewMouseDown;
                Children.Add(background);
            }

            return background;
        }

        private void ClearResizeBackground(ref CellSelection background)
        {
            if (background != null)
            {
                Children.Remove(background);
                background = null;
            }
        }

        private void ResizerBackground_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            FinishResize();
        }

        /// <summary>
        /// A background whose range is empty or inverted is collapsed. Example: when the resizer
        /// reaches the last column, the right background starts at Count and ends at Count-1, so it
        /// is hidden.
        /// </summary>
        private void SetResizerBackgroundSize(CellSelection background, int startRow, int startColumn, int endRow, int endColumn)
        {
            background.SetSize(startRow, startColumn, endRow, endColumn);
            background.Visibility = endColumn >= startColumn && endRow >= startRow
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Moves the resizer and shades the rest of the grid: the left and right backgrounds cover
        /// full height beside it, while the top and bottom ones span only the resizer's columns.
        /// Example, with columns 0-4, rows 0-5 and the resizer at columns 2-3, row 2: left covers
        /// columns 0-1, right column 4, top rows 0-1 and bottom rows 3-5, both in columns 2-3.
        /// </summary>
        private void UpdateResizer(CellRange newSize)
        {
            if (Resizer == null)
                return;

            Resizer.StartRow = newSize.StartRow;
            Resizer.StartColumn = newSize.StartColumn;
            Resizer.EndRow = newSize.EndRow;
            Resizer.EndColumn = newSize.EndColumn;

            SetResizerBackgroundSize(GetResizeBackground(ref LeftResizeBackground),
                0, 0, RowDefinitions.Count - 1, newSize.MinColumn - 1);

            SetResizerBackgroundSize(GetResizeBackground(ref RightResizeBackground), 
                0, newSize.MaxColumn + 1, RowDefinitions.Count - 1, ColumnDefinitions.Count - 1);

            SetResizerBackgroundSize(GetResizeBackground(ref TopResizeBackground), 
                0, newSize.MinColumn, newSize.MinRow - 1, newSize.MaxColumn);

            SetResizerBackgroundSize(GetResizeBackground(ref BottomResizeBackground), 
                newSize.MaxRow + 1, newSize.MinColumn, RowDefinitions.Count - 1, newSize.MaxColumn);
        }

        /// <summary>
        /// Moves only the dragged edge while the opposite edge stays fixed. Starting at the
        /// pointer's cell, it steps back toward the fixed edge until ResizeAllowed accepts the
        /// range. If the pointer lies beyond the fixed edge or outside the grid (-1), the range is
        /// left unchanged. An All drag has no case here, so the size is re-applied as it is.
        /// </summary>
        private void ResizeMouseMove(object sender, MouseEventArgs e)
        {
            if (Resizer == null)
                return;

            if (!Resizer.IsDragging)
                return;

            var (row, column) = GetRowColIndex(e.GetPosition(this));

            var newSize = Resizer.ToRange();

            switch (Resizer.DragDirection)
            {
                case CellSelection.Direction.Right:
                    {
                        var min = newSize.MinColumn;
                        // Example: fixed left edge at column 2, pointer at column 5. It tries
                        // columns 2-5, then 2-4 and so on, and keeps the first range that overlaps
                        // no other control; if none is accepted, the last one tried, 2-2, remains.
                        for (var c = column; c >= min; c--)
                        {
                            newSize.StartColumn = min;
                            newSize.EndColumn = Math.Max(c, min);

                            if (ResizeAllowed(newSize))
                                break;
                        }
                    }
                    break;
                case CellSelection.Direction.Left:
                    {
                        var max = newSize.MaxColumn;
                        // Starting at column 1 or later keeps the left edge off the header column.
                        for (var c = Math.Max(column, 1); c <= max; c++)
                        {
                            newSize.StartColumn = Math.Min(c, max);
                            newSize.EndColumn = max;

                            if (ResizeAllowed(newSize))
                                break;
                        }
                    }
                    break;
                case CellSelection.Direction.Bottom:
                    {
                        var min = newSize.MinRow;
                        for (var r = row; r >= min; r--)
                        {
                            newSize.StartRow = min;
                            newSize.EndRow = Math.Max(r, min);

                            if (ResizeAllowed(newSize))
                                break;
                        }
                    }
                    break;
                case CellSelection.Direction.Top:
                    {
                        var max = newSize.MaxRow;
                        // Starting at row 1 or later keeps the top edge off the header row.
                        for (var r = Math.Max(row, 1); r <= max; r++)
                        {
                            newSize.StartRow = Math.Min(r, max);
                            newSize.EndRow = max;

                            if (ResizeAllowed(newSize))
                                break;
                        }
                    }
                    break;
                case CellSelection.Direction.None:
                    return;
            }

            UpdateResizer(newSize);
        }

        /// <summary>
        /// A candidate range may cover empty cells and the control being resized, but no other
        /// control.
        /// </summary>
        private bool ResizeAllowed(CellRange range)
        {
            var selection = GetSelectedItems(range).ToList();

            if (selection.Count > 1)
                return false;

            return selection.Count == 0 || (selection.Count == 1 && selection.First() == ResizingControl);
        }

        /// <summary>
        /// Removes the resizer and its four backgrounds; nothing is written back, so this is also
        /// how Escape discards a resize.
        /// </summary>
        private void ClearResize()
        {
            if (Resizer == null)
                return;

            Children.Remove(Resizer);
            Resizer = null;
            ResizingControl = null;

            ClearResizeBackground(ref LeftResizeBackground);
            ClearResizeBackground(ref RightResizeBackground);
            ClearResizeBackground(ref TopResizeBackground);
            ClearResizeBackground(ref BottomResizeBackground);
        }

        /// <summary>
        /// Writes the normalised range into the control before ClearResize clears ResizingControl,
        /// then re-renders so the control appears at its new size.
        /// </summary>
        private void FinishResize()
        {
            if (Resizer == null)
                return;

            var range = Resizer.ToRange();

            if (ResizingControl != null)
            {
                ResizingControl.Row = range.MinRow;
                ResizingControl.Column = range.MinColumn;
                ResizingControl.RowSpan = range.RowSpan;
                ResizingControl.ColumnSpan = range.ColumnSpan;

                DesignChanged();
            }

            ClearResize();
            Render();
        }

        /// <summary>
        /// Selection and any earlier resize are cleared first. The control's layout coordinates are
        /// used directly as grid coordinates, which relies on the design-mode offset of 0.
        /// </summary>
        private void ResizeItem(DFLayoutControl control)
        {
            ClearSelection();
            ClearResize();

            Resizer = new CellSelection(control.Row, control.Column, control.Row + control.RowSpan - 1,
                control.Column + control.ColumnSpan - 1, CellSelection.SelectionTypes.Resizable);
            ResizingControl = control;
            Children.Add(Resizer);

            UpdateResizer(Resizer.ToRange());
        }

        /// <summary>
        /// Hosts forward key presses here; the method acts only while resizing: Enter commits and
        /// Escape cancels.
        /// </summary>
        public void HandleKeyDown(KeyEventArgs e)
        {
            if (Resizer == null)
                return;

            if (e.Key == Key.Enter)
            {
                FinishResize();
            }
            else if (e.Key == Key.Escape)
            {
                ClearResize();
            }
        }
        
        /// <summary>
        /// The parameter is the zero-based RowHeights index of the new row, which equals the number
        /// of the layout row above it. Controls starting below that row move down one row, and
        /// controls spanning across it grow. Example with 2: a control at row 3 moves to row 4, and
        /// one covering rows 2-3 grows to a span of 3.
        /// </summary>
        private void ShiftDown(int row)
        {
            foreach (var control in form.Elements)
            {
                if (control.Row > row)
                {
                    control.Row++;
                }
                else if (control.Row + control.RowSpan - 1 > row)
                {
                    control.RowSpan++;
                }
            }
        }
        
        /// <summary>
        /// New rows are Auto; an empty form gets its first row appended, since inserting at the
        /// given index would be out of range.
        /// </summary>
        private void AddRowBeforeClick(int row)
        {
            var length = GridLengthToString(new GridLength(1, GridUnitType.Auto));

            if (form.RowHeights.Count == 0)
            {
                form.RowHeights.Add(length);
            }
            else
            {
                form.RowHeights.Insert(row, length);
            }

            ShiftDown(row);

            DesignChanged();
            Render();
        }

        /// <summary>
        /// Appending when the clicked row is last avoids inserting past the end; shifting from
        /// row+1 leaves the clicked row's own controls in place.
        /// </summary>
        private void AddRowAfterClick(int row)
        {
            var length = GridLengthToString(new GridLength(1, GridUnitType.Auto));

            if (row == form.RowHeights.Count - 1)
            {
                form.RowHeights.Add(length);
            }
            else
            {
                form.RowHeights.Insert(row + 1, length);
            }

            ShiftDown(row + 1);

            DesignChanged();
            Render();
        }

        /// <summary>
        /// Unlike ShiftDown, controls that start at the split row grow as well as those spanning
        /// it, so each control touching the split row covers both halves. Controls below the split
        /// row move down one row.
        /// </summary>
        private void SplitRow(int row)
        {
            foreach (var control in form.Elements)
            {
                if (control.Row > row)
                {
                    control.Row++;
                }
                else if (control.Row == row)
                {
                    control.RowSpan++;
                }
                else if (control.Row + control.RowSpan - 1 >= row)
                {
                    control.RowSpan++;
                }
            }
        }

        /// <summary>
        /// Halves a pixel or star height and gives both halves the same length; Auto stays Auto.
        /// Examples: "100" becomes "50" twice, and "2*" becomes "*" twice.
        /// </summary>
        private void SplitRowClick(int row)
        {
            var rowheight = StringToGridLength(form.RowHeights[row]);
            var length = GridLengthToString(rowheight.GridUnitType == GridUnitType.Auto
                ? rowheight
                : new GridLength(rowheight.Value / 2, rowheight.GridUnitType));

            form.RowHeights[row] = length;

            if (row == form.RowHeights.Count - 1)
            {
                form.RowHeights.Add(length);
            }
            else
            {
                form.RowHeights.Insert(row + 1, length);
            }
            SplitRow(row + 1);

            DesignChanged();
            Render();
        }

        /// <summary>
        /// Row is a zero-based RowHeights index; header-button clicks and the row menu both lead
        /// here. Cancelling the dialog only clears the selection.
        /// </summary>
        private void RowPropertiesClick(int row)
        {
            var window = new DynamicFormDesignLength(StringToGridLength(form.RowHeights[row]));
            
            if (window.ShowDialog() == true)
            {
                form.RowHeights[row] = GridLengthToString(window.GridLength);

                DesignChanged();
                Render();
            }
            else
            {
                ClearSelection();
            }
        }
        
        /// <summary>
        /// Called after a row has been removed from RowHeights, with the layout number of that
        /// deleted row. Controls below it move up, single-row controls inside it are removed, and
        /// controls overlapping it lose one row of span; one that started there now starts at the
        /// row that moved up into its place.
        /// </summary>
        private void ShiftUp(int row)
        {
            var deletelist = new List<DFLayoutControl>();
            foreach (var control in form.Elements)
            {
                if (control.Row > row)
                {
                    control.Row--;
                }
                else if (control.Row == row && control.RowSpan <= 1)
                {
                    deletelist.Add(control);
                }
                else if (control.Row + control.RowSpan - 1 >= row)
                {
                    control.RowSpan--;
                }
            }

            // Removal is deferred because form.Elements is being enumerated in the loop above.
            foreach (var control in deletelist)
            {
                form.Elements.Remove(control);
            }
        }

        /// <summary>
        /// Deletes from the highest index down so the lower indices stay valid, then leaves at
        /// least one Auto row so the form never ends up with no rows.
        /// </summary>
        private void DeleteRows(Range rows)
        {
            for(var row = rows.Max; row >= rows.Min; row--)
            {
                form.RowHeights.RemoveAt(row);
                ShiftUp(row + 1);
            }

            if (form.RowHeights.Count == 0)
            {
                form.RowHeights.Add("Auto");
            }

            DesignChanged();
            Render();
        }

        /// <summary>
        /// Row is a zero-based RowHeights index. The Opened handler hides Row Properties and its
        /// separator whenever the form has only one row.
        /// </summary>
        private void PopulateRowMenu(ContextMenu menu, int row)
        {
            menu.AddItem("Add Row Before", null, row, AddRowBeforeClick, true);
            menu.AddItem("Add Row After", null, row, AddRowAfterClick, true);
            menu.AddSeparator();
            menu.AddItem("Split Row", null, row, SplitRowClick, true);
            var propertiesSeparator = menu.AddSeparator();
            var propertiesMenu = menu.AddItem("Row Properties", null, row, RowPropertiesClick, true);
            menu.AddSeparator();
            menu.AddItem("Delete Row", null, new Range(row, row), DeleteRows, true);

            menu.Opened += (o, e) =>
            {
                propertiesSeparator.Visibility = form.RowHeights.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                propertiesMenu.Visibility = form.RowHeights.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            };
        }

        /// <summary>
        /// Attached as the header button's own context menu, so a right-click on the button opens
        /// it without any selection.
        /// </summary>
        private ContextMenu CreateRowMenu(Button button, int row)
        {
            var contextMenu = new ContextMenu();

            PopulateRowMenu(contextMenu, row);

            button.SetValue(ContextMenuProperty, contextMenu);

            return contextMenu;
        }
        
        /// <summary>
        /// Column counterpart of ShiftDown, with the same insertion-index rules.
        /// </summary>
        private void ShiftRight(int column)
        {
            foreach (var control in form.Elements)
            {
                if (control.Column > column)
                {
                    control.Column++;
                }
                else if (control.Column + control.ColumnSpan - 1 > column)
                {
                    control.ColumnSpan++;
                }
            }
        }

        /// <summary>
        /// A form's first column is 1 star so it fills the width; later inserted columns are Auto.
        /// </summary>
        private void AddColumnBeforeClick(int column)
        {
            var length = GridLengthToString(new GridLength(1, form.ColumnWidths.Count == 0 ? GridUnitType.Star : GridUnitType.Auto));

            if (form.ColumnWidths.Count == 0)
            {
                form.ColumnWidths.Add(length);
            }
            else
            {
                form.ColumnWidths.Insert(column, length);
            }

            ShiftRight(column);

            DesignChanged();
            Render();
        }

        /// <summary>
        /// Same rules as AddRowAfterClick, applied to ColumnWidths.
        /// </summary>
        private void AddColumnAfterClick(int column)
        {
            var length = GridLengthToString(new GridLength(1, form.ColumnWidths.Count == 0 ? GridUnitType.Star : GridUnitType.Auto));

            if (column == form.ColumnWidths.Count - 1)
            {
                form.ColumnWidths.Add(length);
            }
            else
            {
                form.ColumnWidths.Insert(column + 1, length);
            }

            ShiftRight(column + 1);

            DesignChanged();
            Render();
        }

        /// <summary>
        /// Column counterpart of SplitRow: each control touching the split column grows to cover
        /// both halves.
        /// </summary>
        private void SplitColumn(int column)
        {
            foreach (var control in form.Elements)
            {
                if (control.Column > column)
                {
                    control.Column++;
                }
                else if (control.Column == column)
                {
                    control.ColumnSpan++;
                }
                else if (control.Column + control.ColumnSpan - 1 >= column)
                {
                    control.ColumnSpan++;
                }
            }
        }

        /// <summary>
        /// Halves pixel or star widths, and Auto stays Auto, as for rows.
        /// </summary>
        private void SplitColumnClick(int column)
        {
            var columnwidth = StringToGridLength(form.ColumnWidths[column]);
            var length = GridLengthToString(columnwidth.GridUnitType == GridUnitType.Auto
                ? columnwidth
                : new GridLength(columnwidth.Value / 2, columnwidth.GridUnitType));

            form.ColumnWidths[column] = length;

            if (column == form.ColumnWidths.Count - 1)
            {
                form.ColumnWidths.Add(length);
            }
            else
            {
                form.ColumnWidths.Insert(column + 1, length);
            }
            SplitColumn(column + 1);

            DesignChanged();
            Render();
        }

        /// <summary>
        /// Column is a zero-based ColumnWidths index; cancelling the dialog only clears the
        /// selection.
        /// </summary>
        private void ColumnPropertiesClick(int column)
        {
            var window = new DynamicFormDesignLength(StringToGridLength(form.ColumnWidths[column]));

            if (window.ShowDialog() == true)
            {
                form.ColumnWidths[column] = GridLengthToString(window.GridLength);

                DesignChanged();
                Render();
            }
            else
            {
                ClearSelection();
            }
        }

        /// <summary>
        /// Column counterpart of ShiftUp, removing single-column controls in the deleted column.
        /// </summary>
        private void ShiftLeft(int column)
        {
            var deletelist = new List<DFLayoutControl>();
            foreach (var control in form.Elements)
            {
                if (control.Column > column)
                {
                    control.Column--;
                }
                else if (control.Column == column && control.ColumnSpan <= 1)
                {
                    deletelist.Add(control);
                }
                else if (control.Column + control.ColumnSpan - 1 >= column)
                {
                    control.ColumnSpan--;
                }
            }

            foreach (var control in deletelist)
            {
                form.Elements.Remove(control);
            }
        }

        /// <summary>
        /// Deletes from the highest index down and keeps at least one "*" column.
        /// </summary>
        private void DeleteColumns(Range columns)
        {
            for (var column = columns.Max; column >= columns.Min; column--)
            {
                form.ColumnWidths.RemoveAt(column);
                ShiftLeft(column + 1);
            }

            if (form.ColumnWidths.Count == 0)
            {
                form.ColumnWidths.Add("*");
            }

            DesignChanged();
            Render();
        }

        /// <summary>
        /// Column counterpart of PopulateRowMenu; Column Properties is hidden while only one column
        /// exists.
        /// </summary>
        private void PopulateColumnMenu(ContextMenu menu, int column)
        {
            menu.AddItem("Add Column Before", null, column, AddColumnBeforeClick, true);
            menu.AddItem("Add Column After", null, column, AddColumnAfterClick, true);
            menu.AddSeparator();
            menu.AddItem("Split Column", null, column, SplitColumnClick, true);
            var propertiesSeparator = menu.AddSeparator();
            var propertiesMenu = menu.AddItem("Column Properties", null, column, ColumnPropertiesClick, true);
            menu.AddSeparator();
            menu.AddItem("Delete Column", null, new Range(column, column), DeleteColumns, true);

            menu.Opened += (o, e) =>
            {
                propertiesSeparator.Visibility = form.ColumnWidths.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                propertiesMenu.Visibility = form.ColumnWidths.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            };
        }

        private ContextMenu CreateColumnMenu(Button button, int column)
        {
            var contextMenu = new ContextMenu();

            PopulateColumnMenu(contextMenu, column);

            button.SetValue(ContextMenuProperty, contextMenu);

            return contextMenu;
        }

        /// <summary>
        /// The element type is known only at run time, so AddNewElement&lt;T&gt; is closed over it
        /// by reflection. The type must derive from DFLayoutControl and have a public parameterless
        /// constructor, or MakeGenericMethod throws.
        /// </summary>
        private void AddElementClick(Tuple<DynamicFormElement, CellRange> tuple)
        {
            var method = typeof(DynamicFormDesignGrid).GetMethod("AddNewElement", BindingFlags.NonPublic | BindingFlags.Instance);
            var generic = method.MakeGenericMethod(tuple.Item1.ElementType);

            generic.Invoke(this, new object[] { tuple.Item1, tuple.Item2 });
        }

        /// <summary>
        /// Uses the registered factory when there is one, otherwise the parameterless constructor.
        /// The control is added only if the user confirms the editor, so cancelling leaves the form
        /// unchanged.
        /// </summary>
        private void AddNewElement<TElement>(DynamicFormElement element, CellRange range) where TElement : DFLayoutControl, new()
        {
            var control = element.CreateElement != null ? (TElement)(DFLayoutControl)element.CreateElement(element.Tag) : new TElement();
            SetControlRange(control, range);
            var grid = new FormControlGrid<TElement>();
            if (grid.EditItems(new[] { control }))
            {
                form.Elements.Add(control);
                DesignChanged();
                Render();
            }
        }

        /// <summary>
        /// No editor is shown here; the action's return value is placed directly, and null means
        /// nothing is added.
        /// </summary>
        private void ElementActionClick(Tuple<DynamicFormElementAction, CellRange> tuple)
        {
            var control = tuple.Item1.OnClick(tuple.Item1.Tag);
            if (control != null)
            {
                SetControlRange(control, tuple.Item2);

                form.Elements.Add(control);
                DesignChanged();
                Render();
            }
        }

        /// <summary>
        /// Normalises the range into a position and spans. Example: (4,3)-(2,1) gives Row 2,
        /// RowSpan 3, Column 1, ColumnSpan 3. Selection cell numbers become layout numbers without
        /// adjustment.
        /// </summary>
        private void SetControlRange(DFLayoutControl control, CellRange range)
        {
            var startRow = Math.Min(range.StartRow, range.EndRow);
            var endRow = Math.Max(range.StartRow, range.EndRow);

            var startColumn = Math.Min(range.StartColumn, range.EndColumn);
            var endColumn = Math.Max(range.StartColumn, range.EndColumn);

            control.Row = startRow;
            control.RowSpan = endRow - startRow + 1; 

            control.Column = startColumn;
            control.ColumnSpan = endColumn - startColumn + 1;
        }

        /// <summary>
        /// Label, header and image creation share one pattern: position the new control, show its
        /// editor, and add it only if the editor is confirmed.
        /// </summary>
        private void CreateLabelClick(CellRange range)
        {
            var label = new DFLayoutLabel();
            SetControlRange(label, range);
            var grid = new FormControlGrid<DFLayoutLabel>();
            if (grid.EditItems(new[] { label }))
            {
                form.Elements.Add(label);
                DesignChanged();
                Render();
            }
        }

        private void CreateHeaderClick(CellRange range)
        {
            var header = new DFLayoutHeader();
            SetControlRange(header, range);
            var grid = new FormControlGrid<DFLayoutHeader>();
            if (grid.EditItems(new[] { header }))
            {
                form.Elements.Add(header);
                DesignChanged();
                Render();
            }
        }

        private void CreateImageClick(CellRange range)
        {
            var image = new DFLayoutImage();
            SetControlRange(image, range);
            var grid = new FormControlGrid<DFLayoutImage>();
            if (grid.EditItems(new[] { image }))
            {
                form.Elements.Add(image);
                DesignChanged();
                Render();
            }
        }

        /// <summary>
        /// The variable's field type must build a DFLayoutField with a parameterless constructor,
        /// or a message is shown instead. The field's Name is set to the variable's Code, which is
        /// how the menus and EditVariableClick find the variable again.
        /// </summary>
        private void AddVariable(Tuple<DigitalFormVariable, CellRange> tuple)
        {
            if (Activator.CreateInstance(tuple.Item1.FieldType()) is not DFLayoutField field)
            {
                MessageBox.Show($"{tuple.Item1.Code}: Unknown Type {tuple.Item1.VariableType}");
                return;
            }

            field.Name = tuple.Item1.Code;
            SetControlRange(field, tuple.Item2);
            form.Elements.Add(field);
            form.LoadVariable(tuple.Item1, field);
            
            DesignChanged();
            Render();
        }

        /// <summary>
        /// Rebuilt every time it opens, so the offers reflect the current variables and elements.
        /// Its groups are fixed items, fields from variables, and registered objects by category;
        /// empty groups are dropped.
        /// </summary>
        private void PopulateEmptyCellMenu(ContextMenu menu, CellRange cellRange)
        {
            menu.Items.Clear();
            menu.AddItem("Add Label", null, cellRange, CreateLabelClick, true);
            menu.AddItem("Add Header", null, cellRange, CreateHeaderClick, true);
            menu.AddItem("Add Image", null, cellRange, CreateImageClick, true);

            // Variables
            var fieldsmenu = menu.AddItem("Add Field");

            if (OnCreateVariable != null)
            {
                var fieldscreate = fieldsmenu.AddItem("Create new variable");
                foreach (var type in DFUtils.GetFieldTypes(false))
                {
                    var caption = type.GetCaption();
                    if (string.IsNullOrWhiteSpace(caption))
                        caption = type.Name.Neatify();

                    fieldscreate.AddItem(caption, null, new Tuple<Type, CellRange>(type, cellRange), tuple =>
                    {
                        var variable = OnCreateVariable?.Invoke(tuple.Item1);
                        if (variable != null)
                        {
                            _variables.Add(variable);
                            AddVariable(new Tuple<DigitalFormVariable, CellRange>(variable, tuple.Item2));
                        }
                    }, true);
                }
            }

            // Hidden variables, and those already placed as a field with the same Name, are not
            // offered again.
            var variablelist = Variables.Where(x => !x.Hidden && !form.Elements.Any(v => string.Equals((v as DFLayoutField)?.Name, x.Code)));

            fieldsmenu.AddSeparatorIfNeeded();

            foreach (var variable in variablelist)
            {
                fieldsmenu.AddItem(variable.Code, null, new Tuple<DigitalFormVariable, CellRange>(variable, cellRange), AddVariable, true);
            }

            fieldsmenu.RemoveUnnecessarySeparators();
            if (fieldsmenu.Items.Count == 0)
                menu.Items.Remove(fieldsmenu);

            // Miscellaneous
            var miscellaneous = menu.AddItem("Add Object", null, cellRange);


            // Visible registered types, leaving out non-duplicable ones already present by exact
            // runtime type.
            var actions = _elements.Where(x => x.Visible && (x.AllowDuplicate || !form.Elements.Any(v => (v as DFLayoutElement)?.GetType() == x.ElementType))).ToArray();

            // Categories from both lists, de-duplicated and sorted; blank categories put their
            // items directly under "Add Object". Within a category, actions come first and a
            // separator sits before the element types.
            foreach (var cat in actions.Select(x => x.Category).Concat(_elementActions.Select(x => x.Category))
                .Distinct()
                .OrderBy(x => x)
            )
            {
                var menucat = miscellaneous;
                if(!string.IsNullOrWhiteSpace(cat))
                    menucat = miscellaneous.AddItem(cat);

                foreach (var action in _elementActions.Where(x => x.Category == cat))
                    menucat.AddItem(action.Caption, action.Image, new Tuple<DynamicFormElementAction, CellRange>(action, cellRange), ElementActionClick, true);

                menucat.AddSeparatorIfNeeded();

                foreach (var type in actions.Where(x => string.Equals(x.Category, cat)))
                    menucat.AddItem(type.Caption, null, new Tuple<DynamicFormElement, CellRange>(type, cellRange), AddElementClick, true);

                menucat.RemoveUnnecessarySeparators();
            }

            if (miscellaneous.Items.Count == 0)
                menu.Items.Remove(miscellaneous);
        }

        /// <summary>
        /// Row and column are layout coordinates of a single empty cell; the menu is filled on each
        /// open rather than once at render time.
        /// </summary>
        private ContextMenu CreateEmptyCellMenu(Border border, int row, int column)
        {
            var contextMenu = new ContextMenu();
            contextMenu.Opened += (o, e) =>
            {
                PopulateEmptyCellMenu(contextMenu, new CellRange(row, column));
            };
            border.SetValue(ContextMenuProperty, contextMenu);

            return contextMenu;
        }

        /// <summary>
        /// Used for multi-item selections; the form is re-rendered once after all removals.
        /// </summary>
        private void DeleteElements(IEnumerable<DFLayoutControl> controls)
        {
            foreach (var control in controls)
                form.Elements.Remove(control);
            DesignChanged();
            Render();
        }

        /// <summary>
        /// Re-renders only if the control was actually in the form.
        /// </summary>
        private void DeleteElementClick(DFLayoutControl control)
        {
            if (form.Elements.Remove(control))
            {
                DesignChanged();
                Render();
            }
        }
        
        /// <summary>
        /// Pending changes are committed to the control before the editor reads it; the control
        /// type's editor grid is created once and cached.
        /// </summary>
        private void ElementPropertiesClick(DFLayoutControl control)
        {
            if (!elementgrids.TryGetValue(control.GetType(), out var dynamicGrid))
            {
                dynamicGrid = Activator.CreateInstance(
                    typeof(FormControlGrid<>).MakeGenericType(control.GetType())) as IDynamicGrid;
                elementgrids[control.GetType()] = dynamicGrid;
            }

            control.CommitChanges();
            if (dynamicGrid.EditItems(new[] { control }))
            {
                DesignChanged();
                Render();
            }
        }

        /// <summary>
        /// The variable is found by the field's Name; because the editor may change the Code, the
        /// field is renamed to the new Code afterwards.
        /// </summary>
        private void EditVariableClick(DFLayoutField field)
        {
            var variable = _variables.FirstOrDefault(x => x.Code == field.Name);

            if (variable == null)
                return;

            var result = OnEditVariable?.Invoke(variable);
            if (result == true)
            {
                field.Name = variable.Code;
                form.LoadVariable(variable, field);
                DesignChanged();
                Render();
            }
        }

        /// <summary>
        /// Keeps position, span and style, makes the text bold and starts expanded; the label is
        /// swapped for the new header in form.Elements.
        /// </summary>
        private void ConvertToHeaderClick(DFLayoutLabel label)
        {
            var header = new DFLayoutHeader
            {
                Row = label.Row,
                RowSpan = label.RowSpan,
                Column = label.Column,
                ColumnSpan = label.ColumnSpan,
                Collapsed = false,
                Header = label.Caption
            };
            header.Style.Synchronise(label.Style);
            header.Style.IsBold = true;

            form.Elements.Remove(label);
            form.Elements.Add(header);

            DesignChanged();
            Render();
        }

        /// <summary>
        /// Reverse of ConvertToHeaderClick: keeps the position and style, drops the bold, and
        /// replaces the header with a label.
        /// </summary>
        private void ConvertToLabelClick(DFLayoutHeader header)
        {
            var label = new DFLayoutLabel
            {
                Row = header.Row,
                RowSpan = header.RowSpan,
                Column = header.Column,
                ColumnSpan = header.ColumnSpan,
                Caption = header.Header
            };
            label.Style.Synchronise(header.Style);
            label.Style.IsBold = false;

            form.Elements.Remove(header);
            form.Elements.Add(label);

            DesignChanged();
            Render();
        }

        /// <summary>
        /// If the clicked control belongs to a selection of several items, the selection menu, such
        /// as Delete Items, is shown instead. Otherwise type-specific items come first, with Resize
        /// and Delete last.
        /// </summary>
        private void PopulateElementContextMenu(ContextMenu menu, DFLayoutControl control)
        {
            var selection = GetSelectedItems().ToList();

            if (selection.Count > 1 && selection.Contains(control))
            {
                PopulateSelectionMenu(menu);

                if (menu.Items.Count > 0)
                    return;
            }


            menu.AddItem("Edit Properties", null, control, ElementPropertiesClick, true);
            if (OnEditVariable != null && control is DFLayoutField field)
            {
                menu.AddItem("Edit Variable", null, field, EditVariableClick, true);
            }
            else if (control is DFLayoutLabel label)
            {
                menu.AddItem("Convert to Header", null, label, ConvertToHeaderClick, true);
            }
            else if (control is DFLayoutHeader header)
            {
                menu.AddItem("Convert to Label", null, header, ConvertToLabelClick, true);
            }
            else if(control is DFLayoutElement element)
            {
                CustomiseElementContextMenu?.Invoke(menu, element);
            }
            menu.AddSeparatorIfNeeded();
            menu.AddItem("Resize Item", null, control, ResizeItem, true);
            menu.AddItem("Delete Item", null, control, DeleteElementClick, true);
        }
        /// <summary>
        /// Cleared and refilled on every open, so it always matches the current selection and form.
        /// </summary>
        private ContextMenu CreateElementContextMenu(FrameworkElement element, DFLayoutControl control)
        {
            var contextMenu = new ContextMenu();
            contextMenu.Opened += (s, e) =>
            {
                contextMenu.Items.Clear();
                PopulateElementContextMenu(contextMenu, control);
            };

            element.SetValue(ContextMenuProperty, contextMenu);

            return contextMenu;
        }

        /// <summary>
        /// Elements whose row or column is 0 or less are not positioned. Others get a 50×50 minimum
        /// size and a grid position shifted by the offset.
        /// </summary>
        private static void SetDimensions(FrameworkElement element, int row, int column, int rowspan, int colspan, int offset)
        {
            if (column <= 0)
                return;
            if (row <= 0)
                return;

            element.MinHeight = 50;
            element.MinWidth = 50;

            element.SetGridPosition(row - offset, column - offset, rowspan, colspan);
        }

        /// <summary>
        /// Draws only the right and bottom lines, so neighbouring cells share one line. On the last
        /// grid column or row that line is dropped when any column or row is star-sized.
        /// </summary>
        private Border CreateBorder(int row, int column, int rowspan, int colspan, int offset,
            bool horzstar, bool vertstar)
        {
            var border = new Border();
            if (ShowBorders)
            {
                border.BorderThickness = new Thickness(0, 0, 
                    column - offset == ColumnDefinitions.Count - 1 ? (horzstar ? 0 : 0.75) : 0.75,
                    row - offset == RowDefinitions.Count - 1 ? (vertstar ? 0 : 0.75) : 0.75);
                border.BorderBrush = BorderBrush;
            }
            border.Background = BackgroundBrush;
            SetDimensions(border, row, column, rowspan, colspan, offset);

            return border;
        }

        /// <summary>
        /// Builds a collapsible header visual. Toggling it hides or shows the rows below through
        /// CollapseRows, and it is disabled while designing so headers cannot be collapsed in
        /// design mode.
        /// </summary>
        private FrameworkElement CreateHeader(DFLayoutHeader header)
        {
            var formHeader = new FormHeader
            {
                Collapsed = header.Collapsed,
                HeaderText = header.Header
            };
            formHeader.CollapsedChanged += (o, c) =>
            {
                CollapseRows(formHeader, c);
            };
            if (IsDesigning)
            {
                formHeader.IsEnabled = false;
            }
            return formHeader;
        }

        /// <summary>
        /// On first use it scans CoreUtils.Entities for non-generic classes that implement
        /// IDynamicFormFieldControl and derive from DynamicFormFieldControl&lt;,,,&gt;, keyed by
        /// that base's first type argument. Lookup uses the field's exact runtime type. Changes in
        /// the control are routed to ChangeField under the field's Name.
        /// </summary>
        private DynamicFormControl CreateFieldControl(DFLayoutField field)
        {
            if (_fieldControls == null)
            {
                _fieldControls = new Dictionary<Type, Type>();
                foreach (var controlType in CoreUtils.Entities.Where(x => x.IsClass && !x.IsGenericType && CoreUtils.HasInterface<IDynamicFormFieldControl>(x)))
                {
                    var superDefinition = CoreUtils.GetSuperclassDefinition(controlType, typeof(DynamicFormFieldControl<,,,>));
                    if (superDefinition != null)
                    {
                        _fieldControls[superDefinition.GenericTypeArguments[0]] = controlType;
                    }
                }
            }

            var fieldControlType = _fieldControls.GetValueOrDefault(field.GetType());
            if (fieldControlType != null)
            {
                var element = Activator.CreateInstance(fieldControlType) as DynamicFormControl;
                if (element is IDynamicFormFieldControl fieldControl)
                {
                    fieldControl.FieldChangedEvent += () =>
                    {
                        ChangeField(field.Name);
                    };
                }
                return element;
            }
            return null;
        }

        /// <summary>
        /// In design mode a field is shown by a placeholder made for its exact type.
        /// </summary>
        private DynamicFormControl CreateFieldPlaceholder(DFLayoutField field)
        {
            return Activator.CreateInstance(typeof(DFFieldPlaceholderControl<>).MakeGenericType(field.GetType())) as DynamicFormControl;
        }

        /// <summary>
        /// The type checks run in order, so the first matching case wins. Fields and elements get
        /// placeholders while designing and live controls otherwise; unknown types return null and
        /// are rendered as an empty bordered cell.
        /// </summary>
        private DynamicFormControl CreateControl(DFLayoutControl item)
        {
            if (item is DFLayoutField field)
            {
                if (IsDesigning)
                    return CreateFieldPlaceholder(field);
                return CreateFieldControl(field);
            }
            if (item is DFLayoutElement)
            {
                if (!IsDesigning)
                    return new DFElementControl();
                return new DFElementPlaceholderControl();
            }
            if (item is DFLayoutLabel)
            {
                return new DFLabelControl();
            }
            if (item is DFLayoutHeader)
            {
                return new DFHeaderControl();
            }
            if (item is DFLayoutImage)
            {
                return new DFImageControl();
            }
            return null;
        }

        /// <summary>
        /// The grid reference is set before SetControl, so the control can already reach the grid
        /// while it is being set up.
        /// </summary>
        private FrameworkElement CreateElement(DFLayoutControl item)
        {
            var element = CreateControl(item);
            if (element != null)
            {
                element.FormDesignGrid = this;
                element.SetControl(item);
            }
            return element;
        }

        /// <summary>
        /// An explicit colour wins, copied channel by channel from System.Drawing to WPF. Fields
        /// use FieldBrush, or RequiredFieldBrush when their "Required" value is true. Other items
        /// use BackgroundBrush outside design mode and FieldBrush while designing.
        /// </summary>
        private Brush GetItemBackgroundBrush(DFLayoutControl item, System.Drawing.Color? colour = null)
        {
            if (colour.HasValue)
            {
                var value = colour.Value;
                return new SolidColorBrush(new Color { R = value.R, G = value.G, B = value.B, A = value.A });
            }

            if (item is DFLayoutField field)
            {
                if (!field.GetPropertyValue<bool>("Required"))
                    return FieldBrush;
                return RequiredFieldBrush;
            }

            if (!IsDesigning)
                return BackgroundBrush;
            return FieldBrush;
        }

        private void RenderElement(DFLayoutControl item, int offset, bool horzstar, bool vertstar)
        {
            var border = CreateBorder(item.Row, item.Column, item.RowSpan, item.ColumnSpan, offset, horzstar, vertstar);

            border.Background = GetItemBackgroundBrush(item);

            // Without borders, cells on the outer edge get 4 px of padding and inner sides 2 px.
            // Example: an item in column 1 gets a left padding of 4. The far-edge test compares
            // against the definition count, which matches the last form column outside design
            // mode.
            if (!ShowBorders)
            {
                border.Padding = new Thickness(
                    item.Column == 1 ? 4 : 2,
                    item.Row == 1 ? 4 : 2,
                    item.Column + item.ColumnSpan - 1 == ColumnDefinitions.Count ? 4 : 2,
                    item.Row + item.RowSpan - 1 == RowDefinitions.Count ? 4 : 2);
            }
            else
            {
                border.Padding = new Thickness(5);
            }

            var element = CreateElement(item);
            border.Child = element;

            Children.Add(border);

            // The menu is attached to both the border and the element, so a right-click anywhere
            // in the cell opens it.
            if (IsDesigning)
            {
                CreateElementContextMenu(border, item);
            }

            borderMap[item] = border;

            if (element != null)
            {
                if (item is DFLayoutField)
                {
                    // Read-only mode disables field controls while keeping any disable the control
                    // already has.
                    element.IsEnabled = element.IsEnabled && !IsReadOnly;
                }

                elementmap[item] = element;
                element.HorizontalAlignment = GetHorizontalAlignment(item.HorizontalAlignment);
                element.VerticalAlignment = GetVerticalAlignment(item.VerticalAlignment);

                if (IsDesigning)
                {
                    CreateElementContextMenu(element, item);
                }
            }
        }

        /// <summary>
        /// Outside design mode, headers saved as collapsed are collapsed again after each render,
        /// because rows are rebuilt at full height.
        /// </summary>
        private void AfterRender()
        {
            if (!IsDesigning)
            {
                foreach (var element in elementmap.Where(x => x.Value is DFHeaderControl).Select(x => x.Value)
                             .Cast<DFHeaderControl>())
                {
                    if (element.Header.Collapsed)
                    {
                        CollapseRows(element.Header, true);
                    }
                }
            }

            OnAfterRender?.Invoke(this);
        }

        /// <summary>
        /// Rebuilds the whole grid from form. The selection and resizer are cleared first, and old
        /// elements are detached from their borders before the children are cleared.
        /// </summary>
        private void Render()
        {
            ClearSelection();
            ClearResize();
            
            foreach (var element in elementmap.Keys)
            {
                if (VisualTreeHelper.GetParent(elementmap[element]) is Border border)
                {
                    border.Child = null;
                }
            }
            elementmap.Clear();

            Children.Clear();
            ColumnDefinitions.Clear();
            RowDefinitions.Clear();

            // With no layout the grid stays empty.
            if (form == null)
                return;

            foreach (var width in form.ColumnWidths)
            {
                ColumnDefinitions.Add(new ColumnDefinition { Width = StringToGridLength(width) });
            }

            foreach (var height in form.RowHeights)
            {
                // The original height string travels with each row as RowData so CollapseRows can
                // restore it.
                RowDefinitions.Add(new RowDefinition() { Height = StringToGridLength(height), Tag = new RowData(height) });
            }

            // Computed before the design header row and column, which are Auto, are inserted, so
            // only form tracks count.
            var horzstar = ColumnDefinitions.Any(x => x.Width.IsStar);
            var vertstar = RowDefinitions.Any(x => x.Height.IsStar);

            // Layout rows and columns are numbered from 1. Outside design mode the offset of 1
            // maps layout row 1 to grid row 0; in design mode the header strips take index 0, so
            // the offset is 0.
            var offset = 1;
            if (IsDesigning)
            {

                ColumnDefinitions.Insert(0, new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Auto)
                });

                RowDefinitions.Insert(0, new RowDefinition
                {
                    Height = new GridLength(1, GridUnitType.Auto)
                });

                var cornercell = new Button();
                cornercell.SetValue(Grid.RowProperty, 0);
                cornercell.SetValue(Grid.ColumnProperty, 0);
                cornercell.Content = "";
                cornercell.BorderBrush = BorderBrush;
                cornercell.BorderThickness = new Thickness(0, 0, 0.75, 0.75);
                cornercell.Background = BackgroundBrush;
                Children.Add(cornercell);



                // Header button i edits ColumnWidths[i-1]: a left-click opens the width dialog and
                // a right-click opens the column menu.
                for (var i = 1; i < ColumnDefinitions.Count; i++)
                {
                    var column = new Button();
                    column.SetValue(Grid.RowProperty, 0);
                    column.SetValue(Grid.ColumnProperty, i);
                    column.Content = FormatGridLength(ColumnDefinitions[i].Width, ColumnDefinitions.Select(x => x.Width));
                    column.BorderBrush = BorderBrush;
                    column.BorderThickness = new Thickness(0, 0, i == ColumnDefinitions.Count - 1 ? (horzstar ? 0 : 0.75) : 0.75, 0.75);
                    column.Background = BackgroundBrush;
                    column.Padding = new Thickness(10);
                    column.MinHeight = 35;
                    CreateColumnMenu(column, i - 1);
                    AddClick(column, i - 1, ColumnPropertiesClick);
                    Children.Add(column);
                }

                // Row header buttons work the same way for RowHeights[i-1].
                for (var i = 1; i < RowDefinitions.Count; i++)
                {
                    var row = new Button();
                    row.SetValue(Grid.RowProperty, i);
                    row.SetValue(Grid.ColumnProperty, 0);
                    row.Content = FormatGridLength(RowDefinitions[i].Height, RowDefinitions.Select(x => x.Height));
                    row.BorderBrush = BorderBrush;
                    row.BorderThickness = new Thickness(0, 0, 0.75, i == RowDefinitions.Count - 1 ? (vertstar ? 0 : 0.75) : 0.75);
                    row.Background = BackgroundBrush;
                    row.Padding = new Thickness(10);
                    CreateRowMenu(row, i - 1);
                    AddClick(row, i - 1, RowPropertiesClick);
                    Children.Add(row);
                }
                offset = 0;
            }

            // Cells covered by rendered controls, stored as (column, row); whole-number
            // coordinates compare exactly as Point values.
            var used = new HashSet<Point>();

            foreach (var control in form.GetElements(IsDesigning))
            {
                try
                {
                    // Controls with a row or column of 0 or less are not rendered, so their cells
                    // stay free.
                    if (control.Row > 0 && control.Column > 0)
                    {
                        RenderElement(control, offset, horzstar, vertstar);
                        for (var col = control.Column; col < control.Column + control.ColumnSpan; col++)
                        {
                            for (var row = control.Row; row < control.Row + control.RowSpan; row++)
                            {
                                used.Add(new Point(col, row));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Send(LogType.Error, "",
                        $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
                }
            }

            // Every layout cell not covered by a control gets a plain bordered cell, with the
            // add-menu in design mode.
            for (var col = 1; col <= form.ColumnWidths.Count; col++)
            {
                for (var row = 1; row <= form.RowHeights.Count; row++)
                {
                    if (!used.Contains(new Point(col, row)))
                    {
                        var border = CreateBorder(row, col, 1, 1, offset, horzstar, vertstar);

                        if (IsDesigning)
                        {
                            CreateEmptyCellMenu(border, row, col);
                        }
                        Children.Add(border);
                    }
                }
            }

            AfterRender();
        }

        /// <summary>
        /// Nothing renders before this call; the first render does not carry values over and
        /// evaluates expressions afterwards.
        /// </summary>
        public void Initialize()
        {
            GridInitialized = true;
            CheckRefresh(false);
        }

        /// <summary>
        /// Rebuilds without carrying values over, like Initialize.
        /// </summary>
        public void Refresh()
        {
            CheckRefresh(false);
        }

        /// <summary>
        /// Design mode only re-renders. Otherwise, with keepValues, the current values are saved,
        /// the grid is re-rendered and the values are loaded back; without it the grid re-renders
        /// and expressions are re-evaluated.
        /// </summary>
        private void CheckRefresh(bool keepValues = true)
        {
            if (!GridInitialized)
            {
                return;
            }

            if (_mode == FormMode.Designing)
            {
                Render();
                return;
            }

            if (keepValues)
            {
                var storage = SaveValues();
                Render();
                LoadValues(storage.ToLoadStorage());
                return;
            }
            Render();
            Form.EvaluateExpressions();
        }

        /// <summary>
        /// Ignored while values are being loaded; otherwise the form is told, the grid is marked
        /// changed and OnChanged is raised with the field name.
        /// </summary>
        private void ChangeField(string fieldName)
        {
            if (!_changing)
            {
                form.ChangeField(fieldName);
                _isChanged = true;
                OnChanged?.Invoke(this, fieldName);
            }
        }

        /// <summary>
        /// Null when the field was not rendered, or when its element is not a field control, as
        /// with a design placeholder.
        /// </summary>
        private IDynamicFormFieldControl GetFieldControl(DFLayoutField field)
        {
            return elementmap.GetValueOrDefault(field) as IDynamicFormFieldControl;
        }

        /// <summary>
        /// Uses the first field with this name. When a data model exists and the field has a
        /// "Property", the model's value replaces the stored entry.
        /// </summary>
        private void LoadFieldValue(string fieldName, DFLoadStorageEntry entry)
        {
            var control = Form.Elements.FirstOrDefault(x => string.Equals(fieldName, (x as DFLayoutField)?.Name)) as DFLayoutField;
            if (control != null)
            {
                var element = GetFieldControl(control);
                if (element != null)
                {
                    var propName = DataModel != null ? control.GetPropertyValue<string>("Property") : null;
                    if (!CoreUtils.IsNullOrWhiteSpace(propName))
                    {
                        element.SetValue(DataModel.GetEntityValue(propName));
                    }
                    else
                    {
                        element.Deserialize(entry);
                    }
                }
            }
        }

        /// <summary>
        /// As with loading, a field bound to a model property takes the model's value, and the
        /// value passed in is then ignored.
        /// </summary>
        public void SetFieldValue(string fieldName, object value)
        {
            var control = Form.Elements.FirstOrDefault(x => string.Equals(fieldName, (x as DFLayoutField)?.Name)) as DFLayoutField;
            if (control != null)
            {
                var element = GetFieldControl(control);
                if (element != null)
                {
                    var propName = DataModel != null ? control.GetPropertyValue<string>("Property") : null;
                    if (!CoreUtils.IsNullOrWhiteSpace(propName))
                    {
                        element.SetValue(DataModel.GetEntityValue(propName));
                    }
                    else
                    {
                        element.SetValue(value);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the control's serialised state into the storage entry and returns its entity
        /// value separately; without a rendered control the value is null and the entry is left
        /// untouched.
        /// </summary>
        private void GetFieldValue(DFLayoutField field, DFSaveStorageEntry storage, out object entityValue)
        {
            var element = GetFieldControl(field);

            if (element != null)
            {
                entityValue = element.GetEntityValue();
                element.Serialize(storage);
            }
            else
                entityValue = null;
        }

        /// <summary>
        /// Reads the live control's value; null when no field has this name or it has no rendered
        /// field control.
        /// </summary>
        public object GetFieldValue(string fieldName)
        {
            var control = Form.Elements.Where(x => (x as DFLayoutField)?.Name == fieldName).FirstOrDefault(x => string.Equals(fieldName, (x as DFLayoutField)?.Name)) as DFLayoutField;
            if (control == null)
                return null;

            // At this point, the value is only ever evaluated if required - it could be possible
            // that the user has not entered all the fields correctly, but this column that is calculated
            // isn't the one causing problems....
            return GetFieldControl(control)?.GetValue();
        }

        public object GetFieldData(string fieldName, string dataField)
        {
            var control = Form.Elements.Where(x => (x as DFLayoutField)?.Name == fieldName).FirstOrDefault(x => (x as DFLayoutField)?.Name == fieldName) as DFLayoutField;
            if (control == null)
                return null;
            // At this point, the value is only ever evaluated if required - it could be possible
            // that the user has not entered all the fields correctly, but this column that is calculated
            // isn't the one causing problems....
            return GetFieldControl(control)?.GetData(dataField);
        }

        /// <summary>
        /// Recolours an already rendered field's cell; a null colour falls back to the usual field
        /// brush, and nothing happens before the field is rendered.
        /// </summary>
        public void SetFieldColour(string fieldName, System.Drawing.Color? colour)
        {
            var control = Form.Elements.Where(x => (x as DFLayoutField)?.Name == fieldName).FirstOrDefault(x => (x as DFLayoutField)?.Name == fieldName) as DFLayoutField;
            if (control == null)
                return;

            if (borderMap.TryGetValue(control, out var border))
            {
                border.Background = GetItemBackgroundBrush(control, colour);
            }
        }

        /// <summary>
        /// Model-bound fields are filled first, then stored entries are applied to names without a
        /// '.'. InitializeEntityValues clears _changing on return, so it is set again before the
        /// stored entries load. Expressions are evaluated once at the end and the changed flag
        /// reset.
        /// </summary>
        public void LoadValues(DFLoadStorage values)
        {
            _changing = true;

            InitializeEntityValues();

            _changing = true;

            foreach (var (fieldName, value) in values.Items())
            {
                if (!fieldName.Contains('.'))
                    LoadFieldValue(fieldName, values.GetEntry(fieldName));
            }

            Form.EvaluateExpressions();

            _changing = false;
            _isChanged = false;
        }

        /// <summary>
        /// Pushes model values into every bound field's control, then evaluates expressions; with
        /// no data model nothing is loaded.
        /// </summary>
        public void InitializeEntityValues()
        {
            _changing = true;

            foreach (var field in form.Elements.OfType<DFLayoutField>())
            {
                var propName = DataModel != null ? field.GetPropertyValue<string>("Property") : null;
                if (!CoreUtils.IsNullOrWhiteSpace(propName))
                {
                    var element = GetFieldControl(field);
                    if (element != null)
                    {
                        element.SetValue(DataModel.GetEntityValue(propName));
                    }
                }
            }

            Form.EvaluateExpressions();

            _changing = false;
            _isChanged = false;
        }

        /// <summary>
        /// Creates one storage entry per field name, and for fields bound to a non-blank "Property"
        /// writes the control's entity value back into the data model.
        /// </summary>
        public DFSaveStorage SaveValues()
        {
            var storage = new DFSaveStorage(null, null);
            foreach (var control in form.Elements)
            {
                if (control is DFLayoutField field)
                {
                    GetFieldValue(field, storage.GetEntry(field.Name), out var entityValue);

                    if (DataModel != null)
                    {
                        var propName = field.GetPropertyValue<string>("Property");
                        if (!String.IsNullOrWhiteSpace(propName))
                        {
                            DataModel.SetEntityValue(propName, entityValue);
                        }
                    }
                }
            }
            return storage;
        }

        /// <summary>
        /// Checks every rendered field instead of stopping at the first failure, so all messages
        /// are returned together; unrendered fields are not checked.
        /// </summary>
        public bool Validate(out List<string> messages)
        {
            messages = new List<string>();
            var result = true;
            foreach (var control in form.Elements)
            {
                if (control is DFLayoutField field)
                {
                    var element = GetFieldControl(field);

                    if (element != null && !element.Validate(out var message))
                    {
                        messages.Add(message);
                        result = false;
                    }
                }
            }
            return result;
        }
    }
}
