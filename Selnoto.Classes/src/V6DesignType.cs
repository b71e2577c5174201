/*
 * V6 design kinds numbered 0 to 4; None, being zero, is the default.
 */
namespace Selnoto.Classes;

public enum V6DesignType
{
    None = 0,
    Approved = 1,
    NotApproved = 2,
    BOM = 3, CRE8 = 4
}
