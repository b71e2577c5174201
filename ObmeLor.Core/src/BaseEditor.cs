/*
 * Defines the shared base for property editors and a helper that sums up a selection of objects as
 * one line of text. BaseEditor is an attribute that holds display settings such as visibility,
 * editability, width, format and caption. Each subclass adds its own settings and builds a fresh
 * instance of itself in DoClone. CloneEditor then copies the shared settings onto that instance.
 */
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

public abstract class EditorInformation<T> : IEditorInformation where T : class
{
    public abstract string GetInfo(T item);

    /// <summary>
    /// Only items of type T count. For example, two matching items yield "(Multiple Values)" even
    /// when both give the same text, and no matching items yield an empty string.
    /// </summary>
    public string Display(BaseObject[] items)
    {
        var values = items.OfType<T>().Select(GetInfo).ToArray();
        return values.Length switch
        {
            0 => "",
            1 => values.First()!,
            _ => "(Multiple Values)"
        };
    }
}

public abstract class BaseEditor : Attribute, IEnclosedEntity, ISubObject, ICloneable, IBaseEditor
{
    private BaseObject? _linkedParent;
    private string? _linkedPath;

    public void SetLinkedParent(BaseObject parent) => _linkedParent = parent;
    public void SetLinkedPath(string path) => _linkedPath = path;
    
    public BaseObject? GetLinkedParent() => _linkedParent;
    public string? GetLinkedPath() => _linkedPath;

    protected BaseEditor()
    {
        Editable = Editable.Enabled;
        Visible = Visible.Optional;
        Alignment = Alignment.MiddleLeft;

        Width = 0;
        Format = "";
        ColumnSequence = 0;
        EditorSequence = 0;
        Caption = "";
        Summary = Summary.None;
        ToolTip = "";

        Security = Array.Empty<SecurityAttribute>();
    }

    [EnumLookupEditor(typeof(Visible))]
    public Visible Visible { get; set; }

    [EnumLookupEditor(typeof(Editable))]
    public Editable Editable { get; set; }

    [NullEditor]
    public string? ToolTip { get; set; }

    [NullEditor]
    public Alignment Alignment { get; set; }

    [NullEditor]
    public int Width { get; set; }

    [NullEditor]
    public string? Format { get; set; }

    [NullEditor]
    public int ColumnSequence { get; set; }

    [NullEditor]
    public int EditorSequence { get; set; }

    [NullEditor]
    public string? Caption { get; set; }
    [NullEditor]
    public string? Page { get; set; }

    [NullEditor]
    public Summary Summary { get; set; }

    [NullEditor]
    public SecurityAttribute[] Security { get; set; }

    /// <summary>
    /// This property determines what IEditorInformation class, if any,
    /// is used to define this editor's additional information text. 
    /// </summary>
    private Type? _information;
    public Type? Information
    {
        get => _information;
        set
        {
            // A type is stored only if it passes the IEditorInformation check, and any other
            // non-null type throws. Assigning null leaves the stored type unchanged.
            if (value?.GetInterfaces(typeof(IEditorInformation)) != null)
                _information = value;
            else if (value != null)
                throw new Exception($"{value.EntityName()} does not implement IEditorInformation!");
        }
    }

    public BaseEditor CloneEditor()
    {
        // DoClone runs first because subclass constructors set their own defaults, such as a width
        // of 120, and the copies below then overwrite those with this editor's values. The linked
        // parent and linked path are not copied.
        var result = DoClone();
        result.Visible = Visible;
        result.Editable = Editable;
        result.Alignment = Alignment;
        result.Width = Width;
        result.Format = Format;
        result.ColumnSequence = ColumnSequence;
        result.EditorSequence = EditorSequence;
        result.Caption = Caption;
        result.Page = Page;
        result.Summary = Summary;
        result.ToolTip = ToolTip;
        // Each security attribute is passed through its own Clone into a new array.
        result.Security = Security.ToArray(x => x.Clone());
        result.Information = Information;
        return result;
    }
    protected abstract BaseEditor DoClone();

    public object Clone()
    {
        return CloneEditor();
    }
}
