using System;
using System.Linq;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Repository for an employee's qualifications. Row images come from the front photo.
/// </summary>
public class EmployeeQualificationModel : CoreRepository<EmployeeQualificationModel, EmployeeQualificationShell, EmployeeQualification>
{
    public EmployeeQualificationModel(IModelHost host, Func<Filter<EmployeeQualification>?> filter)
        : base(host, filter, null)
    {
    }

    /// <summary>
    /// Tells the base which ID to fetch images by, for use with GetImageSource.
    /// </summary>
    protected override Expression<Func<EmployeeQualification, Guid>> ImageColumn => x => x.FrontPhoto.ID;

    /// <summary>
    /// A row counts once if any condition holds: no qualified date, an expiry set and before today, or no
    /// front photo. An expiry of today still passes.
    /// </summary>
    public int NeedsAttention => Items.Count(x =>
        x.Qualified.IsEmpty() || (!x.Expiry.IsEmpty() && x.Expiry < DateTime.Today) || x.FrontPhotoID == Guid.Empty);
}
