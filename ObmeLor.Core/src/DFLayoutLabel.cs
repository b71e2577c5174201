using System.Text.Json.Serialization;

namespace ObmeLor.Core;

/// <summary>
/// Layout control showing multi-line caption text, with a style stored under "Style." keys like
/// DFLayoutHeader.
/// </summary>
public class DFLayoutLabel: DFLayoutControl, IDFLayoutTextControl
{
    private string _caption = "";

    [EditorSequence(0)]
    [MemoEditor]
    public string Caption
    {
        get => _caption;
        set
        {
            if (string.Equals(_caption, value)) return;
            var __oldvalue = Caption;
            _caption = value;
            var __newvalue = Caption;
            OnPropertyChanged(
                "Caption",
                __oldvalue,
                __newvalue);
        }
    }

    private DFLayoutTextStyle? _style = null;
    
    /// <summary>
    /// Created on first access, so Load and Save can use Style directly.
    /// </summary>
    [EditorSequence("Style", 0)]
    public DFLayoutTextStyle Style => this.InitializeField(ref _style, "Style");
    
    protected override string GetDescription()
    {
        return Caption;
    }
    
    /// <summary>
    /// Populates all properties of this class from serialized storage
    /// </summary>
    protected override void LoadProperties()
    {
        base.LoadProperties();
        Caption = GetProperty("Caption", "");
        // Called after base.LoadProperties so the property table is loaded before the style reads
        // from it.
        Style.LoadProperties(this);
    }
    
    /// <summary>
    /// Saves all properties of this class to serialized property table
    /// </summary>
    protected override void SaveProperties()
    {
        base.SaveProperties();
        SetProperty("Caption", Caption);
        Style.SaveProperties(this);
    }

    /// <summary>
    /// Retrives a style property from the label.
    /// </summary>
    /// <param name="name">The property name, using the camel case of the Style properties of a DFLayoutTextStyle.</param>
    /// <param name="defaultValue">The value to return if the property is not found.</param>
    /// <typeparam name="T">The type of the property</typeparam>
    /// <returns>The value of the property or the default value if not found.</returns>
    public T GetStyleProperty<T>(string name, T defaultValue)
    {
        // Unlike the header, no default is substituted here, so a label with no stored bold flag
        // loads as not bold.
        return GetProperty("Style." + name, defaultValue);
    }
    
    /// <summary>
    /// Sets a style property of the label.
    /// </summary>
    /// <param name="name">The property name, using the camel-case of th <see cref="DFLayoutTextStyle"/> style properties.</param>
    /// <param name="value">The value to set.</param>
    public void SetStyleProperty(string name, object value)
    {
        // Example: name "IsItalic" writes the key "Style.IsItalic".
        SetProperty("Style." + name, value);
    }
}
