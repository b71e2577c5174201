/*
 * Five quality check results; None, NotSet, Unchecked, Pending and Incomplete all equal NotChecked
 * (0), Ok equals Passed.
 */
namespace Selnoto.Classes
{
    public enum QualityStatus
    {
        NotChecked = 0,
        Passed = 1,
        PassedWithIssues = 2,
        Skipped = 3,
        Failed = 4,
        None = NotChecked, NotSet = NotChecked, Unchecked = NotChecked, Pending = NotChecked, Incomplete = NotChecked, Ok = Passed, Issues = PassedWithIssues
    }
}
