/*
 * Wraps one form layout row, exposing its layout text and form ID, and resolves the owning form
 * shell from the parent model's loaded items.
 */
using System;
using System.Linq;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class DigitalFormLayoutShell : Shell<DigitalFormModel, DigitalFormLayout>
{
    public String Layout => Get<String>();
    
    public Guid FormID => Get<Guid>();

    /// <summary>
    /// Searches the parent's loaded Items for a matching ID. It returns null if that form is not
    /// loaded.
    /// </summary>
    public DigitalFormShell? Form => Parent.Items.FirstOrDefault(x => Equals(x.ID, FormID));

    protected override void ConfigureColumns(ShellColumns<DigitalFormModel, DigitalFormLayout> columns)
    {
        columns
            .Map("Layout", x => x.Layout)
            .Map("FormID", x => x.Form.ID);
    }
}
