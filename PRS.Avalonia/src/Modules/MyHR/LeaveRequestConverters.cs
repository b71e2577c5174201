using ObmeLor.Avalonia;
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Selnoto.Classes;
using ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.Modules.MyHR;

public class
    LeaveRequestBackgroundConverter : AbstractConverter<LeaveRequestShell, IBrush>
{
    public static readonly LeaveRequestBackgroundConverter Instance = new();
    
    protected override IBrush Convert(LeaveRequestShell? value, object? parameter = null)
    {
        // Open forms take precedence over status: an approved request with one unfilled form still
        // shows orange.
        if (value?.OpenForms > 0)
        {
            return new SolidColorBrush(Colors.Orange,1);
        }
        
        return new SolidColorBrush(Colors.WhiteSmoke,1);
    }
}

public class LeaveRequestImageConverter : AbstractConverter<LeaveRequestShell, IImage>
{
    public static readonly LeaveRequestImageConverter Instance = new();
    
    protected override IImage Convert(LeaveRequestShell? value, object? parameter = null)
    {
        if (value?.OpenForms > 0)
        {
            // The open-forms check runs first, so the question icon hides the status icon until
            // every form is complete.
            return Images.question;
        }
        
        // A null shell or an unlisted status falls through to the warning icon.
        return value?.Status switch
        {
            LeaveRequestStatus.AwaitingApproval => Images.clock,
            LeaveRequestStatus.Approved => Images.tick,
            LeaveRequestStatus.Rejected => Images.cross,
            _ => Images.warning
        };
    }
}

public class LeaveRequestStatusConverter : AbstractConverter<LeaveRequestShell, string>
{
    public static readonly LeaveRequestStatusConverter Instance = new();
    
    protected override string Convert(LeaveRequestShell? value, object? parameter = null)
    {
        if (value?.OpenForms > 0)
        {
            return "Not Submitted";
        }
        // A null shell reads as awaiting approval here, while the image converter shows a warning
        // for it.
        return (value?.Status ?? LeaveRequestStatus.AwaitingApproval) switch
        {
            LeaveRequestStatus.AwaitingApproval => "Awaiting Approval",
            LeaveRequestStatus.Approved => "Approved",
            LeaveRequestStatus.Rejected => "Rejected",
            _ => "Not Submitted"
        };
    }
}
