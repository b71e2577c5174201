/*
 * Repository of leave request form instances built on DigitalFormInstanceModel, passing host,
 * filter and optional file name through.
 */
using System.Linq;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class LeaveRequestFormModel : DigitalFormInstanceModel<LeaveRequestFormModel, LeaveRequestFormShell, LeaveRequestForm>
{
    public LeaveRequestFormModel(IModelHost host,
        System.Func<Filter<LeaveRequestForm>> filter,
        System.Func<string> filename = null) : base(host, filter, filename)
    {
    }

    /// <summary>
    /// Filters Items with OfType, which drops entries not implementing the interface, and copies
    /// the result into a new array on every read.
    /// </summary>
    public IDigitalFormInstanceShell[] Forms => Items.OfType<IDigitalFormInstanceShell>().ToArray();

}
