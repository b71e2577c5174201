/*
 * Detail view of one employee in which Code, Name, UserID and ApprovalSetID are read-only while
 * thumbnail, mobile, email and signature can be set. Linked values such as user, thumbnail and
 * approval set are read as IDs through their links.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

#nullable enable

namespace PRS.Avalonia;

public class EmployeeDetailShell : Shell<EmployeeDetailModel, Employee>
{
    public string Code => Get<string>();
    public string Name => Get<string>();
    public Guid UserID => Get<Guid>();
    public Guid ThumbnailID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string Mobile
    {
        get => Get<string>();
        set => Set(value);
    }

    public string Email
    {
        get => Get<string>();
        set => Set(value);
    }

    public byte[] Signature
    {
        get => Get<byte[]>();
        set => Set(value);
    }
    
    public Guid ApprovalSetID => Get<Guid>();
    
    protected override void ConfigureColumns(ShellColumns<EmployeeDetailModel, Employee> columns)
    {
        columns.Map("Code", x => x.Code)
            .Map("Name", x => x.Name)
            .Map("UserID", x => x.User.ID)
            .Map("ThumbnailID", x => x.Thumbnail.ID)
            .Map("Mobile", x => x.Mobile)
            .Map("Email", x => x.Email)
            .Map("Signature", x => x.Signature)
            .Map("ApprovalSetID", x => x.LeaveRequestApprovalSet.ID);
    }
}
