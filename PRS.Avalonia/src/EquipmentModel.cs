/*
 * Repository of equipment sorted by code, using each item's group thumbnail as its image.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class EquipmentModel : CoreRepository<EquipmentModel, EquipmentShell, Equipment>
{
    public EquipmentModel(IModelHost host, Func<Filter<Equipment>?> filter, Func<string?>? filename)
        : base(host, filter, filename)
    {
    }

    public override SortOrder<Equipment>? Sort => new(x => x.Code);

    protected override Expression<Func<Equipment, Guid>>? ImageColumn => x => x.Group.Thumbnail.ID;

    /// <summary>
    /// Distinct group names in order with All placed first; groups Pumps, Cranes, Pumps give All,
    /// Cranes, Pumps.
    /// </summary>
    public string[] GroupNames => Items
        .Select(x => x.GroupName)
        .Distinct()
        .OrderBy(x => x)
        .Prepend("All")
        .ToArray();
}
