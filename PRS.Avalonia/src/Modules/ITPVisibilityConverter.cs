/*
 * Returns whether a JobITPShell has any forms: it counts closed forms when Closed is set and open
 * forms otherwise.
 */
using ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.Modules;

public class ITPVisibilityConverter : AbstractConverter<JobITPShell, bool>
{
    public bool Closed { get; set; }
    protected override bool Convert(JobITPShell value, object? parameter = null)
    {
        if (value == null)
        {
            // A null shell counts as having no forms.
            return false;
        }

        if (Closed)
        {
            return value.ClosedForms > 0;
        }
        
        return value.OpenForms > 0;
    }
}
