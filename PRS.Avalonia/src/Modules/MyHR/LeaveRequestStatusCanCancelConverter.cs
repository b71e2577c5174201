using ObmeLor.Avalonia.Converters;

using Selnoto.Classes;

namespace PRS.Avalonia.Modules.MyHR
{
    /// <summary>
    /// True while a request is still undecided; Approved, Rejected and Cancelled map to false.
    /// </summary>
    public class LeaveRequestStatusCanCancelConverter : AbstractConverter<LeaveRequestStatus, bool>
    {
        public static readonly LeaveRequestStatusCanCancelConverter Instance = new LeaveRequestStatusCanCancelConverter();

        protected override bool Convert(LeaveRequestStatus value, object? parameter = null)
        {
            return value is not (LeaveRequestStatus.Approved or LeaveRequestStatus.Rejected or LeaveRequestStatus.Cancelled);
        }
    }
}
