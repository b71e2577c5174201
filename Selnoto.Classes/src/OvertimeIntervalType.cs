namespace Selnoto.Classes
{
    /// <summary>
    /// Chooses how overtime is measured against the flat part of a work shift.
    /// </summary>
    public enum OvertimeIntervalType
    {
        Interval = 0, // the amount of overtime incurred over a flat work shift exceeds the length of this interval
        RemainingTime = 1, // a portion of the work shift exceeds the length of flat time worked
        AllThereafter = RemainingTime
    }
}
