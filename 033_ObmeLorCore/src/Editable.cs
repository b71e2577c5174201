namespace ObmeLor.Core;

/// <summary>
/// DisabledOnDirectEdit makes the field read-only only when the record is edited directly.
/// </summary>
public enum Editable
{
    Enabled,
    Disabled,
    Hidden,
    DisabledOnDirectEdit
}
