/*
 * There are only four real editing states: Enabled, Disabled, Hidden and DisabledOnDirectEdit.
 * Every other name is an alias for one of them.
 */
namespace ObmeLor.Core;

public enum Editable
{
    Enabled,
    Disabled,
    Hidden,
    DisabledOnDirectEdit,
    /// <summary>
    /// Because aliases share a value, calling ToString on a value can return any of the names that
    /// hold it.
    /// </summary>
    Always = Enabled, Default = Enabled, Edit = Enabled, Editable = Enabled, Full = Enabled, ReadWrite = Enabled, Create = Enabled, OnCreate = Enabled,
    ReadOnly = Disabled, Readonly = Disabled, Locked = Disabled, Never = Disabled, No = Disabled, None = Disabled, Off = Disabled,
    Display = Disabled, Protected = Disabled, System = Disabled, Admin = Disabled, Auto = Disabled,
    Hide = Hidden,
    RequireDoubleClick = DisabledOnDirectEdit,
    Yes = Enabled, Inherit = Enabled, INHERIT = Enabled, READONLY = Disabled
}
