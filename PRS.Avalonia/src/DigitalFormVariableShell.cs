/*
 * Shows a digital form variable as read-only properties loaded through a DigitalFormModel, with
 * each property mapped to one entity column.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class DigitalFormVariableShell : Shell<DigitalFormModel, DigitalFormVariable>
{
    public string Code => Get<string>();
    public string Parameters => Get<string>();
    public string Description => Get<string>();
    public string VariableType => Get<string>();
    
    public Guid FormID => Get<Guid>();
    
    protected override void ConfigureColumns(ShellColumns<DigitalFormModel, DigitalFormVariable> columns)
    {
        columns.Map("Code", x => x.Code)
            .Map("FormID", x => x.Form.ID)
            .Map("Parameters", x => x.Parameters)
            .Map("Description", x => x.Description)
            .Map("VariableType", x => x.VariableType);
    }
}
