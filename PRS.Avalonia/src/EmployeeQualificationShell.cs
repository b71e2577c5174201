/*
 * Editable view of one employee's qualification row loaded through EmployeeQualificationModel.
 * Description, GracePeriod and IsBlocking come through the Qualification link, while the dates,
 * number and photo IDs are the row's own columns. Image turns the front photo ID into bytes
 * through the parent model.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

#nullable enable

namespace PRS.Avalonia;

public class EmployeeQualificationShell : Shell<EmployeeQualificationModel, EmployeeQualification>
{
    public Guid QualificationID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public Guid EmployeeID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string Description
    {
        get => Get<string>();
        set => Set(value);
    }

    public DateTime Qualified
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    public DateTime Expiry
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    public DateTime Verified
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    public Guid FrontPhotoID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public Guid BackPhotoID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    /// <summary>
    /// Recomputed on each read from FrontPhotoID via the parent model; the back photo has no image
    /// property here.
    /// </summary>
    public byte[]? Image => Parent.GetImageSource(FrontPhotoID);

    /// <summary>
    /// Filled from the entity's QualificationNumber column.
    /// </summary>
    public string Number
    {
        get => Get<string>();
        set => Set(value);
    }
    
    /// <summary>
    /// GracePeriod and IsBlocking are read from the linked qualification, not from this row.
    /// </summary>
    public int GracePeriod
    {
        get => Get<int>();
        set => Set(value);
    }
    public bool IsBlocking
    {
        get => Get<bool>();
        set => Set(value);
    }

    protected override void ConfigureColumns(ShellColumns<EmployeeQualificationModel, EmployeeQualification> columns)
    {
        Columns.Map("QualificationID", x => x.Qualification.ID)
            .Map("EmployeeID", x => x.Employee.ID)
            .Map("Description", x => x.Qualification.Description)
            .Map("Qualified", x => x.Qualified)
            .Map("Expiry", x => x.Expiry)
            .Map("Verified", x => x.Verified)
            .Map("Number", x => x.QualificationNumber)
            .Map("FrontPhotoID", x => x.FrontPhoto.ID)
            .Map("BackPhotoID", x => x.BackPhoto.ID)
            .Map("GracePeriod", x => x.Qualification.GracePeriod)
            .Map("IsBlocking", x => x.Qualification.IsBlocking);
    }

    /// <summary>
    /// Description and Number are the text-search values; dates and IDs are not among them.
    /// </summary>
    public override string[] TextSearchValues()
    {
        return [Description, Number];
    }
}
