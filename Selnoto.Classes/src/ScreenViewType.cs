/*
 * Three screen view modes, each reachable through several alias names.
 */
namespace Selnoto.Classes
{
    public enum ScreenViewType
    {
        Register = 0,
        Combined = 1,
        Details = 2,
        Grid = Register, List = Register, Split = Combined, Full = Combined, Detail = Details, Editor = Details, ListForm = Details, Anchor = Details
    }

    /// <summary>
    /// A handler receives only the sender, with no event arguments.
    /// </summary>
    public delegate void ScreenViewChangedEvent(object sender);
}
