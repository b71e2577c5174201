/*
 * Digital form instance shell over LeaveRequest, LeaveRequestLink and LeaveRequestForm, adding no
 * members.
 */
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class LeaveRequestFormShell
    : DigitalFormInstanceShell<LeaveRequestFormModel, LeaveRequest, LeaveRequestLink, LeaveRequestForm>
{
}
