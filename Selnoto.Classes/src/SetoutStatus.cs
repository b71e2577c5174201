/*
 * Setout states; New, InProgress, Loaded and HasProblems all equal Unapproved, zero.
 */
namespace Selnoto.Classes
{
    public enum SetoutStatus
    {
        Unapproved = 0,
        Approved = 1,
        Cancelled = 2,
        New = Unapproved, InProgress = Unapproved, Loaded = Unapproved, HasProblems = Unapproved
    }
}
