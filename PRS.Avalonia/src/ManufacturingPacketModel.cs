/*
 * Repository for manufacturing packets that forwards host, filter and optional file name to
 * CoreRepository and overrides no sort order.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class ManufacturingPacketModel : CoreRepository<ManufacturingPacketModel, ManufacturingPacketShell, ManufacturingPacket>
{
    public ManufacturingPacketModel(IModelHost host, System.Func<Filter<ManufacturingPacket>> filter, System.Func<string> filename = null) : base(host, filter, filename)
    {
    }
}
