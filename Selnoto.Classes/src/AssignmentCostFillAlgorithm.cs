/*
 * Enumerates assignment cost fill choices; NoFill shares Basic's value, zero.
 */
namespace Selnoto.Classes
{
    public enum AssignmentCostFillAlgorithm
    {
        Basic,
        Scale,
        Extend,
        FillTimeSheet,
        NoFill = Basic
    }
}
