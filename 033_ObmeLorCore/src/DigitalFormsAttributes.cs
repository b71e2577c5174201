namespace ObmeLor.Core;


/// <summary>
/// How a yes/no field is shown on a form.
/// </summary>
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
    Stretch
}

/// <summary>
/// Forms can have separate layouts for desktop and mobile.
/// </summary>
public enum DFLayoutType
{
    
    Desktop,
    Mobile
    
}

/// <summary>
/// How a choice between options is shown.
/// </summary>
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
