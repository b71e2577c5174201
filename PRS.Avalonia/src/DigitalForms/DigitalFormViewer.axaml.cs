/*
 * Renders a DFLayout onto a Grid and moves values between the rendered controls, storage objects
 * and an optional Entity. Setting Layout attaches this viewer as the layout's renderer, builds one
 * column and one row per width and height string, and creates a control for each placed element.
 * It records each control in _elementMap, which the data, colour and validation methods use to
 * find a field's control. User edits travel from a control's FieldChangedEvent into ChangeField,
 * which tells the layout and raises FieldChanged. While LoadValues is filling in values, _changing
 * suppresses that path.
 */
using Color = System.Drawing.Color;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.DigitalForms;

public partial class DigitalFormViewer : UserControl, IDFRenderer
{
    public static readonly StyledProperty<IDigitalFormInstance> FormProperty = AvaloniaProperty.Register<DigitalFormViewer, IDigitalFormInstance>("Form");
    
    public static readonly StyledProperty<Entity> EntityProperty =
        AvaloniaProperty.Register<DigitalFormViewer, Entity>("Entity");

    /// <summary>
    /// Form and Entity are read-only here but can be set through their styled properties.
    /// </summary>
    public IDigitalFormInstance Form => GetValue(FormProperty);

    public Entity Entity => GetValue(EntityProperty);

    private DFLayout _layout;

    public DFLayout Layout
    {
        get => _layout;
        // Each assignment rebuilds the whole grid. The value must not be null, because its
        // Renderer is set before anything else.
        set
        {
            _layout = value;
            _layout.Renderer = this;
            Initialise();
        }
    }

    /// <summary>
    /// Holds the values of fields marked Retain from the last SaveValues. LoadValues prefers these
    /// over the data it is given.
    /// </summary>
    private DFLoadStorage RetainedData { get; set; } = new DFLoadStorage();

    /// <summary>
    /// Maps each rendered layout element to its control. Render clears it, so entries from an
    /// earlier render never survive.
    /// </summary>
    private readonly Dictionary<DFLayoutControl, DigitalFormControl> _elementMap =
        new Dictionary<DFLayoutControl, DigitalFormControl>();

    public static readonly StyledProperty<bool> ReadOnlyProperty =
        AvaloniaProperty.Register<DigitalFormViewer, bool>("ReadOnly", false);

    public bool ReadOnly
    {
        get => GetValue(ReadOnlyProperty);
        set => SetValue(ReadOnlyProperty, value);
    }

    /// <summary>
    /// _changing blocks ChangeField while LoadValues runs. _isChanged records user edits since the
    /// last load. _initialised stops Refresh before the first Layout has been set.
    /// </summary>
    private bool _changing;
    private bool _isChanged;
    private bool _initialised;

    /// <summary>
    /// A static cache from layout field type to field control type, built on first use and shared
    /// by every viewer.
    /// </summary>
    private static Dictionary<Type, Type>? _fieldControls;

    public bool IsChanged => _isChanged;

    static DigitalFormViewer()
    {
        // Toggling ReadOnly re-renders with the current values kept, so each field's enabled state
        // is worked out again from the new flag.
        ReadOnlyProperty.Changed.AddClassHandler<DigitalFormViewer>(ReadOnly_Changed);
    }
    
    private static void ReadOnly_Changed(DigitalFormViewer viewer, AvaloniaPropertyChangedEventArgs args)
    {
        viewer.Refresh(true);
    }
    
    public DigitalFormViewer()
    {
        InitializeComponent();
    }

    private static VerticalAlignment GetVerticalAlignment(DFLayoutAlignment alignment)
    {
        // Any alignment other than Start, End or Middle stretches.
        switch (alignment)
        {
            case DFLayoutAlignment.Start:
                return VerticalAlignment.Top;
            case DFLayoutAlignment.End:
                return VerticalAlignment.Bottom;
            case DFLayoutAlignment.Middle:
                return VerticalAlignment.Center;
            default:
                return VerticalAlignment.Stretch;
        }
    }

    private static HorizontalAlignment GetHorizontalAlignment(DFLayoutAlignment alignment)
    {
        switch (alignment)
        {
            case DFLayoutAlignment.Start:
                return HorizontalAlignment.Left;
            case DFLayoutAlignment.End:
                return HorizontalAlignment.Right;
            case DFLayoutAlignment.Middle:
                return HorizontalAlignment.Center;
            default:
                return HorizontalAlignment.Stretch;
        }
    }
    
    /// <summary>
    /// Turns a layout size string into a GridLength. Empty or "auto" (in any case) gives Auto, "2*"
    /// gives 2 star, "*" fails to parse and gives 1 star, "120" gives 120 pixels, and unparsable
    /// text such as "abc" gives 1 pixel.
    /// </summary>
    private static GridLength StringToGridLength(string length)
    {
        if (string.IsNullOrWhiteSpace(length) || string.Equals(length.ToUpper(), "AUTO"))
            return new GridLength(1, GridUnitType.Auto);

        if (!double.TryParse(length.Replace("*", ""), out var value))
            value = 1;

        var unit = length.Contains('*') ? GridUnitType.Star : GridUnitType.Pixel;

        return new GridLength(value, unit);

    }
    
    /// <summary>
    /// Used as the minimum height of every row and element, and restored when a collapsed group is
    /// expanded again.
    /// </summary>
    private static double RowMinHeight = 35;
    
    /// <summary>
    /// Collapses or expands the rows under a header. These run from just below the header's span up
    /// to the first row of the next header at or after that point, or to the end of the grid. For
    /// example, a header at row 2 with span 1 and the next header at row 7 affects grid rows 3 to
    /// 6.
    /// </summary>
    internal void CollapseRows(DFHeaderControl header, bool collapsed)
    {
        var GridStartRow = Grid.GetRow(header) + Grid.GetRowSpan(header);
        var FirstElementNextGroup = _elementMap.Where(x => x.Value is DFHeaderControl && x.Value != header).Select(x => Grid.GetRow(x.Value)).Where(x=>x >= GridStartRow).DefaultIfEmpty(-1).Min();
        if (FirstElementNextGroup == -1)
            FirstElementNextGroup = Grid.RowDefinitions.Count;
        for (var row = GridStartRow; row < FirstElementNextGroup; row++)
        {
            var griddef = Grid.RowDefinitions[row];
            if (collapsed)
            {
                griddef.Height = new GridLength(0);
                griddef.MinHeight = 0;
            }
            else
            {
                // Grid row indexes match RowHeights indexes, because Render creates exactly one
                // row definition per entry.
                griddef.Height = StringToGridLength(Layout.RowHeights[row]);
                griddef.MinHeight = RowMinHeight;
            }
        }
        foreach (var (element, control) in _elementMap)
        {
            // Layout rows are 1-based, so they are converted to match the 0-based grid range
            // above.
            var row = element.Row - 1;
            if (GridStartRow <= row && row < FirstElementNextGroup)
                control.IsVisible = !collapsed;
        }
    }

    /// <summary>
    /// Raised with the field's name after an edit, but not during LoadValues.
    /// </summary>
    public event Action<string>? FieldChanged;

    private void DoChanged(string fieldName)
    {
        FieldChanged?.Invoke(fieldName);
    }

    /// <summary>
    /// FieldBrush is the default for fields with no specific colour. RequiredFieldBrush marks
    /// fields whose Required property is set.
    /// </summary>
    private readonly SolidColorBrush FieldBrush = new SolidColorBrush(Colors.LightYellow);
    private readonly SolidColorBrush RequiredFieldBrush = new SolidColorBrush(Colors.Orange);

    private void Initialise()
    {
        // Controls must exist before expressions are evaluated, and _initialised lets later
        // ReadOnly changes trigger Refresh.
        Render();
        _initialised = true;
        
        Layout.EvaluateExpressions();
    }

    private static void SetDimensions(Control element, int row, int column, int rowspan, int colspan)
    {
        // Layout coordinates are 1-based, so a zero or negative row or column leaves the element
        // unplaced. The spans are passed through unchanged.
        if (column <= 0) return;
        if (row <= 0) return;
        
        element.MinHeight = RowMinHeight;
        element.MinWidth = 50;
        Grid.SetRow(element, row - 1);
        Grid.SetColumn(element, column - 1);
        Grid.SetRowSpan(element, rowspan);
        Grid.SetColumnSpan(element, colspan);
    }

    private DigitalFormControl? CreateFieldControl(DFLayoutField field)
    {
        // Scans the non-generic classes in CoreUtils.Entities that implement IDigitalFormField.
        // Each one is keyed by the first type argument of its DigitalFormFieldControl base, so
        // DFBooleanFieldControl is registered under DFLayoutBooleanField. A later class with the
        // same key overwrites an earlier one.
        if (_fieldControls == null)
        {
            _fieldControls = new Dictionary<Type, Type>();
            foreach (var fieldType in (from x in CoreUtils.Entities
                                       where x.IsClass && !x.IsGenericType && CoreUtils.HasInterface<IDigitalFormField>(x) select x))
            {
                var fieldcontroltype = CoreUtils.GetSuperclassDefinition(fieldType, typeof(DigitalFormFieldControl<,,,>));
                if (fieldcontroltype != null)
                {
                    _fieldControls[fieldcontroltype.GenericTypeArguments[0]] = fieldType;
                }
            }

        }

        // The lookup uses the exact runtime type, so a field type with no registered control
        // yields null and is not rendered. The control type needs a parameterless constructor for
        // Activator.
        var type = _fieldControls.GetValueOrDefault(field.GetType());
        if (type != null)
        {
            var instance = Activator.CreateInstance(type) as DigitalFormControl;
            if (instance is IDigitalFormField control)
            {
                // Forwards the control's change event to the viewer under this field's name.
                control.FieldChangedEvent += () => { ChangeField(field.Name); };
            }
            return instance;
        }

        return null;
    }

    private DigitalFormControl? CreateControl(DFLayoutControl item)
    {
        if (item is DFLayoutField field)
        {
            return CreateFieldControl(field);
        }

        // Fields are matched first, so only non-field items reach this test, and those of this
        // type get no control.
        if (item is DFLayoutElement)
            return null;

        if (item is DFLayoutLabel)
            return new DFLabelControl();
        
        if (item is DFLayoutHeader)
            return new DFHeaderControl();

        if (item is DFLayoutImage)
            return new DFImageControl();
        return null;
    }

    private DigitalFormControl? CreateElement(DFLayoutControl item)
    {
        var result = CreateControl(item);
        if (result != null)
        {
            result.FormViewer = this;
            result.SetControl(item);
            if (result is IDigitalFormField ctl)
            {
                if (item is DFLayoutField field)
                {
                    // With no explicit colour, the brush is RequiredFieldBrush or null. Null falls
                    // back to FieldBrush and is flagged as the default.
                    var bkg = GetItemBackgroundBrush(field);
                    ctl.SetBackground(bkg ?? FieldBrush, bkg is null);
                }
            }
        }
        return result;
    }

    private void RenderElement(DFLayoutControl item)
    {
        var element = CreateElement(item);
        if (element == null)
            return;
        SetDimensions(element, item.Row, item.Column, item.RowSpan, item.ColumnSpan);
        Grid.Children.Add(element);
        if (element != null)
        {
            if (item is DFLayoutField field)
            {
                if (element is IDigitalFormField ctl)
                {
                    // A field is enabled only if its control allows it, the viewer is not
                    // read-only and the field is not Secure. Because controls are recreated on
                    // each render, clearing ReadOnly enables them again.
                    ctl.SetEnabled(ctl.GetEnabled() && !ReadOnly && !field.GetProperties().Secure);
                }
            }
            _elementMap[item] = element;

            element.HorizontalAlignment = GetHorizontalAlignment(item.HorizontalAlignment);
            element.VerticalAlignment = GetVerticalAlignment(item.VerticalAlignment);
        }
    }

    private void Render()
    {
        // Everything is rebuilt from scratch, so any value held only in the old controls is lost
        // unless the caller saved it first.
        _elementMap.Clear();
        Grid.Children.Clear();
        Grid.RowDefinitions.Clear();
        Grid.ColumnDefinitions.Clear();
        foreach (var width in Layout.ColumnWidths)
        {
            Grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = StringToGridLength(width)
            });
        }

        foreach (var height in Layout.RowHeights)
        {
            Grid.RowDefinitions.Add(new RowDefinition()
            {
                Height = StringToGridLength(height),
                MinHeight = RowMinHeight
            });
        }

        foreach (var item in Layout.GetElements(false))
        {
            // Each element is rendered inside its own try block, so one failing element is logged
            // and the rest still appear.
            try
            {
                if (item.Row > 0 && item.Column > 0)
                    RenderElement(item);
            }
            catch (Exception exception)
            {
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {exception.Message}\n{exception.StackTrace}");
            }
        }

        // Collapsed headers in the new controls have their rows collapsed again.
        AfterRender();


    }

    private void Refresh(bool keepValues)
    {
        if (!_initialised)
            return;
        // SaveValues also writes bound Entity properties and replaces RetainedData before the
        // values are loaded back. Without keepValues the controls keep their initial state and
        // only the expressions are re-run.
        if (keepValues)
        {
            var saveValues = SaveValues();
            Render();
            LoadValues(saveValues.ToLoadStorage());
        }
        else
        {
            Render();
            Layout.EvaluateExpressions();   
        }
    }

    private void AfterRender()
    {
        foreach (var header in _elementMap.Values.OfType<DFHeaderControl>())
        {
            if (header.Collapsed)
                CollapseRows(header, true);
        }
    }

    public void ChangeField(string fieldName)
    {
        if (!_changing)
        {
            // The layout is told first, so expressions are updated before FieldChanged listeners
            // run.
            Layout.ChangeField(fieldName);
            _isChanged = true;
            DoChanged(fieldName);
        }
    }

    #region Data

    private IDigitalFormField? GetFieldControl(DFLayoutField field)
    {
        if (_elementMap.TryGetValue(field, out var value))
        {
            // Controls that are not fields, such as labels and headers, give null.
            if (value is IDigitalFormField fieldValue)
                return fieldValue;
        }

        return null;
    }

    private DFLayoutField? GetField(string fieldName)
    {
        // Names are compared exactly, and the first field with a duplicate name wins.
        return Layout.Elements.OfType<DFLayoutField>().FirstOrDefault(x => fieldName == x.Name);
    }

    public void SetFieldValue(string fieldName, object value)
    {
        var field = GetField(fieldName);
        if (field == null)
            return;
        
        var control = GetFieldControl(field);
        if (control == null)
            return;

        var property = field.GetPropertyValue<string>("Property");
        // For a field bound to an Entity property, the passed value is ignored and the entity's
        // current property value is shown instead.
        if (Entity is not null && !CoreUtils.IsNullOrWhiteSpace(property))
            control.SetValue(Entity.GetPropertyValue(property));
        else
            control.SetValue(value);
    }

    private void GetFieldValue(DFLayoutField field, DFSaveStorageEntry storage, DFSaveStorageEntry? retained, out object? entityValue)
    {
        // Writes the control's serialized value into storage, and also into retained when the
        // field is retained. entityValue is null when the field has no control.
        var control = GetFieldControl(field);
        if (control != null)
        {
            entityValue = control.GetEntityValue();
            control.Serialize(storage);
            if (retained is not null)
                control.Serialize(retained);
        }
        else entityValue = null;
    }

    public object GetFieldValue(string fieldName)
    {
        var field = GetField(fieldName);
        if (field == null)
            return null;
        
        var control = GetFieldControl(field);

        return control?.GetValue();
    }

    public object GetFieldData(string fieldName, string dataField)
    {
        var field = GetField(fieldName);
        if (field == null)
            return null;
        var control = GetFieldControl(field);
        
        return control?.GetData(dataField);
    }

    private SolidColorBrush? GetItemBackgroundBrush(DFLayoutControl item, Color? colour = null)
    {
        // An explicit colour wins, including its alpha. A field otherwise gets RequiredFieldBrush
        // or null, meaning the default. Any other item gets a transparent brush.
        if (colour is not null)
        {
            var c = colour.Value;
            return new SolidColorBrush(new global::Avalonia.Media.Color(c.A, c.R, c.G, c.B));
        }

        if (item is DFLayoutField field)
        {
            
            var required = field.GetPropertyValue<bool>("Required");
            if (required)
                return RequiredFieldBrush;   
            return null;
        }
        
        return new SolidColorBrush(Colors.Transparent);
    }
    
    public void SetFieldColour(string fieldName, Color? colour)
    {
        var field = GetField(fieldName);
        if (field == null)
            return;
        var control = GetFieldControl(field);
        if (control == null)
            return;
        var brush = GetItemBackgroundBrush(field, colour);
        control.SetBackground(brush ?? FieldBrush, brush is null);
    }

    public void LoadValues(DFLoadStorage data)
    {
        // Per field, the value comes from the bound Entity property, then RetainedData, then the
        // supplied data, then the field's default. _changing is held so the change events fired
        // while setting values are ignored, and expressions are evaluated once at the end.
        _changing = true;
        foreach (var field in Layout.Elements.OfType<DFLayoutField>())
        {
            var control = GetFieldControl(field);
            if (control != null)
            {
                var property = field.GetPropertyValue<string>("Property");
                if (Entity is not null && !CoreUtils.IsNullOrWhiteSpace(property))
                    control.SetValue(Entity.GetPropertyValue(property));
                else
                {
                    if (RetainedData.HasValue(field.Name))
                        control.Deserialize(RetainedData.GetEntry(field.Name));
                    else if (data.HasValue(field.Name))
                        control.Deserialize(data.GetEntry(field.Name));
                    else
                        control.SetValue(field.GetProperties().GetDefaultValue());
                }
            }
        }
        Layout.EvaluateExpressions();
        _changing = false;
        // A fresh load counts as unchanged.
        _isChanged = false;
    }

    public DFSaveStorage SaveValues()
    {
        var result = new DFSaveStorage();
        var retained = new DFSaveStorage();
        // Every field is serialized into the result, only Retain fields go into retained, and
        // fields bound to a property are written back to the Entity.
        foreach (var item in Layout.Elements)
        {
            if (item is DFLayoutField field)
            {
                GetFieldValue(field, result.GetEntry(field.Name), field.GetProperties().Retain ? retained.GetEntry(field.Name) : null, out var entityValue);
                if (Entity is not null)
                {
                    var property = field.GetPropertyValue<string>("Property");
                    if (!string.IsNullOrWhiteSpace(property))
                        Entity.SetPropertyValue(property, entityValue);
                }
            }
        }

        // Replacing rather than merging drops any field that is no longer marked Retain.
        RetainedData = retained.ToLoadStorage();
        return result;
    }
    #endregion

    #region Validation

    public bool Validate(out List<string> messages)
    {
        messages = new List<string>();
        var valid = true;
        // Every field is checked, so all failure messages are collected rather than stopping at
        // the first one.
        foreach (var item in Layout.Elements)
        {
            if (item is DFLayoutField field)
            {
                var control = GetFieldControl(field);
                string message;
                if (control != null && !control.Validate(out message))
                {
                    messages.Add(message);
                    valid = false;
                }
            }
        }
        return valid;
    }
    #endregion
}
