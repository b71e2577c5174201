/*
 * Describes one billable license item: UserIDs holds the users, Users counts them, and ExGST is
 * Users × Rate, so 3 users at 12.5 give 37.5, summed across rows.
 */
using ObmeLor.Core;

namespace PRS.Shared;

public class LicenseTrackingItem : BaseObject
{
    public LicenseTrackingItem()
    {
        UserIDs = new List<Guid>();
    }
    
    [NullEditor]
    public string? Type { get; set; }

    [EditorSequence(1)]
    [TextBoxEditor]
    public string? Caption { get; set; }

    [NullEditor]
    public List<Guid> UserIDs { get; private set; }

    [EditorSequence(2)]
    [IntegerEditor(Alignment = Alignment.MiddleRight)]
    public int Users => UserIDs?.Count ?? 0;

    [EditorSequence(3)]
    [CurrencyEditor]
    public double Rate { get; set; }

    [EditorSequence(4)]
    [CurrencyEditor(Summary = Summary.Sum)]
    public double ExGST => Users * Rate;
}
