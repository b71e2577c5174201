/*
 * Repository of equipment groups, built with a null file name, whose image column is each group's
 * thumbnail ID.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class EquipmentGroupModel : CoreRepository<EquipmentGroupModel, EquipmentGroupShell, EquipmentGroup>
{
    public EquipmentGroupModel(IModelHost host, Func<Filter<EquipmentGroup>?> filter)
        : base(host, filter, null)
    {
    }

    protected override Expression<Func<EquipmentGroup, Guid>>? ImageColumn => x => x.Thumbnail.ID;
}
