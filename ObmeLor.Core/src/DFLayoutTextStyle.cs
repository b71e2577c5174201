/*
 * Holds the text formatting of a layout control (italic, bold, underline, font size, colours,
 * alignment, wrapping) and raises OnPropertyChanged with old and new values whenever one actually
 * changes. Colours are stored as strings, and the Color properties are a converted view over those
 * strings through ColourFromString and ColourToString. LoadProperties and SaveProperties move
 * every value through the owning control's GetStyleProperty and SetStyleProperty, which the header
 * and label route to "Style."-prefixed keys from their own LoadProperties and SaveProperties.
 */
using System.Drawing;
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

public class DFLayoutTextStyle: EnclosedEntity
{
    private bool _isItalic;
    private bool _isBold;
    private UnderlineType _underline;
    private double _fontSize;
    private string _foreground = "";
    private string _background = "";
    private DFLayoutAlignment _textAlignment;
    /// <summary>
    /// Vertical alignment starts at Middle, the same default LoadProperties uses, while horizontal
    /// alignment starts at the enum's default value.
    /// </summary>
    private DFLayoutAlignment _verticalTextAlignment = DFLayoutAlignment.Middle;

    [EditorSequence(0)]
    [Caption("Italic", IncludePath = false)]
    [CheckBoxEditor]
    public bool IsItalic
    {
        get => _isItalic;
        set
        {
            if (_isItalic == value) return;
            var __oldvalue = IsItalic;
            _isItalic = value;
            var __newvalue = IsItalic;
            OnPropertyChanged(
                "IsItalic",
                __oldvalue,
                __newvalue);
        }
    }

    [EditorSequence(1)]
    [CheckBoxEditor]
    [Caption("Bold", IncludePath = false)]
    public bool IsBold
    {
        get => _isBold;
        set
        {
            if (_isBold == value) return;
            var __oldvalue = IsBold;
            _isBold = value;
            var __newvalue = IsBold;
            OnPropertyChanged(
                "IsBold",
                __oldvalue,
                __newvalue);
        }
    }
    
    [EditorSequence(2)]
    [EnumLookupEditor(typeof(UnderlineType))]
    [Caption("Underline", IncludePath = false)]
    public UnderlineType Underline
    {
        get => _underline;
        set
        {
            if (_underline == value) return;
            var __oldvalue = Underline;
            _underline = value;
            var __newvalue = Underline;
            OnPropertyChanged(
                "Underline",
                __oldvalue,
                __newvalue);
        }
    }

    [EditorSequence(3)]
    [Caption("Font Size", IncludePath = false)]
    [Comment("Font size in points.")]
    [DoubleEditor(ToolTip = "Font size in points. Set to 0 for the default size.")]
    public double FontSize
    {
        get => _fontSize;
        set
        {
            // The comparison on the double is exact, so any differing value raises a change. Per
            // the editor tooltip, 0 means the default size.
            if (_fontSize == value) return;
            var __oldvalue = FontSize;
            _fontSize = value;
            var __newvalue = FontSize;
            OnPropertyChanged(
                "FontSize",
                __oldvalue,
                __newvalue);
        }
    }

    [EditorSequence(4)]
    [Caption("Text Colour", IncludePath = false)]
    [ColorEditor]
    public string Foreground
    {
        get => _foreground;
        set
        {
            // ForegroundColour is read before and after the string changes, so listeners bound to
            // the Color view are notified as well; that notification is raised before the one for
            // Foreground.
            if (string.Equals(_foreground, value)) return;

            var __oldcol = ForegroundColour;
            var __oldvalue = Foreground;
            _foreground = value;
            var __newvalue = Foreground;
            var __newcol = ForegroundColour;

            OnPropertyChanged(
                "ForegroundColour",
                __oldcol,
                __newcol);
            OnPropertyChanged(
                "Foreground",
                __oldvalue,
                __newvalue);
        }
    }

    [EditorSequence(5)]
    [Caption("Background Colour", IncludePath = false)]
    [ColorEditor]
    public string Background
    {
        get => _background;
        set
        {
            // Same pattern as Foreground: the BackgroundColour notification goes out first, then
            // Background.
            if (string.Equals(_background, value)) return;
            
            var __oldcol = BackgroundColour;
            var __oldvalue = Background;
            _background = value;
            var __newvalue = Background;
            var __newcol = BackgroundColour;

            OnPropertyChanged(
                "BackgroundColour",
                __oldcol,
                __newcol);
            OnPropertyChanged(
                "Background",
                __oldvalue,
                __newvalue);
        }
    }

    [EditorSequence(6)]
    [Caption("Horz Alignment", IncludePath = false)]
    [EnumLookupEditor(typeof(DFLayoutAlignment))]
    public DFLayoutAlignment HorizontalTextAlignment
    {
        get => _textAlignment;
        set
        {
            if (_textAlignment == value) return;
            var __oldvalue = HorizontalTextAlignment;
            _textAlignment = value;
            var __newvalue = HorizontalTextAlignment;
            OnPropertyChanged(
                "HorizontalTextAlignment",
                __oldvalue,
                __newvalue);
        }
    }

    [EditorSequence(7)]
    [Caption("Vertical Alignment", IncludePath = false)]
    [EnumLookupEditor(typeof(DFLayoutAlignment))]
    public DFLayoutAlignment VerticalTextAlignment
    {
        get => _verticalTextAlignment;
        set
        {
            if ( _verticalTextAlignment == value ) return;
            var __oldvalue = VerticalTextAlignment;
            _verticalTextAlignment = value;
            var __newvalue = VerticalTextAlignment;
            OnPropertyChanged(
                "VerticalTextAlignment",
                __oldvalue,
                __newvalue);
        }
    }

    /// <summary>
    /// Wrapping is on by default, matching the default that LoadProperties passes in.
    /// </summary>
    private bool _allowWrap = true;
    [EditorSequence(8)]
    [Caption("Allow Wrap?", IncludePath = false)]
    [CheckBoxEditor]
    public bool TextWrapping
    {
        get => _allowWrap;
        set
        {
            if (_allowWrap == value) return;
            var __oldvalue = TextWrapping;
            _allowWrap = value;
            var __newvalue = TextWrapping;
            OnPropertyChanged(
                "TextWrapping",
                __oldvalue,
                __newvalue);
        }
    }
    
    [JsonIgnore]
    [NullEditor]
    [DoNotSerialize]
    public Color ForegroundColour
    {
        get => GetForegroundColour();
        set
        {
            // SetForegroundColour assigns the Foreground string, whose setter raises its own
            // ForegroundColour and Foreground notifications before this setter raises
            // ForegroundColour after it. Color equality also compares name and state, so Color.Red
            // and an identical FromArgb colour count as different.
            if ( ForegroundColour == value ) return;
            var __oldvalue = ForegroundColour;
            SetForegroundColour(value);
            var __newvalue = ForegroundColour;
            OnPropertyChanged(
                "ForegroundColour",
                __oldvalue,
                __newvalue);
        }
    }
    
    [JsonIgnore]
    [NullEditor]
    [DoNotSerialize]
    public Color BackgroundColour
    {
        get => GetBackgroundColour();
        set
        {
            // Mirrors ForegroundColour: the write goes through SetBackgroundColour and the
            // Background setter before this notification is raised.
            if ( BackgroundColour == value ) return;
            var __oldvalue = BackgroundColour;
            SetBackgroundColour(value);
            var __newvalue = BackgroundColour;
            OnPropertyChanged(
                "BackgroundColour",
                __oldvalue,
                __newvalue);
        }
    }
    
    /// <summary>
    /// Populates all properties of this class from the style properties of the control
    /// </summary>
    public void LoadProperties(IDFLayoutTextControl control)
    {
        // Each value goes through its property setter, so loading raises change notifications for
        // every field that differs. The header's GetStyleProperty replaces the false default for
        // IsBold with true, so a header with no stored value loads as bold.
        IsItalic = control.GetStyleProperty("IsItalic", false);
        IsBold = control.GetStyleProperty("IsBold", false);
        Underline = control.GetStyleProperty("Underline", UnderlineType.None);
        Foreground = control.GetStyleProperty("Foreground", "");
        Background = control.GetStyleProperty("Background", "");
        FontSize = control.GetStyleProperty("FontSize", 0.0);
        TextWrapping = control.GetStyleProperty("TextWrapping", true);
        HorizontalTextAlignment = control.GetStyleProperty("HorizontalTextAlignment", DFLayoutAlignment.Start);
        VerticalTextAlignment = control.GetStyleProperty("VerticalTextAlignment", DFLayoutAlignment.Middle);
    }
    
    /// <summary>
    /// Saves all properties of this class to serialized property table
    /// </summary>
    public void SaveProperties(IDFLayoutTextControl control)
    {
        // All nine style values are written, including ones still at their defaults, so a later
        // load finds every key.
        control.SetStyleProperty("IsItalic", IsItalic);
        control.SetStyleProperty("IsBold", IsBold);
        control.SetStyleProperty("Underline", Underline);
        control.SetStyleProperty("Foreground", Foreground);
        control.SetStyleProperty("Background", Background);
        control.SetStyleProperty("FontSize", FontSize);
        control.SetStyleProperty("TextWrapping", TextWrapping);
        control.SetStyleProperty("HorizontalTextAlignment", HorizontalTextAlignment);
        control.SetStyleProperty("VerticalTextAlignment", VerticalTextAlignment);
    }
    
    /// <summary>
    /// Derives the Color from the stored string each time it is called; nothing is cached.
    /// </summary>
    public Color GetForegroundColour()
    {
        return ColourFromString(Foreground);
    }

    public Color GetBackgroundColour()
    {
        return ColourFromString(Background);
    }

    /// <summary>
    /// Returns the string that was stored, which is "" when the colour is Color.Empty.
    /// </summary>
    public string SetForegroundColour(Color colour)
    {
        return Foreground = ColourToString(colour);
    }
    
    public string SetBackgroundColour(Color colour)
    {
        return Background = ColourToString(colour);
    }

    public static Color ColourFromString(string colour)
    {
        // Null, empty or whitespace-only input gives Color.Empty, and so does any string the
        // converter returns null for.
        if (!string.IsNullOrWhiteSpace(colour))
        {
            return DFLayoutUtils.ConvertObjectToColour(colour) ?? Color.Empty;
        }
        return Color.Empty;
    }

    public static string ColourToString(Color colour)
    {
        // Only Color.Empty itself maps to ""; a transparent colour made by Color.FromArgb(0) is
        // not equal to it and is written as "#0000".
        if ( colour != Color.Empty )
        {
            // Known colours are stored by name, so Color.Red becomes "Red".
            if ( colour.IsKnownColor )
                return colour.ToKnownColor().ToString();
            // ToArgb packs alpha into the top byte, and X4 only sets a minimum width.
            // Color.FromArgb(255, 18, 52, 86) gives "#FF123456", while a fully transparent
            // FromArgb(0, 0, 0, 18) gives "#0012".
            return $"#{colour.ToArgb():X4}";
        }
        else
        {
            return "";
        }
    }
}
