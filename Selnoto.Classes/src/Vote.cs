/*
 * Three vote choices; For is zero, so an unset Vote reads For.
 */
namespace Selnoto.Classes
{
    public enum Vote
    {
        For = 0,
        Against = 1,
        Abstain = 2
    }
}
