/*
 * Read-only view of an equipment group whose thumbnail ID is held in a private property and turned
 * into image bytes by the parent model.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

#nullable enable

namespace PRS.Avalonia;

public class EquipmentGroupShell : Shell<EquipmentGroupModel, EquipmentGroup>
{
    public string Code => Get<string>();
    public string Description => Get<string>();
    
    private Guid _thumbnail => Get<Guid>();
    public byte[]? Thumbnail => Parent.GetImageSource(_thumbnail);
    
    protected override void ConfigureColumns(ShellColumns<EquipmentGroupModel, EquipmentGroup> columns)
    {
        columns.Map("Code", x => x.Code)
            .Map("Description", x => x.Description)
            .Map("_thumbnail", x => x.Thumbnail.ID);
    }
}
