/*
 * Small enums for digital form layout: boolean field styles, alignment, layout type, option
 * display, header alignment and lookup display.
 */
namespace ObmeLor.Core;


public enum DesignBooleanFieldType
{
    Checkbox,
    ComboBox,
    Buttons
}


public enum DFLayoutAlignment
{
    Start,
    Middle,
    End,
    Stretch,
    /// <summary>
    /// Horizontal and vertical names share four values. Left and Top equal Start, Center and Centre
    /// equal Middle, Right and Bottom equal End, and Justify equals Stretch.
    /// </summary>
    Left = Start, Top = Start, Center = Middle, Centre = Middle, Right = End, Bottom = End, Justify = Stretch
}

public enum DFLayoutType
{
    
    Desktop,
    Mobile,
    Print, Calculation, Normal, Horizontal, EntityList, Assigned, Default
}

public enum DFLayoutOptionType
{
    Combo,
    Buttons,
    Radio
}

public enum DFLayoutHeaderAlignment
{
    Left,
    Right
}

public enum DFLayoutLookupDisplayType
{
    Button,
    Combo
}
