/*
 * Exposes a digital form row as read-only properties and tells the base shell which entity column
 * fills each one; Group is filled from the linked group's description rather than its ID.
 */
using System.Linq.Expressions;
using ObmeLor.Core;
using ObmeLor.Avalonia;

#nullable enable

namespace PRS.Avalonia;

public class DigitalFormShell : Shell<DigitalFormModel, DigitalForm>
{
    public string Code => Get<string>();
    public string Description => Get<string>();
    public string DescriptionExpression => Get<string>();
    public string AppliesTo => Get<string>();
    
    public string Group => Get<string>();

    protected override void ConfigureColumns(ShellColumns<DigitalFormModel, DigitalForm> columns)
    {
        // Each mapped name matches a property below, except ID, which has no property declared in
        // this class.
        columns.Map("ID", x => x.ID)
            .Map("Code", x => x.Code)
            .Map("Description", x => x.Description)
            .Map("DescriptionExpression", x => x.DescriptionExpression)
            .Map("AppliesTo", x => x.AppliesTo)
            .Map("Group", x => x.Group.Description);
    }
}
