/*
 * Read-only shell for a job equipment link. It flattens the job ID and the equipment's ID, code
 * and description into properties.
 */
using System;
using System.ComponentModel;

using ObmeLor.Core;
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class JobEquipmentShell : Shell<JobEquipmentModel, JobEquipment>
{
    public Guid JobID => Get<Guid>();
    public Guid EquipmentID => Get<Guid>();
    public string EquipmentCode => Get<string>();
    public string EquipmentDescription => Get<string>();
    
    protected override void ConfigureColumns( ShellColumns<JobEquipmentModel, JobEquipment> columns )
    {
        // Each Map pairs a property with the entity path it is filled from.
        columns
            .Map(() => JobID, x => x.Job.ID)
            .Map(() => EquipmentID, x => x.Equipment.ID)
            .Map(() => EquipmentCode, x => x.Equipment.Code)
            .Map(() => EquipmentDescription, x => x.Equipment.Description);
    }
}
