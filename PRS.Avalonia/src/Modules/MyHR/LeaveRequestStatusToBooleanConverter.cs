/*
 * Maps a leave request status to a boolean for bindings, giving true only for Open.
 */
using ObmeLor.Avalonia.Converters;

using Selnoto.Classes;

namespace PRS.Avalonia.Modules.MyHR
{
    public class LeaveRequestStatusToBooleanConverter : AbstractConverter<LeaveRequestStatus, bool>
    {
        public static readonly LeaveRequestStatusToBooleanConverter Instance = new LeaveRequestStatusToBooleanConverter();

        protected override bool Convert(LeaveRequestStatus value, object? parameter = null)
        {
            // Every status other than Open, including any added later, yields false.
            return value == LeaveRequestStatus.Open;
        }
    }
}
