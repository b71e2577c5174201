/*
 * Repository for leave requests that passes host, filter and optional file name to CoreRepository
 * and orders the records by From.
 */
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class LeaveRequestModel : CoreRepository<LeaveRequestModel, LeaveRequestShell, LeaveRequest>
{
    public LeaveRequestModel(IModelHost host, System.Func<Filter<LeaveRequest>> filter, System.Func<string> filename = null) : base(host, filter, filename)
    {
    }

    /// <summary>
    /// Builds a new SortOrder keyed on From each time Sort is read.
    /// </summary>
    public override SortOrder<LeaveRequest> Sort => new(x => x.From);
}
