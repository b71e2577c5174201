/*
 * Turns a job ITP's open and closed form counts into a brush and a text label for display. A null
 * ITP is shown as NoneColor or as empty text.
 */
using Avalonia.Media;

using Selnoto.Classes;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.Modules;

public class ITPColorConverter : AbstractConverter<JobITPShell, SolidColorBrush>
{
    public bool Closed { get; set; }
    
    public Color OpenColor { get; set; }
    public Color ClosedColor { get; set; }
    public Color NoneColor { get; set; }
    
    protected override SolidColorBrush Convert(JobITPShell value, object? parameter = null)
    {
        if (value == null)
            return new SolidColorBrush(NoneColor);
        var open = value.OpenForms;
        var closed = value.ClosedForms;
        // Open forms take priority over closed ones. OpenForms 2 with ClosedForms 5 gives
        // OpenColor, 0 with 5 gives ClosedColor, and 0 with 0 gives NoneColor.
        return new SolidColorBrush(open > 0 ? OpenColor : closed > 0 ? ClosedColor : NoneColor);
    }
}

public class ITPTextConverter: AbstractConverter<JobITPShell, string>
{
    public bool Closed { get; set; }
    
    protected override string Convert(JobITPShell value, object? parameter = null)
    {
        if (value == null)
            return "";
        // Closed chooses which count is shown. A zero or negative count gives empty text rather
        // than "0".
        if (Closed)
        {
            if (value.ClosedForms <= 0)
                return "";
            return value.ClosedForms.ToString();
        }
        
        if (value.OpenForms <= 0)
            return "";
        return value.OpenForms.ToString();
    }
}
