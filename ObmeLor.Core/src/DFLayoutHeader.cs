using System.Text.Json.Serialization;

namespace ObmeLor.Core;

/// <summary>
/// Layout control showing a heading line; it exposes its style through the "Style." prefixed keys
/// of its own property table, so DFLayoutTextStyle can load and save through it.
/// </summary>
public class DFLayoutHeader: DFLayoutControl, IDFLayoutTextControl
{
    private string _header = "";
    
    [TextBoxEditor]
    [EditorSequence(-1)]
    public string Header
    {
        get => _header;
        set
        {
            // Returning early on an equal value keeps OnPropertyChanged from firing for no-op
            // assignments.
            if (string.Equals(_header, value)) return;
            var __oldvalue = Header;
            _header = value;
            var __newvalue = Header;
            OnPropertyChanged(
                "Header",
                __oldvalue,
                __newvalue);
        }
    }

    private bool _collapsed = false;
    
    [CheckBoxEditor]
    [EditorSequence(0)]
    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            if ( _collapsed == value ) return;
            var __oldvalue = Collapsed;
            _collapsed = value;
            var __newvalue = Collapsed;
            OnPropertyChanged(
                "Collapsed",
                __oldvalue,
                __newvalue);
        }
    }

    private DFLayoutHeaderAlignment _alignment;
    
    [EnumLookupEditor(typeof(DFLayoutHeaderAlignment))]
    [EditorSequence(1)]
    public DFLayoutHeaderAlignment Alignment
    {
        get => _alignment;
        set
        {
            if (_alignment == value ) return;
            var __oldvalue = Alignment;
            _alignment = value;
            var __newvalue = Alignment;
            OnPropertyChanged(
                "Alignment",
                __oldvalue,
                __newvalue);
        }
    }

    private DFLayoutTextStyle? _style = null;
    
    /// <summary>
    /// Style is created on first access, so Init, LoadProperties and SaveProperties can use it
    /// without a null check.
    /// </summary>
    [EditorSequence("Style", 0)]
    public DFLayoutTextStyle Style => this.InitializeField(ref _style, "Style");

    /// <summary>
    /// Headers start bold, unlike labels; LoadProperties later overwrites this with whatever is
    /// stored.
    /// </summary>
    protected override void Init()
    {
        base.Init();
        Style.IsBold = true;
    }

    protected override string GetDescription()
    {
        return $"Header: {Header}";
    }
    
    /// <summary>
    /// Populates all properties of this class from serialized storage
    /// </summary>
    protected override void LoadProperties()
    {
        base.LoadProperties();
        // Each value goes through its setter, so loading raises change notifications for every
        // field that differs from the current one.
        Header = this.GetProperty("Header", "");
        Collapsed = this.GetProperty("Collapsed", false);
        Alignment = this.GetProperty("Alignment", DFLayoutHeaderAlignment.Left);
        // Runs after base.LoadProperties so the property table is already in place when the style
        // reads its "Style." keys.
        Style.LoadProperties(this);
    }
    
    /// <summary>
    /// Saves all properties of this class to serialized property table
    /// </summary>
    protected override void SaveProperties()
    {
        base.SaveProperties();
        SetProperty("Header", Header);
        SetProperty("Collapsed", Collapsed);
        SetProperty("Alignment", Alignment);
        // Style values are written with the "Style." prefix into this control's table, alongside
        // Header, Collapsed and Alignment.
        Style.SaveProperties(this);
    }
    
    /// <summary>
    /// Retrives a style property from the header.
    /// </summary>
    /// <param name="name">The property name, using the camel case of the Style properties of a DFLayoutTextStyle.</param>
    /// <param name="defaultValue">The value to return if the property is not found.</param>
    /// <typeparam name="T">The type of the property</typeparam>
    /// <returns>The value of the property or the default value if not found.</returns>
    public T GetStyleProperty<T>(string name, T defaultValue)
    {
        // This is a bit of a hack; to support the GetStyleProperty for a legacy header field `IsBold`, meaning
        // `Style.IsBold`
        if (name == "IsBold")
        {
            // For "IsBold" the caller's default is replaced by true when it converts to T, so a
            // header with no stored bold flag loads as bold; if the conversion yields null the
            // caller's default stays.
            var value = CoreUtils.ChangeType<T>(true);
            defaultValue = value ?? defaultValue;
        }
        // Example: name "FontSize" reads the key "Style.FontSize".
        return GetProperty("Style." + name, defaultValue);
    }
    
    /// <summary>
    /// Sets a style property of the header.
    /// </summary>
    /// <param name="name">The property name, using the camel-case of th <see cref="DFLayoutTextStyle"/> style properties.</param>
    /// <param name="value">The value to set.</param>
    public void SetStyleProperty(string name, object value)
    {
        SetProperty("Style." + name, value);
    }
}
