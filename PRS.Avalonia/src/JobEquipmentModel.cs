/*
 * Repository of job equipment rows, loaded through the caller's filter with no file name passed to
 * the base.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class JobEquipmentModel : CoreRepository<JobEquipmentModel, JobEquipmentShell, JobEquipment>
{
    public JobEquipmentModel(IModelHost host, Func<Filter<JobEquipment>> filter) : base(host, filter, null)
    {
    }
}
